/*
 * Installer found through RunInstaller(true) by installation tools. It registers a service named
 * Serial2OFDService that starts automatically under the LocalSystem account, by adding the process
 * and service installers to Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Net.Sockets;
using System.ServiceProcess;

namespace Serial2OFDService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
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
            serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;


            this.serviceInstaller.Description = "Printer to OFD data transfer service";
            this.serviceInstaller.DisplayName = "Serial2OFDService";
            this.serviceInstaller.ServiceName = "Serial2OFDService";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;


            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller,
                this.serviceInstaller});
        }
    }
}
