/*
 * Lets the installer tool register the service: the process installer runs it under the
 * LocalSystem account, and the service installer gives it its service name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MirageCEIPService
{
    /// <summary>
    /// Marks this class for the installer tool to pick up.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Never assigned here, so Dispose only calls the base class.
        /// </summary>
        private IContainer components;
        
        private ServiceProcessInstaller MirageCEIPServiceProcessInstaller;
        
        private ServiceInstaller MirageCEIPServiceInstaller;
        
        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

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
            this.MirageCEIPServiceProcessInstaller = new ServiceProcessInstaller();
            this.MirageCEIPServiceInstaller = new ServiceInstaller();
            //
            // MirageCEIPServiceProcessInstaller
            //
            this.MirageCEIPServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.MirageCEIPServiceProcessInstaller.Password = null;
            this.MirageCEIPServiceProcessInstaller.Username = null;
            //
            // MirageCEIPServiceInstaller
            //
            this.MirageCEIPServiceInstaller.ServiceName = "MirageCEIPService";
            this.Installers.AddRange(new Installer[] {
					this.MirageCEIPServiceProcessInstaller, 
					this.MirageCEIPServiceInstaller
			});
        }
    }
}
