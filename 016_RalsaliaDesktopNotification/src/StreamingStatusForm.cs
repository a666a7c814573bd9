/*
 * Shows on-demand file streaming progress in one of two views: a scrolling list of per-path panels
 * capped at a configured maximum, or an advanced list view that shows every item with one row per
 * path and requestor pair. UpdateStatus is the entry point: it trims the items, may switch to the
 * list view when a pending selection exists only in the untrimmed set, and then refreshes
 * whichever view is visible. Panels are kept in itemsPanels under lockObject, and a pending
 * selection stored in nextSelected is consumed by the next update. The maximum item count is read
 * from app settings during construction, before any update can run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Notification
{
	public class StreamingStatusForm : Form
	{
		#region Implementation

		/// <summary>
		/// Single-column table holding one auto-sized row per process panel, followed by the dummy
		/// filler panel whenever at least one panel exists.
		/// </summary>
		TableLayoutPanel processListPanel = new TableLayoutPanel();
		ILogger logger = LogFactory.GetLogger(typeof(StreamingStatusForm));
		/// <summary>
		/// Guards itemsPanels while it is enumerated in ResizeWidth and while panels are added or
		/// removed in UpdateProcessListPanelsIfNeeded.
		/// </summary>
		object lockObject = new object();
		const int fixedWidthSize = 500;
		Label textForNoMore = new Label();

		/// <summary>
		/// Keyed by item path, ignoring case. Its count stays in step with
		/// processListPanel.RowStyles: each added panel adds one row style and each removed panel
		/// removes one.
		/// </summary>
		Dictionary<string, StreamingStatusProcessPanel> itemsPanels = new Dictionary<string, StreamingStatusProcessPanel>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Also serves as the selection marker, because OnStreamingStatusFormClick compares a
		/// panel's BackColor to this value to decide whether it is already selected.
		/// </summary>
		private static Color selectedItemColor = Color.FromArgb(188, 218, 251);
		private static Color selectedTextColor = SystemColors.ControlText;
		private static Color nonSelectedTextColor = SystemColors.ControlText;

		public StreamingStatusForm()
		{
			InitializeComponent();
			this.Text = string.Format(NotifyResources.StreamingStatusTitleFormat, Brand.GetBrandedProductName());
			this.Icon = NotificationResources.GetIcon("RestoreIcon");
			ResizeWidth();
		}

		/// <summary>
		/// A user close is cancelled and the form is only hidden, so its panels and state survive
		/// until it is shown again. Other close reasons let the form close normally.
		/// </summary>
		private void StreamingStatusForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Don't dispose when user closes the form, only hide it
			if (e.CloseReason == CloseReason.UserClosing)
			{
				Visible = false;
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Passes the current form width to every panel. The loop runs under lockObject, the same
		/// lock used while panels are added or removed.
		/// </summary>
		private void ResizeWidth()
		{
			lock (lockObject)
			{
				foreach (StreamingStatusProcessPanel processPanel in itemsPanels.Values)
				{
					processPanel.ResizeWidth(this.Size.Width);
				}
			}
		}

		/// <summary>
		/// Leaves at most maxItems items
		/// </summary>
		private DesktopStreamingItem[] TrimItems(DesktopStreamingItem[] items)
		{
			// maxItems is unsigned, so the comparison is done as long and then cast back. With
			// maxItems 3, five items give a new three-element array; two items return the same
			// array unchanged.
			int count = (int)Math.Min(items.Length, maxItems);

			if (count == items.Length)
			{
				return items;
			}

			// Copies only the first count items, in their original order.
			DesktopStreamingItem[] itemsClone = new DesktopStreamingItem[count];
			for (int i = 0; i < itemsClone.Length; ++i)
			{
				itemsClone[i] = items[i];
			}
			return itemsClone;
		}

		/// <summary>
		/// Diff-based refresh that runs only while the list view is visible. It receives the
		/// untrimmed items, so the list view can show more rows than the panel view.
		/// </summary>
		private void UpdateListViewIfNeeded(IEnumerable<DesktopStreamingItem> items)
		{
			if (!listView.Visible)
			{
				return;
			}

			logger.VerboseFormat("Updating list view items");

			// Must be read before GetSelectedPathsInListView, which clears nextSelected.
			bool hasNewSelectedItem = (nextSelected != null);

			// This call also consumes any pending selection, so it has to run before the early
			// return below; otherwise the request would survive into the next update.
			HashSet<string> selectedPaths = GetSelectedPathsInListView();

			Dictionary<string, DesktopStreamingItem> map = BuildIdToFullItemMap(items);

			List<ListViewItem> itemsToRemove;
			List<ListViewItem> itemsToUpdate;
			ItemsToRemoveOrUpdate(map, out itemsToRemove, out itemsToUpdate);
			// Both lists are computed before any rows change, so removals and additions do not
			// disturb the comparison.
			List<DesktopStreamingItem> itemsToAdd = ItemsToAdd(map);

			// no updates to make
			if (itemsToRemove.Count == 0 && itemsToAdd.Count == 0 && itemsToUpdate.Count == 0 && !hasNewSelectedItem)
			{
				return;
			}

			// Batches the removals, updates and additions between BeginUpdate and EndUpdate, so
			// the list redraws once instead of after each change.
			listView.BeginUpdate();

			foreach (ListViewItem item in itemsToRemove)
			{
				listView.Items.Remove(item);
			}

			foreach (ListViewItem item in itemsToUpdate)
			{
				UpdateListViewItem(item, map);
			}

			foreach (DesktopStreamingItem item in itemsToAdd)
			{
				AddListViewItem(item);
			}

			// after updating the selection may be lost - so set it back
			SetListViewSelection(selectedPaths);

			listView.EndUpdate();

			// Scrolls only when the selection came from SetSelected. A selection kept from the
			// previous update is left where the user placed it.
			if (listView.SelectedItems.Count > 0)
			{
				//if nextSelected != null than there is a new item selected, so scroll to it
				if (hasNewSelectedItem)
				{
					listView.SelectedItems[0].EnsureVisible();
				}
			}

		}

		/// <summary>
		/// The row's old Tag still yields the same id, and the row is only passed here when its id
		/// is in map, so the lookup finds an entry. SubItems[2] is the third column, progress.
		/// </summary>
		private void UpdateListViewItem(ListViewItem item, Dictionary<string, DesktopStreamingItem> map)
		{
			string itemId = CreateItemId((DesktopStreamingItem)item.Tag);
			DesktopStreamingItem extendedItem = map[itemId];
			// always replace the full item, since the bytes may have changed
			item.Tag = extendedItem;
			item.SubItems[2].Text = ProgressString(extendedItem);
		}

		/// <summary>
		/// If two items share the same path and requestor path, the later one overwrites the
		/// earlier.
		/// </summary>
		private Dictionary<string, DesktopStreamingItem> BuildIdToFullItemMap(IEnumerable<DesktopStreamingItem> items)
		{
			Dictionary<string, DesktopStreamingItem> map = new Dictionary<string, DesktopStreamingItem>(StringComparer.OrdinalIgnoreCase);
			foreach (DesktopStreamingItem item in items)
			{
				map[CreateItemId(item)] = item;
			}
			return map;
		}

		/// <summary>
		/// Sorts the current rows into two lists: a row whose id is missing from map is removed,
		/// and a row whose id is present with changed currentBytes or totalBytes is updated. Rows
		/// whose byte counts are unchanged are left untouched.
		/// </summary>
		private void ItemsToRemoveOrUpdate(Dictionary<string, DesktopStreamingItem> map, out List<ListViewItem> itemsToRemove, out List<ListViewItem> itemsToUpdate)
		{
			itemsToRemove = new List<ListViewItem>();
			itemsToUpdate = new List<ListViewItem>();
			foreach (ListViewItem item in listView.Items)
			{
				DesktopStreamingItem itemTag = (DesktopStreamingItem)item.Tag;
				string itemId = CreateItemId(itemTag);
				if (!map.ContainsKey(itemId))
				{
					itemsToRemove.Add(item);
				}
				else
				{
					DesktopStreamingItem mapItem = map[itemId];
					if (mapItem.currentBytes != itemTag.currentBytes || mapItem.totalBytes != itemTag.totalBytes)
					{
						// Still in the streaming list, but progress has changed, so update it
						itemsToUpdate.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// Returns the items whose id has no row yet, in the map's enumeration order.
		/// </summary>
		private List<DesktopStreamingItem> ItemsToAdd(Dictionary<string, DesktopStreamingItem> map)
		{
			List<DesktopStreamingItem> result = new List<DesktopStreamingItem>();
			HashSet<string> idSet = CreateListViewItemIds();
			foreach (string id in map.Keys)
			{
				if (!idSet.Contains(id))
				{
					result.Add(map[id]);
				}
			}
			return result;
		}

		private HashSet<string> CreateListViewItemIds()
		{
			HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (ListViewItem item in listView.Items)
			{
				result.Add(CreateItemId((DesktopStreamingItem)item.Tag));
			}
			return result;
		}

		/// <summary>
		/// Joins path and requestor path with a semicolon, so one path streamed for two requestors
		/// gives two distinct ids, for example "x;p1" and "x;p2".
		/// </summary>
		private string CreateItemId(DesktopStreamingItem item)
		{
			return string.Format("{0};{1}", item.path, item.requestorPath);
		}

		/// <summary>
		/// Compares against item.Text, the first column, which holds the item path. Every row
		/// sharing a selected path is therefore selected.
		/// </summary>
		private void SetListViewSelection(HashSet<string> selectedPaths)
		{
			// Select previously selected
			foreach (ListViewItem item in listView.Items)
			{
				item.Selected = selectedPaths.Contains(item.Text);
			}
		}

		/// <summary>
		/// A pending selection replaces the current one and is cleared at once, so it applies to
		/// exactly one update. Otherwise the paths of the currently selected rows are remembered.
		/// </summary>
		private HashSet<string> GetSelectedPathsInListView()
		{
			HashSet<string> selectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (nextSelected != null)
			{
				selectedPaths.Add(nextSelected);
				nextSelected = null;
				return selectedPaths;
			}

			// Remember what was selected prev update and remove the selection
			foreach (ListViewItem item in listView.SelectedItems)
			{
				selectedPaths.Add(item.Text);
			}
			return selectedPaths;
		}

		private string ProgressString(DesktopStreamingItem item)
		{
			return string.Format(NotifyResources.FileStreamingProgressFormat, BytesToKb(item.currentBytes), BytesToKb(item.totalBytes));
		}

		/// <summary>
		/// Truncates to whole kilobytes. For example, 1536 bytes gives 1.5, which becomes 1.
		/// </summary>
		private UInt64 BytesToKb(UInt64 bytes)
		{
			return (UInt64)(bytes / 1024.0);
		}

		/// <summary>
		/// The three columns are the item path, the requestor's file name, and the progress. The
		/// icon is found by the requestor path key, so UpdateImageList must run first.
		/// </summary>
		private void AddListViewItem(DesktopStreamingItem item)
		{
			UpdateImageList(item);
			ListViewItem listViewItem = new ListViewItem(new string[] { item.path, PathUtils.FileName(item.requestorPath), ProgressString(item) });
			listViewItem.ImageIndex = listView.SmallImageList.Images.IndexOfKey(item.requestorPath);
			listViewItem.Tag = item;
			listView.Items.Add(listViewItem);
		}

		/// <summary>
		/// Caches one icon per requestor path. Later rows for the same requestor reuse it.
		/// </summary>
		private void UpdateImageList(DesktopStreamingItem item)
		{
			if (!listView.SmallImageList.Images.ContainsKey(item.requestorPath))
			{
				listView.SmallImageList.Images.Add(item.requestorPath, ExecutableInfo.GetExecutableIcon(item.requestorPath));
			}
		}

		private bool IsEqualIgnoreCase(string first, string second)
		{
			return String.Equals(first, second, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The order matters here. The switch check may make the list view visible, so the list
		/// update that follows handles this status at once. Each refresh returns early depending on
		/// listView.Visible, so only one of the two does any work.
		/// </summary>
		public void UpdateStatus(DesktopStreamingStatus status)
		{
			DesktopStreamingItem[] trimmedItems = TrimItems(status.streamingItems);
			SwitchToListViewIfNescessary(nextSelected, trimmedItems, status.streamingItems);
			UpdateListViewIfNeeded(status.streamingItems);
			UpdateProcessListPanelsIfNeeded(trimmedItems);
		}

		/// <summary>
		/// Runs only in panel mode and uses the trimmed items. Layout is suspended while panels
		/// change and performed once afterwards.
		/// </summary>
		private void UpdateProcessListPanelsIfNeeded(DesktopStreamingItem[] trimmedItems)
		{
			if (listView.Visible)
			{
				return;
			}

			logger.VerboseFormat("Updating process list panels");

			processListPanel.SuspendLayout();

			List<string> pathList = BuildPathListFromItems(trimmedItems);
			lock (lockObject)
			{
				RemoveUnnecessaryStreamingStatusProcessPanels(pathList);
				AddAndUpdateStreamingStatusProcessPanels(trimmedItems);
				// Removing and re-adding dummy keeps it as the last control, after any newly added
				// panels. It is added only when at least one panel exists.
				processListPanel.Controls.Remove(dummy);
				if (processListPanel.Controls.Count > 0)
				{
					processListPanel.Controls.Add(dummy);
				}
			}

			processListPanel.ResumeLayout(false);
			processListPanel.PerformLayout();

			// Visibility is decided from the control count after the rebuild, then widths are
			// applied, and only then is any pending selection highlighted.
			UpdateControlVisibility();
			ResizeWidth();
			SelectItem();
		}

		/// <summary>
		/// Highlights and scrolls to the pending panel, looked up by item path. nextSelected is
		/// cleared even when no panel matches, so an unmatched request is dropped.
		/// </summary>
		private void SelectItem()
		{
			if (nextSelected == null)
			{
				return;
			}
			if (listView.Visible)
			{
				return;
			}
			if (itemsPanels.ContainsKey(nextSelected))
			{
				OnStreamingStatusFormClick(itemsPanels[nextSelected]);
				//In some Windows setups the scroll won't cause the panel 
				//Title to be fully visible, so always make sure that the panel title is visible
				processListPanel.ScrollControlIntoView(itemsPanels[nextSelected]);
			}
			nextSelected = null;
		}

		/// <summary>
		/// Switches only when a selection is pending and the panel view is showing. For example,
		/// with maxItems 2 and the selected path at index 4, the path is absent from the trimmed
		/// items but present in all items, so the list view opens.
		/// </summary>
		private void SwitchToListViewIfNescessary(string selectedItem, DesktopStreamingItem[] trimmedItems, DesktopStreamingItem[] allItems)
		{
			if (listView.Visible)
			{
				return;
			}

			if (selectedItem == null)
			{
				return;
			}

			// We only switch to the ListView mode if the selected path is not in the trimmed items,
			// but is in the whole item set
			if (IsPathInList(selectedItem, trimmedItems))
			{
				return;
			}

			if (!IsPathInList(selectedItem, allItems))
			{
				return;
			}

			// since the selected item is not in the trimmed set, and it is in the non-trimmed set,
			// we should switch to list view which shows all the items
			ShowListView();
		}

		/// <summary>
		/// Linear scan with a case-insensitive path comparison. An empty array returns false.
		/// </summary>
		private bool IsPathInList(string path, DesktopStreamingItem[] items)
		{
			for (int i = 0; i < items.Length; ++i)
			{
				if (IsEqualIgnoreCase(items[i].path, path))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Shows exactly one of three states: the list view, the panel list, or the text saying
		/// nothing more is being streamed.
		/// </summary>
		private void UpdateControlVisibility()
		{
			if (listView.Visible)
			{
				processListPanel.Visible = false;
				textForNoMore.Visible = false;
				return;
			}

			// More than one control means at least one panel plus dummy. A count of zero or one
			// means no panels.
			if (processListPanel.Controls.Count > 1)
			{
				ShowProcessListOnly();
				return;
			}
			ShowNoMoreStreamingOnly();
		}

		private void ShowProcessListOnly()
		{
			statusLabel.Text = NotifyResources.OnDemandStreamingInProgressMessage;
			textForNoMore.Visible = false;
			processListPanel.Visible = true;
		}

		private void ShowNoMoreStreamingOnly()
		{
			statusLabel.Text = string.Empty;
			textForNoMore.Visible = true;
			processListPanel.Visible = false;
		}

		/// <summary>
		/// Only stores the request. It takes effect during the next UpdateStatus, in
		/// SwitchToListViewIfNescessary, SelectItem or GetSelectedPathsInListView.
		/// </summary>
		public void SetSelected(String requestorPath)
		{
			nextSelected = requestorPath;
		}

		/// <summary>
		/// Paths are collected first and removed in a second loop, because changing a Dictionary
		/// while enumerating its keys throws. Every row style is AutoSize, so removing the last one
		/// is equivalent to removing the matching one.
		/// </summary>
		private void RemoveUnnecessaryStreamingStatusProcessPanels(List<string> pathList)
		{
			//now remove unnecessary components
			List<String> itempanelstoremove = new List<string>();
			foreach (String path in itemsPanels.Keys)
			{
				if (!pathList.Contains(path))
				{
					processListPanel.Controls.Remove(itemsPanels[path]);
					itempanelstoremove.Add(path);
					logger.TraceFormat("Removing unnecessary item panel for path {0} requestor path {1}", path, itemsPanels[path].RequestorPath);
				}
			}
			foreach (string path in itempanelstoremove)
			{
				itemsPanels[path].Dispose();
				itemsPanels.Remove(path);
				// Keeps the row style count equal to the number of panels.
				processListPanel.RowStyles.RemoveAt(processListPanel.RowStyles.Count - 1);
			}
		}

		/// <summary>
		/// Creates a panel the first time a path appears, then updates every item's panel with a
		/// one-element array, whether the panel is new or existing. Items sharing a path feed the
		/// same panel in turn.
		/// </summary>
		private void AddAndUpdateStreamingStatusProcessPanels(IEnumerable<DesktopStreamingItem> streamingItems)
		{
			//add empty status panel for paths that have no status
			foreach (DesktopStreamingItem item in streamingItems)
			{
				if (!itemsPanels.ContainsKey(item.path))
				{
					StreamingStatusProcessPanel itemPanel = new StreamingStatusProcessPanel(item, this);
					itemsPanels[item.path] = itemPanel;
					itemPanel.Click += OnClick;
					itemPanel.BorderStyle = BorderStyle.FixedSingle;
					itemPanel.Dock = DockStyle.Fill;
					processListPanel.Controls.Add(itemPanel);
					itemPanel.Margin = new Padding(0);
					processListPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				}
				logger.VerboseFormat("Updating item panel for path {0} requestor path {1}", item.path, itemsPanels[item.path].RequestorPath);
				itemsPanels[item.path].Update(new DesktopStreamingItem[] { item });
			}
		}

		/// <summary>
		/// Clears the highlight on every panel, including the first child control's text color.
		/// </summary>
		public void ResetAllColors()
		{
			foreach (string path in itemsPanels.Keys)
			{
				itemsPanels[path].BackColor = Color.Empty;
				itemsPanels[path].ForeColor = nonSelectedTextColor;
				itemsPanels[path].Controls[0].ForeColor = nonSelectedTextColor;
			}
		}

		private void OnClick(object sender, EventArgs eventArgs)
		{
			OnStreamingStatusFormClick((TableLayoutPanel)sender);
		}

		/// <summary>
		/// The colors are set on the panel and on its first child, the same control that
		/// ResetAllColors recolors.
		/// </summary>
		public void OnStreamingStatusFormClick(TableLayoutPanel tableLayoutPanel)
		{
			if (tableLayoutPanel.BackColor == selectedItemColor)
			{
				//already selected
				return;
			}
			//Reset all switched items:
			ResetAllColors();

			//Set this control colors
			tableLayoutPanel.BackColor = selectedItemColor;
			tableLayoutPanel.Controls[0].ForeColor = selectedTextColor;
			tableLayoutPanel.ForeColor = selectedTextColor;
		}

		private List<String> BuildPathListFromItems(IEnumerable<DesktopStreamingItem> itmes)
		{
			List<String> result = new List<string>();
			foreach (DesktopStreamingItem item in itmes)
			{
				result.Add(item.path);
			}
			return result;
		}

		#endregion

		#region Form Elements

		private System.ComponentModel.IContainer components = null;
		private ToolStripStatusLabel statusLabel;
		private ToolStripButton statusButton;
		//need to process empty space in form in order to enlarge it on sizing
		private TableLayoutPanel dummy;
		NonFlickeringListView listView;
		StatusStrip statusStrip;
		/// <summary>
		/// Static, so every instance shares it. ReadConfig sets it during construction. Its initial
		/// value of zero would make TrimItems return an empty array.
		/// </summary>
		static uint maxItems = 0;

		//Store a request to move the scroll to that requestor path next time we do a scroll in processPanelList
		//Counting on the fact that all accesses to this field will occure on the same thread, and thus don't need synchronization
		String nextSelected = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		//sets the visiblity of the listview to isVisible.
		public void SetListViewVisibility(bool isVisible)
		{
			if (listView.Visible == isVisible)
			{
				logger.VerboseFormat("List view already has visiblity {0}, not changing", isVisible);
				return;
			}

			this.SuspendLayout();
			listView.Visible = isVisible;
			UpdateControlVisibility();
			this.ResumeLayout();
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			SuspendComponents();
			ReadConfig();
			//setup the controls here
			SetupProcessFlowPanel();
			SetupStatusLabel();
			SetupNoMoreItemsTextbox();
			SetupForm();
			SetupListView();
			ShowNoMoreStreamingOnly();
			ResumeComponents();
		}

		/// <summary>
		/// UInt32.Parse throws when the setting is missing or not a valid unsigned number. That
		/// exception propagates out of InitializeComponent and the constructor.
		/// </summary>
		private void ReadConfig()
		{
			string maxItemsInStreamingStatusForm = ConfigurationManager.AppSettings.Get("maxItemsInStreamingStatusForm");
			maxItems = UInt32.Parse(maxItemsInStreamingStatusForm);
		}

		/// <summary>
		/// The list view starts hidden. Its context menu has one default item that acts on the
		/// first selected row's process.
		/// </summary>
		private void SetupListView()
		{
			listView = new NonFlickeringListView()
			{
				Dock = DockStyle.Fill,
				SmallImageList = new ImageList(),
				ContextMenu = new ContextMenu()
			};

			MenuItem cancelItem = new MenuItem()
			{
				DefaultItem = true,
				Text = NotifyResources.FreeApplication
			};
			cancelItem.Click += OnItemClick;
			listView.ContextMenu.MenuItems.Add(cancelItem);

			listView.FullRowSelect = true;
			listView.GridLines = true;
			listView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			listView.Location = new Point(0, 0);
			listView.Name = "listView";
			listView.Size = new Size(641, 386);
			listView.TabIndex = 0;
			listView.Scrollable = true;
			listView.UseCompatibleStateImageBehavior = false;
			listView.View = View.Details;
			listView.Visible = false;
			listView.Columns.AddRange(new ColumnHeader[]{
				new ColumnHeader()
				{
					Text = NotifyResources.StreamingStatusAdvancedRequestedPath,
					Width = 200
				},
				new ColumnHeader()
				{
					Text = NotifyResources.StreamingStatusAdvancedApplication,
					Width = 100
				},
				new ColumnHeader()
				{
					Text = NotifyResources.StreamingStatusAdvancedProgress,
					Width = 70
				}
			});
			this.Controls.Add(listView);
		}

		/// <summary>
		/// Any exception, including the one from SelectedItems[0] when no row is selected, is
		/// logged as a warning rather than thrown back to the menu.
		/// </summary>
		private void OnItemClick(object sender, EventArgs eventArgs)
		{
			try
			{
				UnsafeOnItemClick();
			}
			catch (Exception e)
			{
				logger.WarnFormat("OnItemClick failed with exception: {0}", e);
			}
		}

		/// <summary>
		/// The cancel call runs on a new thread, passing the row's Tag, so the UI thread does not
		/// wait on it.
		/// </summary>
		private void UnsafeOnItemClick()
		{
			Thread formerThread = new Thread(CancelPendingIoForProcess);
			formerThread.Start(listView.SelectedItems[0].Tag);
		}

		/// <summary>
		/// Serializes cancel requests, because each menu click can start its own thread.
		/// </summary>
		readonly object cancelPendingIoLock = new object();
		private void CancelPendingIoForProcess(Object data)
		{
			try
			{
				uint pid = ((DesktopStreamingItem)data).requestorPid;
				lock (cancelPendingIoLock)
				{
					Self.GetTellerLogic().CancelPendingIoForProcess(pid);
				}
			}
			catch (Exception e)
			{
				logger.WarnFormat("CancelPendingIoForProcess failed with exception: {0}", e);
			}
		}

		private void SetupNoMoreItemsTextbox()
		{
			textForNoMore.Text = NotifyResources.NoMoreStreamedFiles;
			textForNoMore.Font = new Font("Verdana", 11);
			textForNoMore.BorderStyle = BorderStyle.None;
			textForNoMore.BackColor = this.BackColor;
			textForNoMore.ForeColor = Color.Black;
			textForNoMore.AutoSize = false;
			textForNoMore.Dock = DockStyle.Fill;
			textForNoMore.TextAlign = ContentAlignment.MiddleCenter;
			textForNoMore.Visible = false;
			this.Controls.Add(textForNoMore);
		}

		public void SuspendComponents()
		{
			this.SuspendLayout();
			processListPanel.SuspendLayout();
		}

		/// <summary>
		/// The form's layout is resumed first, then the panel's, and the form is laid out once more
		/// after the panel has settled.
		/// </summary>
		private void ResumeComponents()
		{
			this.ResumeLayout(false);
			this.PerformLayout();
			processListPanel.ResumeLayout(false);
			processListPanel.PerformLayout();
			this.PerformLayout();
		}

		/// <summary>
		/// dummy is a 1-by-0 borderless filler. The form is made sizable, given the fixed width,
		/// and then switched to FixedSingle, so the user cannot drag the border to resize it.
		/// </summary>
		private void SetupForm()
		{
			dummy = new TableLayoutPanel()
			{
				Size = new Size(1, 0),
				BorderStyle = BorderStyle.None
			};
			this.FormClosing += StreamingStatusForm_FormClosing;
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(465, 512);
			this.MinimumSize = new System.Drawing.Size(341, 256);
			this.Controls.Add(processListPanel);
			this.Controls.Add(statusStrip);
			this.Name = "StreamingStatusForm";
			this.Text = String.Format(NotifyResources.StreamingStatusTitleFormat, Brand.GetBrandedProductName());
			this.FormBorderStyle = FormBorderStyle.Sizable;
			this.Size = new Size(fixedWidthSize, this.Size.Height);
			ResizeWidth();
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.AutoSize = false;
			this.MaximizeBox = false;
		}

		/// <summary>
		/// Ctrl+T toggles the advanced view and reports the key as handled.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == (Keys.T | Keys.Control))
			{
				ToggleAdvancedView();
				return true;
			}

			return false;
		}

		/// <summary>
		/// One column at 100 percent, so each panel spans the full width, and AutoScroll handles
		/// overflow when there are many rows.
		/// </summary>
		private void SetupProcessFlowPanel()
		{
			processListPanel.AutoScroll = true;
			processListPanel.Dock = DockStyle.Fill;
			processListPanel.Location = new System.Drawing.Point(0, 0);
			processListPanel.Margin = new Padding(0, 0, 0, 0);
			processListPanel.Padding = new Padding(0, 0, 0, 0);
			processListPanel.Name = "processListPanel";
			processListPanel.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
			processListPanel.ColumnCount = 1;
			processListPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			processListPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		}
		private void SetupStatusLabel()
		{
			statusStrip = new StatusStrip()
			{
				ShowItemToolTips = true,
				SizingGrip = false
			};

			statusLabel = new ToolStripStatusLabel();

			statusButton = new ToolStripButton()
			{
				Alignment = ToolStripItemAlignment.Right
			};
			statusButton.Click += statusButton_Click;
			statusButton.Image = NotifyResources.ExpandIcon.ToBitmap();
			statusButton.Text = "...";
			statusButton.Name = "advancedModeButton";
			statusButton.ToolTipText = NotifyResources.StreamingStatusAdvancedView;

			statusStrip.Items.AddRange(new ToolStripItem[] {
				statusLabel,
				statusButton
			});
			statusStrip.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
			statusStrip.Name = "statusStrip";
			statusStrip.Size = new Size(420, 23);
			statusStrip.TabIndex = 6;
			statusLabel.Name = "statusLabel";
			statusLabel.Size = new Size(236, 18);
			statusLabel.Alignment = ToolStripItemAlignment.Left;
		}

		private void statusButton_Click(object sender, EventArgs e)
		{
			ToggleAdvancedView();
		}

		/// <summary>
		/// Switches between the list view and the panel view through SetListViewVisibility, which
		/// also updates the other controls' visibility.
		/// </summary>
		private void ToggleAdvancedView()
		{
			if (listView.Visible)
			{
				HideListView();
			}
			else
			{
				ShowListView();
			}
		}

		public void ShowListView()
		{
			SetListViewVisibility(true);
		}

		public void HideListView()
		{
			SetListViewVisibility(false);
		}
		#endregion
	}
}
