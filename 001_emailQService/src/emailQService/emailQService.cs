/*
 * Runs the emailQEngine as a Windows service and watches it with a timer. OnStart calls Init on
 * the engine, and OnStop and Dispose both call Dispose on it. A timer checks the engine's
 * IsRunning flag about once a minute. If the engine has stopped, the service logs this, disposes
 * the engine, closes the timer and asks the service controller to stop the service. Messages go to
 * the event log under the emailQService source.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

using System.Timers;

namespace emailQService
{
    public class emailQService : System.ServiceProcess.ServiceBase
    {
        private System.ComponentModel.IContainer components;

        private System.Timers.Timer m_oRefreshTimer;
        /// <summary>
        /// The engine is built together with the service object, so the timer callback can read
        /// IsRunning before OnStart has called Init.
        /// </summary>
        private emailQEngine m_oEngine = new emailQEngine();
        protected EventLog m_oEventLog = new EventLog();

        public emailQService()
        {
            InitializeComponent();

            // The source must exist before it is set as the log's Source on the next line.
            // Otherwise the writes in WriteToEventLog would have no registered source.
            if (!EventLog.SourceExists("emailQService"))
                EventLog.CreateEventSource("emailQService", "");
           
            m_oEventLog.Source = "emailQService";
            // Setup the timer
            this.m_oRefreshTimer = new System.Timers.Timer();

            // 60100 ms is 60.1 seconds. The timer is enabled in the constructor, so checks begin
            // when the service object is built, not when OnStart runs.
            this.m_oRefreshTimer.Interval = 60100; // every 60 seconds
            this.m_oRefreshTimer.Elapsed += new ElapsedEventHandler(this.CheckSystemTimer);
            this.m_oRefreshTimer.AutoReset = true;
            this.m_oRefreshTimer.Enabled = true;

        }

        // The main entry point for the process
        [STAThread]
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new emailQService() };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);

        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // emailQService
            // 
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "emailQService";

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);

            // The engine is disposed here as well as in OnStop and in the timer check.
            m_oEngine.Dispose();
        }

        /// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {


            m_oEngine.Init();

        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {

            m_oEngine.Dispose();
        }

        private void CheckSystemTimer(Object sender, System.Timers.ElapsedEventArgs e)
        {




            // The timer is paused while the check runs, so a slow tick cannot overlap the next
            // one. Only the branch where the engine is still running turns it back on.
            this.m_oRefreshTimer.Enabled = false;

            // If the service has stopped
            if (m_oEngine != null && !m_oEngine.IsRunning)
            {
                WriteToEventLog("TRIAL VERSION STOPPING", null, EventLogEntryType.Information);
                m_oEngine.Dispose();   // Close files etc.

                // Once the timer is closed and its handler detached, no further checks run. The
                // return below skips re-enabling it.
                m_oRefreshTimer.Close();

                // Disable timer for the service
                m_oRefreshTimer.Elapsed -= new ElapsedEventHandler(this.CheckSystemTimer);

                // Stop the service
                try
                {
                    // A failure to stop the service is logged as an error and not rethrown. This
                    // keeps exceptions out of the timer callback.
                    System.ServiceProcess.ServiceController sc = new ServiceController("emailQ");

                    sc.Stop();
                    sc.Close();
                }
                catch (Exception ex)
                {
                    WriteToEventLog("STOPPING TRIAL VERSION", ex, EventLogEntryType.Error);
                }

                return;
            }

            this.m_oRefreshTimer.Enabled = true;
        }

        /// <summary>
        /// Adds the exception's message and source on separate lines when an exception is given.
        /// Any failure while writing is swallowed, so logging never throws back into its callers.
        /// </summary>
        protected void WriteToEventLog(string sMessage, Exception oException, EventLogEntryType oType)
        {

            // Send Messages to the service log.
            try
            {
                if (oException != null)
                {
                    m_oEventLog.WriteEntry(string.Format("{0}\nException:{1}\nSource:{2}", sMessage, oException.Message, oException.Source), oType);
                }
                else
                {
                    m_oEventLog.WriteEntry(string.Format("{0}", sMessage), oType);
                }

            }

            catch (Exception)
            {
            }
        }

    }
}
