/*
 * Shows a registry hive as a tree that fills in as it is opened, and lets the user browse, edit,
 * copy, prune and search it. A hive comes from the menu, a file dialog or a file drop. LoadHive or
 * BuildTreeFromExistingHive creates a RegistryTree, which does the registry work, and BuildTree
 * adds one root key node. Key nodes hold one empty placeholder child: expanding a key clears its
 * children and reads them again from RegistryTree, and collapsing puts the placeholder back. Each
 * node's ImageIndex, a RegistryIcons value, decides its style, how its path is found and what
 * action applies to it. Searches run on worker threads and return to the UI thread through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using log4net.Appender;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.SysDiffLib;
using Win32Exception = System.ComponentModel.Win32Exception;
using Ralsalia.Desktop.Tee;
using System.Windows.Forms;
using System.Threading;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Configurator.Properties;
using System.ComponentModel;
using System.Diagnostics;

namespace Ralsalia.Desktop.Configurator
{
    public partial class RegistryExplorer : Form
    {
        #region internal types, delegate
        /// <summary>
        /// Node kinds. Each value is used both as an ImageList index and as a node's ImageIndex, so
        /// the order here must match the Add order in InitTreeView. Code that compares ImageIndex
        /// with a literal 0 means KEY_ICON.
        /// </summary>
        enum RegistryIcons
        {
            KEY_ICON,
            VALUE_STRING_ICON,
            VALUE_NUMBER_ICON,
            /// <summary>
            /// Any value that is neither a string nor a number. Such values are drawn gray, and a
            /// double-click on one only shows an error.
            /// </summary>
            OTHER_ICON
        };

        private delegate string[] ChildNames(string path);

        /// <summary>
        /// Work handed to BlockingThreadOperation, which runs it on a new thread and waits for it
        /// to finish.
        /// </summary>
        public delegate void ThreadFunc();

        /// <summary>
        /// Lets ExpandTreeToPath be passed to Invoke with a path argument.
        /// </summary>
        private delegate void DelegateExpandTreeToPath(string path);

        /// <summary>
        /// Lets RefreshTreeViewFromRootNode be passed to Invoke.
        /// </summary>
        private delegate void DelegateRefreshGUI();
        #endregion

        #region consts
        /// <summary>
        /// The drop point is moved up by this many pixels before the hit test. For example, a drag
        /// reported at screen y 400 is tested as y 375.
        /// </summary>
        const int arrowLocationShiftInPixels = 25;
        /// <summary>
        /// Key under which a dragged TreeNode is found in the drag data. TreeView_ItemDrag passes
        /// the node itself to DoDragDrop, and the data is stored under the node's full type name.
        /// </summary>
        const string treeNodeDropItem = "System.Windows.Forms.TreeNode";
        #endregion

        #region private fields

        /// <summary>
        /// File path or hive name of the loaded hive. It is the root node's text, the root for
        /// searches, and the length removed in CutFullPathOfUnExistingHivePath.
        /// </summary>
        private string registryPath;
        /// <summary>
        /// Works as a busy counter. Each SetBusyState(true) adds an entry and each
        /// SetBusyState(false) removes one. The wait cursor stays while any entry remains, so
        /// nested busy sections such as a drop that calls LoadHive (two entries) keep the cursor
        /// busy until both end.
        /// </summary>
        List<Boolean> isBusyList = new List<bool>();
        private RegistryTree registryTree;
        /// <summary>
        /// Guards isBusyList. SetBusyState calls UpdateCursor while holding it, which works because
        /// a C# lock can be entered again by the thread that already holds it.
        /// </summary>
        private object cursorLock;
        /// <summary>
        /// Set by IgnoreNextKey and cleared by the next KeyUp in the tree, which then does nothing
        /// else.
        /// </summary>
        private bool ignoreNextKey;
        /// <summary>
        /// Path of the node the context menu was opened on, captured in HandleContextMenuShow and
        /// read by the Google and copy-path handlers.
        /// </summary>
        private string lastNodePath;
        /// <summary>
        /// Key or value type text for the Google search, captured together with lastNodePath.
        /// </summary>
        private string lastNodeTypeText;
        /// <summary>
        /// Node currently highlighted during a drag. HandleSingleRegHiveNode also uses it as the
        /// drop target.
        /// </summary>
        private TreeNode lastOverNode;
        /// <summary>
        /// Stays null until a search finishes. SearchedLogicWasExecuted tests only for null, and
        /// currentSearchSpot indexes into this list.
        /// </summary>
        private List<RegistrySearchResultStruct> resultsFromSearch;
        private string lastSearchText;
        private int currentSearchSpot;
        /// <summary>
        /// Names of the string and number values of the key being filled. They are passed to
        /// GetChildOtherValueNames together with the key path.
        /// </summary>
        private List<string> listOfAddedValues;
        private Thread threadForUpdateGUI;
        /// <summary>
        /// Paths of the expanded nodes, collected before an F5 refresh and expanded again after it.
        /// </summary>
        private List<string> openNodeList;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ConfiguratorForm));

        #endregion

        #region ctors, init, and drop related functions

        /// <summary>
        /// InitializeComponent must run first, because ConfigureDrop and InitTreeView attach
        /// handlers and images to the controls it creates.
        /// </summary>
        public RegistryExplorer()
        {
            InitializeComponent();
            ConfigureDrop();
            InitTreeView();
            // On close, RegistryExplorer_FormClosing unloads the hive.
            FormClosing += RegistryExplorer_FormClosing;
            cursorLock = new object();
            T.Self.CreateThrottler();
        }

        /// <summary>
        /// Entry point for other code. It takes the same route as a file drop: the current hive is
        /// unloaded, the new one is loaded, and errors are shown in message boxes instead of being
        /// thrown.
        /// </summary>
        public void LoadHiveFromFile(string hivePath)
        {
            HandleSingleRegHiveFileDrop(hivePath);
        }

        /// <summary>
        /// The images are keyed by enum name, but nodes pick images by index, so they must be added
        /// in enum order, starting with KEY_ICON at 0.
        /// </summary>
        private void InitTreeView()
        {
            treeView.ImageList = new ImageList();
            treeView.ImageList.Images.Add(RegistryIcons.KEY_ICON.ToString(), Resources.registry_key);
            treeView.ImageList.Images.Add(RegistryIcons.VALUE_STRING_ICON.ToString(),
                                          Resources.registry_string_value);
            treeView.ImageList.Images.Add(RegistryIcons.VALUE_NUMBER_ICON.ToString(),
                                          Resources.registry_number_value);
            treeView.ImageList.Images.Add(RegistryIcons.OTHER_ICON.ToString(), Resources.registry_other_value);
            treeView.ImageList.ImageSize = new Size(16, 16);
            treeView.ImageList.ColorDepth = ColorDepth.Depth32Bit;
        }

        /// <summary>
        /// DragEnter, DragDrop, DragOver and DragLeave are handled on the form, where the designer
        /// sets AllowDrop. ItemDrag is handled on the tree, where drags start from nodes.
        /// </summary>
        private void ConfigureDrop()
        {
            DragEnter += RegistryExplorer_DragEnter;
            DragDrop += RegistryExplorer_DragDrop;
            treeView.ItemDrag += TreeView_ItemDrag;
            DragOver += RegistryExplorer_DragOver;
            DragLeave += RegistryExplorer_DragLeave;
        }

        /// <summary>
        /// Decides which drop effect is allowed. Files are always accepted as a copy. A tree node
        /// is accepted only if this tree has nodes and the node comes from a different TreeView
        /// than the target; a node dragged inside the same tree gets no effect.
        /// </summary>
        private void RegistryExplorer_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
                return;
            }
            if (!e.Data.GetDataPresent(treeNodeDropItem, false) || ((RegistryExplorer)sender).treeView.Nodes.Count == 0)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            TreeNode destinationNode = GetDrapDropDestinationNode(sender, e);
            TreeNode sourceNode = (TreeNode)e.Data.GetData(treeNodeDropItem, false);
            if (destinationNode == null)
            {
                // When no node is under the cursor, the first root node is the target.
                destinationNode = ((RegistryExplorer)sender).treeView.Nodes[0];
            }
            RevertLastNodeOverEffect();
            if (e.Data.GetDataPresent(treeNodeDropItem, false) && destinationNode.TreeView != sourceNode.TreeView)
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Turns the event's screen point, moved up by arrowLocationShiftInPixels, into form client
        /// coordinates and returns the tree node at that point, or null.
        /// </summary>
        private static TreeNode GetDrapDropDestinationNode(object sender, DragEventArgs e)
        {
            Point targetPoint = ((RegistryExplorer)sender).PointToClient(new Point(e.X, e.Y - arrowLocationShiftInPixels));
            return ((RegistryExplorer)sender).treeView.GetNodeAt(targetPoint);
        }

        /// <summary>
        /// Starts a copy drag that carries the TreeNode itself.
        /// </summary>
        private void TreeView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            DoDragDrop(e.Item, DragDropEffects.Copy);
        }

        /// <summary>
        /// Only the first of several dropped files is loaded. Both branches run inside one busy
        /// section.
        /// </summary>
        private void RegistryExplorer_DragDrop(object sender, DragEventArgs e)
        {
            SetBusyState(true);
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] fileList = (string[])e.Data.GetData(DataFormats.FileDrop);
                HandleSingleRegHiveFileDrop(fileList[0]);
            }
            if (e.Data.GetDataPresent(treeNodeDropItem, false))
            {
                HandleSingleRegHiveNode(sender, e);
            }
            SetBusyState(false);
        }

        /// <summary>
        /// Acts only when the node under the cursor changes, so the highlight is not applied again
        /// on every DragOver event. The old highlight is removed before the new node is recorded.
        /// Files and nodes from this same tree get no highlight.
        /// </summary>
        private void RegistryExplorer_DragOver(object sender, DragEventArgs e)
        {
            TreeNode destinationNode = GetDrapDropDestinationNode(sender, e);
            if ((destinationNode == null) || (destinationNode == lastOverNode))
            {
                return;
            }
            RevertLastNodeOverEffect();
            lastOverNode = destinationNode;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            TreeNode sourceNode = (TreeNode)e.Data.GetData(treeNodeDropItem, false);
            if (sourceNode == null || lastOverNode.TreeView == sourceNode.TreeView)
            {
                return;
            }
            DragOverNodeUpdate();
        }

        /// <summary>
        /// Highlights the drop target with blue background, white text and an italic font, and
        /// selects it.
        /// </summary>
        private void DragOverNodeUpdate()
        {
            lastOverNode.BackColor = Color.Blue;
            lastOverNode.ForeColor = Color.White;
            lastOverNode.NodeFont = new Font(lastOverNode.NodeFont, FontStyle.Italic);
            treeView.SelectedNode = lastOverNode;
        }

        /// <summary>
        /// Restores the normal style of the highlighted node through SetNodeColor, and also of the
        /// visible nodes just above and below it. lastOverNode itself is left set.
        /// </summary>
        private void RevertLastNodeOverEffect()
        {
            if (lastOverNode == null)
            {
                return;
            }
            SetNodeColor(lastOverNode);
            if (lastOverNode.PrevVisibleNode != null)
            {
                SetNodeColor(lastOverNode.PrevVisibleNode);
            }
            if (lastOverNode.NextVisibleNode != null)
            {
                SetNodeColor(lastOverNode.NextVisibleNode);
            }
        }

        private void RegistryExplorer_DragLeave(object sender, EventArgs e)
        {
            RevertLastNodeOverEffect();
        }

        /// <summary>
        /// Unloads first, so a window holds one hive at a time. Win32 errors go to
        /// HandleLoadHiveWin32Exception; other errors are logged and shown. Nothing is thrown to
        /// the caller.
        /// </summary>
        private void HandleSingleRegHiveFileDrop(string filePath)
        {
            try
            {
                UnloadRegistryHiveIfNeeded();
                LoadHive(filePath);
            }
            catch (Win32Exception w32e)
            {
                HandleLoadHiveWin32Exception(w32e);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("HandleRegHiveFileDrop exception: {0}", ex.Message);
                MessageBox.Show(ex.Message, Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Merges a node dragged from another tree into this hive. The target must be a key
        /// (ImageIndex 0); a value target gives an error. A dragged value is copied by name from
        /// its parent key's path in Tag, and a dragged key copies its whole subtree. The target is
        /// then refreshed so that the new children appear.
        /// </summary>
        private void HandleSingleRegHiveNode(object sender, DragEventArgs e)
        {
            TreeNode destinationNode = lastOverNode;
            TreeNode sourceNode = (TreeNode)e.Data.GetData(treeNodeDropItem, false);
            if (destinationNode == null)
            {
                destinationNode = ((RegistryExplorer)sender).treeView.Nodes[0];
            }
            if (destinationNode.TreeView == sourceNode.TreeView)
            {
                return;
            }
            if (destinationNode.ImageIndex != 0)
            {
                logger.WarnFormat(Resources.REGISTRY_VALUE_MERGE_ERROR_MESSAGE);
                MessageBox.Show(Resources.REGISTRY_VALUE_MERGE_ERROR_MESSAGE, Resources.ERROR_TITLE,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (sourceNode.ImageIndex != 0)
            {
                registryTree.CopyValue((string)sourceNode.Parent.Tag, (string)destinationNode.Tag, sourceNode.Text);
            }
            else
            {
                registryTree.CopySubtree((string)sourceNode.Tag, (string)destinationNode.Tag);
            }
            RefreshNode(destinationNode);
        }

        /// <summary>
        /// Collapsing and then expanding the node hands the work to the collapse and expand
        /// handling below, which drops the children and builds them again.
        /// </summary>
        private static void RefreshNode(TreeNode node)
        {
            node.Collapse();
            node.Expand();
        }

        /// <summary>
        /// Native error code 5 gets the two-part unload message. Any other code shows the exception
        /// message as both text and caption.
        /// </summary>
        private void HandleLoadHiveWin32Exception(Win32Exception win32Ex)
        {
            logger.WarnFormat("HandleLoadHiveWin32Exception: {0}", win32Ex.Message);
            if (5 == win32Ex.NativeErrorCode)
            {
                MessageBox.Show(Resources.UNSUCCESSFUL_UNLOAD_HIVE_MESSAGE_PART1 + Environment.NewLine +
                                Resources.UNSUCCESSFUL_UNLOAD_HIVE_MESSAGE_PART2, win32Ex.Message,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(win32Ex.Message, win32Ex.Message,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region cursor busy state handling
        /// <summary>
        /// Returns without changing anything when called off the UI thread, because Cursor belongs
        /// to the form. The cursor is a wait cursor while any busy entry remains, and an arrow
        /// otherwise.
        /// </summary>
        private void UpdateCursor()
        {
            lock (cursorLock)
            {
                if (InvokeRequired)
                {
                    return;
                }
                switch (isBusyList.Count > 0)
                {
                    case true:
                        Cursor = Cursors.WaitCursor;
                        break;

                    case false:
                        Cursor = Cursors.Arrow;
                        break;
                }
            }
        }

        /// <summary>
        /// Each false call removes one entry. A false call on an empty list is ignored, so the
        /// count never goes below zero.
        /// </summary>
        private void SetBusyState(bool newBusyState)
        {
            lock (cursorLock)
            {
                if (newBusyState)
                {
                    isBusyList.Add(true);
                }
                else
                {
                    if (isBusyList.Count > 0)
                    {
                        isBusyList.RemoveAt(0);
                    }
                }
                UpdateCursor();
            }
        }

        /// <summary>
        /// Runs threadFunc on a new thread, and Join blocks the calling thread until it ends, so
        /// the caller sees the finished result. It is given to RegistryTree as its way to run
        /// blocking operations.
        /// </summary>
        private void BlockingThreadOperation(ThreadFunc threadFunc)
        {
            SetBusyState(true);
            Thread threadForLoadingRegHive = new Thread(() => threadFunc());
            threadForLoadingRegHive.Start();
            threadForLoadingRegHive.Join();
            SetBusyState(false);
        }

        #endregion

        #region hive loading and unloading functions

        /// <summary>
        /// registryPath must be set before BuildTree, which uses it as the root node's text. The
        /// final false argument marks a hive loaded from a file; BuildTreeFromExistingHive passes
        /// true.
        /// </summary>
        private void LoadHive(string file)
        {
            SetBusyState(true);
            ShowSearchOption();
            logger.DebugFormat("Loading registry explorer for file {0}", file);
            Text = file + Resources.TITLE_DELIMITER + Resources.REGISTRY_EXPLORER_TITLE;
            registryPath = file;
            registryTree = new RegistryTree(file, new RegistryTree.BlockingThreadOperationFunc(BlockingThreadOperation), false);
            BuildTree();
            SetBusyState(false);
        }

        /// <summary>
        /// Tries the unload again until it ends without a Win32Exception, showing a message after
        /// each failure. Other exceptions leave the loop. Closing is never cancelled.
        /// </summary>
        private void RegistryExplorer_FormClosing(object sender, FormClosingEventArgs e)
        {
            while (true)
            {
                try
                {
                    UnloadRegistryHiveIfNeeded();
                }
                catch (Win32Exception w32e)
                {
                    HandleFormClosingWin32Exception(w32e);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Does nothing when no hive was ever loaded. Otherwise it resets the status text, unloads
        /// the hive and empties the tree.
        /// </summary>
        private void UnloadRegistryHiveIfNeeded()
        {
            if (registryTree == null)
            {
                return;
            }
            toolStripStatusLabel1.Text = "Ready";
            registryTree.UnloadHive();
            treeView.Nodes.Clear();
        }

        private static void HandleFormClosingWin32Exception(Win32Exception win32Ex)
        {
            if (5 == win32Ex.NativeErrorCode)
            {
                MessageBox.Show(Resources.UNSUCCESSFUL_UNLOAD_HIVE_MESSAGE_PART1 + Environment.NewLine +
                                Resources.UNSUCCESSFUL_UNLOAD_HIVE_MESSAGE_PART2, win32Ex.Message,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(win32Ex.Message, win32Ex.Message,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region tree build

        /// <summary>
        /// LoadHive later puts the file path in front of this title.
        /// </summary>
        private void RegistryExplorer_Load(object sender, EventArgs e)
        {
            Text = Resources.REGISTRY_EXPLORER_TITLE;
        }

        /// <summary>
        /// Adds the single root node, whose text is registryPath. A failure is logged and shown,
        /// not thrown.
        /// </summary>
        private void BuildTree()
        {
            try
            {
                AddNodeToTree(treeView.Nodes, registryPath, (int)RegistryIcons.KEY_ICON);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("BuildTree exception: {0}", ex.Message);
                MessageBox.Show(ex.Message, Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The node must be added to the collection before SetNodeTag, which reads its Parent and
        /// Text. Keys get a placeholder child; values get their icon and their data text.
        /// </summary>
        private void UpdateNodeGraphics(TreeNodeCollection parentNodes, string path, int imageIndex, string originalPath)
        {
            TreeNode newNode = parentNodes.Add(path);
            newNode.ImageIndex = imageIndex;
            SetNodeTag(newNode);
            SetNodeColor(newNode);
            if ((int)RegistryIcons.KEY_ICON == imageIndex)
            {
                HandleKeyNode(newNode);
                return;
            }
            HandleValueNode(newNode, originalPath);
        }

        /// <summary>
        /// The empty child makes the tree draw an expand box for a key whose children have not been
        /// read yet. Expanding replaces it.
        /// </summary>
        private void HandleKeyNode(TreeNode keyNode)
        {
            keyNode.Nodes.Add(new TreeNode());
        }

        private void HandleValueNode(TreeNode valueNode, string originalPath)
        {
            SetNodeIcon(valueNode);
            SetNodeValueText(valueNode, originalPath);
        }

        /// <summary>
        /// An empty name is a key's default value. It is shown as DEFAULT_REGISTRY_VALUE_NAME,
        /// while originalPath keeps the empty name for reading the data. Invoke runs the node
        /// update on the UI thread, so this can be called from a worker thread; on the UI thread it
        /// runs at once. A key with an empty name keeps empty text.
        /// </summary>
        private void AddNodeToTree(TreeNodeCollection parentNodes, string path, int imageIndex)
        {
            string originalPath = path;
            if (path.Equals(""))
            {
                if (((int)RegistryIcons.VALUE_STRING_ICON == imageIndex) ||
                    ((int)RegistryIcons.VALUE_NUMBER_ICON == imageIndex) ||
                    ((int)RegistryIcons.OTHER_ICON == imageIndex))
                {
                    path = Resources.DEFAULT_REGISTRY_VALUE_NAME;
                }
            }

            Invoke((MethodInvoker)delegate
            {
                UpdateNodeGraphics(parentNodes, path, imageIndex, originalPath);
            });
        }

        private void RegistryExplorer_Shown(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Fills one key's children in this order: subkeys, string values, number values, other
        /// values. The string and number names are collected into listOfAddedValues first and
        /// passed to GetChildOtherValueNames together with the path.
        /// </summary>
        private void CreateChildNodes(TreeNode parent)
        {
            listOfAddedValues = new List<String>();
            string path = NodePath(parent);
            string[] valueNames = registryTree.GetChildStringValueNames(path);
            string[] valueNumberNames = registryTree.GetChildNumberValueNames(path);
            InitilizeListOfUsedValues(valueNames, valueNumberNames);
            AddChildRegistryNodes(parent, (int)RegistryIcons.KEY_ICON, registryTree.GetChildKeyNames(path));
            AddChildRegistryNodes(parent, (int)RegistryIcons.VALUE_STRING_ICON, valueNames);
            AddChildRegistryNodes(parent, (int)RegistryIcons.VALUE_NUMBER_ICON, valueNumberNames);
            AddChildRegistryNodes(parent, (int)RegistryIcons.OTHER_ICON, registryTree.GetChildOtherValueNames(path, listOfAddedValues));
        }

        private void InitilizeListOfUsedValues(string[] valueNames, string[] valueNumberNames)
        {
            AddToList(valueNames, listOfAddedValues);
            AddToList(valueNumberNames, listOfAddedValues);
        }

        /// <summary>
        /// Adds every item of the array to the list in order; duplicates are kept.
        /// </summary>
        private void AddToList(string[] arr, List<string> list)
        {
            foreach (string value in arr)
            {
                list.Add(value);
            }
        }

        private void AddChildRegistryNodes(TreeNode parent, int registryIcon, string[] regNames)
        {
            foreach (string val in regNames)
            {
                AddNodeToTree(parent.Nodes, val, registryIcon);
            }
        }

        /// <summary>
        /// A root node maps to SubkeyName. A value node maps to its parent key's Tag, because its
        /// own Tag ends with the value name; for example, a value under a key tagged "A\B" returns
        /// "A\B". A key node returns its own Tag.
        /// </summary>
        private string NodePath(TreeNode node)
        {
            if (node.Parent == null)
            {
                return registryTree.SubkeyName;
            }
            if (((int)RegistryIcons.VALUE_STRING_ICON == node.ImageIndex) ||
                ((int)RegistryIcons.VALUE_NUMBER_ICON == node.ImageIndex) ||
                ((int)RegistryIcons.OTHER_ICON == node.ImageIndex))
            {
                return (string)node.Parent.Tag;
            }
            return (string)node.Tag;
        }

        /// <summary>
        /// The URL is GOOGLE_SEARCH_START, then the node path with SubkeyName removed, then
        /// GOOGLE_SEARCH_REGISTRY and the key or value type text. UseShellExecute opens it with the
        /// system's default handler.
        /// </summary>
        private void googleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string google_link = Resources.GOOGLE_SEARCH_START + lastNodePath.Replace(registryTree.SubkeyName, "");
            ProcessStartInfo googleSearch = new ProcessStartInfo()
            {
                FileName = google_link + Resources.GOOGLE_SEARCH_REGISTRY + lastNodeTypeText,
                UseShellExecute = true
            };

            Process.Start(googleSearch);
        }

        /// <summary>
        /// The Clipboard must be used from an STA thread, so the copy runs on its own STA thread.
        /// Join waits for it, so the copy is done before the handler returns. Paths of hives loaded
        /// from a file are rewritten first.
        /// </summary>
        private void copyPathToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string normalizedLastNodePath = IsExistingHive() ? lastNodePath : CutFullPathOfUnExistingHivePath();
            Thread CopyThread = new Thread(() =>
            {
                Clipboard.SetData(DataFormats.Text, normalizedLastNodePath);
            });
            CopyThread.SetApartmentState(ApartmentState.STA);
            CopyThread.Start();
            CopyThread.Join();
        }

        /// <summary>
        /// Paths of hives loaded from a file start with REGISTRY_TREE_TEMP_KEY_FORMAT. Any other
        /// path counts as an existing hive and is copied as it is.
        /// </summary>
        private bool IsExistingHive()
        {
            return !lastNodePath.StartsWith(Resources.REGISTRY_TREE_TEMP_KEY_FORMAT);
        }

        /// <summary>
        /// Cuts the temporary prefix and as many more characters as registryPath has, then puts the
        /// hive name in front. Example: if registryPath has 10 characters and lastNodePath is the
        /// prefix, 10 characters and then "\Run", nodePath is "\Run".
        /// </summary>
        private string CutFullPathOfUnExistingHivePath()
        {
            string nodePath = lastNodePath.Substring(Resources.REGISTRY_TREE_TEMP_KEY_FORMAT.Length + registryPath.Length);
            return NameOfCurrentLoadedHive(FolderPathOfLoadedHive()) + nodePath;
        }

        /// <summary>
        /// Splits on underscores, drops empty parts and returns the last part; for example "x_y_z"
        /// gives "z".
        /// </summary>
        private string NameOfCurrentLoadedHive(string path)
        {
            string[] splittedHivePath = path.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
            return splittedHivePath[splittedHivePath.Length - 1];
        }

        private string FolderPathOfLoadedHive()
        {
            return lastNodePath.Substring(Resources.REGISTRY_TREE_TEMP_KEY_FORMAT.Length);
        }

        /// <summary>
        /// Keys are bold black, string and number values are regular black, other values are
        /// regular gray. Any other index, such as a placeholder node's, gets gray strikeout. Every
        /// case sets a white background, which also clears a drag highlight.
        /// </summary>
        private void SetNodeColor(TreeNode node)
        {
            switch (node.ImageIndex)
            {
                case (int)RegistryIcons.KEY_ICON:
                    node.ForeColor = Color.Black;
                    node.BackColor = Color.White;
                    node.NodeFont = new Font(treeView.Font, FontStyle.Bold);
                    node.Text = node.Text;
                    break;

                case (int)RegistryIcons.VALUE_STRING_ICON:
                case (int)RegistryIcons.VALUE_NUMBER_ICON:
                    node.ForeColor = Color.Black;
                    node.BackColor = Color.White;
                    node.NodeFont = new Font(treeView.Font, FontStyle.Regular);
                    break;

                case (int)RegistryIcons.OTHER_ICON:
                    node.ForeColor = Color.Gray;
                    node.BackColor = Color.White;
                    node.NodeFont = new Font(treeView.Font, FontStyle.Regular);
                    break;

                default:
                    node.ForeColor = Color.Gray;
                    node.BackColor = Color.White;
                    node.NodeFont = new Font(treeView.Font, FontStyle.Strikeout);
                    break;
            }
        }
        #endregion

        #region prune
        private void pruneFromTreeMenuItem1_Click(object sender, EventArgs e)
        {
            DeleteFromRegistryAndTree();
        }

        /// <summary>
        /// Keys and string or number values are deleted from the registry. Other values are only
        /// removed from the tree. Every selected node is removed from the view.
        /// </summary>
        private void DeleteFromRegistryAndTree()
        {
            if (treeView.SelectedNode == null)
            {
                return;
            }
            switch (treeView.SelectedNode.ImageIndex)
            {
                case (int)RegistryIcons.KEY_ICON:
                    registryTree.DeleteKey(NodePath(treeView.SelectedNode));
                    break;

                case (int)RegistryIcons.VALUE_STRING_ICON:
                case (int)RegistryIcons.VALUE_NUMBER_ICON:
                    // A value node's text can include its data, so GetValueNameWithoutValue turns
                    // it back into the bare name.
                    registryTree.DeleteValue(NodePath(treeView.SelectedNode), RegistryTree.GetValueNameWithoutValue(treeView.SelectedNode.Text));
                    break;
            }
            treeView.SelectedNode.Remove();
        }

        #endregion

        #region Context Menu
        /// <summary>
        /// Captures the selected node's path and type when the menu opens; the menu handlers use
        /// these captured values. The caller must make sure a node is selected.
        /// </summary>
        private void HandleContextMenuShow(Point ptLocation)
        {
            lastNodePath = NodePath(treeView.SelectedNode);
            lastNodeTypeText = (treeView.SelectedNode.ImageIndex == 0) ? Resources.GOOGLE_SEARCH_KEY_TYPE : Resources.GOOGLE_SEARCH_VALUE_TYPE;
            nodeMenu.Show(treeView, ptLocation);
        }

        #endregion

        #region register metadata handling

        /// <summary>
        /// Chooses an editor form by the value's registry type. The DWORD, QWORD, string and
        /// multi-string editors also get the node and SetNodeValueText, so they can update the
        /// node's text; the binary editor gets neither. An unsupported type shows a warning and
        /// opens no editor.
        /// </summary>
        private void HandleRegistryData(TreeNode node)
        {
            string kpath = NodePath(node);
            string value = RegistryTree.GetValueNameWithoutValue(node.Text);
            Win32Defs.RegValueType type = registryTree.GetValueType(kpath, value);
            Form editor = null;
            switch (type)
            {
                case Win32Defs.RegValueType.REG_BINARY:
                    editor = new RegistryValueBinaryEdit(registryTree, kpath, value, this);
                    break;

                case Win32Defs.RegValueType.REG_DWORD:
                    editor = new RegistryValueDwordEdit(registryTree, kpath, value, node,
                        SetNodeValueText, this);
                    break;

                case Win32Defs.RegValueType.REG_QWORD:
                    editor = new RegistryValueQwordEdit(registryTree, kpath, value, node,
                        SetNodeValueText, this);
                    break;

                case Win32Defs.RegValueType.REG_SZ:
                case Win32Defs.RegValueType.REG_EXPAND_SZ:
                    editor = new RegistryValueStringEdit(registryTree, kpath, value, node,
                        SetNodeValueText, this);
                    break;

                case Win32Defs.RegValueType.REG_MULTI_SZ:
                    editor = new RegistryValueMultiStringEdit(registryTree, kpath, value, node,
                        SetNodeValueText, this);
                    break;

                default:
                    MessageBox.Show(string.Format(Resources.UNSUPPORTED_VALUE_TYPE_ERROR_FORMAT, type),
                                    Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
            };

            LoadEditorFormIfNeeded(editor);
        }

        /// <summary>
        /// The editor is shown without blocking and this form is disabled. Nothing here enables
        /// this form again; each editor receives this form in its constructor. If Show throws, the
        /// error is logged and shown.
        /// </summary>
        private void LoadEditorFormIfNeeded(Form editor)
        {
            if (null == editor)
            {
                return;
            }

            try
            {
                editor.Show();
                Enabled = false;
            }
            catch (Exception ex)
            {
                logger.WarnFormat("HandleRegistryData exception: {0}", ex.Message);
                MessageBox.Show(string.Format(Resources.LOAD_EDITOR_ERROR_FORMAT, ex.Message),
                                Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region  calls from context menu and mouse

        /// <summary>
        /// The mouse coordinates come from the tree, so GetNodeAt uses them directly. Any button
        /// selects the node under the cursor. The right button opens the context menu at the click
        /// point. Any other button on a value node sets its selected and state images to its normal
        /// icon.
        /// </summary>
        private void treeView_MouseUp(object sender, MouseEventArgs e)
        {
            Point ptLocation = new Point(e.X, e.Y);
            treeView.PointToClient(ptLocation);
            treeView.SelectedNode = treeView.GetNodeAt(ptLocation);
            if (null == treeView.SelectedNode)
            {
                return;
            }
            if (MouseButtons.Right == e.Button)
            {
                HandleContextMenuShow(e.Location);
                return;
            }
            switch (treeView.SelectedNode.ImageIndex)
            {
                case (int)RegistryIcons.VALUE_STRING_ICON:
                case (int)RegistryIcons.VALUE_NUMBER_ICON:
                case (int)RegistryIcons.OTHER_ICON:
                    SetNodeIcon(treeView.SelectedNode);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Right double-clicks are ignored. String and number values open an editor, other values
        /// show an error, and keys rebuild their children.
        /// </summary>
        private void treeView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Point ptLocation = new Point(e.X, e.Y);
            treeView.PointToClient(ptLocation);
            treeView.SelectedNode = treeView.GetNodeAt(ptLocation);
            if (null == treeView.SelectedNode || (MouseButtons.Right == e.Button))
            {
                return;
            }
            if (((int)RegistryIcons.VALUE_STRING_ICON == treeView.SelectedNode.ImageIndex) ||
                ((int)RegistryIcons.VALUE_NUMBER_ICON == treeView.SelectedNode.ImageIndex))
            {
                HandleRegistryData(treeView.SelectedNode);
                return;
            }
            if ((int)RegistryIcons.OTHER_ICON == treeView.SelectedNode.ImageIndex)
            {
                MessageBox.Show("RegistryExplorer isn't handling this type of value.", Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            CreateNewChildNodes(treeView.SelectedNode);
        }

        /// <summary>
        /// BeginUpdate and EndUpdate stop the tree from repainting while the children are cleared
        /// and read again.
        /// </summary>
        private void CreateNewChildNodes(TreeNode node)
        {
            SetBusyState(true);
            treeView.BeginUpdate();
            node.Nodes.Clear();
            CreateChildNodes(node);
            treeView.EndUpdate();
            SetBusyState(false);
        }

        /// <summary>
        /// Builds the text "name, delimiter, data". Keys and other values keep their text. An empty
        /// name is shown as the default value name. DWORD and QWORD data use the current culture;
        /// binary and multi-string data show an ellipsis; an unlisted type shows the name alone.
        /// valueName is the name used to read the data, while node.Text supplies only the shown
        /// name.
        /// </summary>
        private void SetNodeValueText(TreeNode node, string valueName)
        {
            if ((int)RegistryIcons.KEY_ICON == node.ImageIndex || (int)RegistryIcons.OTHER_ICON == node.ImageIndex)
            {
                return;
            }
            string keyPath = NodePath(node);
            string newText = RegistryTree.GetValueNameWithoutValue(node.Text);
            if ("" == newText)
            {
                newText = Resources.DEFAULT_REGISTRY_VALUE_NAME;
            }
            var valueType = registryTree.GetValueType(keyPath, valueName);
            switch (valueType)
            {
                case Win32Defs.RegValueType.REG_DWORD:
                    newText += Resources.VALUE_CAPTION_DELIMITER +
                        registryTree.GetDwordValue(keyPath, valueName).ToString(Thread.CurrentThread.CurrentCulture);
                    break;

                case Win32Defs.RegValueType.REG_QWORD:
                    newText += Resources.VALUE_CAPTION_DELIMITER +
                        registryTree.GetQwordValue(keyPath, valueName).ToString(Thread.CurrentThread.CurrentCulture);
                    break;

                case Win32Defs.RegValueType.REG_SZ:
                case Win32Defs.RegValueType.REG_EXPAND_SZ:
                    newText += Resources.VALUE_CAPTION_DELIMITER + registryTree.GetStringValue(keyPath, valueName);
                    break;

                case Win32Defs.RegValueType.REG_BINARY:
                case Win32Defs.RegValueType.REG_MULTI_SZ:
                    newText += Resources.VALUE_CAPTION_DELIMITER + Resources.ELIPSIS;
                    break;
            }
            node.Text = newText;
        }

        /// <summary>
        /// The icon stays the same when the node is selected.
        /// </summary>
        private static void SetNodeIcon(TreeNode node)
        {
            node.SelectedImageIndex = node.ImageIndex;
            node.StateImageIndex = node.ImageIndex;
        }

        /// <summary>
        /// A root node gets SubkeyName. Any other node gets its parent's Tag, PATH_DELIMITER and
        /// its own bare name; for example, parent "R" and child "Run" give "R", the delimiter, then
        /// "Run".
        /// </summary>
        private void SetNodeTag(TreeNode treeNode)
        {
            if (treeNode.Parent == null)
            {
                treeNode.Tag = registryTree.SubkeyName;
                return;
            }
            treeNode.Tag = treeNode.Parent.Tag + Resources.PATH_DELIMITER + RegistryTree.GetValueNameWithoutValue(treeNode.Text);
        }

        /// <summary>
        /// Reacts only when e.Action is Collapse. It drops the loaded children and puts the
        /// placeholder back, so the next expand reads the key again.
        /// </summary>
        private void treeView_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            if (TreeViewAction.Collapse != e.Action)
            {
                return;
            }
            treeView.SelectedNode = e.Node;
            if (null == treeView.SelectedNode)
            {
                return;
            }
            treeView.SelectedNode.Nodes.Clear();
            HandleKeyNode(treeView.SelectedNode);
        }

        /// <summary>
        /// Reacts only when e.Action is Expand. It rebuilds the children before the node opens.
        /// </summary>
        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (TreeViewAction.Expand != e.Action)
            {
                return;
            }
            treeView.SelectedNode = e.Node;
            if (null == treeView.SelectedNode)
            {
                return;
            }
            CreateNewChildNodes(treeView.SelectedNode);
        }
        #endregion

        #region KeyActions
        /// <summary>
        /// Lets other code make the tree ignore its next KeyUp.
        /// </summary>
        public void IgnoreNextKey()
        {
            ignoreNextKey = true;
        }

        /// <summary>
        /// Right on a key reloads its children, and the tree's own handling does the expanding.
        /// Return on a key reloads and expands it; on a value it opens an editor. Delete prunes,
        /// the Apps key opens the menu at the node, F5 refreshes, F3 goes to the next search result
        /// and Shift+F3 to the previous one. SuppressKeyPress is set for every key, handled or not.
        /// </summary>
        private void treeView_KeyUp(object sender, KeyEventArgs e)
        {
            if (ignoreNextKey)
            {
                ignoreNextKey = false;
                return;
            }
            switch (e.KeyCode)
            {
                case Keys.Right:
                    if ((null != treeView.SelectedNode) && ((int)RegistryIcons.KEY_ICON == treeView.SelectedNode.ImageIndex))
                    {
                        CreateNewChildNodes(treeView.SelectedNode);
                    }
                    break;

                case Keys.Return:
                    if (treeView.SelectedNode == null)
                    {
                        break;
                    }
                    if ((int)RegistryIcons.KEY_ICON == treeView.SelectedNode.ImageIndex)
                    {
                        CreateNewChildNodes(treeView.SelectedNode);
                        treeView.SelectedNode.Expand();
                        break;
                    }
                    if (null == treeView.SelectedNode)
                    {
                        break;
                    }
                    HandleRegistryData(treeView.SelectedNode);
                    break;

                case Keys.Delete:
                    DeleteFromRegistryAndTree();
                    break;

                case Keys.Apps:
                    if (null == treeView.SelectedNode)
                    {
                        break;
                    }
                    HandleContextMenuShow(treeView.SelectedNode.Bounds.Location);
                    break;

                case Keys.F5:
                    HandleF5Pressed();
                    break;

                case Keys.F3:
                    HandleF3Pressed(e.Shift);
                    break;
            }
            e.SuppressKeyPress = true;
        }

        private void HandleF5Pressed()
        {
            if (IsHiveLoaded())
            {
                RefreshTreeView();
            }
        }

        /// <summary>
        /// BeginUpdate here is matched by the EndUpdate at the end of RefreshGUI. When called on
        /// the UI thread, Invoke runs the refresh at once.
        /// </summary>
        private void RefreshTreeView()
        {
            treeView.BeginUpdate();
            Invoke(new DelegateRefreshGUI(RefreshTreeViewFromRootNode));
        }

        /// <summary>
        /// Records the expanded paths under the root, then collapses the root and opens those paths
        /// again.
        /// </summary>
        private void RefreshTreeViewFromRootNode()
        {
            openNodeList = new List<string>();
            var root = FindRootNode(treeView.SelectedNode);
            FindOpenKeys(root, root.Text);
            RefreshGUI(root);
        }

        /// <summary>
        /// Goes depth-first and descends only into expanded nodes, so every recorded path belongs
        /// to an open node. Paths are joined from node texts with PathUtils.FullPath, starting from
        /// the root's text.
        /// </summary>
        private void FindOpenKeys(TreeNode node, string path)
        {
            if (node.IsExpanded)
            {
                openNodeList.Add(path);
                foreach (TreeNode child in node.Nodes)
                {
                    var newFullPath = PathUtils.FullPath(path, child.Text);
                    FindOpenKeys(child, newFullPath);
                }
            }
        }

        /// <summary>
        /// Walks up to the top ancestor. With no selection it uses TopNode instead.
        /// </summary>
        private TreeNode FindRootNode(TreeNode treeNode)
        {
            if (treeNode == null)
            {
                return treeView.TopNode;
            }

            while (treeNode.Parent != null)
            {
                treeNode = treeNode.Parent;
            }
            return treeNode;
        }

        private bool IsHiveLoaded()
        {
            return (treeView != null && registryTree != null);
        }

        /// <summary>
        /// Does nothing until a search has produced a result list. A true flag (Shift) steps
        /// backward.
        /// </summary>
        private void HandleF3Pressed(bool SearchUpOrDownFlag)
        {
            if (IsHiveLoaded() && SearchedLogicWasExecuted())
            {
                ContinueSearchFromLastPoint(SearchUpOrDownFlag);
            }
        }
        #endregion

        #region button actions

        /// <summary>
        /// Loads by hive name; the constructor gets true, the existing-hive flag.
        /// </summary>
        private void hKLMToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoadExistingHive("software");
        }

        private void hKLMSystemToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoadExistingHive("System");
        }

        /// <summary>
        /// The search controls are shown before the load, so they stay visible even if the load
        /// fails. Errors are handled as in HandleSingleRegHiveFileDrop.
        /// </summary>
        private void LoadExistingHive(string hive)
        {
            try
            {
                ShowSearchOption();
                UnloadRegistryHiveIfNeeded();
                BuildTreeFromExistingHive(hive);
            }
            catch (Win32Exception w32e)
            {
                HandleLoadHiveWin32Exception(w32e);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("LoadExistingHive exception: {0}", ex.Message);
                MessageBox.Show(ex.Message, Resources.ERROR_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The hive name becomes registryPath, the window title, the root node's text and the
        /// search root.
        /// </summary>
        private void BuildTreeFromExistingHive(string hive)
        {
            SetBusyState(true);
            logger.DebugFormat("Loading registry explorer for existing hive {0}", hive);
            Text = hive;
            registryPath = hive;
            registryTree = new RegistryTree(hive, new RegistryTree.BlockingThreadOperationFunc(BlockingThreadOperation), true);
            BuildTree();
            SetBusyState(false);
        }

        private void RegistryExplorer_Paint(object sender, PaintEventArgs e)
        {
            SetBusyState(false);
        }
        #endregion

        #region search related functions

        /// <summary>
        /// Empty text is ignored. The button stays disabled until the search thread enables it
        /// again.
        /// </summary>
        private void searchButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(searchText.Text))
            {
                return;
            }
            searchButton.Enabled = false;
            toolStripStatusLabel1.Text = "Searching";
            HandleSearch(registryPath, searchText.Text);
        }

        /// <summary>
        /// Moves one result forward or backward. At either end the move returns a default struct
        /// whose fullPath is null, so the tree does not move. The status shows the position counted
        /// from 1; for example, spot 2 of 5 shows "Showing 3 out of 5 results."
        /// </summary>
        private void ContinueSearchFromLastPoint(bool isSearchBackWord)
        {
            var selectedResult = isSearchBackWord ? GoToPrevSearchFound() : GoToNextSearchFound();
            string resultFullPath = selectedResult.fullPath;
            if (resultFullPath != null)
            {
                Invoke(new DelegateExpandTreeToPath(ExpandTreeToPath), resultFullPath);
            }
            toolStripStatusLabel1.Text = string.Format("Showing {0} out of {1} results.", currentSearchSpot + 1, resultsFromSearch.Count);
        }

        /// <summary>
        /// Forgets the previous results and remembers the new text, starting again at the first
        /// result.
        /// </summary>
        private void ResetSearch(string currentSearchText)
        {
            resultsFromSearch = null;
            lastSearchText = currentSearchText;
            currentSearchSpot = 0;
        }

        /// <summary>
        /// New text, or no earlier results, starts a full search on a worker thread. The same text
        /// again only moves to the next result. Either way the work runs on a separate thread, and
        /// UI changes go through Invoke.
        /// </summary>
        private void HandleSearch(string registryPath, string searchText)
        {
            if (lastSearchText != searchText || !SearchedLogicWasExecuted())
            {
                threadForUpdateGUI = new Thread(() => HandleNewSearchByThread(registryPath, searchText));
            }
            else
            {
                threadForUpdateGUI = new Thread(() =>
                {
                    Invoke((MethodInvoker)delegate
                    {
                        ContinueSearchFromLastPoint(false);
                        searchButton.Enabled = true;
                    });
                });
            }
            threadForUpdateGUI.Start();
        }

        /// <summary>
        /// SearchInRegistry runs on the worker thread, and every UI change happens inside Invoke. A
        /// non-null result list selects the first result and reports the count; a null result
        /// reports that nothing was found.
        /// </summary>
        private void HandleNewSearchByThread(string registryPath, string searchText)
        {
            var foundResults = registryTree.SearchInRegistry(registryPath, searchText);
            Invoke((MethodInvoker)delegate
            {
                ResetSearch(searchText);
                resultsFromSearch = foundResults;
                if (SearchedLogicWasExecuted())
                {
                    ExpandTreeToPath(resultsFromSearch[0].fullPath);
                    toolStripStatusLabel1.Text = string.Format("Search query found {0} file(s)", resultsFromSearch.Count);
                    searchButton.Enabled = true;
                    return;
                }
                toolStripStatusLabel1.Text = "Text not found in registry";
                searchButton.Enabled = true;
            });
        }

        /// <summary>
        /// Splits the path on backslashes and expands the child with the same name at each level,
        /// ignoring case. HandleValuePath then uses currentSearchSpot to select the value, so the
        /// caller must set the result position first.
        /// </summary>
        private void ExpandTreeToPath(string path)
        {
            string[] allParts = path.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            var currentCollection = treeView.Nodes;
            foreach (var part in allParts)
            {
                currentCollection = ExpandNodeInCollection(currentCollection, part);
            }
            HandleValuePath(currentCollection);
            treeView.Focus();
        }

        /// <summary>
        /// The root's text can contain backslashes, for example a file path, so the root is matched
        /// by prefix and cut off before the rest is split. The walk stops at the first part with no
        /// matching node.
        /// </summary>
        private void ExpandTreeToPathForRefresh(string path)
        {
            var currentCollection = treeView.Nodes;
            foreach (TreeNode rootNode in treeView.Nodes)
            {
                if (path.StartsWith(rootNode.Text, StringComparison.OrdinalIgnoreCase))
                {
                    currentCollection = ExpandNodeInCollection(currentCollection, rootNode.Text);
                    path = path.Substring(rootNode.Text.Length);
                    break;
                }
            }
            string[] allParts = path.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in allParts)
            {
                if (currentCollection == null)
                {
                    return;
                }
                currentCollection = ExpandNodeInCollection(currentCollection, part);
            }
        }

        /// <summary>
        /// Collapses the root and opens each saved path again; opening reloads children, so they
        /// show current registry data. EndUpdate ends the update started in RefreshTreeView.
        /// </summary>
        private void RefreshGUI(TreeNode root)
        {
            root.Collapse();
            foreach (var singleNode in openNodeList)
            {
                ExpandTreeToPathForRefresh(singleNode);
            }
            treeView.Focus();
            treeView.EndUpdate();
        }

        /// <summary>
        /// Expands and selects the first child whose text equals the name, ignoring case, and
        /// returns its children. Returns null when none matches.
        /// </summary>
        private TreeNodeCollection ExpandNodeInCollection(TreeNodeCollection currentCollection, string nodeToExpand)
        {
            foreach (TreeNode subKey in currentCollection)
            {
                if (subKey.Text.Equals(nodeToExpand, StringComparison.OrdinalIgnoreCase))
                {
                    subKey.Expand();
                    treeView.SelectedNode = subKey;
                    return subKey.Nodes;
                }
            }
            return null;
        }

        /// <summary>
        /// Value node texts include their data, so the match is a substring match, ignoring case,
        /// and the first matching node is selected. For example, "Path" also matches "ClassPath" if
        /// that node comes first.
        /// </summary>
        private void SelectSpecificValue(TreeNodeCollection currentCollection, string nodeToExpand)
        {
            foreach (TreeNode subKey in currentCollection)
            {
                if ((subKey.Text.IndexOf(nodeToExpand, StringComparison.OrdinalIgnoreCase) != -1))
                {
                    treeView.SelectedNode = subKey;
                    break;
                }
            }
        }

        /// <summary>
        /// Key results need nothing more, since the walk already selected the key. Value results
        /// also select the value under it.
        /// </summary>
        private void HandleValuePath(TreeNodeCollection currentCollection)
        {
            RegistryType type = resultsFromSearch[currentSearchSpot].type;
            string item = resultsFromSearch[currentSearchSpot].valueName;
            if (type != RegistryType.Key)
            {
                SelectSpecificValue(currentCollection, item);
            }
        }

        private void ShowSearchOption()
        {
            searchButton.Visible = true;
            searchText.Visible = true;
        }

        /// <summary>
        /// At the last result, returns an empty struct and keeps the position.
        /// </summary>
        private RegistrySearchResultStruct GoToNextSearchFound()
        {
            if (ReachedLastItemInSearchList())
            {
                return new RegistrySearchResultStruct();
            }
            currentSearchSpot++;
            return resultsFromSearch[currentSearchSpot];
        }

        /// <summary>
        /// At the first result, returns an empty struct and keeps the position.
        /// </summary>
        private RegistrySearchResultStruct GoToPrevSearchFound()
        {
            if (ReachedFirstItemInSearchList())
            {
                return new RegistrySearchResultStruct();
            }
            currentSearchSpot--;
            return resultsFromSearch[currentSearchSpot];
        }

        /// <summary>
        /// AutoUpgradeEnabled set to false gives the older dialog style. Cancel or an empty file
        /// name does nothing.
        /// </summary>
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.AutoUpgradeEnabled = false;
            DialogResult hiveToLoad = ofd.ShowDialog();
            if (hiveToLoad != DialogResult.OK)
            {
                return;
            }
            string filePath = ofd.FileName;
            if (String.IsNullOrEmpty(filePath))
            {
                return;
            }

            HandleSingleRegHiveFileDrop(filePath);
        }

        /// <summary>
        /// True when the position is at the last index of the result list.
        /// </summary>
        private bool ReachedLastItemInSearchList()
        {
            return currentSearchSpot == resultsFromSearch.Count - 1;
        }

        private bool ReachedFirstItemInSearchList()
        {
            return currentSearchSpot == 0;
        }

        /// <summary>
        /// Enter in the search box acts like the Find button.
        /// </summary>
        private void searchText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                searchButton_Click(sender, e);
            }
        }

        /// <summary>
        /// True once any search has stored a result list, even an empty one.
        /// </summary>
        private bool SearchedLogicWasExecuted()
        {
            return (resultsFromSearch != null);
        }
        #endregion

        #region hives loading functions imps
        /// <summary>
        /// These fixed paths load through the same route as a dropped file.
        /// </summary>
        private void cDriveSoftwareHive(object sender, EventArgs e)
        {
            HandleSingleRegHiveFileDrop("C:\\Windows\\System32\\config\\Software");
        }

        private void cDriveSystemHive(object sender, EventArgs e)
        {
            HandleSingleRegHiveFileDrop("C:\\Windows\\System32\\config\\SYSTEM");
        }

        private void cDriveScratchpadSoftwareHive(object sender, EventArgs e)
        {
            HandleSingleRegHiveFileDrop("C:\\Ralsalia Volume Information\\Scratchpad\\c\\windows\\system32\\config\\Software");
        }

        private void cDriveScratchpadSystemHive(object sender, EventArgs e)
        {
            HandleSingleRegHiveFileDrop("C:\\Ralsalia Volume Information\\Scratchpad\\c\\windows\\system32\\config\\SYSTEM");
        }
        #endregion
    }
}
