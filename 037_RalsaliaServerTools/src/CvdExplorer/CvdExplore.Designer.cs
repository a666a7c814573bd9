namespace Ralsalia.Server.Tools.CvdExplorer
{
    partial class CvdExplore
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CvdExplore));
            System.Windows.Forms.MenuStrip menu;
            System.Windows.Forms.ToolStripMenuItem setUserdiffFileToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem setOutputDirToolStripMenuItem;
            System.Windows.Forms.ToolStripSeparator menuStripSeparator;
            System.Windows.Forms.ToolStripMenuItem quitToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem fileOpenToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem fileSaveAsToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem fileExtractToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem dirExtractToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem dirExtractToToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem filePropertiesToolStripMenuItem;
            System.Windows.Forms.ToolStripMenuItem dirPropertiesToolStripMenuItem;
            System.Windows.Forms.ToolStripContainer windowContainer;
            System.Windows.Forms.ImageList imageList;
            this.cvdToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.selectCvdTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.selectArchiveComboBox = new System.Windows.Forms.ToolStripComboBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.fileView = new System.Windows.Forms.TreeView();
            imageList = new System.Windows.Forms.ImageList(this.components);
            this.fileContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.directoryContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            menu = new System.Windows.Forms.MenuStrip();
            setUserdiffFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            setOutputDirToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            menuStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            quitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            fileOpenToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            fileSaveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            fileExtractToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            dirExtractToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            dirExtractToToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            filePropertiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            dirPropertiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            windowContainer = new System.Windows.Forms.ToolStripContainer();
            menu.SuspendLayout();
            windowContainer.BottomToolStripPanel.SuspendLayout();
            windowContainer.ContentPanel.SuspendLayout();
            windowContainer.TopToolStripPanel.SuspendLayout();
            windowContainer.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.fileContextMenuStrip.SuspendLayout();
            this.directoryContextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // menu
            // 
            menu.Dock = System.Windows.Forms.DockStyle.None;
            menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cvdToolStripMenuItem,
            this.selectCvdTextBox,
            this.selectArchiveComboBox});
            menu.Location = new System.Drawing.Point(0, 0);
            menu.Name = "menu";
            menu.Size = new System.Drawing.Size(390, 25);
            menu.TabIndex = 1;
            menu.Text = "Menu";
            // 
            // cvdToolStripMenuItem
            // 
            this.cvdToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            setUserdiffFileToolStripMenuItem,
            setOutputDirToolStripMenuItem,
            menuStripSeparator,
            quitToolStripMenuItem});
            this.cvdToolStripMenuItem.Name = "cvdToolStripMenuItem";
            this.cvdToolStripMenuItem.Size = new System.Drawing.Size(51, 21);
            this.cvdToolStripMenuItem.Text = "&Server";
            // 
            // setUserdiffFileToolStripMenuItem
            // 
            setUserdiffFileToolStripMenuItem.DoubleClickEnabled = true;
            setUserdiffFileToolStripMenuItem.Name = "setServerDirToolStripMenuItem";
            setUserdiffFileToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            setUserdiffFileToolStripMenuItem.Text = "Set &SIS dir";
            setUserdiffFileToolStripMenuItem.Click += new System.EventHandler(this.setServerDirToolStripMenuItem_Click);
            // 
            // setOutputDirToolStripMenuItem
            // 
            setOutputDirToolStripMenuItem.Name = "setOutputDirToolStripMenuItem";
            setOutputDirToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            setOutputDirToolStripMenuItem.Text = "Set &output dir";
            setOutputDirToolStripMenuItem.Click += new System.EventHandler(this.setOutputDirToolStripMenuItem_Click);
            // 
            // menuStripSeparator
            // 
            menuStripSeparator.Name = "menuStripSeparator";
            menuStripSeparator.Size = new System.Drawing.Size(137, 6);
            // 
            // quitToolStripMenuItem
            // 
            quitToolStripMenuItem.Name = "quitToolStripMenuItem";
            quitToolStripMenuItem.Size = new System.Drawing.Size(140, 22);
            quitToolStripMenuItem.Text = "&Quit";
            quitToolStripMenuItem.Click += new System.EventHandler(this.quitToolStripMenuItem_Click);
            // 
            // selectCvdTextBox
            // 
            this.selectCvdTextBox.Name = "selectCvdTextBox";
            this.selectCvdTextBox.Size = new System.Drawing.Size(71, 21);
            this.selectCvdTextBox.Text = "Enter CVD ID";
            this.selectCvdTextBox.ToolTipText = "Please specify CVD ID";
            this.selectCvdTextBox.LostFocus += new System.EventHandler(this.selectCvdTextBox_LostFocus);
            this.selectCvdTextBox.GotFocus += new System.EventHandler(this.selectCvdTextBox_GetFocus);
            this.selectCvdTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.selectCvdTextBox_KeyUp);
            // 
            // selectArchiveComboBox
            // 
            this.selectArchiveComboBox.Name = "selectArchiveComboBox";
            this.selectArchiveComboBox.Size = new System.Drawing.Size(151, 21);
            this.selectArchiveComboBox.Text = "Select Archive";
            this.selectArchiveComboBox.ToolTipText = "Select Archive";
            this.selectArchiveComboBox.SelectedIndexChanged += new System.EventHandler(this.box_SelectedIndexChanged);
            this.selectArchiveComboBox.Click += new System.EventHandler(this.selectArchiveComboBox_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Dock = System.Windows.Forms.DockStyle.None;
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel,
            this.toolStripProgressBar});
            this.statusStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.statusStrip.Location = new System.Drawing.Point(0, 0);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(390, 22);
            this.statusStrip.TabIndex = 2;
            this.statusStrip.Text = "State";
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Size = new System.Drawing.Size(38, 17);
            this.toolStripStatusLabel.Text = "Ready";
            this.toolStripStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripProgressBar
            // 
            this.toolStripProgressBar.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            this.toolStripProgressBar.Size = new System.Drawing.Size(100, 16);
            this.toolStripProgressBar.Visible = false;
            // 
            // windowContainer
            // 
            // 
            // windowContainer.BottomToolStripPanel
            // 
            windowContainer.BottomToolStripPanel.Controls.Add(this.statusStrip);
            // 
            // windowContainer.ContentPanel
            // 
            windowContainer.ContentPanel.AutoScroll = true;
            windowContainer.ContentPanel.Controls.Add(this.fileView);
            windowContainer.ContentPanel.Size = new System.Drawing.Size(390, 260);
            windowContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            windowContainer.Location = new System.Drawing.Point(0, 0);
            windowContainer.Name = "windowContainer";
            windowContainer.Size = new System.Drawing.Size(390, 307);
            windowContainer.TabIndex = 3;
            windowContainer.Text = "windowContainer";
            // 
            // windowContainer.TopToolStripPanel
            // 
            windowContainer.TopToolStripPanel.Controls.Add(menu);
            // 
            // fileView
            // 
            this.fileView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fileView.ImageIndex = 3;
            this.fileView.ImageList = imageList;
            this.fileView.Location = new System.Drawing.Point(0, 0);
            this.fileView.Name = "fileView";
            this.fileView.SelectedImageIndex = 3;
            this.fileView.Size = new System.Drawing.Size(390, 260);
            this.fileView.TabIndex = 0;
            this.fileView.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.fileView_NodeMouseDoubleClick);
            this.fileView.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.fileView_AfterCollapse);
            this.fileView.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.fileView_KeyPress);
            this.fileView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.fileView_KeyUp);
            this.fileView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.fileView_NodeMouseClick);
            this.fileView.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.fileView_AfterExpand);
            // 
            // imageList
            // 
            imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            imageList.TransparentColor = System.Drawing.Color.Transparent;
            imageList.Images.SetKeyName(0, "file.ico");
            imageList.Images.SetKeyName(1, "folder.ico");
            imageList.Images.SetKeyName(2, "openFolder.ico");
            imageList.Images.SetKeyName(3, "volume.ico");
            imageList.Images.SetKeyName(4, "cvd.ico");
            imageList.Images.SetKeyName(5, "System.Windows.Forms.Error.ico");
            // 
            // fileOpenToolStripMenuItem
            // 
            fileOpenToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            fileOpenToolStripMenuItem.Name = "fileOpenToolStripMenuItem";
            fileOpenToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            fileOpenToolStripMenuItem.Text = "Open";
            fileOpenToolStripMenuItem.Click += new System.EventHandler(this.FileOpenToolStripMenuItem_Click);
            // 
            // fileSaveAsToolStripMenuItem
            // 
            fileSaveAsToolStripMenuItem.Name = "fileSaveAsToolStripMenuItem";
            fileSaveAsToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            // 
            // fileExtractToolStripMenuItem
            // 
            fileExtractToolStripMenuItem.Name = "fileExtractToolStripMenuItem";
            fileExtractToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            fileExtractToolStripMenuItem.Text = "Extract";
            fileExtractToolStripMenuItem.Click += new System.EventHandler(this.FileExtractToolStripMenuItem_Click);
            // 
            // dirExtractToolStripMenuItem
            // 
            dirExtractToolStripMenuItem.Name = "dirExtractToolStripMenuItem";
            dirExtractToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            dirExtractToolStripMenuItem.Text = "Extract";
            dirExtractToolStripMenuItem.Click += new System.EventHandler(this.DirExtractToolStripMenuItem_Click);
            // 
            // dirExtractToToolStripMenuItem
            // 
            dirExtractToToolStripMenuItem.Name = "dirExtractToToolStripMenuItem";
            dirExtractToToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            // 
            // filePropertiesToolStripMenuItem
            // 
            filePropertiesToolStripMenuItem.Name = "filePropertiesToolStripMenuItem";
            filePropertiesToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            filePropertiesToolStripMenuItem.Text = "Properties";
            filePropertiesToolStripMenuItem.Click += new System.EventHandler(this.FilePropertiesToolStripMenuItem_Click);
            // 
            // dirPropertiesToolStripMenuItem
            // 
            dirPropertiesToolStripMenuItem.Name = "dirPropertiesToolStripMenuItem";
            dirPropertiesToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            dirPropertiesToolStripMenuItem.Text = "Properties";
            dirPropertiesToolStripMenuItem.Click += new System.EventHandler(this.DirPropertiesToolStripMenuItem_Click);
            // 
            // fileContextMenuStrip
            // 
            this.fileContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            fileOpenToolStripMenuItem,
            fileExtractToolStripMenuItem,
            fileSaveAsToolStripMenuItem,
            filePropertiesToolStripMenuItem});
            this.fileContextMenuStrip.Name = "fileContextMenuStrip";
            this.fileContextMenuStrip.Size = new System.Drawing.Size(124, 92);
            // 
            // directoryContextMenuStrip
            // 
            this.directoryContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            dirExtractToolStripMenuItem,
            dirExtractToToolStripMenuItem,
            dirPropertiesToolStripMenuItem});
            this.directoryContextMenuStrip.Name = "directoryContextMenuStrip";
            this.directoryContextMenuStrip.Size = new System.Drawing.Size(124, 70);
            // 
            // CvdExplore
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(390, 307);
            this.Controls.Add(windowContainer);
            this.Name = "CvdExplore";
            this.Text = "CvdExplorer";
            menu.ResumeLayout(false);
            menu.PerformLayout();
            windowContainer.BottomToolStripPanel.ResumeLayout(false);
            windowContainer.BottomToolStripPanel.PerformLayout();
            windowContainer.ContentPanel.ResumeLayout(false);
            windowContainer.TopToolStripPanel.ResumeLayout(false);
            windowContainer.TopToolStripPanel.PerformLayout();
            windowContainer.ResumeLayout(false);
            windowContainer.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.fileContextMenuStrip.ResumeLayout(false);
            this.directoryContextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TreeView fileView;
        private System.Windows.Forms.ToolStripMenuItem cvdToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip fileContextMenuStrip;
        private System.Windows.Forms.ContextMenuStrip directoryContextMenuStrip;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
        private System.Windows.Forms.ToolStripTextBox selectCvdTextBox;
        private System.Windows.Forms.ToolStripComboBox selectArchiveComboBox;
    }
}
