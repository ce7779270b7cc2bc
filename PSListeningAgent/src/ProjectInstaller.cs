/*
 * The RunInstaller attribute lets installation tools find this class. Its constructor builds a
 * process installer running under LocalSystem and a service installer named RMListeningAgent.
 */
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PSListeningAgent
{
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller RMListeningAgent;
	 
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
				components.Dispose();
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
		    this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.RMListeningAgent = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // RMListeningAgent
            // 
            this.RMListeningAgent.Description = "Recovery Manager Listening Agent";
            this.RMListeningAgent.ServiceName = "RMListeningAgent";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.RMListeningAgent});

		}

		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// components stays null, so Dispose only calls the base implementation.
		/// </summary>
		public ProjectInstaller()
		{
			InitializeComponent();
		}

	}
}
