using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using emailQService;
using Microsoft.Win32;
using Xunit;

// The registry and port 25 are shared by every test of both projects: none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace emailQTests
{
	/// <summary>
	/// A small SMTP server on 127.0.0.1:25 that records every line it is sent. It can answer EHLO
	/// with 500, refuse every recipient, DATA or the message, and check an AUTH LOGIN password.
	/// </summary>
	public class SmtpPeer : IDisposable
	{
		public bool RefuseEhlo = false;
		public bool RefuseRecipients = false;
		public bool RefuseData = false;
		public bool RefuseMessage = false;
		public string Password = null;

		private TcpListener m_oListener;
		private List<string> m_oLines = new List<string>();

		public SmtpPeer()
		{
			m_oListener = new TcpListener(IPAddress.Loopback, 25);
			m_oListener.Start();
			new Thread(AcceptClients) { IsBackground = true }.Start();
		}

		public string[] Lines
		{
			get { lock (m_oLines) return m_oLines.ToArray(); }
		}

		public bool Saw(string sLine)
		{
			return Array.IndexOf(Lines, sLine) > -1;
		}

		private void AcceptClients()
		{
			try
			{
				while (true)
				{
					TcpClient oClient = m_oListener.AcceptTcpClient();
					new Thread(() => Converse(oClient)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
				// the listener was stopped
			}
		}

		private void Converse(TcpClient oClient)
		{
			using (oClient)
			try
			{
				StreamReader oReader = new StreamReader(oClient.GetStream(), Encoding.ASCII);
				StreamWriter oWriter = new StreamWriter(oClient.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
				oWriter.WriteLine("220 localhost ready");
				string sLine;
				while ((sLine = ReadLine(oReader)) != null)
				{
					string sCommand = sLine.ToUpperInvariant();
					if (sCommand.StartsWith("EHLO"))
						oWriter.WriteLine(RefuseEhlo ? "500 command not recognized" : "250 localhost");
					else if (sCommand.StartsWith("RCPT"))
						oWriter.WriteLine(RefuseRecipients ? "550 no such user" : "250 ok");
					else if (sCommand == "AUTH LOGIN")
					{
						oWriter.WriteLine("334 VXNlcm5hbWU6");
						ReadLine(oReader);
						oWriter.WriteLine("334 UGFzc3dvcmQ6");
						string sPassword = Encoding.ASCII.GetString(Convert.FromBase64String(ReadLine(oReader)));
						oWriter.WriteLine(sPassword == Password ? "235 authenticated" : "535 authentication failed");
					}
					else if (sCommand == "DATA" && RefuseData)
						oWriter.WriteLine("554 no data accepted");
					else if (sCommand == "DATA")
					{
						oWriter.WriteLine("354 end with <CRLF>.<CRLF>");
						while ((sLine = ReadLine(oReader)) != null && sLine != ".") { }
						oWriter.WriteLine(RefuseMessage ? "554 message rejected" : "250 queued");
					}
					else if (sCommand == "QUIT")
					{
						oWriter.WriteLine("221 bye");
						return;
					}
					else
						oWriter.WriteLine("250 ok");
				}
			}
			catch (IOException)
			{
				// the client went away
			}
		}

		private string ReadLine(StreamReader oReader)
		{
			string sLine = oReader.ReadLine();
			if (sLine != null)
				lock (m_oLines) m_oLines.Add(sLine);
			return sLine;
		}

		public void Dispose()
		{
			m_oListener.Stop();
		}
	}

	/// <summary>
	/// The registry, queue folder and queue files that the tests set up, and waiting for the
	/// program's threads.
	/// </summary>
	public static class TestSupport
	{
		public static readonly string m_sWorkDirectory = Path.Combine(Path.GetTempPath(), "emailQTests" + Guid.NewGuid().ToString("N"));

		static TestSupport()
		{
			// Mono keeps HKLM and the event log where these point; each run has its own.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_sWorkDirectory, "registry"));
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(m_sWorkDirectory, "eventlog"));
		}

		/// <summary>
		/// Empties HKLM\Software\emailQ and a new queue folder, then stores the settings given as
		/// name, value pairs with the queue folder as QueueDirectory. Returns the queue folder.
		/// </summary>
		public static string NewQueue(params string[] aSettings)
		{
			string sQueueDirectory = Path.Combine(m_sWorkDirectory, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sQueueDirectory);
			Registry.LocalMachine.CreateSubKey("Software").DeleteSubKeyTree("emailQ", false);
			RegistryKey oKey = Registry.LocalMachine.CreateSubKey("Software\\emailQ");
			oKey.SetValue("QueueDirectory", sQueueDirectory);
			for (int i = 0; i + 1 < aSettings.Length; i += 2)
				oKey.SetValue(aSettings[i], aSettings[i + 1]);
			oKey.Close();
			return sQueueDirectory;
		}

		public static string GetSetting(string sName)
		{
			using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey("Software\\emailQ"))
				return oKey == null || oKey.GetValue(sName) == null ? null : oKey.GetValue(sName).ToString();
		}

		/// <summary>
		/// Writes a queue file: the X- header lines, one X-Receiver line a recipient, the line
		/// that ends the list, then the message, which has a line of a single dot.
		/// </summary>
		public static string WriteQueueFile(string sDirectory, string sName, string sHeaders, params string[] aReceivers)
		{
			StringBuilder oBuilder = new StringBuilder(sHeaders);
			foreach (string sReceiver in aReceivers)
				oBuilder.Append("X-Receiver: " + sReceiver + "\r\n");
			oBuilder.Append("X-End:\r\nSubject: queued mail\r\n\r\nHello from the queue\r\n.\r\nBye\r\n");
			string sPath = Path.Combine(sDirectory, sName);
			File.WriteAllText(sPath + ".tmp", oBuilder.ToString());
			File.Move(sPath + ".tmp", sPath);
			return sPath;
		}

		public static string Headers(string sServerAddress, string sDateTime = "2001-01-01 00:00:00")
		{
			return "X-DateTime: " + sDateTime + "\r\n" + (sServerAddress == null ? "" : "X-ServerAddress: " + sServerAddress + "\r\n")
				+ "X-SendToPickupDirectory: False\r\nX-AuthLogin: \r\nX-AuthPassword: \r\nX-Sender: sender@example.com\r\n";
		}

		/// <summary>
		/// Starts an engine as the service and the manager do, runs oBody with it, then disposes it.
		/// </summary>
		public static void RunEngine(Action<emailQEngine> oBody)
		{
			emailQEngine oEngine = new emailQEngine();
			Assert.True(oEngine.Init());
			try
			{
				oBody(oEngine);
			}
			finally
			{
				oEngine.Dispose();
			}
		}

		/// <summary>
		/// Pickup delivery through an engine: the file is copied into X-PickupDirectory and moved to
		/// Sent, and one whose pickup folder is missing moves to Undeliverable.
		/// </summary>
		public static void CheckPickupDelivery()
		{
			string sQueue = NewQueue("DirectoryScanFrequency", "1");
			string sPickup = Path.Combine(sQueue, "pickup");
			Directory.CreateDirectory(sPickup);
			string sHeaders = Headers("localhost").Replace("X-SendToPickupDirectory: False\r\n", "X-SendToPickupDirectory: True\r\nX-PickupDirectory: {0}\r\n");

			RunEngine(oEngine =>
			{
				WriteQueueFile(sQueue, "pickup.eml", string.Format(sHeaders, sPickup), "one@example.com");
				Assert.True(WaitFor(() => File.Exists(Path.Combine(sQueue, "Sent", "pickup.eml")), 15));
				Assert.True(File.Exists(Path.Combine(sPickup, "pickup.eml")));

				WriteQueueFile(sQueue, "nopickup.eml", string.Format(sHeaders, Path.Combine(sQueue, "missing")), "one@example.com");
				Assert.True(WaitFor(() => File.Exists(Path.Combine(sQueue, "Undeliverable", "nopickup.eml")), 15));
			});
		}

		/// <summary>
		/// A server that refuses DATA, or the message after its final dot, leaves the file
		/// Undeliverable with the SMTP exchange beside it.
		/// </summary>
		public static void CheckRefusedDataAndMessage()
		{
			string sQueue = NewQueue("DirectoryScanFrequency", "1");
			string sUndeliverable = Path.Combine(sQueue, "Undeliverable");

			using (SmtpPeer oPeer = new SmtpPeer() { RefuseData = true })
				RunEngine(oEngine =>
				{
					WriteQueueFile(sQueue, "nodata.eml", Headers("localhost"), "one@example.com");
					Assert.True(WaitFor(() => File.Exists(Path.Combine(sUndeliverable, "nodata.eml")), 15));
					Assert.True(File.Exists(Path.Combine(sUndeliverable, "nodatalog.txt")));

					oPeer.RefuseData = false;
					oPeer.RefuseMessage = true;
					WriteQueueFile(sQueue, "rejected.eml", Headers("localhost"), "one@example.com");
					Assert.True(WaitFor(() => File.Exists(Path.Combine(sUndeliverable, "rejected.eml")), 15));
					Assert.True(oPeer.Saw("Bye"));
				});
		}

		/// <summary>
		/// Waits up to nSeconds for the condition, running oPump (a message pump) meanwhile.
		/// </summary>
		public static bool WaitFor(Func<bool> oCondition, int nSeconds, Action oPump = null)
		{
			DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds);
			while (!oCondition())
			{
				if (DateTime.Now > dtEnd)
					return false;
				if (oPump != null)
					oPump();
				Thread.Sleep(50);
			}
			return true;
		}
	}
}
