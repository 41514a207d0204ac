using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;

namespace InstallerHelper2
{
	/// <summary>
	/// Summary description for PostInstall.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class PostInstall : System.Configuration.Install.Installer
	{
		#region Private Variables
		private System.ComponentModel.IContainer components = null;
		#endregion
		#region Private Methods
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Child components are released only on explicit disposal, not from finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		#endregion

		#region Constructors
		/// <summary>
		/// Creates an instance of the PostInstall class
		/// </summary>
		public PostInstall()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		#endregion

		protected override void OnAfterUninstall(IDictionary savedState)
		{
			// Base handlers run before the modal prompt, so the uninstall has completed first.
			base.OnAfterUninstall(savedState);

			DialogResult r = MessageBox.Show("Would you like to invoke the Windows Mobile Application Manager, so you can uninstall the helper application on your device?","Question",MessageBoxButtons.YesNo);
			if (r == DialogResult.Yes)
			{
				CustomInstaller.ProgramInstaller installer = new CustomInstaller.ProgramInstaller();
				try
				{
					// Starts the application manager with no arguments.
					Process.Start(installer.CeAppMgrExe,"");
				}
				catch (Exception )
				{
					// Any failure to start the application manager reaches the installer as a
					// CustomInstallException naming the path tried, and the original exception is
					// dropped.
					throw(new CustomInstaller.CustomInstallException("Could not start application manager at \"" + installer.CeAppMgrExe + "\"."));
				}
			}
		}
	}
}
