namespace Utility {
	using System;
	using System.Security;
	using System.IO;
	using Microsoft.Win32;
	using System.Diagnostics;

	internal class RegistryEx {
		public RegistryEx() {
		}

		public static string GetemailQRegKeyValue(string sName) {

			RegistryKey RK;
			string sValue = null;
			EventLog m_oEventLog = new EventLog();

			if (EventLog.SourceExists("emailQ") == false) {
				EventLog.CreateEventSource("emailQ", "");
			}

			m_oEventLog.Source = "emailQ";
			
			try {

				RegistryKey RKSoftware = Registry.LocalMachine.OpenSubKey("Software");

				if (RKSoftware == null) {
					m_oEventLog.WriteEntry("Unable to open the registry Software key for 'emailQEngine'",EventLogEntryType.Error);
					return null;
				}

				RK = RKSoftware.OpenSubKey("emailQ");

				if (RK == null) {
					m_oEventLog.WriteEntry("Unable to open the registry emailQEngine for 'emailQEngine'", EventLogEntryType.Error);
					RKSoftware.Close();
					return null;
				}

				RKSoftware.Close();
			} 
			catch (ArgumentNullException ex) {
				m_oEventLog.WriteEntry("Argument null exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return null;
			} 
			catch (ArgumentException ex) {
				m_oEventLog.WriteEntry("Argument exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return null;
			}
			catch (IOException ex) {
				m_oEventLog.WriteEntry("IO Exception thrown while accessing the Registry: " + ex.Message , EventLogEntryType.Error);
				return null;
			}
			catch (SecurityException ex) {
				m_oEventLog.WriteEntry("Security exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return null;
			}


			try {
				sValue = RK.GetValue(sName).ToString();
			} 
			catch (Exception ex) {
				m_oEventLog.WriteEntry(string.Format("The key {0}, may not exist.  Exception: {1}", sName, ex.Message), EventLogEntryType.Error);
				RK.Close();
				return null;
			}

			RK.Close();

			return sValue;
		}

		public static void SetemailQRegKeyValue(string sName, string sValue) {

			RegistryKey RK;
			EventLog m_oEventLog = new EventLog();

			if (EventLog.SourceExists("emailQ") == false) {
				EventLog.CreateEventSource("emailQ", "");
			}

			m_oEventLog.Source = "emailQ";

			try {

				RegistryKey RKSoftware = Registry.LocalMachine.OpenSubKey("Software", true);

				if (RKSoftware == null) {
					m_oEventLog.WriteEntry("Unable to open the registry Software key for 'emailQEngine'", EventLogEntryType.Error);
					return;
				}

				RK = RKSoftware.OpenSubKey("emailQ", true);

				if (RK == null) {
					RKSoftware.CreateSubKey("emailQ").Close();
					RK = RKSoftware.OpenSubKey("emailQ", true);
					if (RK == null) {
						m_oEventLog.WriteEntry("Unable to open the registry emailQEngine for 'emailQEngine'", EventLogEntryType.Error);
						RKSoftware.Close();
						return;
					}

				}
				RKSoftware.Close();

			}
			catch (ArgumentNullException ex) {
				m_oEventLog.WriteEntry("Argument null exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}
			catch (ArgumentException ex) {
				m_oEventLog.WriteEntry("Argument exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}
			catch (IOException ex) {
				m_oEventLog.WriteEntry("IO Exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}
			catch (SecurityException ex) {
				m_oEventLog.WriteEntry("Security exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}

			try {
				RK.SetValue(sName, sValue);
			}
			catch (Exception ex) {
				m_oEventLog.WriteEntry("An unexpected error occurred while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
			}
			RK.Close();

		}
	}
}
