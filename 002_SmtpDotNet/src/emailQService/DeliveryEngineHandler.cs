/*
 * Runs one DeliveryEngine per queued file on its own lowest-priority thread. The constructor only
 * prepares the engine and thread, and StartTheThread starts it; a Thread can be started only once.
 * Setting DeleteAfterSend, PickupDirectory and QueueDirectory here also writes those values to the
 * registry through the base-class setters.
 */
namespace emailQService {
	using System.Threading;

	public class DeliveryEngineHandler {
		ThreadStart m_oThreadStart;
		Thread m_oWorkerThread;

		DeliveryEngine m_oDeliveryEngine;

		public bool IsStarted {
			get { return m_bIsStarted; }
			set { m_bIsStarted = value; }
		}

		public bool IsThreadAlive {
			get { return m_oWorkerThread.IsAlive; }
		}

		bool m_bIsStarted = false;

		public DeliveryEngineHandler(string sFilename, bool bDeleteAfterSend, string sPickupDirectory, string sQueueDirectory) {

			m_oDeliveryEngine = new DeliveryEngine();

			m_oDeliveryEngine.DeleteAfterSend = bDeleteAfterSend;
			m_oDeliveryEngine.Filename = sFilename;
			m_oDeliveryEngine.PickupDirectory = sPickupDirectory;
			m_oDeliveryEngine.QueueDirectory = sQueueDirectory;

			m_oThreadStart = new ThreadStart(m_oDeliveryEngine.Deliver);

			m_oWorkerThread = new Thread(m_oThreadStart);
			m_oWorkerThread.Priority = ThreadPriority.Lowest;
		}

		public void StartTheThread() {
			m_oWorkerThread.Start();
			IsStarted = true;
		}
	}
}
