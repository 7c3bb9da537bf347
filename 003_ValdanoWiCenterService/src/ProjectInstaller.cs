/*
 * Registers the service as WiCenterService through the .NET installer tools (RunInstaller(true)),
 * to run as LocalSystem with automatic start, and starts it right after installation.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace Valdano.WiCenterService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
	        InitializeComponent();
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            // The service is started at once rather than at next boot. A failed start is ignored
            // so installation still succeeds, and base.OnAfterInstall in finally still raises
            // AfterInstall.
            try
            {
                ServiceController rServiceController = new ServiceController(serviceInstaller1.ServiceName);
                rServiceController.Start();
            }
            catch (Exception)
            {
                // Don't care baout this.
            }
            finally
            {
                base.OnAfterInstall(savedState);
            }
        }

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

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;

            // 
            // serviceInstaller1
            // 

            this.serviceInstaller1.ServiceName = "WiCenterService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
    }
}
