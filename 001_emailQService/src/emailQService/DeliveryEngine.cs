/*
 * Delivers one queued mail file. The abstract emailQ base loads the directories and the
 * delete-after-send flag lazily from the registry and writes them back when they are set. It also
 * provides helpers to move files into the queue's Sent or Undeliverable subdirectories, to read
 * "Name: value" header lines and to write to the event log. DeliveryEngine.Deliver reads a file's
 * header records in a fixed order and leaves the file alone while its send time is still ahead.
 * Otherwise it copies the file to a pickup directory or sends it through MailCore.Smtp, then
 * deletes it or moves it to Sent or Undeliverable. DeliveryEngineHandler runs one engine's Deliver
 * on its own lowest-priority thread.
 */
using System;
using System.IO;
using Utility;
using System.Threading;
using System.Diagnostics;

namespace emailQService
{
	/// <summary>
	/// class emailQ contains basic functionality for class DeliveryEngine.  
    /// m_bServiceIsRunning, if set to false, indicates that, no matter what the state 
    /// of execution, the delivery engine should bail out as soon as possible.
    /// ie. Service is being shutdown
	/// </summary>
    public abstract class emailQ
    {
        /// <summary>
        /// These are subdirectory names under QueueDirectory. emailQEngine.Init creates them, and
        /// MoveQueueFile creates them on demand if they are missing.
        /// </summary>
        protected const string m_sSentDirectory = "Sent";
        protected const string m_sUndeliverableDirectory = "Undeliverable";
        protected const string m_sScheduledDirectory = "Scheduled";
        /// <summary>
        /// These values are passed unchanged to MailCore.Smtp by SendMessageDirect. The field
        /// defaults are 5000 and 3.
        /// </summary>
        public int ConnectionRetryDelay
        {
            get
            {
                return m_nConnectionRetryDelay;
            }
            set
            {
                m_nConnectionRetryDelay = value;
            }
        }
        public int ConnectionRetries
        {
            get
            {
                return m_nConnectionRetries;
            }
            set
            {
                m_nConnectionRetries = value;
            }
        }
        public bool DeleteAfterSend
        {
            get
            {
                // The value is read from the registry once and then cached. Only the exact text
                // "True" gives true, so a missing value or "true" reads as false. The setter does
                // not set m_bDeleteAfterSendSet, so if no read has happened yet, the next read
                // still comes from the registry.
                if (!m_bDeleteAfterSendSet)
                {
                    m_bDeleteAfterSend = RegistryEx.GetemailQRegKeyValue("DeleteAfterSend") == "True" ? true : false;
                    m_bDeleteAfterSendSet = true;
                }
                return m_bDeleteAfterSend;
            }
            set
            {
                m_bDeleteAfterSend = value;
                RegistryEx.SetemailQRegKeyValue("DeleteAfterSend", m_bDeleteAfterSend.ToString());
            }
        }

        public string QueueDirectory
        {
            get
            {
                // The value is cached only once the registry returns one. While the value is
                // missing, every read queries the registry again and returns null.
                if (m_sQueueDirectory == null)
                {
                    m_sQueueDirectory = RegistryEx.GetemailQRegKeyValue("QueueDirectory");
                }
                return m_sQueueDirectory;
            }
            set
            {
                m_sQueueDirectory = value;
                RegistryEx.SetemailQRegKeyValue("QueueDirectory", m_sQueueDirectory);
            }
        }

        public string PickupDirectory
        {
            get
            {
                if (m_sPickupDirectory == null)
                {
                    m_sPickupDirectory = RegistryEx.GetemailQRegKeyValue("PickupDirectory");
                }
                return m_sPickupDirectory;

            }
            set
            {
                m_sPickupDirectory = value;
                RegistryEx.SetemailQRegKeyValue("PickupDirectory", m_sPickupDirectory);
            }
        }

        /// <summary>
        /// Each engine has its own EventLog. Its Source is set in the DeliveryEngine and
        /// emailQEngine constructors before WriteToEventLog writes to it.
        /// </summary>
        protected EventLog m_oEventLog = new EventLog();
        protected bool m_bServiceIsRunning = false;
        private string m_sPickupDirectory = null; 
        private string m_sQueueDirectory = null;
        private bool m_bDeleteAfterSend = false;
        protected bool m_bDeleteAfterSendSet = false;
        private int m_nConnectionRetries = 3;
        private int m_nConnectionRetryDelay = 5000;


        /// <summary>
        /// emailQ constructor.
        /// </summary>
        public emailQ()
        {
        }


        /// <summary>
        /// Drops the cached directories and the cached delete flag so the next reads come from the
        /// registry, then marks the service as running.
        /// </summary>
        protected void Init()
        {
            m_sPickupDirectory = null;
            m_sQueueDirectory = null;
            m_bDeleteAfterSendSet = false;
            m_bServiceIsRunning = true;
        }
        protected void MoveUndeliverableFile(string sFilename)
        {
            // Moves the mail file and then its companion log, whose name is the mail file's name
            // with "log.txt" in place of the extension: "q\SmtpDotNet.A.1.eml" gives
            // "q\SmtpDotNet.A.1log.txt". That log exists only when SendMessageDirect saved one. A
            // missing log still counts as moved, because MoveQueueFile returns true on
            // FileNotFoundException.
            MoveQueueFile(QueueDirectory + "\\" + m_sUndeliverableDirectory, sFilename, Path.GetFileName(sFilename));
            string sLogFile = string.Format("{0}\\{1}log.txt", Path.GetDirectoryName(sFilename), Path.GetFileNameWithoutExtension(sFilename));
            MoveQueueFile(QueueDirectory + "\\" + m_sUndeliverableDirectory, sLogFile, Path.GetFileName(sLogFile));
        }
        protected bool MoveQueueFile(string sDestinationDirectory, string sFilename, string sDestinationFilename)
        {
            return MoveQueueFile(sDestinationDirectory, sFilename, sDestinationFilename, true);
        }
        /// <summary>
        /// Returns true when the file was moved or the source is already gone, and false otherwise.
        /// File.Move throws when a file with the destination name already exists, and that case
        /// falls into the last catch.
        /// </summary>
        protected bool MoveQueueFile(string sDestinationDirectory, string sFilename, string sDestinationFilename, bool bWriteToEventLog)
        {
            try
            {
                File.Move(sFilename, string.Format("{0}\\{1}", sDestinationDirectory, sDestinationFilename));
            }
            catch (DirectoryNotFoundException)
            {
                // The destination directory is created, then the move is tried up to 10 times at
                // 100 ms intervals, about one second in all. These retries use the source's own
                // file name as the destination name.
                int nCount;
                try
                {
                    Directory.CreateDirectory(sDestinationDirectory);
                }
                catch (Exception oException)
                {
                    // unable to create directory
                    if (bWriteToEventLog)
                        WriteToEventLog("Cannot create directory: " + sDestinationDirectory, oException, EventLogEntryType.Error);

                    return false;
                }
                for (nCount = 0; nCount < 10; nCount++)
                {
                    try
                    {
                        File.Move(sFilename, string.Format("{0}\\{1}", sDestinationDirectory, Path.GetFileName(sFilename)));
                        break;
                    }
                    catch (Exception oException)
                    {
                        // can't move file
                        if (bWriteToEventLog)
                            WriteToEventLog("Cannot move file: " + sFilename + " to " + sDestinationDirectory, oException, EventLogEntryType.Error);
                        Thread.Sleep(100);
                    }
                }
                if (nCount == 10)
                {
                    // ten attempts failed - exit
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
                // A missing source counts as done, so a file that has already been moved away is
                // not reported as an error.
                return true;
            }
            catch (Exception oException)
            {
                // can't move for some reason
                if (bWriteToEventLog)
                    WriteToEventLog("Cannot move file: " + sFilename + " to " + sDestinationDirectory, oException, EventLogEntryType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds sName anywhere in sLine and returns the text between the next colon and the
        /// following CRLF or the end of the line, with only spaces trimmed: "X-Receiver:  abc "
        /// gives "abc". Returns null for a null or empty line, a missing name or a missing colon.
        /// Returns an empty string when nothing follows the colon.
        /// </summary>
        protected string ParseLineValue(string sLine, string sName)
        {
            int nStartPos = 0;
            int nHeaderStart;
            string sReturn = null;

            if ((sLine == null) || (sLine == "") )
                return null;

            try
            {
                nHeaderStart = sLine.IndexOf(sName);
                if (nHeaderStart == -1)
                    return null;

                nStartPos = sLine.IndexOf(":", nHeaderStart);
                if (nStartPos == -1)
                    return null;

                int nEndPos = sLine.IndexOf("\r\n", nStartPos);
                if (nEndPos == -1)
                {
                    // If it's at the end  force the CRLF.  It will
                    //    error out properly later.
                    nEndPos = sLine.Length;
                }
                sReturn = sLine.Substring(nStartPos + 1, nEndPos - nStartPos - 1);
                sReturn = sReturn.TrimStart(' ');
                sReturn = sReturn.TrimEnd(' ');

                return sReturn;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null at the end of the stream, and ParseLineValue turns that into null. A short
        /// file therefore yields null headers rather than an exception.
        /// </summary>
        protected string GetFileLine(StreamReader oStreamReader)
        {
            if (oStreamReader.Peek() == -1)
            {
                return null;
            }
            return oStreamReader.ReadLine();
        }

        /// <summary>
        /// Any exception from writing the entry is swallowed, so a logging failure does not
        /// interrupt delivery or file moves.
        /// </summary>
        protected void WriteToEventLog(string sMessage, Exception oException, EventLogEntryType oType)
        {
            try
            {
                if (oException != null)
                    m_oEventLog.WriteEntry(string.Format("{0}\nException:{1}\nSource:{2}", sMessage, oException.Message, oException.Source), oType);
                else
                    m_oEventLog.WriteEntry(string.Format("{0}", sMessage), oType);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// class DeliveryEngine.
    /// controls the delivery of email..
    /// first it determines if the file should be delivered or scheduled 
    /// by looking at the X-DateTime record in the file.
    /// if the file is to be delivered now, then it determines the delivery 
    /// method either direct to Smtp server or via Pickup Directory.
    /// </summary>
    public class DeliveryEngine : emailQ
    {

        public string Filename
        {
            get
            {
                return m_sFilename;
            }
            set
            {
                m_sFilename = value;
            }
        }

        private string m_sFilename = null;

        public DeliveryEngine()
        {
            m_oEventLog.Source = "emailQ";
        }

        /// <summary>
        /// Header records are read one per line in this order: X-DateTime, X-ServerAddress,
        /// X-SendToPickupDirectory, then X-PickupDirectory for pickup delivery or the records
        /// SendMessageDirect reads. A required record that can't be read moves the file to
        /// Undeliverable.
        /// </summary>
        public void Deliver()
        {
           
            FileStream oFileStream;
            StreamReader oStreamReader;
            bool bSendSuccessful = true;

            try
            {
                Thread.Sleep(100);
                // The file is opened with FileShare.Read, so the open fails while another process
                // still holds it for writing. Any failure to open returns without touching the
                // file, which is left for a later scan.
                FileUtil.CreateReadStream(Filename, out oFileStream, out oStreamReader);
            }
            catch (FileNotFoundException)
            {
                // this can occur if we double hit it
                //  or the Pickup Directory is the queue
                return;
                
            }
            catch (Exception)  
            {
                // cant get it for some reason - may still be 
                //    being written to stream - dont wanna delete
                return;
            }

            DateTime dtSendDateTime;
            bool bSendToPickupDirectory;
            string sServerAddress;
            try
            {
                string sDateTimeString;
                sDateTimeString = ParseLineValue(GetFileLine(oStreamReader), "X-DateTime");
                // DateTime.Parse throws on a null or unreadable value, so a missing or bad
                // X-DateTime sends the file to Undeliverable through the catch.
                dtSendDateTime = DateTime.Parse(sDateTimeString);
            }
            catch (Exception)
            {
                WriteToEventLog("Cannot determine Date/Time for " + Filename + " UNDELIVERABLE ",null,EventLogEntryType.Error);
                CloseAndCleanup(oStreamReader, oFileStream);
                MoveUndeliverableFile(Filename);
                return;
            }

            // A future-dated file is closed without CloseAndCleanup, so its creation time is
            // unchanged and it stays in place for a later scan.
            if (dtSendDateTime > DateTime.Now)
            {
                oStreamReader.Close();
                oFileStream.Close();
                return;
            }

            sServerAddress = ParseLineValue(GetFileLine(oStreamReader), "X-ServerAddress");
            if (sServerAddress == null)
            {
                WriteToEventLog("Cannot determine Mail Server Address for " + Filename + " UNDELIVERABLE ",null,EventLogEntryType.Error);
                CloseAndCleanup(oStreamReader,oFileStream);
                MoveUndeliverableFile(Filename);
                return;
            }

            // Only the exact text "True" selects pickup delivery. Anything else, including a
            // missing record, means a direct send.
            bSendToPickupDirectory = ParseLineValue(GetFileLine(oStreamReader), "X-SendToPickupDirectory") == "True" ? true : false;

            if (bSendToPickupDirectory) 
            {
                // the message's own pickup folder, else the PickupDirectory setting
                string sPickupDirectory = ParseLineValue(GetFileLine(oStreamReader), "X-PickupDirectory") ?? PickupDirectory;
                // The file is closed here, before it is copied and then moved to Sent or
                // Undeliverable.
                CloseAndCleanup(oStreamReader,oFileStream);
                if (sPickupDirectory == null)
                {
                    WriteToEventLog("Cannot determine Pickup Directory for " + Filename + " UNDELIVERABLE ", null,EventLogEntryType.Error);
                    MoveUndeliverableFile(Filename);
                    return;
                }

                // After a successful copy the file is always moved to Sent; DeleteAfterSend
                // applies only to direct sends.
                if (SendMessageToPickup(Filename, sPickupDirectory))
                    MoveQueueFile(QueueDirectory + "\\" + m_sSentDirectory, Filename, Path.GetFileName(Filename));
                else
                    MoveUndeliverableFile(Filename);
            }
            else
            {
                // The reader is passed on at its current position, so SendMessageDirect carries on
                // with the record after X-SendToPickupDirectory.
                bSendSuccessful = SendMessageDirect(sServerAddress, oStreamReader, Filename);
                CloseAndCleanup(oStreamReader,oFileStream);
                if (!bSendSuccessful)
                {
                    MoveUndeliverableFile(Filename);
                }
                else
                {
                    if (DeleteAfterSend)
                    {
                        try
                        {
                            // A failed delete is ignored. The file then stays where it is, with
                            // its creation time a minute ahead from CloseAndCleanup.
                            File.Delete(Filename);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        MoveQueueFile(QueueDirectory + "\\" + m_sSentDirectory, Filename, Path.GetFileName(Filename));
                    }
                }
            }
        }

        /// <summary>
        /// File.Copy without overwrite fails when the pickup directory already holds a file with
        /// that name. Any failure returns false, so Deliver moves the mail to Undeliverable.
        /// </summary>
        private bool SendMessageToPickup(string sFilename, string sPickupDirectory)
        {
            try
            {
                File.Copy(sFilename, string.Format("{0}\\{1}", sPickupDirectory, Path.GetFileName(sFilename)));
            }
            catch (Exception oException)
            {
                WriteToEventLog("Cannot determine Pickup Directory for " + Filename + " UNDELIVERABLE ", oException, EventLogEntryType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the remaining records in order: X-AuthLogin, a line used as X-AuthPassword,
        /// X-Sender, then X-Receiver records; the rest of the stream goes to SendMessage. When an
        /// SMTP step fails, the method resets, disconnects and saves the in-memory log as
        /// "&lt;name&gt;log.txt" beside the mail file, then returns false. A successful send saves
        /// no log.
        /// </summary>
        private bool SendMessageDirect(string sServerAddress, StreamReader oStreamReader, string sFilename)
        {
            Utility.Util oUtil = new Utility.Util();
            oUtil.InMemoryLog = true;
            oUtil.LogExceptions = true;
            string sInMemLogFileName = string.Format("{0}\\{1}log.txt", Path.GetDirectoryName(sFilename), Path.GetFileNameWithoutExtension(sFilename)); 
            oUtil.InitalizeInMemoryLog();
            MailCore.Smtp oMailCore = new MailCore.Smtp(oUtil);

            oMailCore.LogMailServerMessages = true;

            string sReceiver;
            string sAuthLogin;

            oMailCore.ServerAddress = sServerAddress;
            oMailCore.ConnectionRetries = ConnectionRetries;
            oMailCore.ConnectionRetryDelay = ConnectionRetryDelay;
            sAuthLogin = ParseLineValue(GetFileLine(oStreamReader), "X-AuthLogin");
            // The line after X-AuthLogin is consumed either way, so X-Sender is always read from
            // the same position, whether or not a login is given.
            if ((sAuthLogin != "") && (sAuthLogin != null))
            {
                oMailCore.AuthLogin = sAuthLogin;
                oMailCore.AuthPassword = ParseLineValue(GetFileLine(oStreamReader), "X-AuthPassword");
            }
            else
                GetFileLine(oStreamReader);

            if (oMailCore.Connect() != SmtpDotNet.ReturnCodes.SUCCESS)
            {
                oMailCore.Reset();
                oMailCore.Disconnect();
                oUtil.SaveInMemoryLog(sInMemLogFileName);
                return false;
            }

            if (oMailCore.AddressMessageFrom(ParseLineValue(GetFileLine(oStreamReader), "X-Sender")) != SmtpDotNet.ReturnCodes.SUCCESS)
            {
                oMailCore.Reset();
                oMailCore.Disconnect();
                oUtil.SaveInMemoryLog(sInMemLogFileName);
                return false;
            }
            // The loop stops at the first line without "X-Receiver"; that line is read and dropped
            // here, so the stream passed to SendMessage starts after it. The result of
            // AddressMessageRecipient is ignored, and only EmailCountGood is checked next.
            do
            {
                sReceiver = ParseLineValue(GetFileLine(oStreamReader), "X-Receiver");
                if (sReceiver == null)
                {
                    break;
                }
                oMailCore.AddressMessageRecipient(sReceiver);
            }
            while (sReceiver != null);
            if (oMailCore.EmailCountGood <= 0)
            {
                oMailCore.Reset();
                oMailCore.Disconnect();
                oUtil.SaveInMemoryLog(sInMemLogFileName);
                return false;
            }
            if (oMailCore.SendMessage(oStreamReader) != SmtpDotNet.ReturnCodes.SUCCESS)
            {
                oMailCore.Reset();
                oMailCore.Disconnect();
                oUtil.SaveInMemoryLog(sInMemLogFileName);
                return false;
            }
            // Even after the message has been sent, a failed disconnect reports failure, so the
            // file goes to Undeliverable.
            if (oMailCore.Disconnect() != SmtpDotNet.ReturnCodes.SUCCESS)
            {
                oUtil.SaveInMemoryLog(sInMemLogFileName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The stream is closed before the timestamp is changed. Setting the creation time a minute
        /// ahead makes AddFileToQueue treat the file as future-dated if it is still in the queue
        /// directory later, so it is not queued again at once.
        /// </summary>
        private void CloseAndCleanup(StreamReader oStreamReader, FileStream oFileStream)
        {
            oFileStream.Close();
            File.SetCreationTime(Filename, DateTime.Now.AddMinutes(1));
            oStreamReader.Close();
        }
    }



/// <summary>
/// class DeliveryEngineHandler
/// Create an instance of the delivery engine as well as a 
/// Thread for the instance to run in.  Start and stop the 
/// thread etc.
/// </summary>
	public class DeliveryEngineHandler
    {
        private ThreadStart m_oThreadStart;
        private Thread      m_oWorkerThread;
        private DeliveryEngine m_oDeliveryEngine;
		private bool m_bIsStarted = false;
		public bool IsStarted
		{
			get
			{
				return m_bIsStarted;
			}
			set
			{
				m_bIsStarted = value;
			}
		}

		/// <summary>
		/// This is false both before the thread starts and after it ends. CleanupThreads checks it
		/// together with IsStarted so that it removes only finished threads.
		/// </summary>
		public bool IsThreadAlive
		{
			get
			{
				return m_oWorkerThread.IsAlive;
			}
		}

        public DeliveryEngineHandler(string sFilename, bool bDeleteAfterSend, string sPickupDirectory, string sQueueDirectory)
        {
            /*
             * Instanciate a thread within the DeliveryEngine, create a method and assign 
             *    the DeliveryEngine to it.
             *    
             *    The Thread Start is really like the method to run.  Run it in a ThreadStart
             */
            m_oDeliveryEngine = new DeliveryEngine();
            // Each of these setters writes its value back to the registry, so creating a handler
            // also updates the emailQ key.
            m_oDeliveryEngine.DeleteAfterSend = bDeleteAfterSend;
            m_oDeliveryEngine.Filename = sFilename;
            m_oDeliveryEngine.PickupDirectory = sPickupDirectory;
            m_oDeliveryEngine.QueueDirectory = sQueueDirectory;
            m_oThreadStart = new ThreadStart(m_oDeliveryEngine.Deliver);
            m_oWorkerThread = new Thread(m_oThreadStart);
            // The thread is not marked as a background thread, so a delivery in progress keeps the
            // process alive until it ends.
            m_oWorkerThread.Priority = ThreadPriority.Lowest;
        }

        public void StartTheThread()
        {
            m_oWorkerThread.Start();
            // IsStarted is set only after Start returns, so CleanupThreads never removes a handler
            // whose thread has not been started.
            IsStarted = true;
        }
    }
}
