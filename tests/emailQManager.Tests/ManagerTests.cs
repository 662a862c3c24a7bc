/*
 * Drives the manager window, Form1, on a thread of its own and checks what it shows, what it
 * writes to the registry and what it delivers. A timer answers each message box the window raises.
 * Each test first calls TestSupport.NewQueue for a fresh settings key and queue folder, and
 * delivery goes to SmtpPeer on port 25. Private controls of Form1 are reached by reflection
 * through Manager.Get. Waits pump the window's messages, because the test body runs on the form's
 * own thread. The last three tests run an engine without the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using emailQManager;
using Xunit;

namespace emailQTests
{
	public class ManagerTests
	{
		/// <summary>
		/// Opens Form1 as Main does, on a thread of its own, with a timer on that thread that
		/// answers each message box through oAnswer and keeps its text in Messages.
		/// </summary>
		private class Manager
		{
			public Form1 m_oForm;
			public List<string> Messages = new List<string>();
			private Func<string, DialogResult> m_oAnswer;

			public Manager(Func<string, DialogResult> oAnswer)
			{
				m_oAnswer = oAnswer;
			}

			/// <summary>
			/// Reads a private instance field of Form1 by name; a wrong name makes GetField return
			/// null and the call throw.
			/// </summary>
			public T Get<T>(string sField)
			{
				return (T)typeof(Form1).GetField(sField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_oForm);
			}

			/// <summary>
			/// The body runs on the form's thread, so Application.DoEvents between checks keeps the
			/// form, its timers and the answering timer working during the wait.
			/// </summary>
			public bool WaitFor(Func<bool> oCondition, int nSeconds)
			{
				return TestSupport.WaitFor(oCondition, nSeconds, Application.DoEvents);
			}

			private void AnswerMessageBoxes(object sender, EventArgs e)
			{
				// OpenForms is copied because giving a modal box a DialogResult closes it and
				// would change the collection under the loop. Forms without a private msgbox_text
				// field are skipped. So is a box that already has a result, so its text is
				// recorded once even if the timer ticks again before it closes.
				foreach (Form oBox in new ArrayList(Application.OpenForms))
				{
					FieldInfo oText = oBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (oText == null || oBox.DialogResult != DialogResult.None)
						continue;
					string sText = (string)oText.GetValue(oBox);
					Messages.Add(sText);
					oBox.DialogResult = m_oAnswer(sText);
				}
			}

			public void Run(Action<Manager> oBody)
			{
				Exception oFailure = null;
				// The thread is STA, as Windows Forms needs. Its timer still ticks inside a
				// message box's modal loop, so a box shown from the constructor, Show or a
				// triggered handler is answered before that call returns.
				Thread oThread = new Thread(() =>
				{
					System.Windows.Forms.Timer oTimer = new System.Windows.Forms.Timer();
					oTimer.Interval = 100;
					oTimer.Tick += AnswerMessageBoxes;
					oTimer.Start();
					try
					{
						m_oForm = new Form1();
						m_oForm.Show();
						Application.DoEvents();
						oBody(this);
					}
					catch (Exception oException)
					{
						// The exception is kept and rethrown after Join so that it reaches xUnit
						// as this test's failure.
						oFailure = oException;
					}
					finally
					{
						if (m_oForm != null)
						{
							m_oForm.Close();
							m_oForm.Dispose();
						}
						oTimer.Dispose();
					}
				});
				oThread.SetApartmentState(ApartmentState.STA);
				oThread.Start();
				oThread.Join();
				if (oFailure != null)
					throw new Exception("The manager test failed", oFailure);
			}
		}

		/// <summary>
		/// The start prompt gets Yes only when bStartNow is set, and the warning about closing gets
		/// Yes. Every other box gets No, such as the restart question after Apply.
		/// </summary>
		private static DialogResult Answer(string sText, bool bStartNow)
		{
			if (sText.Contains("start it now"))
				return bStartNow ? DialogResult.Yes : DialogResult.No;
			return sText.Contains("If you close this program") ? DialogResult.Yes : DialogResult.No;
		}

		[Fact]
		public void OpeningStartsApplicationModeWhichDeliversTheQueueUntilStopped()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");
			// Until bCloseNow is set the close warning is answered No, so the first Close leaves
			// the window open. Every other box goes through Answer with bStartNow true.
			bool bCloseNow = false;

			using (SmtpPeer oPeer = new SmtpPeer())
				new Manager(sText => sText.Contains("If you close this program") && !bCloseNow ? DialogResult.No : Answer(sText, true)).Run(oManager =>
				{
					Assert.Equal("Application Mode", oManager.Get<Label>("lblRunningMode").Text);
					Assert.Equal("Running", oManager.Get<Label>("lblStatus").Text);

					string sFile = TestSupport.WriteQueueFile(sQueue, "manager.eml", TestSupport.Headers("localhost"), "one@example.com");
					Assert.True(oManager.WaitFor(() => File.Exists(Path.Combine(sQueue, "Sent", "manager.eml")), 15));
					Assert.True(oPeer.Saw("RCPT TO: <one@example.com>"));
					Assert.True(oPeer.Saw(".."));		// the line of a single dot, dot-stuffed

					// Closing while the engine runs warns, and No keeps the window open.
					oManager.m_oForm.Close();
					// The warning is shown and answered inside Close, so its text is already in
					// Messages when Close returns.
					Assert.Contains(oManager.Messages, sText => sText.Contains("If you close this program"));
					Assert.False(oManager.m_oForm.IsDisposed);
					bCloseNow = true;

					oManager.Get<Button>("btnStop").PerformClick();
					Assert.Equal("Stopped", oManager.Get<Label>("lblStatus").Text);
					string sLater = TestSupport.WriteQueueFile(sQueue, "later.eml", TestSupport.Headers("localhost"), "one@example.com");
					// A condition that is never true makes this a three-second pumped pause,
					// several one-second scans long. The file must still be queued afterwards.
					oManager.WaitFor(() => false, 3);
					Assert.True(File.Exists(sLater));
				});
		}

		[Fact]
		public void ApplyWritesEveryFieldToTheRegistry()
		{
			TestSupport.NewQueue();
			string sOtherQueue = Path.Combine(TestSupport.m_sWorkDirectory, "otherqueue");

			new Manager(sText => Answer(sText, false)).Run(oManager =>
			{
				oManager.Get<TextBox>("txtQueueDirectory").Text = sOtherQueue;
				oManager.Get<TextBox>("txtPickupDirectory").Text = "/tmp/pickup";
				oManager.Get<TextBox>("txtDirectoryScanFrequency").Text = "30";
				oManager.Get<CheckBox>("chkDeleteAfterSend").Checked = true;
				oManager.Get<TextBox>("txtMaxThreads").Text = "3";
				oManager.Get<Button>("btnApply").PerformClick();

				Assert.Contains(oManager.Messages, sText => sText.Contains("Do you wish to restart"));
				Assert.Equal(sOtherQueue, TestSupport.GetSetting("QueueDirectory"));
				Assert.Equal("/tmp/pickup", TestSupport.GetSetting("PickupDirectory"));
				Assert.Equal("30", TestSupport.GetSetting("DirectoryScanFrequency"));
				Assert.Equal("True", TestSupport.GetSetting("DeleteAfterSend"));
				Assert.Equal("3", TestSupport.GetSetting("MaxThreads"));
				Assert.Equal("False", TestSupport.GetSetting("RunAsService"));
				Assert.Equal("True", TestSupport.GetSetting("WaterEffect"));
			});
		}

		[Fact]
		public void FieldRulesSetBackMaxThreadsAndScanFrequency()
		{
			TestSupport.NewQueue();

			new Manager(sText => Answer(sText, false)).Run(oManager =>
			{
				TextBox oMaxThreads = oManager.Get<TextBox>("txtMaxThreads");
				// Each field rule applies as soon as Text is set: 9 comes back as 5 with the trial
				// message, 0 as 1, and "often" as 15.
				oMaxThreads.Text = "9";
				Assert.Equal("5", oMaxThreads.Text);
				Assert.Contains(oManager.Messages, sText => sText.Contains("trial version is 5"));

				oMaxThreads.Text = "0";
				Assert.Equal("1", oMaxThreads.Text);

				TextBox oScanFrequency = oManager.Get<TextBox>("txtDirectoryScanFrequency");
				oScanFrequency.Text = "often";
				Assert.Equal("15", oScanFrequency.Text);
			});
		}

		[Fact]
		public void BlankQueueDirectoryStartsNoEngine()
		{
			// The pair loop stores QueueDirectory again after NewQueue's folder path, leaving it
			// blank.
			TestSupport.NewQueue("QueueDirectory", "");

			new Manager(sText => Answer(sText, true)).Run(oManager =>
			{
				Assert.Contains("Queue Directory cannot be blank", oManager.Messages);
				Assert.DoesNotContain(oManager.Messages, sText => sText.Contains("start it now"));
				Assert.Null(oManager.Get<object>("m_oemailQ"));
			});
		}

		[Fact]
		public void RightClickOnTheBannerSwitchesTheWaterEffectOff()
		{
			TestSupport.NewQueue();

			new Manager(sText => Answer(sText, false)).Run(oManager =>
			{
				WaterEffectControl oBanner = oManager.Get<WaterEffectControl>("waterControl");
				Assert.True(oBanner.Enabled);
				// OnMouseDown is protected, so a right-button press at 10,10 is sent by
				// reflection.
				typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oBanner, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 10, 10, 0) });
				Assert.False(oBanner.Enabled);
				Assert.Equal("False", TestSupport.GetSetting("WaterEffect"));
			});
		}

		[Fact]
		public void ManagerDeliveryMovesAnUnreachableServersFileToUndeliverableWithItsLog()
		{
			string sQueue = TestSupport.NewQueue("DirectoryScanFrequency", "1");

			TestSupport.RunEngine(oEngine =>
			{
				TestSupport.WriteQueueFile(sQueue, "unreachable.eml", TestSupport.Headers("127.0.0.2"), "one@example.com");
				string sUndeliverable = Path.Combine(sQueue, "Undeliverable");
				Assert.True(TestSupport.WaitFor(() => File.Exists(Path.Combine(sUndeliverable, "unreachable.eml")), 60));
				Assert.True(File.Exists(Path.Combine(sUndeliverable, "unreachablelog.txt")));
			});
		}

		/// <summary>
		/// Shared with the service tests, so both projects check pickup delivery.
		/// </summary>
		[Fact]
		public void ManagerPickupDeliveryCopiesTheFileAndMovesItToSent()
		{
			TestSupport.CheckPickupDelivery();
		}

		[Fact]
		public void ManagerDeliveryOfARefusedDataOrMessageIsUndeliverable()
		{
			TestSupport.CheckRefusedDataAndMessage();
		}
	}
}
