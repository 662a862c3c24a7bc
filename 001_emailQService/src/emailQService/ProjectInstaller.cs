using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

using Microsoft.Win32;

namespace emailQService
{
	/// <summary>
	/// Summary description for ProjectInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;
		private EventLog eventLog;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;


		public ProjectInstaller()
		{
			// This call is required by the Component Designer.
			InitializeComponent();
			// Add  constructor code after the InitializeComponent() call.
            eventLog = new EventLog();
            eventLog.Source = "emailQ";

		}


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.ServiceName = "emailQ";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					   this.serviceProcessInstaller1,
																					   this.serviceInstaller1});

		}
		#endregion

		//Override the 'Install' method of ROOT
		public override void Install(System.Collections.IDictionary iInstallData)
		{
			// The base installer registers the service first. Then an emailQ key is created under
			// HKLM\Software for the settings the engine reads and writes. A failure is logged and
			// thrown again, so that the install is rolled back.
			try
			{
				//Let the Installer do its work
				base.Install(iInstallData);

				// Create the registry entries
                RegistryKey subkey = Registry.LocalMachine.OpenSubKey("Software", true);
                // Opening Software for writing fails without admin rights. The failure is logged,
                // and the service install already done is kept.
                if(subkey == null) 
                {
                    eventLog.WriteEntry("Error trying to install 'emailQ'");
                    return;
                }


                // CreateSubKey also opens the key if it already exists, so reinstalling keeps the
                // stored settings.
                RegistryKey myKey = subkey.CreateSubKey("emailQ");

                if(myKey == null) 
                {
                    eventLog.WriteEntry("Error trying to install 'emailQ'");
                    subkey.Close();
                    return;
                }

                myKey.Close();
                subkey.Close();
                          
			}
			catch(System.ArgumentNullException e)
			{
                eventLog.WriteEntry("Error with the argument subkey " + e.Message);
                throw;
			}
			catch(System.Security.SecurityException e)
			{                     
                eventLog.WriteEntry("Error the user does not have access permission " + e.Message);
                throw;
			}
			catch(System.IO.IOException e)
			{

                eventLog.WriteEntry("Error the registry key is closed " + e.Message);
                throw;
			}
			catch(System.UnauthorizedAccessException e)
			{

                eventLog.WriteEntry("Error the user does not have access permission " + e.Message);
                throw;
			}
			catch(System.ArgumentException e)
			{
                eventLog.WriteEntry("Error in the install data format " + e.Message);
                throw;
			}
			catch (Exception ex)
			{
                eventLog.WriteEntry("A problem occured with the install " + ex.Message);
                throw;
			}

		}

		//Override the 'Uninstall' method of ROOT
		public override void Uninstall(System.Collections.IDictionary iInstallData)
		{
			try
			{

                // Uninstall needs the state saved by Install. Without it, nothing is removed,
                // neither the service nor the registry key.
                if(iInstallData == null) 
                {
                    eventLog.WriteEntry("Error unable to uninstall the application 'emailQ'");
                    return;
                }

				//Let the ROOT's Uninstallation work
				base.Uninstall(iInstallData);
                
                // Remove Registry Settings
                RegistryKey subkey = Registry.LocalMachine.OpenSubKey("Software", true);
                subkey.DeleteSubKeyTree("emailQ");
                subkey.Close();

			}
			catch(System.ArgumentException e)
			{
				// Uninstall reports errors in message boxes, while Install writes them to the
				// event log.
				MessageBox.Show("Error in the install data format " + e.Message);
			}
			catch (InstallException ex)
			{
				MessageBox.Show("A problem occurred with the install " + ex.Message);
			}
		}

	}
}
