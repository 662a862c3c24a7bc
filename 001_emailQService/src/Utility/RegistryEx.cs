/*
 * Reads and writes string values under HKEY_LOCAL_MACHINE\Software\emailQ, and sends every
 * registry failure to the "emailQ" event source instead of throwing. Both methods take the same
 * path: make sure the event source exists, open Software, open emailQ, close Software, then read
 * or write one value and close emailQ. Reading returns null whenever the key or the value can't be
 * reached, and the settings properties treat null as "not set". Writing creates the emailQ key
 * when it is missing and gives the caller no result.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace Utility
{
	/// <summary>
	/// Reads and writes values of the emailQ registry key.
	/// </summary>
	internal class RegistryEx
	{
		/// <summary>
		/// Both members are static, so an instance holds no state.
		/// </summary>
		public RegistryEx()
		{
		}


        /// <summary>
        /// Returns the specified value from the emailQ key located in
        /// Local_Machine/Software.  If the value does not exist or on error it returns null 
        /// and writes an event to the Event Log.
        /// </summary>
        /// <returns>string</returns>
        public static string GetemailQRegKeyValue(string sName)
        {
            RegistryKey oEmailQEngineRegistryKey = null;
            string sValue = null;
            EventLog oEventLog = new EventLog();

            // The source check and creation sit outside the try blocks, so an exception from them
            // reaches the caller rather than the event log. An example is lacking the rights to
            // register a source. Both methods repeat this step so that either one can be the first
            // to run.
            if (!EventLog.SourceExists("emailQ"))
            {
                EventLog.CreateEventSource("emailQ", "");
            }
            oEventLog.Source = "emailQ";

            try
            {
                // open the Local_Machine/Software/emailQ key
                RegistryKey oSoftwareRegistryKey = Registry.LocalMachine.OpenSubKey("Software");

                if (oSoftwareRegistryKey == null)
                {
                    oEventLog.WriteEntry("Unable to open the registry Software key for 'emailQEngine'", EventLogEntryType.Error);
                    return null;
                }

                // This key is opened without the writable flag, so the handle can only read.
                // Writes go through SetemailQRegKeyValue, which opens its own writable handle.
                oEmailQEngineRegistryKey = oSoftwareRegistryKey.OpenSubKey("emailQ");

                if (oEmailQEngineRegistryKey == null)
                {
                    oEventLog.WriteEntry("Unable to open the registry emailQEngine for 'emailQEngine'", EventLogEntryType.Error);
                    oSoftwareRegistryKey.Close();
                    return null;
                }
                oSoftwareRegistryKey.Close();
            }

            catch (ArgumentNullException oException)
            {
                oEventLog.WriteEntry("Argument null exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return null;
            }

            catch (ArgumentException oException)
            {
                oEventLog.WriteEntry("Argument exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return null;
            }

            catch (System.IO.IOException oException)
            {
                oEventLog.WriteEntry("IO Exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return null;
            }

            catch (System.Security.SecurityException oException)
            {
                oEventLog.WriteEntry("Security exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return null;
            }

            try
            {
                // GetValue returns null for a missing value, so ToString throws and the catch
                // below turns that into a logged error and a null result. A value that is not a
                // string comes back as its ToString text: a DWORD of 20 becomes "20".
                sValue = oEmailQEngineRegistryKey.GetValue(sName).ToString();
            }
            catch (Exception oException)
            {
                oEventLog.WriteEntry(string.Format("The key {0}, may not exist.  Exception: {1}", sName, oException.Message), EventLogEntryType.Error);
                oEmailQEngineRegistryKey.Close();
                return null;
            }
 
            oEmailQEngineRegistryKey.Close();
            return sValue;

        }
        /// <summary>
        /// Sets the specified value in the emailQ key which is located in
        /// Local_Machine/Software.  No return value - it either succeeds or writes an
        /// event to the Windows event log.
        /// </summary>
        /// <param name="sValue"></param>
        public static void SetemailQRegKeyValue(string sName, string sValue)
        {
            RegistryKey oEmailQEngineRegistryKey = null;
            EventLog oEventLog = new EventLog();

            if (!EventLog.SourceExists("emailQ"))
            {
                EventLog.CreateEventSource("emailQ", "");
            }
            oEventLog.Source = "emailQ";

            try
            {
                // open or create the Local_Machine/Software/emailQ key
                RegistryKey oSoftwareRegistryKey = Registry.LocalMachine.OpenSubKey("Software", true);

                if (oSoftwareRegistryKey == null)
                {
                    oEventLog.WriteEntry("Unable to open the registry Software key for 'emailQEngine'", EventLogEntryType.Error);
                    return;
                }

                oEmailQEngineRegistryKey = oSoftwareRegistryKey.OpenSubKey("emailQ", true);

                if (oEmailQEngineRegistryKey == null)
                {
                    // CreateSubKey returns its own handle, which is closed at once. The key is
                    // then reopened writable through the same call used for an existing key.
                    oSoftwareRegistryKey.CreateSubKey("emailQ").Close();
                    oEmailQEngineRegistryKey = oSoftwareRegistryKey.OpenSubKey("emailQ", true);

                    if (oEmailQEngineRegistryKey == null)
                    {
                        oEventLog.WriteEntry("Unable to open the registry emailQEngine for 'emailQEngine'", EventLogEntryType.Error);
                        oSoftwareRegistryKey.Close();
                        return;
                    }
                }
                oSoftwareRegistryKey.Close();
            }

            catch (ArgumentNullException oException)
            {
                oEventLog.WriteEntry("Argument null exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return;
            }

            catch (ArgumentException oException)
            {
                oEventLog.WriteEntry("Argument exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return;
            }

            catch (System.IO.IOException oException)
            {
                oEventLog.WriteEntry("IO Exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return;
            }

            catch (System.Security.SecurityException oException)
            {
                oEventLog.WriteEntry("Security exception thrown while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
                return;
            }

            try
            {
                // A null sValue makes SetValue throw, and the catch logs that. The catch does not
                // return, so the key is closed after it either way.
                oEmailQEngineRegistryKey.SetValue(sName, sValue);
            }

            catch (Exception oException)
            {
                oEventLog.WriteEntry("An unexpected error occurred while accessing the Registry: " + oException.Message, EventLogEntryType.Error);
            }
            oEmailQEngineRegistryKey.Close();
        }
	}
}
