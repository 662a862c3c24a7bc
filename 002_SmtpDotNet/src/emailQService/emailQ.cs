/*
 * Provides the shared base for queue workers: settings, file moves, header parsing and event
 * logging. QueueDirectory, PickupDirectory and DeleteAfterSend are read lazily from the emailQ
 * registry key and cached, and their setters write back to the registry immediately. Init clears
 * that cache, so the next read goes back to the registry. Files move into subfolders of the queue
 * directory, and a missing destination folder is created on demand.
 */
namespace emailQService {
    #region Using Directives
	using System;
	using System.IO;

	using System.Diagnostics;

	using System.Security;

	using Utility;

    #endregion

	public abstract class emailQ{
		
		/// <summary>
		/// No source is set here; DeliveryEngine sets it to "emailQ" in its constructor.
		/// </summary>
		protected EventLog m_oEventLog = new System.Diagnostics.EventLog();
		protected bool m_bServiceIsRunning = false;
		private string m_sPickupDirectory = null;
		private string m_sQueueDirectory = null;

		private bool m_bDeleteAfterSend = false;
		protected bool m_bDeleteAfterSendSet = false;

		/// <summary>
		/// DeliveryEngine hands these to Smtp as ConnectionRetries and ConnectionRetryDelay.
		/// </summary>
		private int m_nConnectionRetries = 3;
		private int m_nConnectionRetryDelay = 5000;

		protected const string m_sSentDirectory = "Sent";
		protected const string m_sUndeliverableDirectory = "Undeliverable";
		protected const string m_sScheduledDirectory = "Scheduled";

		public int ConnectionRetryDelay { 
			get {
				return m_nConnectionRetryDelay;
			}
			set {
				m_nConnectionRetryDelay = value;
			}
		}

		public int ConnectionRetries {
			get {
				return m_nConnectionRetries;
			}
			set {
				m_nConnectionRetries = value;
			}
		}

		public bool DeleteAfterSend {
			get {
				if (!m_bDeleteAfterSendSet) {
					// A missing value or any text other than "True" gives false; "True" is what
					// bool.ToString produces when the setter writes true.
					m_bDeleteAfterSend = RegistryEx.GetemailQRegKeyValue("DeleteAfterSend") == "True";
					m_bDeleteAfterSendSet = true;
				} 

				return m_bDeleteAfterSend;
			}
			
			set {
				m_bDeleteAfterSend = value;
				RegistryEx.SetemailQRegKeyValue("DeleteAfterSend", m_bDeleteAfterSend.ToString());
			}

		}

		public string QueueDirectory {
			get {
				// A null result from the registry is not cached, so each later read queries the
				// registry again.
				if (m_sQueueDirectory == null) {
					m_sQueueDirectory = RegistryEx.GetemailQRegKeyValue("QueueDirectory");
				}

				return m_sQueueDirectory;
			}

			set {
				m_sQueueDirectory = value;
				RegistryEx.SetemailQRegKeyValue("QueueDirectory", m_sQueueDirectory);
			}
		}

		public string PickupDirectory {
			get {
				if (m_sPickupDirectory == null) {
					m_sPickupDirectory = RegistryEx.GetemailQRegKeyValue("PickupDirectory");
				}

				return m_sPickupDirectory;
			}

			set {
				m_sPickupDirectory = value;
				RegistryEx.SetemailQRegKeyValue("PickupDirectory", m_sPickupDirectory);
			}
		}

		public emailQ() {
		}

		protected void Init() {
            m_sPickupDirectory = null;
            m_sQueueDirectory = null;
            m_bDeleteAfterSendSet = false;
            m_bServiceIsRunning = true;
		}

		/// <summary>
		/// The companion &lt;name&gt;log.txt is moved too. If it does not exist, MoveQueueFile
		/// treats that as success.
		/// </summary>
		protected void MoveUndeliverableFile(string sFilename) {
			MoveQueueFile(QueueDirectory + "\\" + m_sUndeliverableDirectory, sFilename, Path.GetFileName(sFilename));

			//move log file
			string sLogFilename = string.Format("{0}\\{1}log.txt", Path.GetDirectoryName(sFilename), Path.GetFileNameWithoutExtension(sFilename));
			MoveQueueFile(QueueDirectory + "\\" + m_sUndeliverableDirectory, sLogFilename, Path.GetFileName(sLogFilename));
		} // end function

		protected bool MoveQueueFile(string sDestinationDirectory, string sFilename, string sDestinationFilename) {
			return MoveQueueFile(sDestinationDirectory, sFilename, sDestinationFilename, true);
		}

		/// <summary>
		/// Returns true on success or when the source file is missing. If the destination folder
		/// does not exist, it is created and the move retried up to 10 times, 100 ms apart,
		/// returning false after ten failures. With bWriteToEventLog false, failures are not
		/// reported.
		/// </summary>
		protected bool MoveQueueFile(string sDestinationDirectory, string sFilename, string sDestinationFilename, bool bWriteToEventLog) {
			
			try {
				File.Move(sFilename, string.Format("{0}\\{1}", sDestinationDirectory, sDestinationFilename));
			} catch (DirectoryNotFoundException) {
				int i;
				try {
					Directory.CreateDirectory(sDestinationDirectory);
				} catch (Exception ex) {
					if (bWriteToEventLog) 
						WriteToEventLog("Cannot create directory: " + sDestinationDirectory, ex, EventLogEntryType.Error);
					return false;
				}
				for (i = 0; i < 10; i++) {
					try {
						// The retry uses the source file's own name as the destination name.
						File.Move(sFilename, string.Format("{0}\\{1}", sDestinationDirectory, Path.GetFileName(sFilename)));
						break;
					} catch (Exception ex) {
						if (bWriteToEventLog)
							WriteToEventLog("Cannot move file: " + sFilename + " to " + sDestinationDirectory, ex, EventLogEntryType.Error);
						System.Threading.Thread.Sleep(100);
					} // end try
				} // end for
				if (i == 10) {
					return false;
				}// end if
			} // end catch
			catch (FileNotFoundException) {
				return true;
			}
			catch (Exception ex) {
				if (bWriteToEventLog)
					WriteToEventLog("Cannot move file: " + sFilename + " to " + sDestinationDirectory, ex, EventLogEntryType.Error);
				return false;
			}

			return true;

		} //end function

		/// <summary>
		/// Finds sName anywhere in the line, takes the text after the next colon up to CRLF or the
		/// end of the line, and trims spaces: "X-Receiver:  someone " gives "someone". A null or
		/// empty line, a missing name or a missing colon gives null.
		/// </summary>
		protected string ParseLineValue(string sLine, string sName) {

			int iPosition = 0;
			int iEvalPosition;
			string sValue = null;
				
			if (sLine == null || sLine == "") {
				return null;
			}

			try {
				iEvalPosition = sLine.IndexOf(sName);
				if (iEvalPosition == -1) {
					return null;
				}

				iPosition = sLine.IndexOf(":", iEvalPosition);
				if (iPosition == -1) {
					return null;
				}

				int iEndOfLine = sLine.IndexOf("\r\n", iPosition);
				if (iEndOfLine == -1) {
					iEndOfLine = sLine.Length;
				}

				sValue = sLine.Substring(iPosition + 1, iEndOfLine - iPosition - 1);
				sValue = sValue.TrimStart(new char[] { ' ' }).TrimEnd(new char[] { ' ' });
			} 
			catch (Exception) {
				return null;
			}

			return sValue;

		}

		/// <summary>
		/// Returns null at the end of the stream, so callers see end of file the same way as a
		/// missing header.
		/// </summary>
		protected string GetFileLine(StreamReader oStreamReader) {
			if (oStreamReader.Peek() == -1) {
				return null;
			}

			return oStreamReader.ReadLine();
		}

		/// <summary>
		/// Event log failures are swallowed, so reporting a problem never throws into delivery.
		/// </summary>
		protected void WriteToEventLog(string sMessage, Exception oException, EventLogEntryType oType) {
			try {
				if (oException != null) {
					m_oEventLog.WriteEntry(string.Format("{0}\nException:{1}\nSource:{2}", sMessage, oException.Message, oException.Source), oType);
				} else {
					m_oEventLog.WriteEntry(string.Format("{0}", sMessage), oType);
				}
			} 
			catch (Exception) {
			}
		}


	}
}
