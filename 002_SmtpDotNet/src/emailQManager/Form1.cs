/*
 * Runs a Windows Forms manager that edits the emailQ settings stored through Utility.RegistryEx
 * and runs the mail engine in one of two modes: in-process, as an emailQEngine held in m_oemailQ,
 * or through the Windows service "emailQ" via a ServiceController. The constructor loads the
 * settings, falls back to application mode when the service cannot be queried, offers to start,
 * writes the settings back and shows the status. The Start, Stop and Apply buttons branch on
 * m_bRunAsService to the start and stop pair for that mode. Two timers tied to the form call
 * ShowServiceStatus, which redraws the status label, images and buttons. The service start and
 * stop methods block the window's thread while they poll.
 */
namespace emailQManager
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.ServiceProcess;

	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox txtQueueDirectory;
		private System.Windows.Forms.TextBox txtPickupDirectory;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox txtDirectoryScanFrequency;
		private System.Windows.Forms.CheckBox chkDeleteAfterSend;
		private System.Windows.Forms.Button btnApply;
		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.Button btnStop;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label lblStatus;
		private WaterEffectControl waterControl;
		private System.Windows.Forms.TextBox txtMaxThreads;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lblRunningMode;
		/// <summary>
		/// The three status pictures share one location, and each status branch shows one of them
		/// and hides the other two.
		/// </summary>
		private System.Windows.Forms.PictureBox imgRunning;
		private System.Windows.Forms.PictureBox imgStopped;
		private System.Windows.Forms.PictureBox imgUnknown;
		/// <summary>
		/// Fires 500 ms after a service start or stop enables it, and ShowServiceStatus turns it
		/// off again when it returns, so each enable yields one redraw despite AutoReset.
		/// </summary>
		private System.Timers.Timer m_oTimer;
		/// <summary>
		/// ShowServiceStatus turns this off on entry and back on at exit, so the 60 s countdown
		/// restarts after every status check.
		/// </summary>
		private System.Timers.Timer     m_oRefreshTimer;
		private System.Windows.Forms.CheckBox chkRunAsService;
		private System.Windows.Forms.Label lblMaxThreads;
		private System.Windows.Forms.Label lblTimeLimit;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Set only while application mode runs; StopApplicationMode disposes it and sets it back
		/// to null, and the closing warning tests it.
		/// </summary>
		private emailQService.emailQEngine m_oemailQ = null;

		/// <summary>
		/// Set by LoadSettings and SaveSettings, forced false by StartApplicationMode and true by
		/// StartServiceMode; every start, stop and status path branches on it.
		/// </summary>
		private bool                    m_bRunAsService = true;
		private ServiceController 		m_oServiceController = null;
		private	bool					m_bWaterEffect = true;
		/// <summary>
		/// The last service status drawn. Starting at Paused makes a first reading of Running or
		/// Stopped differ, so that reading redraws the images and buttons.
		/// </summary>
		private	ServiceControllerStatus	m_oServiceStatus = ServiceControllerStatus.Paused;
		
		/// <summary>
		/// LoadSettings must run before CheckServiceInstalled, because that check may override the
		/// checkbox and mode that were just loaded.
		/// </summary>
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// No status picture shows until a status check chooses one.
			imgRunning.Hide();
			imgStopped.Hide();
			imgUnknown.Hide();

			m_oTimer = new System.Timers.Timer();
			m_oTimer.Interval = 500;
			m_oTimer.Elapsed  += new System.Timers.ElapsedEventHandler(this.CheckSystemTimer);
			m_oTimer.AutoReset = true;
			m_oTimer.Enabled = false;
			m_oTimer.SynchronizingObject = this;	// Elapsed runs on the window's thread

			m_oRefreshTimer = new System.Timers.Timer();
			m_oRefreshTimer.Interval = 60000;
			m_oRefreshTimer.Elapsed  += new System.Timers.ElapsedEventHandler(this.CheckRefreshTimer);
			m_oRefreshTimer.AutoReset = true;
			m_oRefreshTimer.Enabled = true;
			m_oRefreshTimer.SynchronizingObject = this;
			
			LoadSettings();

			// Created before CheckServiceInstalled, which reads this controller's Status.
			m_oServiceController = new ServiceController("emailQ");

			// Without the service, application mode is the only one that can run.
			if(!CheckServiceInstalled())
			{
				chkRunAsService.Checked = false;
				m_bRunAsService = false;
			}
			
			StartUp();

			// Writes back the defaults LoadSettings filled in, such as scan frequency 60 and max
			// threads 1, and takes the mode from the checkbox.
			SaveSettings();
			ShowServiceStatus();

			// Filling the text boxes in LoadSettings fired their TextChanged handlers, which
			// enabled Apply; nothing has been edited yet.
			btnApply.Enabled = false;

			this.Text = "emailQ.NET Manager *TRIAL VERSION*";
			// Integer division truncates, so a limit of 90 seconds would read "1 minutes".
			lblMaxThreads.Text = "*Max " + emailQService.emailQEngine.m_nAbsoluteMax + " threads*";
			lblTimeLimit.Text = "emailQ.NET will stop after " + (emailQService.emailQEngine.m_nTimeLimitSeconds / 60) + " minutes of use.";
		}
		             
		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Warns only in application mode with a live engine. Answering No cancels the close
			// and returns before the settings prompt and the timer shutdown.
			if(!m_bRunAsService && (m_oemailQ != null))              
				if(MessageBox.Show("If you close this program, emailQ.NET will no longer monitor and send email." + "\n" + "Are you sure you want to do this?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
				{                
					e.Cancel = true;
					return;
				}
				
			if(btnApply.Enabled)
				 if(MessageBox.Show("Do you want to apply the settings you have made before starting the service?", "Save Settings ", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
						//	Apply Settings before quitting
					SaveSettings();
				}
			// Stops both timers and detaches their handlers so no Elapsed event reaches the form
			// after it closes.
			if(m_oTimer != null)
			{
				m_oTimer.Enabled = false;
				m_oTimer.Close();
				m_oTimer.Elapsed  -= new System.Timers.ElapsedEventHandler(this.CheckSystemTimer);
			}

			if(m_oRefreshTimer != null)
			{
				m_oRefreshTimer.Enabled = false;
				m_oRefreshTimer.Close();
				m_oRefreshTimer.Elapsed  -= new System.Timers.ElapsedEventHandler(this.CheckRefreshTimer);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}

			// Closed whether or not disposing is set; any exception from Close is ignored.
			if(m_oServiceController != null)
				try
				{
					m_oServiceController.Close();
				}
				catch(Exception)
				{
						//-- Do nothing...
				}

			base.Dispose( disposing );
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.waterControl = new WaterEffectControl();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.chkRunAsService = new System.Windows.Forms.CheckBox();
			this.txtMaxThreads = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.btnApply = new System.Windows.Forms.Button();
			this.chkDeleteAfterSend = new System.Windows.Forms.CheckBox();
			this.txtDirectoryScanFrequency = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.txtPickupDirectory = new System.Windows.Forms.TextBox();
			this.txtQueueDirectory = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.lblMaxThreads = new System.Windows.Forms.Label();
			this.btnStart = new System.Windows.Forms.Button();
			this.btnStop = new System.Windows.Forms.Button();
			this.lblStatus = new System.Windows.Forms.Label();
			this.lblRunningMode = new System.Windows.Forms.Label();
			this.imgRunning = new System.Windows.Forms.PictureBox();
			this.imgStopped = new System.Windows.Forms.PictureBox();
			this.imgUnknown = new System.Windows.Forms.PictureBox();
			this.lblTimeLimit = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// waterControl
			// 
			this.waterControl.BackColor = System.Drawing.Color.White;
			this.waterControl.ImageBitmap = ((System.Drawing.Bitmap)(resources.GetObject("waterControl.ImageBitmap")));
			this.waterControl.Name = "waterControl";
			this.waterControl.Scale = 1;
			this.waterControl.Size = new System.Drawing.Size(552, 144);
			this.waterControl.TabIndex = 0;
			this.waterControl.MouseDown += new System.Windows.Forms.MouseEventHandler(this.waterControl_MouseDown);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.chkRunAsService,
																					this.txtMaxThreads,
																					this.label1,
																					this.label5,
																					this.btnApply,
																					this.chkDeleteAfterSend,
																					this.txtDirectoryScanFrequency,
																					this.label4,
																					this.txtPickupDirectory,
																					this.txtQueueDirectory,
																					this.label3,
																					this.label2,
																					this.lblMaxThreads});
			this.groupBox1.Location = new System.Drawing.Point(216, 152);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(320, 232);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Settings";
			// 
			// chkRunAsService
			// 
			this.chkRunAsService.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.chkRunAsService.Location = new System.Drawing.Point(40, 184);
			this.chkRunAsService.Name = "chkRunAsService";
			this.chkRunAsService.Size = new System.Drawing.Size(120, 24);
			this.chkRunAsService.TabIndex = 11;
			this.chkRunAsService.Text = "Run As Service";
			this.chkRunAsService.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.chkRunAsService.CheckedChanged += new System.EventHandler(this.chkRunAsService_CheckedChanged);
			// 
			// txtMaxThreads
			// 
			this.txtMaxThreads.Location = new System.Drawing.Point(144, 152);
			this.txtMaxThreads.Name = "txtMaxThreads";
			this.txtMaxThreads.Size = new System.Drawing.Size(48, 20);
			this.txtMaxThreads.TabIndex = 10;
			this.txtMaxThreads.Text = "";
			this.txtMaxThreads.TextChanged += new System.EventHandler(this.txtMaxThreads_TextChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(24, 152);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(112, 16);
			this.label1.TabIndex = 9;
			this.label1.Text = "Max Threads";
			this.label1.TextAlign = System.Drawing.ContentAlignment.BottomRight;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(200, 88);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(100, 16);
			this.label5.TabIndex = 8;
			this.label5.Text = "seconds";
			this.label5.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// btnApply
			// 
			this.btnApply.Enabled = false;
			this.btnApply.Location = new System.Drawing.Point(224, 184);
			this.btnApply.Name = "btnApply";
			this.btnApply.TabIndex = 7;
			this.btnApply.Text = "Apply";
			this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
			// 
			// chkDeleteAfterSend
			// 
			this.chkDeleteAfterSend.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.chkDeleteAfterSend.Location = new System.Drawing.Point(40, 120);
			this.chkDeleteAfterSend.Name = "chkDeleteAfterSend";
			this.chkDeleteAfterSend.Size = new System.Drawing.Size(120, 24);
			this.chkDeleteAfterSend.TabIndex = 6;
			this.chkDeleteAfterSend.Text = "Delete After Send";
			this.chkDeleteAfterSend.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.chkDeleteAfterSend.CheckedChanged += new System.EventHandler(this.chkDeleteAfterSend_CheckedChanged);
			// 
			// txtDirectoryScanFrequency
			// 
			this.txtDirectoryScanFrequency.Location = new System.Drawing.Point(144, 88);
			this.txtDirectoryScanFrequency.Name = "txtDirectoryScanFrequency";
			this.txtDirectoryScanFrequency.Size = new System.Drawing.Size(48, 20);
			this.txtDirectoryScanFrequency.TabIndex = 5;
			this.txtDirectoryScanFrequency.Text = "";
			this.txtDirectoryScanFrequency.TextChanged += new System.EventHandler(this.txtDirectoryScanFrequency_TextChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 88);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(112, 24);
			this.label4.TabIndex = 4;
			this.label4.Text = "Scan Frequency";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtPickupDirectory
			// 
			this.txtPickupDirectory.Location = new System.Drawing.Point(144, 56);
			this.txtPickupDirectory.Name = "txtPickupDirectory";
			this.txtPickupDirectory.Size = new System.Drawing.Size(160, 20);
			this.txtPickupDirectory.TabIndex = 3;
			this.txtPickupDirectory.Text = "";
			this.txtPickupDirectory.TextChanged += new System.EventHandler(this.txtPickupDirectory_TextChanged);
			// 
			// txtQueueDirectory
			// 
			this.txtQueueDirectory.Location = new System.Drawing.Point(144, 24);
			this.txtQueueDirectory.Name = "txtQueueDirectory";
			this.txtQueueDirectory.Size = new System.Drawing.Size(160, 20);
			this.txtQueueDirectory.TabIndex = 2;
			this.txtQueueDirectory.Text = "";
			this.txtQueueDirectory.TextChanged += new System.EventHandler(this.txtQueueDirectory_TextChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 56);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(120, 16);
			this.label3.TabIndex = 1;
			this.label3.Text = "Pickup Directory";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 24);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 16);
			this.label2.TabIndex = 0;
			this.label2.Text = "Queue Directory";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lblMaxThreads
			// 
			this.lblMaxThreads.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblMaxThreads.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblMaxThreads.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.lblMaxThreads.Location = new System.Drawing.Point(200, 152);
			this.lblMaxThreads.Name = "lblMaxThreads";
			this.lblMaxThreads.Size = new System.Drawing.Size(104, 16);
			this.lblMaxThreads.TabIndex = 11;
			this.lblMaxThreads.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btnStart
			// 
			this.btnStart.Location = new System.Drawing.Point(32, 304);
			this.btnStart.Name = "btnStart";
			this.btnStart.TabIndex = 4;
			this.btnStart.Text = "Start";
			this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
			// 
			// btnStop
			// 
			this.btnStop.Enabled = false;
			this.btnStop.Location = new System.Drawing.Point(120, 304);
			this.btnStop.Name = "btnStop";
			this.btnStop.TabIndex = 5;
			this.btnStop.Text = "Stop";
			this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
			// 
			// lblStatus
			// 
			this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblStatus.Location = new System.Drawing.Point(96, 248);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(104, 24);
			this.lblStatus.TabIndex = 6;
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblRunningMode
			// 
			this.lblRunningMode.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblRunningMode.Location = new System.Drawing.Point(16, 200);
			this.lblRunningMode.Name = "lblRunningMode";
			this.lblRunningMode.Size = new System.Drawing.Size(192, 23);
			this.lblRunningMode.TabIndex = 10;
			this.lblRunningMode.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// imgRunning
			// 
			this.imgRunning.BackColor = System.Drawing.SystemColors.Control;
			this.imgRunning.Enabled = true;
			this.imgRunning.Image = ((System.Drawing.Bitmap)(resources.GetObject("imgRunning.Image")));
			this.imgRunning.Location = new System.Drawing.Point(16, 232);
			this.imgRunning.Name = "imgRunning";
			this.imgRunning.Size = new System.Drawing.Size(56, 56);
			this.imgRunning.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.imgRunning.TabIndex = 7;
			this.imgRunning.TabStop = false;
			this.imgRunning.Visible = true;
			// 
			// imgStopped
			// 
			this.imgStopped.Image = ((System.Drawing.Bitmap)(resources.GetObject("imgStopped.Image")));
			this.imgStopped.Location = new System.Drawing.Point(16, 232);
			this.imgStopped.Name = "imgStopped";
			this.imgStopped.Size = new System.Drawing.Size(56, 56);
			this.imgStopped.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.imgStopped.TabIndex = 8;
			this.imgStopped.TabStop = false;
			this.imgStopped.Visible = true;
			this.imgStopped.Enabled = true;
			// 
			// imgUnknown
			// 
			this.imgUnknown.Enabled = true;
			this.imgUnknown.Image = ((System.Drawing.Bitmap)(resources.GetObject("imgUnknown.Image")));
			this.imgUnknown.Location = new System.Drawing.Point(16, 232);
			this.imgUnknown.Name = "imgUnknown";
			this.imgUnknown.Size = new System.Drawing.Size(56, 56);
			this.imgUnknown.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.imgUnknown.TabIndex = 9;
			this.imgUnknown.TabStop = false;
			this.imgUnknown.Visible = true;
			// 
			// lblTimeLimit
			// 
			this.lblTimeLimit.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblTimeLimit.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblTimeLimit.Location = new System.Drawing.Point(16, 344);
			this.lblTimeLimit.Name = "lblTimeLimit";
			this.lblTimeLimit.Size = new System.Drawing.Size(184, 32);
			this.lblTimeLimit.TabIndex = 11;
			this.lblTimeLimit.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(544, 396);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lblTimeLimit,
																		  this.imgRunning,
																		  this.lblRunningMode,
																		  this.imgUnknown,
																		  this.imgStopped,
																		  this.waterControl,
																		  this.lblStatus,
																		  this.btnStop,
																		  this.btnStart,
																		  this.groupBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "emailQ.NET Manager *TRIAL VERSION*";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Returns without setting the mode label when the queue directory is blank. In service
		/// mode the prompt appears only for a Stopped service, so a running or pending service is
		/// left as it is.
		/// </summary>
		private	void	StartUp()
		{
			if(!CheckFieldEntries())
				return;

			if(m_bRunAsService)
			{
				m_oServiceController.Refresh();
				if((m_oServiceController.Status == ServiceControllerStatus.Stopped) && (MessageBox.Show("emailQ.NET is not started.\nDo you want to start it now?", "emailQ.NET", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes))
				{
					// The service is checked again here, and a missing service falls through to
					// application mode with a warning.
					if(CheckServiceInstalled())
					{
						btnApply.Enabled = false;

						StartServiceMode();

						btnApply.Enabled = true;
					}
					else
					{
						MessageBox.Show("The emailQ.NET Service is not installed" + "\n" + "Running in Application Mode", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);

						btnApply.Enabled = false;

						StartApplicationMode();

						btnApply.Enabled = true;
					}
				}
			}
			else
			if(MessageBox.Show("emailQ.NET is not started.\nDo you want to start it now?", "emailQ.NET", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				btnApply.Enabled = false;

				StartApplicationMode();

				btnApply.Enabled = true;
			}

			SetRunningModeText();
		}

		/// <summary>
		/// Only the queue directory is required; a blank pickup directory passes.
		/// </summary>
		private	bool	CheckFieldEntries()
		{
			bool	bRet = true;
			
			if(txtQueueDirectory.Text == "")
			{
				MessageBox.Show("Queue Directory cannot be blank");
				bRet = false;
			}

			return bRet;
		}

		private void CheckSystemTimer(object sender, System.Timers.ElapsedEventArgs e)
		{
			ShowServiceStatus();
		}

		private void CheckRefreshTimer(object sender, System.Timers.ElapsedEventArgs e)
		{
			ShowServiceStatus();
		}

		private	void	SaveSettings()
		{
			Utility.RegistryEx.SetemailQRegKeyValue("QueueDirectory", txtQueueDirectory.Text);
			Utility.RegistryEx.SetemailQRegKeyValue("PickupDirectory", txtPickupDirectory.Text);
			Utility.RegistryEx.SetemailQRegKeyValue("DirectoryScanFrequency", txtDirectoryScanFrequency.Text);
			Utility.RegistryEx.SetemailQRegKeyValue("DeleteAfterSend", chkDeleteAfterSend.Checked.ToString());
			Utility.RegistryEx.SetemailQRegKeyValue("MaxThreads", txtMaxThreads.Text);

			m_bRunAsService = chkRunAsService.Checked;
			Utility.RegistryEx.SetemailQRegKeyValue("RunAsService", m_bRunAsService.ToString());
			Utility.RegistryEx.SetemailQRegKeyValue("WaterEffect", m_bWaterEffect.ToString());
		}

		private	void	LoadSettings()
		{
			txtQueueDirectory.Text = Utility.RegistryEx.GetemailQRegKeyValue("QueueDirectory");
			txtPickupDirectory.Text = Utility.RegistryEx.GetemailQRegKeyValue("PickupDirectory");
			txtDirectoryScanFrequency.Text = Utility.RegistryEx.GetemailQRegKeyValue("DirectoryScanFrequency");
			if(txtDirectoryScanFrequency.Text == "")
				txtDirectoryScanFrequency.Text = "60";
			// Only the exact text "True" checks the box, so a missing value leaves it unchecked.
			chkDeleteAfterSend.Checked = (Utility.RegistryEx.GetemailQRegKeyValue("DeleteAfterSend") == "True" ? true: false);
			txtMaxThreads.Text = Utility.RegistryEx.GetemailQRegKeyValue("MaxThreads");
			if(txtMaxThreads.Text == "")
				txtMaxThreads.Text = "1";
			// Any value other than "False", including a missing one, counts as true, so a fresh
			// install defaults to service mode and the water effect on.
			m_bRunAsService = (Utility.RegistryEx.GetemailQRegKeyValue("RunAsService") == "False" ? false: true);
			chkRunAsService.Checked = m_bRunAsService;
			m_bWaterEffect = (Utility.RegistryEx.GetemailQRegKeyValue("WaterEffect") == "False" ? false: true);
			waterControl.Enabled = m_bWaterEffect;
		}
		
		/// <summary>
		/// Besides answering, this has side effects: on a non-NT platform it clears and disables
		/// the service checkbox and forces application mode.
		/// </summary>
		private	bool	CheckServiceInstalled()
		{
			OperatingSystem 	os = Environment.OSVersion;

			if(os.Platform != PlatformID.Win32NT)
			{
				chkRunAsService.Checked = false;
				chkRunAsService.Enabled = false;
				m_bRunAsService = false;
				
				return false;
			}

			try
			{
				// ServiceController.Status throws when the service does not exist or cannot be
				// queried, and that exception is what marks the service as not installed.
				m_oServiceController.Status.ToString();
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// A Running or Paused service is stopped first, so the engine and the service do not run
		/// together. A failed Init leaves the form in its previous state and returns false.
		/// </summary>
		public	bool	StartApplicationMode()
		{       
			this.Cursor = Cursors.WaitCursor;

			if(CheckServiceInstalled())
				if((m_oServiceController.Status == ServiceControllerStatus.Running) || (m_oServiceController.Status == ServiceControllerStatus.Paused))
				{
					MessageBox.Show("The emailQ.NET Service will now be stopped");
					if(!StopServiceMode())
						return false;
				}
				
			m_oemailQ = new emailQService.emailQEngine();
			if(!m_oemailQ.Init())
			{
				this.Cursor = Cursors.Arrow;
				MessageBox.Show("Fatal Error: Application Mode could not be started.\nEnsure that the field for Queue Directory is not blank, and that the application/service has the correct permissions for the queue directory.");
				return(false);
			}
			
			lblStatus.Text = "Running";
			imgRunning.Show();
			imgStopped.Hide();
			imgUnknown.Hide();
			InvalidateForm();
			btnStart.Enabled = false;
			btnStop.Enabled = true;
			// The mode flips to application here while the checkbox keeps its value until the next
			// save.
			m_bRunAsService = false;

			this.Cursor = Cursors.Arrow;
			return true;
		}

		/// <summary>
		/// Always resets the display to Stopped, even when no engine exists, which is how
		/// ShowServiceStatus keeps application mode showing Stopped.
		/// </summary>
		public	void	StopApplicationMode()
		{
			this.Cursor = Cursors.WaitCursor;

			if(m_oemailQ != null)
			{
				m_oemailQ.Dispose();
				m_oemailQ = null;
			}
			
			lblStatus.Text = "Stopped";
			imgRunning.Hide();
			imgStopped.Show();
			imgUnknown.Hide();
			InvalidateForm();
			btnStart.Enabled = true;
			btnStop.Enabled = false;
			
			this.Cursor = Cursors.Arrow;
		}

 		public	bool	StartServiceMode()
		{
			// When the service is missing, application mode is started instead. Otherwise any
			// in-process engine is disposed first, so the engine and the service never send at
			// the same time.
			if(!CheckServiceInstalled())
			{
				MessageBox.Show("The emailQ.NET service is not installed.\nemailQ.NET will be run in Application Mode");
				chkRunAsService.Checked = false;
				m_bRunAsService = false;
				SaveSettings();
				btnApply.Enabled = false;
				return StartApplicationMode();
			}
			else
			{
				StopApplicationMode();
			}
			
			this.Cursor = Cursors.WaitCursor;

			// ServiceController caches Status until Refresh, so without this call the check below
			// could act on a stale value.
			m_oServiceController.Refresh();
			
			if(m_oServiceController.Status != ServiceControllerStatus.Running)
			{
				try
				{
					m_oServiceController.Start();

					// Polls every 100 ms while the service is starting, for 30 seconds at most; a
					// service that is not Running then has failed to start.
					DateTime dtGiveUp = DateTime.Now.AddSeconds(30);
					do
					{
						m_oServiceController.Refresh();
						System.Threading.Thread.Sleep(100);
						// Redraws during the wait, because the blocked window's thread pumps no
						// paint messages of its own.
						ShowServiceStatus();
					}while((m_oServiceController.Status == ServiceControllerStatus.StartPending) && (DateTime.Now < dtGiveUp));
					if(m_oServiceController.Status != ServiceControllerStatus.Running)
						throw new InvalidOperationException("The service is " + m_oServiceController.Status);
					System.Threading.Thread.Sleep(1000);
				}
				catch (Exception excep)
				{
					MessageBox.Show("The service could not be started." + "\n" + excep.Message);
					this.Cursor = Cursors.Arrow;
					return false;
				}
				// Schedules one redraw 500 ms later with the settled status.
				if(m_oTimer != null)
				{
					m_oTimer.Enabled = true;
				}
			}
			m_bRunAsService = true;
			this.Cursor = Cursors.Arrow;

			return true;
		}

		public	bool	StopServiceMode()
		{
			this.Cursor = Cursors.WaitCursor;

			m_oServiceController.Refresh();
			
			// Any status other than Stopped, including the pending ones, leads to a Stop request.
			if(m_oServiceController.Status != ServiceControllerStatus.Stopped)
			{
				try
				{
					m_oServiceController.Stop();
				
					// Polls every 100 ms while the service is stopping, for 30 seconds at most; the
					// 2000 ms pause after it gives the service time to let go of the queue before
					// anything else starts.
					DateTime dtGiveUp = DateTime.Now.AddSeconds(30);
					do
					{
						m_oServiceController.Refresh();
						System.Threading.Thread.Sleep(100);
						ShowServiceStatus();
					}while((m_oServiceController.Status == ServiceControllerStatus.StopPending) && (DateTime.Now < dtGiveUp));
					if(m_oServiceController.Status != ServiceControllerStatus.Stopped)
						throw new InvalidOperationException("The service is " + m_oServiceController.Status);
					System.Threading.Thread.Sleep(2000);
				}
				catch (Exception excep)
				{
					MessageBox.Show("The service could not be stopped." + "\n" + excep.Message);
					if(m_oTimer != null)
					{
						m_oTimer.Enabled = true;
					}
					this.Cursor = Cursors.Arrow;
					return false;
				}

				// The timer is re-enabled on both the failure path and the success path, so the
				// display catches up either way.
				if(m_oTimer != null)
				{
					m_oTimer.Enabled = true;
				}
			}
			this.Cursor = Cursors.Arrow;
			return true;
		}

		/// <summary>
		/// Saving reloads m_bRunAsService from the checkbox, so the mode started below is the newly
		/// saved one. Declining keeps the current mode.
		/// </summary>
		private void btnStart_Click(object sender, System.EventArgs e)
		{
			if(btnApply.Enabled)
				if(MessageBox.Show("Do you want to apply the settings you have made before starting the service?", "Save Settings ", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					SaveSettings();
					btnApply.Enabled = false;	
				}
			if(!m_bRunAsService)
			{
				StartApplicationMode();
			}
			else
			{
				StartServiceMode();
			}
		}

		/// <summary>
		/// SaveSettings copies the checkbox into m_bRunAsService, so the branch below follows the
		/// new mode. For example, checking Run As Service while application mode runs leads to
		/// StopServiceMode and then StartServiceMode, which disposes the engine and starts the
		/// service.
		/// </summary>
		private void btnApply_Click(object sender, System.EventArgs e)
		{
			// The mode that runs now; it stays the mode when the restart is declined.
			bool bRunAsService = m_bRunAsService;

			SaveSettings();
			btnApply.Enabled = false;

			if(!m_bRunAsService)
			{
				if(MessageBox.Show("Settings will not take effect until you restart the service.  Do you wish to restart the service now?", "Restart", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					StopApplicationMode();

					// A failed restart returns before the mode label is updated.
					if(!StartApplicationMode())
						return;
				}
				else
					m_bRunAsService = bRunAsService;
			}
			else
			{
				if(MessageBox.Show("Settings will not take effect until you restart the application.  Do you wish to restart the application now?", "Restart", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					StopServiceMode();

					if(!StartServiceMode())
						return;
				}
				else
					m_bRunAsService = bRunAsService;
			}               
			SetRunningModeText();
		}

		/// <summary>
		/// Stops whatever the current mode runs; the button is enabled only while something is
		/// shown as running.
		/// </summary>
		private void btnStop_Click(object sender, System.EventArgs e)
		{
			if(!m_bRunAsService)
			{
				StopApplicationMode();
			}
			else
			{
				StopServiceMode();
			}
		}
    
		/// <summary>
		/// In application mode the service is never queried, and a missing or stopped engine resets
		/// the display to Stopped. In service mode the images and buttons change only when the
		/// status differs from m_oServiceStatus, while the label is redrawn every time.
		/// </summary>
		private	void ShowServiceStatus()
		{
			m_oRefreshTimer.Enabled = false;
			if(!m_bRunAsService)
			{
				if(m_oemailQ != null)
				{
					if(!m_oemailQ.IsRunning)
						StopApplicationMode();
				}
				else
				{
					StopApplicationMode();
				}
				m_oRefreshTimer.Enabled = true;
				return;
			}

			m_oServiceController.Refresh();
			
			try
			{
				// This is where an unreachable service throws. The catch then shows Unknown and
				// disables both buttons until a later check succeeds.
				lblStatus.Text = string.Format("{0}", m_oServiceController.Status);
				lblStatus.Invalidate();
				lblStatus.Update();
			}
			catch (Exception excep)
			{
				MessageBox.Show("The service could not be started." + "\n" + excep.Message);
				lblStatus.Text = "Unknown";
				btnStart.Enabled = false;
				btnStop.Enabled = false;
				if(m_oRefreshTimer != null)
				{
					m_oRefreshTimer.Enabled = true;
				}
				if(m_oTimer != null)
				{
					m_oTimer.Enabled = false;
				}
				return;
			}
			if(m_oServiceStatus != m_oServiceController.Status)
			{
				if(m_oServiceController.Status == ServiceControllerStatus.Running)
				{
					imgRunning.Show();
					imgStopped.Hide();
					imgUnknown.Hide();
					btnStart.Enabled = false;
					btnStop.Enabled = true;
				}
				else
				if(m_oServiceController.Status == ServiceControllerStatus.Stopped)
				{
					imgRunning.Hide();
					imgStopped.Show();
					imgUnknown.Hide();
					btnStart.Enabled = true;
					btnStop.Enabled = false;
				}
				else
				{
					imgRunning.Hide();
					imgStopped.Hide();
					imgUnknown.Show();
					btnStart.Enabled = false;
					btnStop.Enabled = false;
				}
				
				InvalidateForm();
				// Stores the status only after the redraw, so the next call compares against what
				// is now on screen.
				System.Threading.Thread.Sleep(10);
				
				m_oServiceStatus = m_oServiceController.Status;
			}
			if(m_oRefreshTimer != null)
			{
				m_oRefreshTimer.Enabled = true;
			}
			if(m_oTimer != null)
			{
				m_oTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Update paints at once, because callers run inside blocking loops where the window's
		/// thread would not repaint.
		/// </summary>
		private	void	InvalidateForm()
		{
			imgRunning.Invalidate();
			imgRunning.Update();

			imgStopped.Invalidate();
			imgStopped.Update();

			imgUnknown.Invalidate();
			imgUnknown.Update();

			Invalidate();
			Update();
		}

		private void txtQueueDirectory_TextChanged(object sender, System.EventArgs e)
		{
			btnApply.Enabled = true;
		}

		private void txtPickupDirectory_TextChanged(object sender, System.EventArgs e)
		{
			btnApply.Enabled = true;
		}

		private void txtDirectoryScanFrequency_TextChanged(object sender, System.EventArgs e)
		{
			if(txtDirectoryScanFrequency.Text == "")
				return;
	
			try
			{
				// Checks that the text parses as an Int32 that is not negative. The lower limit of 15
				// in the message is not enforced here, as each keystroke comes here and "3" starts
				// "30"; 0 makes the engine use 60.
				if(Convert.ToInt32(txtDirectoryScanFrequency.Text) < 0)
					throw new FormatException();
			}
			catch (Exception)
			{
				// Setting the text re-enters this handler with "15", which parses and enables
				// Apply.
				MessageBox.Show("Please enter a numeric value greater than or equal to 15");
				txtDirectoryScanFrequency.Text = "15";
				return;
			}
			btnApply.Enabled = true;
		}

		private void chkDeleteAfterSend_CheckedChanged(object sender, System.EventArgs e)
		{
			btnApply.Enabled = true;
		}

		/// <summary>
		/// Setting Text inside this handler re-enters it. For example, with a cap of 5, typing 9
		/// sets "5", the nested call validates 5 and enables Apply, and then the outer call parses
		/// 5 as well. Clearing the box makes the first parse throw, so the text becomes the cap and
		/// not 1.
		/// </summary>
		private void txtMaxThreads_TextChanged(object sender, System.EventArgs e)
		{
			int		nVal = 0;

			try
			{
				if(Convert.ToInt32(txtMaxThreads.Text) > emailQService.emailQEngine.m_nAbsoluteMax)
				{ 
					txtMaxThreads.Text = "" + emailQService.emailQEngine.m_nAbsoluteMax;
					MessageBox.Show("The maximum number of threads you can set in the trial version is " + emailQService.emailQEngine.m_nAbsoluteMax);
				}
			}
			catch (Exception)
			{
				txtMaxThreads.Text = "" + emailQService.emailQEngine.m_nAbsoluteMax;
			}
			try
			{
				nVal = Convert.ToInt32(txtMaxThreads.Text);
				if(nVal <= 0)
				{
					MessageBox.Show("Please enter a numeric value greater than 0");
					txtMaxThreads.Text = "1";
					return;
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Please enter a numeric value greater than 0");
				txtMaxThreads.Text = "1";
				return;
			}
			// Only a warning; the value is kept and Apply is still enabled.
			if(nVal > 100)
			{
				MessageBox.Show("It is not recommended that the maximum number of allowable threads exceed 100.");
			}
			btnApply.Enabled = true;
		}

		private void chkRunAsService_CheckedChanged(object sender, System.EventArgs e)
		{
			btnApply.Enabled = true;
		}

		/// <summary>
		/// Reads m_bRunAsService, so callers run it after any mode change.
		/// </summary>
		private void SetRunningModeText()
		{
			if(m_bRunAsService)
				lblRunningMode.Text = "Windows Service Mode";
			else
				lblRunningMode.Text = "Application Mode";
		}

		private void waterControl_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Right)
			{
				// Unlike the other settings, this one is stored at once and does not wait for
				// Apply.
				waterControl.Enabled = m_bWaterEffect = !m_bWaterEffect;
				Utility.RegistryEx.SetemailQRegKeyValue("WaterEffect", m_bWaterEffect.ToString());
			}
		}
	}
}
