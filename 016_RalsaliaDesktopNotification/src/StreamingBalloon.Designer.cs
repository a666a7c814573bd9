using System;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    partial class StreamingBalloon
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.PictureBox iconBox;
        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.Timer HideTimer;
        private System.Windows.Forms.PictureBox progressBox;
        private System.Windows.Forms.Panel StreamingBalloonPanel;
        private ImageList imageList;
        private System.Windows.Forms.Label ProcName;
        private PathEllipsisLabel FilePath;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StreamingBalloon));
            this.iconBox = new System.Windows.Forms.PictureBox();
            this.messageLabel = new System.Windows.Forms.Label();
            this.HideTimer = new System.Windows.Forms.Timer(this.components);
            this.progressBox = new System.Windows.Forms.PictureBox();
            this.StreamingBalloonPanel = new System.Windows.Forms.Panel();
            this.ProcName = new System.Windows.Forms.Label();
            this.FilePath = new Ralsalia.Desktop.Notification.PathEllipsisLabel();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.iconBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.progressBox)).BeginInit();
            this.StreamingBalloonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // iconBox
            // 
            this.iconBox.Location = new System.Drawing.Point(12, 12);
            this.iconBox.Name = "iconBox";
            this.iconBox.Size = new System.Drawing.Size(40, 40);
            this.iconBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.iconBox.TabIndex = 3;
            this.iconBox.TabStop = false;
            this.iconBox.Click += new System.EventHandler(this.StreamingBalloonOnClick);
            this.iconBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RestartHideTimer);
            // 
            // messageLabel
            // 
            this.messageLabel.BackColor = System.Drawing.Color.Transparent;
            this.messageLabel.Location = new System.Drawing.Point(54, 57);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(262, 55);
            this.messageLabel.TabIndex = 4;
            this.messageLabel.Text = "Message\r\nMessage\r\nMessage\r\nMessage";
            this.messageLabel.Click += new System.EventHandler(this.StreamingBalloonOnClick);
            this.messageLabel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RestartHideTimer);
            // 
            // progressBox
            // 
            this.progressBox.BackColor = System.Drawing.Color.Transparent;
            this.progressBox.ErrorImage = null;
            this.progressBox.Image = ((System.Drawing.Image)(resources.GetObject("progressBox.Image")));
            this.progressBox.InitialImage = null;
            this.progressBox.Location = new System.Drawing.Point(321, 12);
            this.progressBox.Name = "progressBox";
            this.progressBox.Size = new System.Drawing.Size(32, 32);
            this.progressBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.progressBox.TabIndex = 5;
            this.progressBox.TabStop = false;
            this.progressBox.Click += new System.EventHandler(this.StreamingBalloonOnClick);
            this.progressBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RestartHideTimer);
            // 
            // StreamingBalloonPanel
            // 
            this.StreamingBalloonPanel.Controls.Add(this.ProcName);
            this.StreamingBalloonPanel.Controls.Add(this.FilePath);
            this.StreamingBalloonPanel.Controls.Add(this.messageLabel);
            this.StreamingBalloonPanel.Controls.Add(this.iconBox);
            this.StreamingBalloonPanel.Controls.Add(this.progressBox);
            this.StreamingBalloonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StreamingBalloonPanel.Location = new System.Drawing.Point(0, 0);
            this.StreamingBalloonPanel.Name = "StreamingBalloonPanel";
            this.StreamingBalloonPanel.Size = new System.Drawing.Size(368, 118);
            this.StreamingBalloonPanel.TabIndex = 6;
            this.StreamingBalloonPanel.Click += new System.EventHandler(this.StreamingBalloonOnClick);
            this.StreamingBalloonPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RestartHideTimer);
            // 
            // ProcName
            // 
            this.ProcName.BackColor = System.Drawing.Color.Transparent;
            this.ProcName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ProcName.Location = new System.Drawing.Point(54, 12);
            this.ProcName.Name = "ProcName";
            this.ProcName.Size = new System.Drawing.Size(247, 16);
            this.ProcName.TabIndex = 6;
            this.ProcName.Text = "ProcName";
            this.ProcName.Click += new System.EventHandler(this.StreamingBalloonOnClick);
            this.ProcName.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RestartHideTimer);
            // 
            // FilePath
            // 
            this.FilePath.BackColor = System.Drawing.Color.Transparent;
            this.FilePath.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FilePath.Location = new System.Drawing.Point(54, 29);
            this.FilePath.Name = "FilePath";
            this.FilePath.Size = new System.Drawing.Size(247, 15);
            this.FilePath.TabIndex = 4;
            this.FilePath.Text = "FilePath";
            this.FilePath.Click += new System.EventHandler(this.StreamingBalloonOnClick);
            this.FilePath.MouseMove += new System.Windows.Forms.MouseEventHandler(this.RestartHideTimer);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "ok.png");
            this.imageList.Images.SetKeyName(1, "error.png");
            // 
            // StreamingBalloon
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(368, 118);
            this.Controls.Add(this.StreamingBalloonPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "StreamingBalloon";
            this.Text = "TBD";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.StreamingBalloon_FormClosing);
            this.Load += new System.EventHandler(this.StreamingBalloon_Load);
            ((System.ComponentModel.ISupportInitialize)(this.iconBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.progressBox)).EndInit();
            this.StreamingBalloonPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
