/*
 * Hosts the WPF roles view inside a WinForms UserControl. The view comes from
 * ClientEnvironment.FormFactory and sits in an ElementHost inside a scrolling panel. It is exposed
 * through IViewContainer. The form factory must be set before this control is created, as
 * ManagementSnapIn's constructor does.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Management.ClientCommon;
using Ralsalia.Common.Logger;
using Management.ClientCommon.Controls;

namespace Ralsalia.Management.ControlContainers
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class RolesViewContainer : UserControl, IViewContainer
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(RolesViewContainer));

        public RolesViewContainer()
        {
            // Setup failures are logged and swallowed, leaving a possibly empty control instead of
            // failing the view.
            try
            {
                this.InitializeComponent();
                this.Dock = DockStyle.Fill;
            }
            catch (Exception e)
            {
                logger.Error("Could not initialize control", e);
            }
        }

        /// <summary>
        /// Releases the hosted WPF content early; Dispose then skips the host because this nulls
        /// the field.
        /// </summary>
        public void Close()
        {
            this.elementHost1.Dispose();
            this.elementHost1 = null;
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            this.rolesControl = null;
            if (this.elementHost1 != null)
            {
                this.elementHost1.Dispose();
                this.elementHost1 = null;
            }
            if (this.panel1 != null)
            {
                this.panel1.Dispose();
                this.panel1 = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The host's Size is bound to this control's Size. If the factory's control is not a WPF
        /// UIElement, the cast error is printed to the console and the host stays empty.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            
            this.rolesControl = global::Management.ClientCommon.ClientEnvironment.FormFactory.CreateRolesViewControl();

            this.panel1.SuspendLayout();
            this.SuspendLayout();
            
            this.panel1.AutoScroll = true;
            this.panel1.AutoSize = true;
            this.panel1.Controls.Add(this.elementHost1);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1152, 952);
            this.panel1.TabIndex = 1;
            this.panel1.Dock = DockStyle.Fill;

            this.elementHost1.DataBindings.Add(new Binding("Size", this,
                                                           "Size", true));
            this.elementHost1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.elementHost1.Location = new System.Drawing.Point(0, 0);
            this.elementHost1.Name = "elementHost1";
            this.elementHost1.Size = new System.Drawing.Size(1152, 952);
            this.elementHost1.TabIndex = 0;
            this.elementHost1.Text = "elementHost1";
            try
            {
                this.elementHost1.Child = (System.Windows.UIElement)rolesControl;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.Controls.Add(this.panel1);
            this.Size = new System.Drawing.Size(1152, 952);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    


        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private ElementHost elementHost1;   
        private global::Management.ClientCommon.Controls.IRolesViewControl rolesControl;

        #region IViewContainer Members
    	/// <summary>
    	/// Returns null after Dispose, which clears rolesControl.
    	/// </summary>
    	public global::Management.ClientCommon.IContainerControl ContainerControl
        {
			get
			{
				return rolesControl;
			}
        }
        #endregion
    }
}
