/*
 * Exercises the service's delivery engine against SmtpPeer on port 25. One test runs the real
 * service under mono-service and stops it with SIGTERM, and most run an emailQEngine in process
 * through TestSupport.RunEngine. A test writes queue files into a folder from NewQueue, mostly
 * with DirectoryScanFrequency 1. It then polls for each file in the Sent or Undeliverable
 * subfolder and checks the lines the peer recorded. The rest cover the MaxThreads cap, the trial
 * time limit, and the installer creating and removing the settings key.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using emailQService;
using Microsoft.Win32;
using Xunit;

namespace emailQTests
{
	public class ServiceTests
	{
		private const string m_sUnreachableServer = "127.0.0.2";	// loopback, where no peer listens

		/// <summary>
		/// Keeps only the file's name: In(q, "Sent", "/w/first.eml") gives q/Sent/first.eml.
		/// </summary>
		private static string In(string sQueueDirectory, string sFolder, string sFile)
		{
			return Path.Combine(Path.Combine(sQueueDirectory, sFolder), Path.GetFileName(sFile));
		}

		[Fact]
		public void ServiceUnderMonoServiceDeliversQueuedMailAndStopsOnSigterm()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");
			// Two recipients in one file, each of which must get its own RCPT TO.
			string sFile = TestSupport.WriteQueueFile(sQueue, "first.eml", TestSupport.Headers("localhost"), "one@example.com", "two@example.com");
			string sLockFile = Path.Combine(sQueue, "service.lock");
			// mono-service writes the process id to the lock file named by -l and runs from the
			// assembly's folder named by -d.
			string sService = typeof(emailQService.emailQService).Assembly.Location;

			using (SmtpPeer oPeer = new SmtpPeer())
			using (Process oProcess = Process.Start(new ProcessStartInfo("mono-service", string.Format("-l:{0} -d:{1} {2}", sLockFile, Path.GetDirectoryName(sService), sService)) { UseShellExecute = false }))
			{
				try
				{
					Assert.True(TestSupport.WaitFor(() => File.Exists(In(sQueue, "Sent", sFile)), 30));
					Assert.True(oPeer.Saw("MAIL FROM: <sender@example.com>"));
					Assert.True(oPeer.Saw("RCPT TO: <one@example.com>"));
					Assert.True(oPeer.Saw("RCPT TO: <two@example.com>"));
					Assert.True(oPeer.Saw("Subject: queued mail"));
					Assert.True(oPeer.Saw("Hello from the queue"));
					Assert.True(oPeer.Saw(".."));		// the line of a single dot, dot-stuffed
				}
				finally
				{
					// Stopping in finally keeps a failed assertion from leaving the service
					// running against the shared registry and queue.
					Process.Start("kill", "-TERM " + File.ReadAllText(sLockFile).Trim()).WaitForExit();
				}
				// SIGTERM must bring the process down within 20 seconds.
				Assert.True(oProcess.WaitForExit(20000));
			}
		}

		[Fact]
		public void AuthLoginSendsLoginAndPasswordAndARefusedPasswordIsUndeliverable()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");
			// The empty login lines become a login and a {0} slot that string.Format fills per
			// file.
			string sHeaders = TestSupport.Headers("localhost").Replace("X-AuthLogin: \r\nX-AuthPassword: ", "X-AuthLogin: mailuser\r\nX-AuthPassword: {0}");

			using (SmtpPeer oPeer = new SmtpPeer() { Password = "secret" })
				TestSupport.RunEngine(oEngine =>
				{
					string sGood = TestSupport.WriteQueueFile(sQueue, "good.eml", string.Format(sHeaders, "secret"), "one@example.com");
					Assert.True(TestSupport.WaitFor(() => File.Exists(In(sQueue, "Sent", sGood)), 15));
					Assert.True(oPeer.Saw("AUTH LOGIN"));
					Assert.True(oPeer.Saw("bWFpbHVzZXI="));		// mailuser
					Assert.True(oPeer.Saw("c2VjcmV0"));			// secret

					// The peer answers 235 only to the password "secret", so "wrong" gets 535 and
					// the file goes to Undeliverable.
					string sRefused = TestSupport.WriteQueueFile(sQueue, "refused.eml", string.Format(sHeaders, "wrong"), "one@example.com");
					Assert.True(TestSupport.WaitFor(() => File.Exists(In(sQueue, "Undeliverable", sRefused)), 15));
				});
		}

		[Fact]
		public void FilesThatCannotBeDeliveredMoveToUndeliverable()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");

			using (SmtpPeer oPeer = new SmtpPeer() { RefuseRecipients = true })
				TestSupport.RunEngine(oEngine =>
				{
					// Four ways to fail: a server nothing answers at, a server refusing every
					// recipient, an X-DateTime that is not a date, and no X-ServerAddress line.
					string sUnreachable = TestSupport.WriteQueueFile(sQueue, "unreachable.eml", TestSupport.Headers(m_sUnreachableServer), "one@example.com");
					string sRefused = TestSupport.WriteQueueFile(sQueue, "refused.eml", TestSupport.Headers("localhost"), "one@example.com", "two@example.com");
					string sBadDate = TestSupport.WriteQueueFile(sQueue, "baddate.eml", TestSupport.Headers("localhost", "not a date"), "one@example.com");
					string sNoServer = TestSupport.WriteQueueFile(sQueue, "noserver.eml", TestSupport.Headers(null), "one@example.com");

					// Each wait carries its file's path as the failure message, naming the case
					// that never arrived.
					foreach (string sFile in new string[] { sUnreachable, sRefused, sBadDate, sNoServer })
						Assert.True(TestSupport.WaitFor(() => File.Exists(In(sQueue, "Undeliverable", sFile)), 60), sFile);
					Assert.True(File.Exists(In(sQueue, "Undeliverable", "unreachablelog.txt")));
					Assert.True(oPeer.Saw("RCPT TO: <two@example.com>"));
					Assert.False(oPeer.Saw("DATA"));
				});
		}

		[Fact]
		public void PickupDeliveryCopiesTheFileAndMovesItToSent()
		{
			TestSupport.CheckPickupDelivery();
		}

		[Fact]
		public void RefusedDataOrMessageIsUndeliverable()
		{
			TestSupport.CheckRefusedDataAndMessage();
		}

		[Fact]
		public void FutureDateTimeIsHeldUntilDue()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");

			using (SmtpPeer oPeer = new SmtpPeer())
				TestSupport.RunEngine(oEngine =>
				{
					DateTime dtDue = DateTime.Now.AddSeconds(5);
					// The header holds whole seconds, so ticks are cut: 10:00:05.7 becomes
					// 10:00:05. The written time then equals dtDue and the final check against it
					// holds.
					dtDue = dtDue.AddTicks(-(dtDue.Ticks % TimeSpan.TicksPerSecond));
					string sFile = TestSupport.WriteQueueFile(sQueue, "later.eml", TestSupport.Headers("localhost", dtDue.ToString("yyyy-MM-dd HH:mm:ss")), "one@example.com");
					// Three seconds in, before the due time, the file must still be queued and the
					// peer must have received no line.
					Thread.Sleep(3000);
					Assert.True(File.Exists(sFile));
					Assert.Empty(oPeer.Lines);

					Assert.True(TestSupport.WaitFor(() => File.Exists(In(sQueue, "Sent", sFile)), 15));
					Assert.True(DateTime.Now >= dtDue);
				});
		}

		[Fact]
		public void DeleteAfterSendRemovesTheDeliveredFile()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1", "DeleteAfterSend", "True");

			using (SmtpPeer oPeer = new SmtpPeer())
				TestSupport.RunEngine(oEngine =>
				{
					string sFile = TestSupport.WriteQueueFile(sQueue, "delete.eml", TestSupport.Headers("localhost"), "one@example.com");
					// Waiting for QUIT as well makes sure the session ended before checking that
					// no copy went to Sent.
					Assert.True(TestSupport.WaitFor(() => !File.Exists(sFile) && oPeer.Saw("QUIT"), 15));
					Assert.False(File.Exists(In(sQueue, "Sent", sFile)));
				});
		}

		[Fact]
		public void ServerListTriesTheNextServerWhenTheFirstCannotBeReached()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");

			using (SmtpPeer oPeer = new SmtpPeer())
				TestSupport.RunEngine(oEngine =>
				{
					// A comma-separated list: the first address cannot be reached, so delivery
					// must go on to localhost.
					string sFile = TestSupport.WriteQueueFile(sQueue, "list.eml", TestSupport.Headers(m_sUnreachableServer + ",localhost"), "one@example.com");
					Assert.True(TestSupport.WaitFor(() => File.Exists(In(sQueue, "Sent", sFile)), 60));
					Assert.True(oPeer.Saw("EHLO localhost"));
				});
		}

		[Fact]
		public void EhloAnswered500FallsBackToHelo()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");

			// EHLO is answered 500, so delivery succeeds only if the engine retries with HELO.
			using (SmtpPeer oPeer = new SmtpPeer() { RefuseEhlo = true })
				TestSupport.RunEngine(oEngine =>
				{
					string sFile = TestSupport.WriteQueueFile(sQueue, "helo.eml", TestSupport.Headers("localhost"), "one@example.com");
					Assert.True(TestSupport.WaitFor(() => File.Exists(In(sQueue, "Sent", sFile)), 15));
					Assert.True(oPeer.Saw("HELO localhost"));
				});
		}

		[Fact]
		public void MaxThreadsIsCappedAtFive()
		{
			// The stored 12 reads back as 5, and 9 set through the property is stored as 5.
			TestSupport.NewQueue("MaxThreads", "12");

			emailQEngine oEngine = new emailQEngine();
			Assert.Equal(5, oEngine.MaxThreads);
			oEngine.MaxThreads = 9;
			Assert.Equal("5", TestSupport.GetSetting("MaxThreads"));
		}

		[Fact]
		public void TrialTimeLimitStopsTheEngine()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");

			// The static limit stays changed for every later test in the process, so finally sets
			// it back to 3600.
			emailQEngine.m_nTimeLimitSeconds = 1;
			try
			{
				using (SmtpPeer oPeer = new SmtpPeer())
					TestSupport.RunEngine(oEngine =>
					{
						Assert.True(oEngine.IsRunning);
						Assert.True(TestSupport.WaitFor(() => !oEngine.IsRunning, 10));
						// Once the limit has stopped the engine, a new file stays queued through
						// three seconds and the peer receives nothing.
						string sFile = TestSupport.WriteQueueFile(sQueue, "late.eml", TestSupport.Headers("localhost"), "one@example.com");
						Thread.Sleep(3000);
						Assert.True(File.Exists(sFile));
						Assert.Empty(oPeer.Lines);
					});
			}
			finally
			{
				emailQEngine.m_nTimeLimitSeconds = 3600;
			}
		}

		[Fact]
		public void InstallerCreatesTheSettingsKeyAndUninstallRemovesIt()
		{
			TestSupport.NewQueue();
			// NewQueue has just created the key, so this overload, which throws on a missing key,
			// succeeds and leaves Install to create it anew.
			Registry.LocalMachine.CreateSubKey("Software").DeleteSubKeyTree("emailQ");
			ProjectInstaller oInstaller = new ProjectInstaller();
			oInstaller.Context = new System.Configuration.Install.InstallContext();
			Hashtable oState = new Hashtable();

			oInstaller.Install(oState);
			Assert.NotNull(Registry.LocalMachine.OpenSubKey("Software\\emailQ"));

			// Uninstall gets the same state Hashtable that Install filled.
			oInstaller.Uninstall(oState);
			Assert.Null(Registry.LocalMachine.OpenSubKey("Software\\emailQ"));
		}
	}
}
