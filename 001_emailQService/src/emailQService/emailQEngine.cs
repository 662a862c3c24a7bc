/*
 * Runs the mail queue. It watches the queue directory for new .eml files, rescans that directory
 * and its Scheduled subdirectory on a timer, and starts one DeliveryEngineHandler thread per due
 * file, up to a thread limit. A file whose creation time is still ahead is moved into Scheduled
 * together with the other files that share its queue id. The startup pass, the timer and the
 * watcher share m_oFileQueue, m_oThreads and m_nThreadCount under the m_oThreads lock. Once
 * TimeLimitSeconds have passed, the timer clears the running flag and no further deliveries are
 * started.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Utility;

namespace emailQService
{
	/// <summary>
	/// Summary description for emailQEngine.
	/// </summary>
	public class emailQEngine : emailQ
	{

		/// <summary>
		/// Counts the handlers in m_oThreads. It goes up when a handler is added and down when
		/// CleanupThreads removes one.
		/// </summary>
		private int m_nThreadCount=0;
        private uint m_uLogLineNumber = 1;

        // Member variables
        public static int m_nAbsoluteMax = 5;
        public static int m_nTimeLimitSeconds = 3600;   // 1 hour is 3600 seconds; limit for trial version

		private const int m_nFileTimeDelay = 250;
		private const int m_nThreadWaitDelay = 50;

		private int m_nDirectoryScanFrequency = 0;
		private int m_nFileSystemWatcherDelay = 0;

		private int m_nMaxThreads = 0;

		private System.Timers.Timer m_oTimer;
		private FileSystemWatcher m_oFileSystemWatcher;
		private Utility.Util m_oUtil;

		private System.Collections.Queue m_oFileQueue;
		private Hashtable m_oThreads = null;

		private DateTime m_oStartupTime;

        public bool IsRunning
		{
			get { return m_bServiceIsRunning; }
		}

		public int TimeLimitSeconds
		{
			get { return m_nTimeLimitSeconds; }
			set { m_nTimeLimitSeconds = value; }
		}

		public int MaxThreads
		{
			get { 
			
				// A stored 0 or a missing value falls back to 20, since Convert.ToInt32 of null is
				// 0. Any result above m_nAbsoluteMax is then cut to it, so a stored "12" gives 5.
				// A value that is not a number throws FormatException from this getter.
				if (m_nMaxThreads == 0) 
				{
					m_nMaxThreads = Convert.ToInt32( Utility.RegistryEx.GetemailQRegKeyValue("MaxThreads")       );
                    if (m_nMaxThreads == 0)
                    {
                        m_nMaxThreads = 20;
                    }
					
				}

			

                if (m_nMaxThreads > m_nAbsoluteMax)
                {
                    m_nMaxThreads = m_nAbsoluteMax;
                }

                return m_nMaxThreads; 
			}
			set { if (value > m_nAbsoluteMax)  // Enfore the limit
				  {
					  m_nMaxThreads = m_nAbsoluteMax;
				  }
				  else
				  {
					m_nMaxThreads = value; 
				  }
				  
				Utility.RegistryEx.SetemailQRegKeyValue("MaxThreads",m_nMaxThreads.ToString());  
				}
		}

        public int ScanFrequency
        {
            get
            {
				
                // This is the number of seconds between timer scans. A missing or zero value
                // becomes 60, which Init turns into a 60000 ms interval.
                if (m_nDirectoryScanFrequency == 0) 
				{
					m_nDirectoryScanFrequency= Convert.ToInt32( Utility.RegistryEx.GetemailQRegKeyValue("DirectoryScanFrequency")       );
					
					if (m_nDirectoryScanFrequency == 0) 
					{
						m_nDirectoryScanFrequency = 60;
					}
				}

				return m_nDirectoryScanFrequency; }
            set { m_nDirectoryScanFrequency = value;

				Utility.RegistryEx.SetemailQRegKeyValue("DirectoryScanFrequency",m_nDirectoryScanFrequency.ToString());  }
        }

        public int FileSystemWatcherDelay
        {
            get
            {
				
                // A missing or zero value falls back to m_nThreadWaitDelay, which is 50.
                if (m_nFileSystemWatcherDelay == 0) 
				{
					m_nFileSystemWatcherDelay = Convert.ToInt32( Utility.RegistryEx.GetemailQRegKeyValue("FileSystemWatcherDelay")       );
					
					if (m_nFileSystemWatcherDelay == 0) 
					{
						m_nFileSystemWatcherDelay = m_nThreadWaitDelay;
					}
				}

				return m_nFileSystemWatcherDelay; }
            set { 
					
					m_nFileSystemWatcherDelay = value;
					Utility.RegistryEx.SetemailQRegKeyValue("FileSystemWatcherDelay",m_nFileSystemWatcherDelay.ToString());  }
        }


        // Begin Code
		public emailQEngine()
		{
            if(!EventLog.SourceExists("emailQ"))
                EventLog.CreateEventSource("emailQ", "");
            m_oEventLog.Source="emailQ";

			// The table is created before the directory check, so the lock taken in Init and in
			// the handlers always has an object to lock on.
			m_oThreads = new Hashtable();

			if (QueueDirectory == null || QueueDirectory == "")
			{
				WriteToEventLog("Cannot determine emailQ directory", null, EventLogEntryType.Error);
				return;
			}

		// This is set only when the queue directory is known; the trial check measures elapsed
		// time from here.
		m_oStartupTime = DateTime.Now;

		}

		

		public bool Init()
		{

			// Check for / create the queue
			if (!CheckOrCreateDirectory(QueueDirectory)) return false;

			// Create a "scheduled" directory
			CheckOrCreateDirectory(QueueDirectory + "\\" + m_sScheduledDirectory);

			// Create a "sent" directory
			CheckOrCreateDirectory(QueueDirectory + "\\" + m_sSentDirectory);

			// Create a "undelivered" directory
			CheckOrCreateDirectory(QueueDirectory + "\\" + m_sUndeliverableDirectory);

			// Initialize the log file
			m_oUtil = new Utility.Util();
			m_oUtil.InitializeLogFile(string.Format("{0}\\emailQlog.txt", QueueDirectory), false);
			m_oUtil.WriteToLogFile("Log File Started");

			// Setup the timer
			m_oTimer = new System.Timers.Timer();

			m_oTimer.Interval = ScanFrequency*1000;
			m_oTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.SystemTimerEventHandler);
			m_oTimer.AutoReset = true;
			m_oTimer.Enabled = true;

            // base.Init clears the cached directories and marks the service as running. The cached
            // thread, scan and watcher settings are then zeroed so that their next reads come from
            // the registry.
            base.Init();

			m_nDirectoryScanFrequency=0;
			m_nFileSystemWatcherDelay = 0;
			m_nMaxThreads =0;
			
			// The capacity is 0 here because m_nMaxThreads was just cleared; the queue grows as
			// files are added.
			m_oFileQueue = new Queue(m_nMaxThreads);
			m_uLogLineNumber = 1;

			// Watch the queue for new files between scans
			m_oFileSystemWatcher = new FileSystemWatcher(QueueDirectory, "*.eml");
			m_oFileSystemWatcher.Created += new FileSystemEventHandler(this.FileSystemWatcherHandler);
			m_oFileSystemWatcher.EnableRaisingEvents = true;

			// The startup pass, the timer and the watcher share the queue, the handlers and the
			// thread count, so each takes m_oThreads' lock while it works on them.
			lock (m_oThreads)
			{
				// Do an initial queue clean up
				CleanupDirectory(QueueDirectory);

				ProcessQueue();
			}

			return true;
		}

		
		public void Dispose()
		{
			try
			{
				// The timer and the watcher are stopped before the running flag is cleared.
				// Delivery threads that have already started are not waited for, and any failure
				// here is ignored.
				m_oTimer.Enabled = false;
				m_oTimer.Close();

				m_oFileSystemWatcher.EnableRaisingEvents = false;
				m_oFileSystemWatcher.Dispose();

				m_bServiceIsRunning = false;

				// Close the log file
				m_oUtil.WriteToLogFile("Log File Stopped");
				m_oUtil.CloseLogFile();
			}
			catch(Exception)
			{

			}
		}


     
		private void SystemTimerEventHandler(object sender, System.Timers.ElapsedEventArgs e) 
		{
			

			// The timer is disabled for the whole pass, so a pass that outlasts the interval does
			// not overlap the next tick. It is re-enabled at the end.
			m_oTimer.Enabled = false;

			lock (m_oThreads)
			{
				// Process Scheduled files

				ProcessScheduledDirectory();

				// Check for new files
				ProcessQueue();
			
				// check for cleanup
				CleanupDirectory(QueueDirectory);
				CleanupThreads();
			}

            if (TrialTimeLimitSecondsExceeded()) 
            {
                WriteToEventLog("TRIAL VERSION TIME LIMIT EXCEEDED", null, EventLogEntryType.Information);
                m_bServiceIsRunning = false;
            }

            m_oTimer.Enabled = true;
			
		}

		private bool TrialTimeLimitSecondsExceeded()
		{

			TimeSpan oDateSpan = DateTime.Now.Subtract(m_oStartupTime);
	
			// Only the hours, minutes and seconds parts of the elapsed time are summed. For
			// example, 1 h 0 min 5 s gives 3605, which is at least 3600, so the method returns
			// true.
			if (((oDateSpan.Hours * 60 * 60) + (oDateSpan.Minutes * 60) + oDateSpan.Seconds) >= TimeLimitSeconds)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Starts delivery for due files in Scheduled. Once one file with a given queue id is found
		/// still future-dated, later files with that id are skipped for this pass.
		/// </summary>
		private void CheckScheduledQueue()
		{
			string scheduledDirectory = string.Format("{0}\\{1}",QueueDirectory,m_sScheduledDirectory);

			System.Collections.Specialized.StringCollection queuesIdentified = new StringCollection();
			DateTime msgCreationTime;
			DateTime systemTime = DateTime.Now;

			if (!CheckOrCreateDirectory(scheduledDirectory))return;

			string [] files = Directory.GetFiles(scheduledDirectory, "*.eml");

			foreach (string sFilename in files)
			{
                // Is the service still running
                if (!m_bServiceIsRunning)break;
                
				if (queuesIdentified.Contains(ParseQueueId(sFilename)))continue;

				// get the date on the file.
				try 
				{
					msgCreationTime = File.GetCreationTime(sFilename);	
				}
				catch (Exception)
				{
					continue;
				}

				if (systemTime > msgCreationTime)
				{

					StartDeliveryEngineThread(sFilename);

				}
				else
				{

					// scan subdirectory for other files
					string sQId = ParseQueueId(sFilename);
					if (sQId != null)queuesIdentified.Add(sQId);

				}
			}
		}

		private void ProcessScheduledDirectory()
		{
			string scheduledDirectory = string.Format("{0}\\{1}",QueueDirectory,m_sScheduledDirectory);

			// Is the service still running
			if (!m_bServiceIsRunning) return;

			// Do we have the queue directory
			if (!CheckOrCreateDirectory(scheduledDirectory)) return;

			// Add any files in directory.
			try 
			{
				// Each scheduled file goes through AddFileToQueue. Files that are due are enqueued
				// and then started by the ProcessQueue call that follows in the timer handler. The
				// rest stay in Scheduled, because AddFileToQueue moves only files that are outside
				// Scheduled.
				foreach (string sFilename in Directory.GetFiles(scheduledDirectory, "*.eml"))
				{
					AddFileToQueue(sFilename);
				}
			}
			catch (Exception ex)
			{
				WriteToEventLog("An unexpected error occurred: ",ex,EventLogEntryType.Error);
				
			}



		}

		private void FileSystemWatcherHandler(object source, System.IO.FileSystemEventArgs e)
		{
			lock (m_oThreads)
			{
				// The watcher's event runs on another thread, so the lock keeps it from changing
				// the queue while a scan or the startup pass is using it.
				AddFileToQueue(e.FullPath);
			}
		}

		private void AddFileToQueue(string sFilename)
		{
			string scheduledDirectory = QueueDirectory + "\\" + m_sScheduledDirectory;
			string directory = Path.GetDirectoryName(sFilename);
			DateTime dtCreationTime;
			DateTime systemTime = DateTime.Now;
	
			try
			{
				dtCreationTime = File.GetCreationTime(sFilename);

			}
			catch (Exception)
			{
				return;

			}


			// A file that is already waiting or already being delivered is ignored. The watcher,
			// the scans and the startup pass can therefore report the same file without it being
			// started twice.
			if (m_oFileQueue.Contains(sFilename) || m_oThreads.Contains(sFilename))return;
	
	
			// Check the file datestamp
			if (systemTime > dtCreationTime)
			{
				// Current date after the creation date
				// add to the queue
				m_oFileQueue.Enqueue(sFilename);

			} 
			else 
			{ 
                // File creation date is later than the current datetime
				//  Move file and others with the same name
	
				// Add to the scheduled search queue
				// only for files not in the schedule folder
				if (directory != scheduledDirectory)
				{
					string qid = ParseQueueId(sFilename);

					if (qid == null)return;

					// Moves every queue file with the same id, so id "A" matches
					// "SmtpDotNet.A.*.eml" and those files move to Scheduled together. The loop
					// stops at the first one that is already queued or running.
					string[] files = Directory.GetFiles(QueueDirectory, "SmtpDotNet." + qid + ".*.eml");

					// Loop through files
					foreach (string sOneFilename in files)
					{

						if (m_oFileQueue.Contains(sOneFilename))break;
						if (m_oThreads.Contains(sOneFilename))break;
						
						// Move each one
						if (MoveQueueFile(scheduledDirectory, sOneFilename, Path.GetFileName(sOneFilename),false))
						{
							m_oUtil.WriteToLogFile("Scheduling " + sFilename);
						}

					}

				}

		
			}

		}

		private void CleanupDirectory(string sDirectory)
		{
	

			string[] files = Directory.GetFiles(sDirectory, "*.eml");

			foreach (string filename in files)
			{

				AddFileToQueue(filename);
	
			}



		}

		/// <summary>
		/// Drains m_oFileQueue and skips files that no longer exist. Each start can block in
		/// StartDeliveryEngineThread until a thread slot is free. The method always returns true.
		/// </summary>
		private bool ProcessQueue()
		{
			//  For files in the queue, call DeliveryEngine for them, with threads up to a max.

			bool bResult=true;
			string sFilename = null;

			while (m_oFileQueue.Count > 0)
			{
				sFilename = (String)m_oFileQueue.Dequeue();

                // Is the service still running
                if (!m_bServiceIsRunning)return true;

				if (File.Exists(sFilename))
				{
					m_oUtil.WriteToLogFile(string.Format("[{0} -- Delivering {1}",m_uLogLineNumber++,sFilename));

					StartDeliveryEngineThread(sFilename);

				}



			}

			return bResult;

		}

		private void StartDeliveryEngineThread(string sFilename)
		{

			// Stall the thread until the thread count drops below the
			// maximum number of threads
			
			while (m_nThreadCount >= MaxThreads)
			{
				// While all slots are taken, the loop reaps finished threads every 10 ms. Callers
				// hold the m_oThreads lock during this wait, so watcher events queue up behind it
				// until a slot opens.
				CleanupThreads();
				Thread.Sleep(10);
			}

			if (!m_oThreads.Contains(sFilename))
			{
				try
				{
					m_nThreadCount++;

					DeliveryEngineHandler handler = new DeliveryEngineHandler(sFilename, DeleteAfterSend, PickupDirectory, QueueDirectory);

					m_oThreads.Add(sFilename, handler);
					handler.StartTheThread();
				}
				catch (ArgumentException)
				{
				}
			}			

			
		}

		private void CleanupThreads()
		{

			IDictionaryEnumerator ide = m_oThreads.GetEnumerator();
			
			// Finished keys are collected first and removed afterwards, because a Hashtable cannot
			// be changed while it is being enumerated.
			StringCollection removeKeys = new StringCollection();

			DeliveryEngineHandler curHandler = null;
			string curKey;


			// Go through all the items in the ht
			while (ide.MoveNext())
			{
				curHandler = null;

				curKey = ide.Key.ToString();    

				if (ide.Value!=null)
				{
					curHandler = (DeliveryEngineHandler)ide.Value;
				}

				
				if (!curHandler.IsThreadAlive && curHandler.IsStarted)
				{
					removeKeys.Add(curKey);
					
				}

			}

			// Remove all of the complete threads
			StringEnumerator ie =  removeKeys.GetEnumerator();
			
			while (ie.MoveNext())
			{
				curKey = ie.Current;

				m_oThreads.Remove(curKey);
				m_nThreadCount--;

			}


		}

		/// <summary>
		/// Returns the text between the first and second dots of the whole string, so
		/// "SmtpDotNet.A.1.eml" gives "A". Returns null when there are fewer than two dots.
		/// </summary>
		private string ParseQueueId(string sString)
		{

			int nPoint1=0;
			int nPoint2=0;

			nPoint1 = sString.IndexOf(".");
			if (nPoint1 == -1) return null;

			nPoint2 = sString.IndexOf(".",nPoint1+1);
			if (nPoint2 == -1) return null;

			return sString.Substring(nPoint1+1,(nPoint2-nPoint1-1));
		}
		
		
		/// <summary>
		/// Returns true when the directory exists or was created. A failure to create it is logged
		/// and returns false.
		/// </summary>
		private bool CheckOrCreateDirectory(string sDirectory)
		{
			if (!Directory.Exists(sDirectory))
			{
				try
				{
					Directory.CreateDirectory(sDirectory);
				}
				catch (Exception ex)
				{
					WriteToEventLog("Cannot create directory: " + sDirectory,ex,EventLogEntryType.Error);
					return false;
				}
			}

			return true;
		}

	

	}
}
