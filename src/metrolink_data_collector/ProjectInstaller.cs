namespace metrolink_data_collector {
	using System.Configuration.Install;
	using System.ComponentModel;
	using System.ServiceProcess;
	
	/// <summary>
	/// Summary description for ProjectInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer {
		/// <summary>
		/// Installs the process under the LocalService account, so no user name or password is
		/// needed at install time.
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller MeteoLink_serviceProcessInstaller;
		public System.ServiceProcess.ServiceInstaller MeteoLink_serviceInstaller;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		
		public ProjectInstaller() {
			// This call is required by the Designer.
			InitializeComponent();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.MeteoLink_serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.MeteoLink_serviceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// MeteoLink_serviceProcessInstaller
			// 
			this.MeteoLink_serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
			this.MeteoLink_serviceProcessInstaller.Password = null;
			this.MeteoLink_serviceProcessInstaller.Username = null;

			// 
			// MeteoLink_serviceInstaller
			// 
			this.MeteoLink_serviceInstaller.ServiceName = "MeteoLlink_data_collector_Service";
			this.MeteoLink_serviceInstaller.StartType =  System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					this.MeteoLink_serviceProcessInstaller,
																					this.MeteoLink_serviceInstaller});

		}
		#endregion
	}
}
