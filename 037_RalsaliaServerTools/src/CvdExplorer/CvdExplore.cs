/*
 * Browses the files of a CVD kept in a server directory and copies chosen files or directories
 * into a local output folder. Settings come from a mapped config file, and a server dir is
 * accepted only if it holds a NonSis subdirectory. Entering a numeric CVD ID mounts its volume,
 * reads the binary manifest and builds a tree whose nodes carry NodeData sharing one RootData with
 * the file openers and config. Picking an archived version rebuilds the tree from an archive
 * opener. Extraction runs on a worker thread guarded by the extracting flag, reporting byte
 * progress through ExtractionStatus, which the UI thread reads via BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.CvdExplorer
{
    [PublicTool]
    public partial class CvdExplore : Form
    {
        /// <summary>
        /// Placeholder text in the CVD ID box; the focus handlers compare against it to clear and
        /// restore it.
        /// </summary>
        private const String SelectCvdTextBoxHeader = "Enter CVD ID";

        /// <summary>
        /// Read relative to the current directory, so the settings file sits beside wherever the
        /// tool is started from.
        /// </summary>
        private const String ConfigFileName = "CvdExplorer.config";
        private readonly Configuration appConfig;

        private CvdExploreConfig config;
        /// <summary>
        /// True from SetExtractMode until StopExtractMode; while set, menu, key and mouse handlers
        /// that would start or reconfigure work return early, so only one extraction uses
        /// currentExtractionStatus at a time.
        /// </summary>
        private Boolean extracting;
        /// <summary>
        /// Set only while PrepareServer runs, so the GotFocus handler triggered by its Focus() call
        /// skips the SIS check.
        /// </summary>
        private Boolean preparingServer;
        /// <summary>
        /// Decides which hints DisplayHints shows; set true by a successful PrepareServer and false
        /// when the focus check finds no NonSis dir.
        /// </summary>
        private Boolean serverDirValid;

        public CvdExplore()
        {
            InitializeComponent();

            var fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = ConfigFileName;
            // A missing or unreadable section, or one of another type, falls back to a freshly
            // saved default section, so config is never null by the time PrepareServer reads
            // DefaultVolumeDir below.
            appConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            var section = appConfig.GetSection("CvdExplore");
            if (section == null)
            {
                WriteDefaultConfig();
            }
            else
            {
                config = section as CvdExploreConfig;
                if (config == null)
                {
                    WriteDefaultConfig();
                }
            }

            PrepareServer(config.DefaultVolumeDir);
            DisplayHints();
        }

        /// <summary>
        /// Fills the empty tree with error-icon hint nodes (index 5 in the image list); used at
        /// start-up and after a failed CVD load clears the tree.
        /// </summary>
        private void DisplayHints()
        {
            if (!serverDirValid)
            {
                var noServerAlert = fileView.Nodes.Add("Set SIS location in the server menu above");
                noServerAlert.ImageIndex = 5;
                noServerAlert.SelectedImageIndex = 5;

                var noCvdAlert = fileView.Nodes.Add("And only then enter a CVD ID in the textbox above");
                noCvdAlert.ImageIndex = 5;
                noCvdAlert.SelectedImageIndex = 5;
            }
            else
            {
                var noCvdAlert = fileView.Nodes.Add("Enter a CVD ID in the textbox above");
                noCvdAlert.ImageIndex = 5;
                noCvdAlert.SelectedImageIndex = 5;
            }
        }
        
        public static void Main(String[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CvdExplore());
        }

        private void quitToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stores the chosen folder and saves the config file; NodeData.RootPath reads OutputDir on
        /// each call, so later extractions, even from an already loaded tree, use the new folder.
        /// </summary>
        private void setOutputDirToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (extracting)
            {
                MessageBox.Show("Can't set the output dir while extracting.");
                return;
            }
            var folderDialog = new FolderBrowser();
            folderDialog.StartLocation = FolderBrowser.FolderId.Desktop;
            // Path.Combine returns OutputDir unchanged when it is absolute, so this only prefixes
            // the current directory for the relative default.
            folderDialog.SelectedDir = Path.Combine(Environment.CurrentDirectory, config.OutputDir);
            folderDialog.NoNewFolderButton = false;
            if (folderDialog.ShowDialog() != DialogResult.OK)
                return;

            config.OutputDir = folderDialog.SelectedDir;
            appConfig.Save();
        }

        /// <summary>
        /// The chosen dir is checked by PrepareServer before it is stored, so a rejected dir is
        /// never saved as DefaultVolumeDir.
        /// </summary>
        private void setServerDirToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (extracting)
            {
                MessageBox.Show("Can't set the server dir while extracting.");
                return;
            }
            var folderDialog = new FolderBrowser();
            folderDialog.StartLocation = FolderBrowser.FolderId.Desktop;
            folderDialog.SelectedDir = config.DefaultVolumeDir;
            if (folderDialog.ShowDialog() != DialogResult.OK)
                return;

            if (!PrepareServer(folderDialog.SelectedDir))
            {
                MessageBox.Show("The selected dir doesn't seem to be a server working directory...",
                                "Error loading serverDir", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            config.DefaultVolumeDir = folderDialog.SelectedDir;
            appConfig.Save();
        }

        private void fileView_NodeMouseDoubleClick(Object sender, TreeNodeMouseClickEventArgs e)
        {
            if (extracting)
                return;

            // The root CVD node has no parent and is not opened; OpenFile itself ignores anything
            // that is not a file.
            if (e.Node.Parent != null)
                OpenFile(e.Node);
        }

        private void fileView_KeyUp(Object sender, KeyEventArgs e)
        {
            if (fileView.SelectedNode == null)
                return;

            // Keys.Apps is the context-menu key; the menu is shown at the centre of the selected
            // node, for example bounds at (20,40) of size 80x16 give (60,48).
            if (e.KeyCode == Keys.Apps)
            {
                // The root node gets no context menu, matching the right-click handler.
                if (fileView.SelectedNode.Parent == null)
                    return;
                
                var data = (NodeData) fileView.SelectedNode.Tag;
                var selectedPoint = fileView.SelectedNode.Bounds.Location;
                selectedPoint.X += fileView.SelectedNode.Bounds.Width/2;
                selectedPoint.Y += fileView.SelectedNode.Bounds.Height/2;

                if (data.NodeType == EntryType.File)
                    fileContextMenuStrip.Show(fileView, selectedPoint);
                else
                    directoryContextMenuStrip.Show(fileView, selectedPoint);

                e.Handled = true;
            }
        }

        private void fileView_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (extracting)
                return;

            if (fileView.SelectedNode == null)
                return;

            // Enter opens the selected non-root node the same way a double-click does.
            if (e.KeyChar == '\r')
                if (fileView.SelectedNode.Parent != null)
                {
                    OpenFile(fileView.SelectedNode);
                    e.Handled = true;
                }
        }

        private void fileView_NodeMouseClick(Object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            // The node is selected before the menu shows because every context menu handler acts
            // on fileView.SelectedNode.
            fileView.SelectedNode = e.Node;

            if (e.Node.Parent == null)
                return;

            var data = (NodeData) e.Node.Tag;

            if (data.NodeType == EntryType.File)
                fileContextMenuStrip.Show(fileView, e.Location);
            else
                directoryContextMenuStrip.Show(fileView, e.Location);
        }

        /// <summary>
        /// Switches directory nodes to the open-folder image (index 2) and back to the closed one
        /// (index 1) on collapse.
        /// </summary>
        private void fileView_AfterExpand(Object sender, TreeViewEventArgs e)
        {
            SetDirImage(e.Node, 2);
        }

        private void fileView_AfterCollapse(Object sender, TreeViewEventArgs e)
        {
            SetDirImage(e.Node, 1);
        }

        private void FileOpenToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (extracting)
                return;

            OpenFile(fileView.SelectedNode);
        }

        /// <summary>
        /// Only file nodes start an extraction; the worker thread gets the node's NodeData and
        /// clears the extracting flag through ExtractFile or ExtractionFailed when it ends.
        /// </summary>
        private void FileExtractToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (extracting)
                return;

            var cvdNode = fileView.SelectedNode;
            var fileData = (NodeData) cvdNode.Tag;
            if (fileData.NodeType == EntryType.File)
            {
                ShowCleanProgress();
                toolStripStatusLabel.Text = "Extracting file...";
                SetExtractMode();
                var extractFile = new Thread(StartExtractFile);
                extractFile.Start(fileData);
            }
        }

        private void FileSaveAsToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (extracting)
                return;

            MessageBox.Show("Sorry, not implemented yet...");
        }

        private void FilePropertiesToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            ShowNodeProperties();
        }

        /// <summary>
        /// Runs ExtractDir on a worker thread with the selected tree node; SetExtractMode first so
        /// no second extraction can start meanwhile.
        /// </summary>
        private void DirExtractToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (extracting)
                return;

            ShowCleanProgress();
            toolStripStatusLabel.Text = "Extracting dir...";
            SetExtractMode();
            var extractDir = new Thread(ExtractDir);
            extractDir.Start(fileView.SelectedNode);
        }

        private void DirExtractToToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            if (extracting)
                return;

            MessageBox.Show("Sorry, not implemented yet...");
        }

        private void DirPropertiesToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            ShowNodeProperties();
        }

        /// <summary>
        /// Shows the type, attributes and local-time timestamps of the selected node in a message
        /// box.
        /// </summary>
        private void ShowNodeProperties()
        {
            var volumeNode = fileView.SelectedNode;
            var volumeData = (NodeData) volumeNode.Tag;

            var sb = new StringBuilder();
            if (volumeData.NodeType == EntryType.File)
                sb.Append("File attributes: ");
            else if (volumeData.NodeType == EntryType.Directory)
                sb.Append("Directory attributes: ");
            else if (volumeData.NodeType == EntryType.Volume)
                sb.Append("Volume attributes: ");
            else
                sb.Append("Attributes: ");
            sb.AppendLine(volumeData.Attributes.ToString());
            sb.Append("Creation time: ").AppendLine(FileTimeToDateTime(volumeData.CreateTime).ToLocalTime().ToString());
            sb.Append("Modification time: ").AppendLine(FileTimeToDateTime(volumeData.ModifyTime).ToLocalTime().ToString());

            MessageBox.Show(sb.ToString());
        }

        /// <summary>
        /// Joins the two 32-bit halves of a FILETIME into one 64-bit tick count. The low part is
        /// cast to uint first so a negative int does not sign-extend and wipe the high bits: high 1
        /// and low -1 give 0x1FFFFFFFF.
        /// </summary>
        private static  DateTime FileTimeToDateTime(FILETIME time)
        {
            ulong fileTimeLong = (ulong) time.dwHighDateTime << 32;
            fileTimeLong |= (uint) time.dwLowDateTime;
            return DateTime.SpecifyKind(DateTime.FromFileTimeUtc((long) fileTimeLong), DateTimeKind.Utc);
        }

        /// <summary>
        /// Adds a section holding the property defaults and forces a full save so the file is
        /// written even when nothing differs from the defaults.
        /// </summary>
        private void WriteDefaultConfig()
        {
            config = new CvdExploreConfig();
            appConfig.Sections.Add("CvdExplore", config);
            config.SectionInformation.ForceSave = true;
            appConfig.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// Accepts serverPath only if it contains a NonSis directory; on success enables the CVD
        /// controls, resets the placeholder and focuses the text box. Returns whether the dir was
        /// accepted.
        /// </summary>
        private Boolean PrepareServer(String serverPath)
        {
            preparingServer = true;

            if (!Directory.Exists(Path.Combine(serverPath, "NonSis")))
            {
                selectCvdTextBox.Enabled = false;
                selectArchiveComboBox.Enabled = false;
                preparingServer = false;
                return false;
            }

            selectCvdTextBox.Enabled = true;
            selectArchiveComboBox.Enabled = true;
            selectCvdTextBox.Text = SelectCvdTextBoxHeader;
            // Focus raises GotFocus, whose SIS check reads the stored DefaultVolumeDir;
            // preparingServer stays true here so that check is skipped while a new dir is still
            // unsaved.
            selectCvdTextBox.Focus();
            serverDirValid = true;
            preparingServer = false;
            return true;
        }

        private void selectCvdTextBox_LostFocus(Object sender, EventArgs e)
        {
            if (selectCvdTextBox.Text == "")
            {
                selectCvdTextBox.Text = SelectCvdTextBoxHeader;
            }
        }

        /// <summary>
        /// Re-checks on every focus that the stored server dir still holds NonSis, then clears the
        /// placeholder so the user can type an ID.
        /// </summary>
        private void selectCvdTextBox_GetFocus(Object sender, EventArgs e)
        {
            if (!preparingServer &&
                !Directory.Exists(Path.Combine(config.DefaultVolumeDir, "NonSis")))
            {
                MessageBox.Show("Server directory supplied doesn't contain SIS", "SIS is not found",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                serverDirValid = false;
            }

            if (selectCvdTextBox.Text == SelectCvdTextBoxHeader)
            {
                selectCvdTextBox.Clear();
            }
        }

        /// <summary>
        /// On Enter, loads the CVD whose ID is typed: clears the tree and archive list, mounts the
        /// CVD's volume, builds a file opener for its current layered view and fills the tree
        /// through LoadCvd.
        /// </summary>
        private void selectCvdTextBox_KeyUp(Object sender, KeyEventArgs args)
        {
            if (args == null) return;
            if (args.KeyCode != Keys.Return)
            {
                return;
            }

            // Serves only as a check: text that is not a 32-bit integer, such as "abc" or
            // "99999999999", is ignored without a message.
            try
            {
                Int32.Parse(selectCvdTextBox.Text);
            }
            catch (Exception)
            {
                return;
            }

            selectArchiveComboBox.Items.Clear();
            fileView.Nodes.Clear();

            String str = ((ToolStripTextBox) sender).Text;
            var cvdNode = new CvdTreeNode(str);
            fileView.Nodes.Add(cvdNode);
            try
            {
                var cvdVolume = VolumeMountingUtils.MountVolumeOfCvd(config.DefaultVolumeDir, PvdId.Parse(str));
                // A null volume means the ID was not found in SIS; ShowErrorDialog clears the tree
                // and restores the hints.
                if (cvdVolume == null)
                {
                    ShowErrorDialog("Error loading CVD " + str + ": CVD not found in SIS");
                    return;
                }

                IFileOpener cvdFileOpener = CreateCvdFileOpener(str, cvdVolume);
                LoadCvd(cvdNode, str, cvdFileOpener);

                selectArchiveComboBox.Text = "Select Archive";
            }
            catch (NullReferenceException)
            {
                ShowErrorDialog("Error loading CVD " + str + ": wrong SIS volume supplied");
            }
            catch (Exception e)
            {
                ShowErrorDialog("Error loading CVD " + str + ": " + e.Message);
            }
        }

        /// <summary>
        /// After the message, the tree is cleared and the hints shown, so a half-built tree never
        /// stays visible.
        /// </summary>
        private void ShowErrorDialog(String errorMessage)
        {
            MessageBox.Show(errorMessage, "Error loading CVD", MessageBoxButtons.OK, MessageBoxIcon.Error);
            fileView.Nodes.Clear();
            DisplayHints();
        }

        /// <summary>
        /// Rebuilds the children of cvdNode from the CVD's binary manifest, file named "manifest".
        /// Each entry gets a tree node tagged with a NodeData derived from baseNodeData, so all
        /// nodes share the same CVD and BI openers, config and output root. Entries stored in BI
        /// are drawn green. The progress bar runs from 0 to the manifest's file count.
        /// </summary>
        private void LoadCvd(CvdTreeNode cvdNode, String cvdStr, IFileOpener cvdFileOpener)
        {
            IFileOpener biFileOpener = CreateBiFileOpener(cvdStr);
            IStreamingManifest cvdManifest =
                ManifestUtils.GetBinaryStreamingManifest(cvdFileOpener, "manifest");

            cvdNode.Nodes.Clear();
            ShowCleanProgress(0, (int)cvdManifest.TotalFileCount, 1);

            var cvdRoot = new Object();
            // The root NodeData uses the CVD node's FullPath as output root, so extracted files go
            // under OutputDir joined with that path.
            var baseNodeData = new NodeData(cvdFileOpener, biFileOpener, cvdNode.FullPath, config, EntryType.Volume,
                                            FileAttributes.Directory, cvdNode.FullPath);
            // Maps manifest objects, by reference, to the tree nodes already created for them.
            // Lookups use the indexer, so each entry's parent must be enumerated before it, else a
            // KeyNotFoundException ends the load; a repeated entry would throw on Add.
            var parentNodes = new Dictionary<Object, TreeNode>();
            parentNodes.Add(cvdRoot, cvdNode);
            parentNodes.Add(cvdManifest, cvdNode);

            foreach (var entry in cvdManifest)
            {
                TreeNode newNode = CreateEntryNode(entry, baseNodeData);

                Object parentDir = entry.Parent;
                // Entries whose parent is the manifest itself are hung directly under the CVD node
                // through the cvdRoot key.
                if (entry.Parent.Type == EntryType.Manifest)
                {
                    parentDir = cvdRoot;
                }
                TreeNode parentNode = parentNodes[parentDir];
                parentNode.Nodes.Add(newNode);
                parentNodes.Add(entry, newNode);
                
                toolStripProgressBar.PerformStep();
                if (entry.InBi)
                {
                    newNode.ForeColor = Color.Green;
                }
            }
            ShowCleanProgress();
            toolStripProgressBar.Visible = false;
        }

        /// <summary>
        /// Builds a flattening file system over the mounted volume (passed as both volume
        /// arguments) at the CVD's machine path and returns its layered opener;
        /// CreateCvdArchiveFileOpener below builds the same and returns an opener for one archived
        /// version instead.
        /// </summary>
        private IFileOpener CreateCvdFileOpener(String cvdStr, IDedupFileSystem cvdVolume)
        {
            IFlatteningFileSystem flatFs = new FlatteningFileSystem(ToolsEntryPoint.CommonEnvironment, cvdVolume, cvdVolume, StaticUtils.ConstructMachinePath(PvdId.Parse(cvdStr)), null);
            return flatFs.GetLayeredFileOpener();
        }

        private IFileOpener CreateCvdArchiveFileOpener(String cvdStr, IDedupFileSystem cvdVolume, ArchiveInfo info)
        {
            IFlatteningFileSystem flatFs = new FlatteningFileSystem(ToolsEntryPoint.CommonEnvironment, cvdVolume, cvdVolume, StaticUtils.ConstructMachinePath(PvdId.Parse(cvdStr)), null);
            return flatFs.GetArchiveOpener(info);
        }

        /// <summary>
        /// Mounts the BI file system from the same server dir; used for entries whose InBi flag is
        /// set.
        /// </summary>
        private IFileOpener CreateBiFileOpener(String cvdStr)
        {
           return VolumeMountingUtils.MountBiFileSystem(config.DefaultVolumeDir, PvdId.Parse(cvdStr));
        }

        /// <summary>
        /// Volume entries get a plain TreeNode, files a FileTreeNode and every other type a
        /// FolderTreeNode; only files carry a size, others record 0.
        /// </summary>
        private static TreeNode CreateEntryNode(ManifestNode entry, NodeData baseData)
        {
            TreeNode newNode;

            if (entry.Type == EntryType.Volume)
                newNode = new TreeNode(entry.Name);
            else if (entry.Type != EntryType.File)
                newNode = new FolderTreeNode(entry);
            else
                newNode = new FileTreeNode((FileEntry) entry);

            long fileSize = entry.Type == EntryType.File ? ((FileEntry) entry).Size : 0;

            newNode.Tag = new NodeData(baseData, entry.Type, entry.Attributes, entry.Path, fileSize,
                                       entry.CreateTime, entry.ModifyTime, entry.InBi);

            return newNode;
        }

        private void OpenFile(TreeNode node)
        {
            var fileData = (NodeData) node.Tag;
            
            if (fileData.NodeType == EntryType.File)
            {
                ShowCleanProgress();
                toolStripStatusLabel.Text = "Extracting file...";
                SetExtractMode();
                var extractFile = new Thread(StartOpenFile);
                extractFile.Start(fileData);
            }
        }

        /// <summary>
        /// Copies one file from a CVD or BI opener to outPath on disk in 256 KiB chunks, creating
        /// missing parent dirs. Progress is pushed into currentExtractionStatus each time more than
        /// 10 MiB has piled up and once at the end: a 25 MiB file reports after 41 chunks, again
        /// after 82, and the last 4.5 MiB at the end.
        /// </summary>
        private void SaveFile(IFileOpener fs, String cvdPath, String outPath, FileAttributes attributes)
        {
            using (IFileStream cvdStream = fs.OpenFileRead(new FileProperties{path = cvdPath}))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));

                // An existing target may be read-only from an earlier extraction, so its
                // attributes are reset before FileMode.Create truncates it.
                if (File.Exists(outPath))
                {
                    File.SetAttributes(outPath, FileAttributes.Normal);
                }

                using (FileStream targetFile = File.Open(outPath, FileMode.Create, FileAccess.Write))
                {
                    const int FileBufferSize = 256*1024;
                    var fileBuffer = new Byte[FileBufferSize];
                    Int64 bytesInLastUpdate = 0;
                    int bytes;

                    // The loop ends when Read returns 0; that last pass writes nothing.
                    do
                    {
                        bytes = cvdStream.Read(fileBuffer, 0, fileBuffer.Length);
                        targetFile.Write(fileBuffer, 0, bytes);
                        bytesInLastUpdate += bytes;
                        if (bytesInLastUpdate > 10*1024*1024)
                        {
                            currentExtractionStatus.IncrementBytesDone((UInt64) bytesInLastUpdate);
                            // BeginInvoke runs the progress update on the UI thread without making
                            // this worker wait for it.
                            this.BeginInvoke((System.Action) (() => { UpdateProgress(currentExtractionStatus); }));
                            bytesInLastUpdate = 0;
                        }
                    } while (bytes > 0);

                    currentExtractionStatus.IncrementBytesDone((UInt64) bytesInLastUpdate);
                    this.BeginInvoke((System.Action) (() => { UpdateProgress(currentExtractionStatus); }));
                }
            }
            // Attributes are applied only after both streams are closed, so a read-only attribute
            // cannot block the write.
            File.SetAttributes(outPath, attributes);
        }

        /// <summary>
        /// Joins the output root with the node path after CleanVolumeFromPath has been applied to
        /// it.
        /// </summary>
        private static String GetNodePath(String rootPath, String path)
        {
            String cleanPath = StringUtils.CleanVolumeFromPath(path);
            return Path.Combine(rootPath, cleanPath);
        }

        /// <summary>
        /// Walks a subtree depth-first: directories and volumes are created and given their
        /// attributes before their children, and each file is copied from the BI opener when InBi
        /// is set, otherwise from the CVD opener. Nodes of other types are skipped. done counts
        /// files already started across the whole walk.
        /// </summary>
        private void SaveDir(TreeNode entry, Int64 files, ref Int64 done)
        {
            var data = (NodeData) entry.Tag;

            if (data.NodeType == EntryType.Directory || data.NodeType == EntryType.Volume)
            {
                String outPath = GetNodePath(data.RootPath, data.NodePath);
                Directory.CreateDirectory(outPath);
                File.SetAttributes(outPath, data.Attributes);

                foreach (TreeNode node in entry.Nodes)
                    SaveDir(node, files, ref done);
            }
            else if (data.NodeType == EntryType.File)
            {
                // done is increased after formatting, so the first file shows "Extracting 0 of N".
                toolStripStatusLabel.Text = String.Format("Extracting {0} of {1}", done++, files);
                SaveFile(data.InBi ? data.BiFs : data.CvdFs, data.NodePath, GetNodePath(data.RootPath, data.NodePath), data.Attributes);
            }
        }

        /// <summary>
        /// Worker-thread body for a directory extraction: first sums byte size and file count of
        /// the subtree so progress has a total, then writes it out. Any exception goes to
        /// ExtractionFailed; both outcomes leave extract mode on the UI thread.
        /// </summary>
        private void ExtractDir(Object nodeInfo)
        {
            Int64 counter = 0;
            Int64 files = 0;
            Int64 filesDone = 0;
            try
            {
                GetTreeSize((TreeNode) nodeInfo, ref counter, ref files);
                currentExtractionStatus.Reset((UInt64) counter);
                SaveDir((TreeNode) nodeInfo, files, ref filesDone);
            }
            catch (Exception e)
            {
                ExtractionFailed(e);
                return;
            }
            this.BeginInvoke((System.Action) (() =>
                                                  {
                                                      toolStripStatusLabel.Text = "Dir extracted successfully!";
                                                      toolStripProgressBar.Visible = false;
                                                      StopExtractMode();
                                                  }));
        }

        /// <summary>
        /// Adds up file sizes and counts files below node; only directory and volume nodes are
        /// descended, matching what SaveDir writes.
        /// </summary>
        private static void GetTreeSize(TreeNode node, ref Int64 counter, ref Int64 files)
        {
            var data = (NodeData) node.Tag;
            if (data.NodeType == EntryType.File)
            {
                counter += data.NodeSize;
                files++;
            }
            else
                if (data.NodeType == EntryType.Directory || data.NodeType == EntryType.Volume)
                {
                    foreach (TreeNode subNode in node.Nodes)
                        GetTreeSize(subNode, ref counter, ref files);
                }
        }

        private void StartExtractFile(Object nodeData)
        {
            try
            {
                ExtractFile((NodeData) nodeData);
            }
            catch (Exception e)
            {
                ExtractionFailed(e);
            }
        }

        /// <summary>
        /// Shows the error in the status bar, hides the progress bar and leaves extract mode, all
        /// on the UI thread since this is called from worker threads.
        /// </summary>
        private void ExtractionFailed(Exception e)
        {
            this.BeginInvoke((System.Action) (() =>
                                                  {
                                                      toolStripStatusLabel.Text = "Error extracting file: " + e.Message;
                                                      toolStripProgressBar.Visible = false;
                                                      StopExtractMode();
                                                  }));
        }

        /// <summary>
        /// Extracts the file, then hands its path to the shell so the program tied to its type
        /// opens it; a failed extraction stops before the open is tried.
        /// </summary>
        private void StartOpenFile(Object nodeData)
        {
            String filePath;
            try
            {
                filePath = ExtractFile((NodeData) nodeData);
            }
            catch (Exception e)
            {
                ExtractionFailed(e);
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(filePath);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                MessageBox.Show(e.Message, "Error opening file", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resets progress to the file's size, copies the file and posts the success status;
        /// returns the local path so StartOpenFile can open it.
        /// </summary>
        private String ExtractFile(NodeData nodeData)
        {
            currentExtractionStatus.Reset((UInt64) nodeData.NodeSize);
            String outPath = GetNodePath(nodeData.RootPath, nodeData.NodePath);

            IFileOpener fs = nodeData.InBi ? nodeData.BiFs : nodeData.CvdFs;
            SaveFile(fs, nodeData.NodePath, GetNodePath(nodeData.RootPath, nodeData.NodePath), nodeData.Attributes);
            this.BeginInvoke((System.Action) (() =>
                                                  {
                                                      toolStripStatusLabel.Text = "File extracted successfully!";
                                                      toolStripProgressBar.Visible = false;
                                                      StopExtractMode();
                                                  }));
            return outPath;
        }

        private void ShowCleanProgress()
        {
            ShowCleanProgress(0, 100, 1);
        }

        /// <summary>
        /// Used with maximum 100 for extractions, so UpdateProgress can set a percentage directly,
        /// and with the file count for manifest loading.
        /// </summary>
        private void ShowCleanProgress(Int32 value, Int32 maximum, Int32 step)
        {
            toolStripProgressBar.Value = value;
            toolStripProgressBar.Maximum = maximum;
            toolStripProgressBar.Step = step;
            toolStripProgressBar.Visible = true;
        }

        /// <summary>
        /// Sets the bar to BytesDone as a percentage of TotalBytes, for example 5 MiB of 20 MiB
        /// gives 25. Holds the status lock so both fields are read from the same moment; a total of
        /// 0 shows 100 instead of dividing by zero.
        /// </summary>
        private void UpdateProgress(ExtractionStatus extractionStatus)
        {
            lock (extractionStatus)
            {
                if (extractionStatus.TotalBytes == 0)
                {
                    toolStripProgressBar.Value = 100;
                    return;
                }

                double progress = (double) extractionStatus.BytesDone/extractionStatus.TotalBytes;
                toolStripProgressBar.Value = (int) (progress*100);
            }
        }

        /// <summary>
        /// Tag object of every tree node below the CVD root: the entry's own type, path, size,
        /// attributes and times, plus a RootData reference shared by all nodes of one load.
        /// </summary>
        private class NodeData
        {
            private readonly RootData rootData;

            /// <summary>
            /// Child constructor: takes the RootData reference from baseData, so no openers or
            /// config are copied per node.
            /// </summary>
            public NodeData(NodeData baseData, EntryType type, FileAttributes attributes,
                            String path, Int64 size, FILETIME createTime, FILETIME modifyTime, Boolean inBi)
            {
                rootData = baseData.rootData;
                NodeType = type;
                Attributes = attributes;
                NodePath = path;
                NodeSize = size;
                CreateTime = createTime;
                ModifyTime = modifyTime;
                InBi = inBi;
            }

            /// <summary>
            /// Root constructor: creates the one RootData for a load; times are zero and InBi is
            /// false.
            /// </summary>
            public NodeData(IFileOpener fs, IFileOpener biFs, String outPathRoot, CvdExploreConfig config,
                            EntryType type, FileAttributes attributes,
                            String path)
            {
                rootData = new RootData(fs, biFs, outPathRoot, config);
                NodeType = type;
                Attributes = attributes;
                NodePath = path;
                NodeSize = 0;
                CreateTime = new FILETIME();
                ModifyTime = new FILETIME();
                InBi = false;
            }

            /// <summary>
            /// Computed on each call from the config, so changing OutputDir redirects later
            /// extractions without rebuilding the tree.
            /// </summary>
            public String RootPath
            {
                get { return Path.Combine(rootData.Config.OutputDir, rootData.OutRootPath); }
            }

            public IFileOpener CvdFs
            {
                get { return rootData.CvdFs; }
            }

            public IFileOpener BiFs
            {
                get { return rootData.BiFs; }
            }

            public EntryType NodeType { get; private set; }
            public String NodePath { get; private set; }
            public Int64 NodeSize { get; private set; }
            public Boolean InBi { get; private set; }
            public FileAttributes Attributes { get; private set; }
            public FILETIME CreateTime { get; private set; }
            public FILETIME ModifyTime { get; private set; }

            private class RootData
            {
                private readonly IFileOpener cvdFs;
                private readonly IFileOpener biFs;
                private readonly String outRootPath;
                private readonly CvdExploreConfig config;

                public RootData(IFileOpener cvdFs, IFileOpener biFs, String outRootPath, CvdExploreConfig config)
                {
                    this.cvdFs = cvdFs;
                    this.biFs = biFs;
                    this.outRootPath = outRootPath;

                    this.config = config;
                }

                public IFileOpener CvdFs
                {
                    get { return cvdFs; }
                }

                public IFileOpener BiFs
                {
                    get { return biFs; }
                }

                public String OutRootPath
                {
                    get { return outRootPath; }
                }

                public CvdExploreConfig Config
                {
                    get { return config; }
                }
            }
        }

        /// <summary>
        /// Disables both context menus while a worker thread runs; StopExtractMode undoes this and
        /// is posted back by every ending path of the extraction threads.
        /// </summary>
        private void SetExtractMode()
        {
            extracting = true;
            directoryContextMenuStrip.Enabled = false;
            fileContextMenuStrip.Enabled = false;
        }

        private void StopExtractMode()
        {
            extracting = false;
            directoryContextMenuStrip.Enabled = true;
            fileContextMenuStrip.Enabled = true;
        }

        /// <summary>
        /// Leaves the root node alone, whose Tag is never set to a NodeData, and only changes
        /// directory nodes, so volume nodes keep their image.
        /// </summary>
        private static void SetDirImage(TreeNode node, Int32 newIndex)
        {
            if (node.Parent == null)
                return;
            var dirData = (NodeData) node.Tag;
            if (dirData.NodeType == EntryType.Directory)
            {
                node.ImageIndex = newIndex;
                node.SelectedImageIndex = newIndex;
            }
        }

        /// <summary>
        /// Each click lists the archived versions of the typed CVD again; non-numeric text or an
        /// unknown CVD leaves the list as it was.
        /// </summary>
        private void selectArchiveComboBox_Click(Object sender, EventArgs e)
        {
            try
            {
                Int32.Parse(selectCvdTextBox.Text);
            }
            catch (Exception)
            {
                return;
            }

            String cvdId = selectCvdTextBox.Text;
            
            var cvdVolume = VolumeMountingUtils.MountVolumeOfCvd(config.DefaultVolumeDir, PvdId.Parse(cvdId));
            if (cvdVolume == null)
                return;
            var flatFs = new FlatteningFileSystem(ToolsEntryPoint.CommonEnvironment, cvdVolume, cvdVolume, StaticUtils.ConstructMachinePath(PvdId.Parse(cvdId)), null);
					IList<ArchiveInfo> archives = flatFs.GetArchivedVersions ();

            Int32 i = 0;
			// One slot more than there are archives: the last wrapper holds null, which
			// box_SelectedIndexChanged treats as the current layered view.
			var wrappers = new ArchiveInfoWrapper[archives.Count + 1];
			foreach (var archive in archives)
			{
				wrappers[i] = new ArchiveInfoWrapper (archive);
				i++;
			}
			wrappers [i] = new ArchiveInfoWrapper (null);

            selectArchiveComboBox.Items.Clear();
            selectArchiveComboBox.Items.AddRange(wrappers);
        }

        /// <summary>
        /// Rebuilds the tree for the chosen list item: a null ArchiveInfo loads the layered view
        /// under the plain CVD ID, otherwise the archive opener is used and the node label gets "
        /// v" plus the version.
        /// </summary>
        private void box_SelectedIndexChanged(Object sender, EventArgs args)
        {
            if (selectCvdTextBox.Text == null) return;
            Int32 index = selectArchiveComboBox.SelectedIndex;
            if (index < 0) return;
            var box = selectArchiveComboBox.Items[index] as ArchiveInfoWrapper;
            fileView.Nodes.Clear();

            CvdTreeNode cvdNode;
            IFileOpener fileOpener;
            String cvdStr = selectCvdTextBox.Text;
            var cvdVolume = VolumeMountingUtils.MountVolumeOfCvd(config.DefaultVolumeDir, PvdId.Parse(cvdStr));
            if (cvdVolume == null)
                return;
            if (box.ArchiveInfo == null)
            {
                fileOpener = CreateCvdFileOpener(cvdStr, cvdVolume);
                cvdNode = new CvdTreeNode(cvdStr);
            }
            else
            {
                fileOpener = CreateCvdArchiveFileOpener(cvdStr, cvdVolume, box.ArchiveInfo);
                cvdNode = new CvdTreeNode(cvdStr + "  v" + box.ArchiveInfo.Version);
            }
						
            fileView.Nodes.Add(cvdNode);
            LoadCvd(cvdNode, cvdStr, fileOpener);
        }

        /// <summary>
        /// Only instance, written by the worker thread and read by the UI thread; Reset and
        /// IncrementBytesDone lock on it, as does UpdateProgress.
        /// </summary>
        private readonly ExtractionStatus currentExtractionStatus = new ExtractionStatus();

        /// <summary>
        /// Byte counters for the running extraction; every change happens under a lock on the
        /// object itself.
        /// </summary>
        private class ExtractionStatus
        {
            public void Reset(UInt64 newTotalBytes)
            {
                lock (this)
                {
                    TotalBytes = newTotalBytes;
                    BytesDone = 0;
                }
            }

            public UInt64 TotalBytes { get; private set; }
            public UInt64 BytesDone { get; private set; }

            public void IncrementBytesDone(UInt64 bytesCompleted)
            {
                lock (this)
                {
                    BytesDone += bytesCompleted;
                }
            }
        }
    }
}
