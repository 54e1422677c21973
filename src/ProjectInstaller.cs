/*
 * Registers the remote execution listener as a Windows service; the installer tooling finds this
 * class through RunInstaller(true). The service runs as LocalSystem and starts automatically. It
 * takes its names from RemoteExecutionListener's constants and its description from
 * GetInstallSummary.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Salamander.Synchronization.SSISExecution
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;
        private System.ComponentModel.Container components;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        // Summary:
        //     Clean up any resources being used.
        //
        // Parameters:
        //   disposing:
        //     true if managed resources should be disposed; otherwise, false.
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            // Instantiate installers for process and services.
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            // 
            // serviceInstaller
            // 
            this.serviceInstaller.DisplayName = RemoteExecutionListener.LongName;
            this.serviceInstaller.ServiceName = RemoteExecutionListener.ShortName;
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller.Description = SSISRemoteExecutionService.GetInstallSummary();

            // ProjectInstaller
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
        }
    }
}
