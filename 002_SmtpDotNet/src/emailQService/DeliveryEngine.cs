/*
 * Delivers one queued message file whose header lines are read in a fixed order: X-DateTime,
 * X-ServerAddress, X-SendToPickupDirectory, then either X-PickupDirectory or, for direct sending,
 * X-AuthLogin, X-AuthPassword (or a skipped line), X-Sender and a run of X-Receiver lines. The
 * rest of the file is streamed as the message. A file not yet due stays untouched. A file with
 * unreadable headers or a failed send goes to Undeliverable along with its log, and a delivered
 * one is moved to Sent or deleted.
 */
namespace emailQService {
    #region Using Directives
	using System;
	using System.IO;

	using System.Diagnostics;


	using System.Security;

	using System.Threading;

	using Utility;
	using MailCore;

    #endregion

	public class DeliveryEngine : emailQ {
		public string Filename {
			get { return m_sFilename; }
			set {m_sFilename = value; }
		}

		private string m_sFilename = null;

		public DeliveryEngine() {

			m_oEventLog.Source = "emailQ";

		}

		/// <summary>
		/// Any failure to open the file, including a file already gone, ends the method silently
		/// and leaves the file where it is.
		/// </summary>
		public void Deliver() {
			FileStream oFileStream;
			StreamReader oStreamReader;

			bool bSendSuccessful = true;

			try {
				Thread.Sleep(100);
				FileUtil.CreateReadStream(Filename, out oFileStream, out oStreamReader);
			} catch (FileNotFoundException) {
				return;
			} catch (Exception) {
				return;
			}

			DateTime dtSchedule;

			//check for schedule
			try {
				dtSchedule = DateTime.Parse(ParseLineValue(GetFileLine(oStreamReader), "X-DateTime"));
			} catch (System.Exception) {
				WriteToEventLog("Cannot determine Date/Time for " + Filename + " UNDELIVERABLE ", null, EventLogEntryType.Error);
				CloseAndCleanup(oStreamReader, oFileStream);
				MoveUndeliverableFile(Filename);
				return;
			}

			// The file is not due yet: the streams are closed without touching the file, so it
			// stays in the queue.
			if (dtSchedule > DateTime.Now) {
				oStreamReader.Close();
				oFileStream.Close();
				return;
			}

			string sServerAddress;


			// Null when the line is missing or does not contain the header name.
			sServerAddress = ParseLineValue(GetFileLine(oStreamReader), "X-ServerAddress");

			if (sServerAddress == null) {
				WriteToEventLog("Cannot determine Mail Server Address for " + Filename + " UNDELIVERABLE ", null, EventLogEntryType.Error);

				CloseAndCleanup(oStreamReader, oFileStream);

				MoveUndeliverableFile(Filename);
				return;
			}

			// Only the exact text "True" selects the pickup route.
			bool bSendToPickupDirectory = ParseLineValue(GetFileLine(oStreamReader), "X-SendToPickupDirectory") == "True";

			if (bSendToPickupDirectory) {

				// the message's own pickup folder, else the PickupDirectory setting
				string sPickupDirectory = ParseLineValue(GetFileLine(oStreamReader), "X-PickupDirectory") ?? PickupDirectory;

				// The reader is closed before the copy, because the pickup route needs only the
				// file name.
				CloseAndCleanup(oStreamReader, oFileStream);


				if (sPickupDirectory == null) {
					WriteToEventLog("Cannot determine Pickup Directory for " + Filename + " UNDELIVERABLE ", null, EventLogEntryType.Error);

					MoveUndeliverableFile(Filename);
					return;
				}


				if (SendMessageToPickup(Filename, sPickupDirectory)) {
					MoveQueueFile(QueueDirectory + "\\" + m_sSentDirectory, Filename, Path.GetFileName(Filename));
				} else {
					MoveUndeliverableFile(Filename);
				}
				return;

			} else { // end if send to pickup directory
				// The reader is still positioned after the third header line, and
				// SendMessageDirect continues reading from there.
				bSendSuccessful = SendMessageDirect(sServerAddress, oStreamReader, Filename);

				CloseAndCleanup(oStreamReader, oFileStream);

				if (bSendSuccessful == false) {
					MoveUndeliverableFile(Filename);
					return;
				}

				// DeleteAfterSend may read the registry on first use. A failed delete is ignored,
				// and the file then stays in the queue folder.
				if (DeleteAfterSend) {
					try {
						File.Delete(Filename);
					} catch (Exception) { }
				} else {
					MoveQueueFile(QueueDirectory + "\\" + m_sSentDirectory, Filename, Path.GetFileName(Filename));
				}
			} // end else

		}


		/// <summary>
		/// This function will take the file that has been queued and copy
		/// it to the pickup directory so that IIS or another agency can 
		/// complete the delivery. Returns false when the copy fails.
		/// </summary>
		private bool SendMessageToPickup(string sFilename, string sPickupDirectory) {
			try {
				File.Copy(sFilename, string.Format("{0}\\{1}", sPickupDirectory, Path.GetFileName(sFilename)));
			} catch (Exception ex) {
				WriteToEventLog("Cannot determine Pickup Directory for " + Filename + " UNDELIVERABLE ", ex, EventLogEntryType.Error);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Each Smtp step is checked in order. On the first failure the session is reset and
		/// disconnected, and the in-memory log is saved beside the queue file as
		/// &lt;name&gt;log.txt (msg1.eml gives msg1log.txt), where MoveUndeliverableFile picks it
		/// up. A fully successful send saves no log.
		/// </summary>
		private bool SendMessageDirect(string sServerAddress, StreamReader oStreamReader, string sFilename) {
			Util oUtil = new Util();
			oUtil.InMemoryLog = true;
			oUtil.LogExceptions = true;
			string sLogFilename = string.Format("{0}\\{1}log.txt", Path.GetDirectoryName(sFilename), Path.GetFileNameWithoutExtension(sFilename));

			oUtil.InitalizeInMemoryLog();


			Smtp oSmtp = new Smtp(oUtil);
			oSmtp.LogMailServerMessages = true;

			string sReceiver = null;


			string sAuthLogin;

			SmtpDotNet.ReturnCodes ret = SmtpDotNet.ReturnCodes.SUCCESS;

			oSmtp.ServerAddress = sServerAddress;
			oSmtp.ConnectionRetries = ConnectionRetries;
			oSmtp.ConnectionRetryDelay = ConnectionRetryDelay;

			sAuthLogin = ParseLineValue(GetFileLine(oStreamReader), "X-AuthLogin");
			// With no login, the password line is read and discarded so that the sender line comes
			// next.
			if (sAuthLogin != "" && sAuthLogin != null) {
				oSmtp.AuthLogin = sAuthLogin;
				oSmtp.AuthPassword = ParseLineValue(GetFileLine(oStreamReader), "X-AuthPassword");
			} else {
				GetFileLine(oStreamReader);
			}

			ret = oSmtp.Connect();
			if (ret != SmtpDotNet.ReturnCodes.SUCCESS) {
				oSmtp.Reset();
				oSmtp.Disconnect();
				oUtil.SaveInMemoryLog(sLogFilename);
				return false;
			}

			ret = oSmtp.AddressMessageFrom(ParseLineValue(GetFileLine(oStreamReader), "X-Sender"));
			if (ret != SmtpDotNet.ReturnCodes.SUCCESS) {
				oSmtp.Reset();
				oSmtp.Disconnect();
				oUtil.SaveInMemoryLog(sLogFilename);
				return false;
			}

			// Each recipient is offered in turn. The line that ends the loop has already been
			// read, so the message sent below starts after it.
			do {
				sReceiver = ParseLineValue(GetFileLine(oStreamReader), "X-Receiver");
				if (sReceiver == null) {
					break;
				}

				oSmtp.AddressMessageRecipient(sReceiver);

			} while (sReceiver != null);

			// Recipients that fail individually do not stop the send; only an EmailCountGood of
			// zero or less does.
			if (oSmtp.EmailCountGood <= 0) {
				oSmtp.Reset();
				oSmtp.Disconnect();
				oUtil.SaveInMemoryLog(sLogFilename);
				return false;
			}

			ret = oSmtp.SendMessage(oStreamReader);
			if (ret != SmtpDotNet.ReturnCodes.SUCCESS) {
				oSmtp.Reset();
				oSmtp.Disconnect();
				oUtil.SaveInMemoryLog(sLogFilename);
				return false;
			}

			ret = oSmtp.Disconnect();
			if (ret != SmtpDotNet.ReturnCodes.SUCCESS) {
				oUtil.SaveInMemoryLog(sLogFilename);
				return false;
			}

			return true;

		}

		/// <summary>
		/// After the file stream closes, the queue file's creation time is set one minute ahead.
		/// </summary>
		private void CloseAndCleanup(StreamReader oStreamReader, FileStream oFileStream) {
			oFileStream.Close();
			File.SetCreationTime(Filename, DateTime.Now.AddMinutes(1));
			oStreamReader.Close();
		}

	}
}
