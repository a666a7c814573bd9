namespace Ralsalia.Desktop.Configurator
{
    partial class CustomConfiguration
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.propertyGrid = new System.Windows.Forms.PropertyGrid();
            this.saveButton = new System.Windows.Forms.Button();
            this.injectIntoPolicyButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // propertyGrid
            // 
            this.propertyGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.propertyGrid.Location = new System.Drawing.Point(0, 0);
            this.propertyGrid.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.propertyGrid.Name = "propertyGrid";
            this.propertyGrid.Size = new System.Drawing.Size(638, 321);
            this.propertyGrid.TabIndex = 3;
            this.propertyGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.propertyGrid_PropertyValueChanged);
            // 
            // saveButton
            // 
            this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveButton.Location = new System.Drawing.Point(474, 325);
            this.saveButton.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(153, 25);
            this.saveButton.TabIndex = 4;
            this.saveButton.Text = "Save All to Local Config";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // injectIntoPolicyButton
            // 
            this.injectIntoPolicyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.injectIntoPolicyButton.Location = new System.Drawing.Point(301, 325);
            this.injectIntoPolicyButton.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.injectIntoPolicyButton.Name = "injectIntoPolicyButton";
            this.injectIntoPolicyButton.Size = new System.Drawing.Size(169, 25);
            this.injectIntoPolicyButton.TabIndex = 5;
            this.injectIntoPolicyButton.Text = "Inject Selected Item into Policy...";
            this.injectIntoPolicyButton.UseVisualStyleBackColor = true;
            this.injectIntoPolicyButton.Click += new System.EventHandler(this.injectIntoPolicyButton_Click);
            // 
            // CustomConfiguration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(638, 361);
            this.Controls.Add(this.injectIntoPolicyButton);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.propertyGrid);
            this.DoubleBuffered = true;
            this.MaximumSize = new System.Drawing.Size(6720, 6640);
            this.Name = "CustomConfiguration";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Configuration Editor";
            this.Load += new System.EventHandler(this.CustomConfiguration_Load);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.PropertyGrid propertyGrid;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.Button injectIntoPolicyButton;
    }
}
