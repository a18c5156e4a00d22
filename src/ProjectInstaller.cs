/*
 * Registers TransformService with the installer framework, which finds this type through
 * RunInstaller. InitializeComponent builds two installers: the service runs as LocalSystem, so it
 * needs no username or password, and it starts automatically at system startup.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TransformService {
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller() {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e) {
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.serviceProcessInstaller1 = new
            System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new
            System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Account =
            System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "BRIVERIA FlipLock Service";
            this.serviceInstaller1.DisplayName = "TransformService";
            this.serviceInstaller1.ServiceName = "TransformService";
            this.serviceInstaller1.StartType =
            System.ServiceProcess.ServiceStartMode.Automatic;

            this.serviceInstaller1.AfterInstall += 
            serviceInstaller1_AfterInstall;

            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
