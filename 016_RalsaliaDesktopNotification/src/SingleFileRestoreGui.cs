/*
 * Runs a window for restoring one file or folder from a chosen archive, with the display driven by
 * calls from an ISingleFileRestoreLogic. SetArchives fills the combo and selects the first entry,
 * which fires the selection handler; that handler asks the logic for the version, and the logic
 * answers through ShowVersion or FailInitialize. The restore button asks for a destination and
 * hands it to the logic. The logic then reports back through StartDownload, UpdateProgress, and
 * finally FinishDownload or FailDownload. Closing the window asks for confirmation while a restore
 * runs, and cancels the restore and closes the logic whenever the close goes ahead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Shell;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
  public partial class SingleFileRestoreGui : Form, ISingleFileRestoreGui
  {
    private readonly ISingleFileRestoreLogic logic;
    /// <summary>
    /// Written by both destination dialogs even when the user cancels, so it is only meaningful
    /// after AskForDestination returns true.
    /// </summary>
    private string destination;
    private readonly string path;
    private readonly bool isFile;
    /// <summary>
    /// Set by StartDownload and cleared by FinishDownload or FailDownload; ShouldClose shows a
    /// confirmation prompt only while this is true.
    /// </summary>
    private bool restoreStarted;
    /// <summary>
    /// Set once by FinishDownload; from then on the restore button closes the window instead of
    /// starting another restore.
    /// </summary>
    private bool done;

    public SingleFileRestoreGui(string path, bool isFile, ISingleFileRestoreLogic logic)
    {
      this.path = path;
      this.logic = logic;
      this.isFile = isFile;
      InitializeComponent();
      Icon = NotificationResources.GetIcon("RestoreIcon");
      SetFilePath(path);
      ClearProgressBar();
      // Show comes before BringToTop so that there is a visible window to raise.
      Show();
      BringToTop();
      SetStatus(NotifyResources.Ready);
    }

    private void BringToTop()
    {
      GuiUtils.BringToTop(this);
    }

    private void SetFilePath(string filePath)
    {
      string restoreTitle = string.Format(NotifyResources.FileRestoreTitleFormat, Brand.GetBrandedProductName());
      string filename = PathUtils.FileName(filePath);
      // When the path has no file-name part, the whole path is used in the title instead.
      if (string.IsNullOrEmpty(filename))
      {
        filename = filePath;
      }
      Text = filename + " - " + restoreTitle;
      pathValueLabel.Text = filePath;
      toolTip.SetToolTip(pathValueLabel, filePath);
    }

    private void ClearProgressBar()
    {
      progressBar.Value = 0;
      progressBar.Maximum = 100;
      progressBar.Style = ProgressBarStyle.Blocks;
    }

    private void SetProgressBarMarquee()
    {
      progressBar.Value = 0;
      progressBar.Maximum = 100;
      progressBar.Style = ProgressBarStyle.Marquee;
      progressBar.MarqueeAnimationSpeed = 100;
    }

    public void ShowVersion(SingleFileVersion version)
    {
      ClearProgressBar();
      SetStatus(NotifyResources.Ready);
      UpdateFileSizeLabel(GetSizeString(version.size));
      fileModifyValueLabel.Text = DateTimeAsString(version.modifyTime);
      restoreButton.Enabled = true;
      EnableArchiveComboIfNeeded();
    }

    public string DateTimeAsString(DateTime dt)
    {
      return dt.ToString();
    }

    public void FailInitialize(string message)
    {
      EnableArchiveComboIfNeeded();
      ClearProgressBar();
      restoreButton.Enabled = false;
      SetStatus(message);
    }

    private void SetStatus(string message)
    {
      toolTip.SetToolTip(statusValueLabel, message);
      statusValueLabel.Text = message;
    }

    public void StartDownload()
    {
      restoreStarted = true;
      SetStatus(NotifyResources.FileRestoreDownloadingMessage);
      restoreButton.Enabled = false;
      archiveCombo.Enabled = false;
    }

    public void FinishDownload()
    {
      done = true;
      restoreStarted = false;
      progressBar.Value = 100;
      UpdateFileSizeLabel(NotifyResources.NotAvailable);
      SetStatus(NotifyResources.FileRestoreCompletedMessage);
      cancelButton.Text = NotifyResources.Close;
      archiveCombo.Enabled = false;
    }

    public void FailDownload(string message)
    {
      ClearProgressBar();
      restoreStarted = false;
      SetStatus(message);
      restoreButton.Text = NotifyResources.Retry;
      restoreButton.Enabled = true;
    }

    private string GetSizeString(long size)
    {
      // Sizes are rounded up to whole kilobytes, so any nonzero size shows at least 1: 1500 bytes
      // gives 1.46, shown as 2, and 0 bytes shows as 0.
      return string.Format(NotifyResources.SizeInKbFormat, (long)Math.Ceiling(((double)size)/1024));
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void CancelRestoreFile()
    {
      logic.CancelRestoreFile();
    }

    private bool ShouldClose()
    {
      if (!restoreStarted)
      {
        return true;
      }
      // Raises the window first so the confirmation box appears above it.
      BringToTop();
      DialogResult result = MessageBox.Show(this,
                                            NotifyResources.CancelFileRestoreMessage,
                                            Brand.GetBrandedProductName(),
                                            MessageBoxButtons.YesNo,
                                            MessageBoxIcon.Exclamation);
      return result == DialogResult.Yes;
    }

    private void RestoreButton_Click(object sender, EventArgs e)
    {
      if (done)
      {
        Close();
        return;
      }
      if (!AskForDestination())
      {
        return;
      }
      ArchiveItem archiveItem = SelectedArchiveItem();
      // Depends on the combo having a selection, which SetArchives provides whenever it has any
      // archives.
      logic.StartRestore(archiveItem.imageVersion, destination);
    }

    private bool AskForDestination()
    {
      if (isFile)
      {
        return AskForDestinationFile();
      }
      return AskForDestinationDir();
    }

    private bool AskForDestinationDir()
    {
      // Starts browsing at the folder that contains the path being restored.
      FolderBrowserDialog folderDialog = new FolderBrowserDialog { ShowNewFolderButton = true, SelectedPath = PathUtils.DirName(path) };
      bool showDialog = folderDialog.ShowDialog() == DialogResult.OK;
      destination = folderDialog.SelectedPath;
      return showDialog;
    }

    private bool AskForDestinationFile()
    {
      saveFileDialog = OpenSaveFileDialog();
      bool showDialog = saveFileDialog.ShowDialog() == DialogResult.OK;
      destination = saveFileDialog.FileName;
      return showDialog;
    }

    private SaveFileDialog OpenSaveFileDialog()
    {
      // Lets the user choose a file that does not exist yet, while OverwritePrompt asks before an
      // existing file is replaced.
      return new SaveFileDialog
      {
        Filter = BuildFilter(),
        FilterIndex = 0,
        RestoreDirectory = true,
        InitialDirectory = PathUtils.DirName(path),
        FileName = PathUtils.FileName(path),
        CheckPathExists = true,
        CheckFileExists = false,
        OverwritePrompt = true
      };
    }

    private string BuildFilter()
    {
      string filename = PathUtils.FileName(path);
      string extension = PathUtils.Extension(filename);
      // A filter string is "description|pattern", so the same text serves as both. With no
      // extension the result is "*.*|*.*".
      string filter = "*." + (string.IsNullOrEmpty(extension) ? "*" : extension);
      return filter + "|" + filter;
    }

    public void SetArchives(IEnumerable<ArchiveItem> archives)
    {
      archiveCombo.BeginUpdate();
      // Items and the list stored in Tag are rebuilt together, so combo index i always matches
      // list entry i.
      archiveCombo.Items.Clear();
      archiveCombo.DisplayMember = "CreationTime";
      PopulateArchivesCombo(archives);
      archiveCombo.EndUpdate();
      EnableArchiveComboIfNeeded();
      if (archiveCombo.Items.Count == 0)
      {
        ShowNoArchives();
      }
      // After Clear the selection is -1, so setting index 0 here raises SelectedIndexChanged and
      // starts fetching that archive's version.
      SelectLastArchive();
    }

    public void PopulateArchivesCombo(IEnumerable<ArchiveItem> archives)
    {
      List<ArchiveItem> archivesList = new List<ArchiveItem>();
      foreach (var archiveItem in archives)
      {
        archiveCombo.Items.Add(GetCreationTimeString(archiveItem));
        archivesList.Add(archiveItem);
      }
      // The combo shows only time strings, so SelectedArchiveItem uses this parallel list to map
      // an index back to its ArchiveItem.
      archiveCombo.Tag = archivesList;
    }

    private string GetCreationTimeString(ArchiveItem archiveItem)
    {
      DateTime creationTimeUTC = archiveItem.creationTime;
      // Treats the stored creation time as UTC and shows it in local time.
      return creationTimeUTC.ToLocalTime().ToString();
    }

    public ArchiveItem SelectedArchiveItem()
    {
      List<ArchiveItem> archivesList = (List<ArchiveItem>)archiveCombo.Tag;
      // Throws if nothing is selected (index -1) or if Tag has not been set by
      // PopulateArchivesCombo.
      return archivesList[archiveCombo.SelectedIndex];
    }

    private void EnableArchiveComboIfNeeded()
    {
      // With zero or one archive the combo's enabled state is left as it is, since there is
      // nothing to choose between.
      if (archiveCombo.Items.Count > 1)
      {
        archiveCombo.Enabled = true;
      }
    }

    private void ShowNoArchives()
    {
      SetStatus(NotifyResources.NoArchivesAvailableMessage);
    }

    private void SelectLastArchive()
    {
      if (archiveCombo.Items.Count > 0)
      {
        archiveCombo.SelectedIndex = 0;
      }
    }

    private void ArchiveComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Controls stay locked while the version is fetched; ShowVersion or FailInitialize unlock
      // them again.
      archiveCombo.Enabled = false;
      SetStatus(NotifyResources.DownloadingArchivesMessages);
      SetProgressBarMarquee();
      restoreButton.Enabled = false;
      ArchiveItem archiveItem = SelectedArchiveItem();
      logic.GetSingleFileVersion(archiveItem.imageVersion);
    }

    private void SingleFileRestoreGui_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (!ShouldClose())
      {
        e.Cancel = true;
        return;
      }
      // Runs whenever the close is allowed, even if no restore was started, and ends with
      // logic.Close.
      CancelRestoreFile();
      logic.Close();
    }

    public void UpdateProgress(TimeMachineProgress progress)
    {
      // Guards the division below; with no known total, the bar stays empty.
      if (progress.totalBytes == 0)
      {
        progressBar.Value = 0;
      }
      else
      {
        // Percent in whole numbers using unsigned integer math, clamped to 100: 512 of 2048 bytes
        // gives 25, and 3000 of 2048 gives 100.
        progressBar.Value = (int)Math.Min(100ul, (100 * progress.currentBytes) / progress.totalBytes);
      }
      fileSizeLabel.Text = NotifyResources.FileRestoreProgressLabel;
      UpdateFileSizeLabel(ProgressString(progress));
    }

    private void UpdateFileSizeLabel(string text)
    {
      fileSizeValueLabel.Text = text;
      toolTip.SetToolTip(fileSizeValueLabel, text);
    }

    private string ProgressString(TimeMachineProgress progress)
    {
      if (progress.totalFiles == 0)
      {
        return DataProgressString(progress);
      }
      return DataProgressString(progress) + " (" + FileProgressString(progress) + ")";
    }

    private string FileProgressString(TimeMachineProgress progress)
    {
      return string.Format(NotifyResources.FileRestoreFileProgressMessage, progress.currentFiles, progress.totalFiles);
    }

    private string DataProgressString(TimeMachineProgress progress)
    {
      if (progress.totalBytes == 0)
      {
        return NotifyResources.NotAvailable;
      }
      ulong current = BytesToKiloBytes(progress.currentBytes);
      ulong total = BytesToKiloBytes(progress.totalBytes);
      // Keeps the shown current value from exceeding the total, for example when rounding up or a
      // growing download makes current larger.
      if (total < current)
      {
        current = total;
      }
      return string.Format(NotifyResources.FileRestoreDataProgressMessage, CommaSeparatedString(current), CommaSeparatedString(total));
    }

    private string CommaSeparatedString(ulong bytes)
    {
      // Formats with group separators and no decimals using the current culture, so 12345 becomes
      // "12,345" in an English culture.
      return string.Format("{0:n0}", bytes);
    }

    private ulong BytesToKiloBytes(ulong bytes)
    {
      // Rounds up in the same way as GetSizeString: 1 byte becomes 1 KB, and 1025 bytes becomes 2
      // KB.
      return (ulong)Math.Ceiling((double)bytes / 1024);
    }

    private void SingleFileRestoreGui_Load(object sender, EventArgs e)
    {

    }
  }
}
