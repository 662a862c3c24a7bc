/*
 * Reads and writes named string values under HKEY_LOCAL_MACHINE\Software\emailQ, reporting
 * failures to the Windows event log under the source "emailQ" rather than throwing from the
 * registry calls. Both methods first make sure that event source exists, then open Software and
 * its emailQ child, close each key they opened, and stop at the first failure. The getter answers
 * null for any problem, while the setter creates the emailQ key when it is missing.
 */
namespace Utility {
	using System;
	using System.Security;
	using System.IO;
	using Microsoft.Win32;
	using System.Diagnostics;

	internal class RegistryEx {
		public RegistryEx() {
		}

		/// <summary>
		/// Returns the value's string form, or null when the key or value is missing or access
		/// fails. The event source check and creation are outside any try, so an exception there
		/// reaches the caller.
		/// </summary>
		public static string GetemailQRegKeyValue(string sName) {

			RegistryKey oEmailQEngineRegistryKey;
			string sValue = null;
			EventLog oEventLog = new EventLog();

			if (EventLog.SourceExists("emailQ") == false) {
				EventLog.CreateEventSource("emailQ", "");
			}

			oEventLog.Source = "emailQ";
			
			try {

				// Opened read-only; the emailQ child is opened from it, and the parent is closed
				// on both the success and the failure path.
				RegistryKey oSoftwareRegistryKey = Registry.LocalMachine.OpenSubKey("Software");

				if (oSoftwareRegistryKey == null) {
					oEventLog.WriteEntry("Unable to open the registry Software key for 'emailQEngine'",EventLogEntryType.Error);
					return null;
				}

				oEmailQEngineRegistryKey = oSoftwareRegistryKey.OpenSubKey("emailQ");

				if (oEmailQEngineRegistryKey == null) {
					oEventLog.WriteEntry("Unable to open the registry emailQEngine for 'emailQEngine'", EventLogEntryType.Error);
					oSoftwareRegistryKey.Close();
					return null;
				}

				oSoftwareRegistryKey.Close();
			} 
			catch (ArgumentNullException ex) {
				oEventLog.WriteEntry("Argument null exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return null;
			} 
			catch (ArgumentException ex) {
				oEventLog.WriteEntry("Argument exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return null;
			}
			catch (IOException ex) {
				oEventLog.WriteEntry("IO Exception thrown while accessing the Registry: " + ex.Message , EventLogEntryType.Error);
				return null;
			}
			catch (SecurityException ex) {
				oEventLog.WriteEntry("Security exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return null;
			}


			try {
				// A missing value makes GetValue return null, so ToString throws and the general
				// catch logs it and returns null.
				sValue = oEmailQEngineRegistryKey.GetValue(sName).ToString();
			} 
			catch (Exception ex) {
				oEventLog.WriteEntry(string.Format("The key {0}, may not exist.  Exception: {1}", sName, ex.Message), EventLogEntryType.Error);
				oEmailQEngineRegistryKey.Close();
				return null;
			}

			oEmailQEngineRegistryKey.Close();

			return sValue;
		}

		/// <summary>
		/// Opens both keys writable so SetValue can succeed. Errors are logged and swallowed, so
		/// callers cannot tell whether the write happened.
		/// </summary>
		public static void SetemailQRegKeyValue(string sName, string sValue) {

			RegistryKey oEmailQEngineRegistryKey;
			EventLog oEventLog = new EventLog();

			if (EventLog.SourceExists("emailQ") == false) {
				EventLog.CreateEventSource("emailQ", "");
			}

			oEventLog.Source = "emailQ";

			try {

				RegistryKey oSoftwareRegistryKey = Registry.LocalMachine.OpenSubKey("Software", true);

				if (oSoftwareRegistryKey == null) {
					oEventLog.WriteEntry("Unable to open the registry Software key for 'emailQEngine'", EventLogEntryType.Error);
					return;
				}

				oEmailQEngineRegistryKey = oSoftwareRegistryKey.OpenSubKey("emailQ", true);

				if (oEmailQEngineRegistryKey == null) {
					// The key returned by CreateSubKey is closed at once, and the key is reopened
					// writable to get the handle used below.
					oSoftwareRegistryKey.CreateSubKey("emailQ").Close();
					oEmailQEngineRegistryKey = oSoftwareRegistryKey.OpenSubKey("emailQ", true);
					if (oEmailQEngineRegistryKey == null) {
						oEventLog.WriteEntry("Unable to open the registry emailQEngine for 'emailQEngine'", EventLogEntryType.Error);
						oSoftwareRegistryKey.Close();
						return;
					}

				}
				oSoftwareRegistryKey.Close();

			}
			catch (ArgumentNullException ex) {
				oEventLog.WriteEntry("Argument null exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}
			catch (ArgumentException ex) {
				oEventLog.WriteEntry("Argument exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}
			catch (IOException ex) {
				oEventLog.WriteEntry("IO Exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}
			catch (SecurityException ex) {
				oEventLog.WriteEntry("Security exception thrown while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
				return;
			}

			try {
				oEmailQEngineRegistryKey.SetValue(sName, sValue);
			}
			catch (Exception ex) {
				oEventLog.WriteEntry("An unexpected error occurred while accessing the Registry: " + ex.Message, EventLogEntryType.Error);
			}
			oEmailQEngineRegistryKey.Close();

		}
	}
}
