using System;
using System.Data;
using System.Threading;

using SmtpDotNet;

namespace MailCore {
	/// <summary>
	/// Adds connecting with retries across several servers, login, and a recipient report kept in a
	/// DataSet with "good", "bad" and "temp" tables.
	/// </summary>
	internal class SmtpCore : Core {
		protected enum EmailReportTypes {GOOD=0, BAD=1, TEMP=2};

		private bool m_bIsExtendedSmtp = false;				// Tells if Extened SMTP is supported. 250-STARTTLS

		private DataSet m_oEmailReport = null;				// Contains a report of email addresses that the mail server accepted and rejected

		protected int m_nTimeoutConnect = 5000;				// The timeout used when connecting to a server. Default = 5000
		protected int m_nTimeoutGeneral = 60000;			// The timeout used for mail server commands. Default = 60000

		/// <summary>
		/// This holds a dataset class to relay the reaction to the addresses that were sent
		/// to the mail server.
		/// </summary>
		/// <remarks>The DataSet consists of three tables: a good table, a bad table and a temp table.
		/// Each table holds a single email column.
		/// </remarks>
		public DataSet EmailReport {
			get {return m_oEmailReport;}
			set {m_oEmailReport = value;}
		}

		/// <summary>
		/// Sets the time before Smtp.NET aborts connecting to a mail server
		/// </summary>
		public int TimeoutConnect {
			get {return m_nTimeoutConnect;}
			set {m_nTimeoutConnect = value;}
		}

		/// <summary>
		/// Sets the time before Smtp.NET aborts a mail server command (protocol level).
		/// This is sometimes set to a higher value when certain sendmode values are used.
		/// </summary>
		public int TimeoutGeneral {
			get {return m_nTimeoutGeneral;}
			set {m_nTimeoutGeneral = value; }
		}

		private string m_sAuthLogin;						// Login ID for authentication
		private string m_sAuthPassword;						// Password for authentication
		
		/// <summary>
		/// Used to set the authentication login ID 
		/// </summary>
		public string AuthLogin {
			get {return m_sAuthLogin;}
			set { m_sAuthLogin = value;}
		}

		/// <summary>
		/// Used to set the authentication password
		/// </summary>
		public string AuthPassword {
			get {return m_sAuthPassword;}
			set { m_sAuthPassword = value;}
		}

		/// <summary>
		/// Constructor
		/// Every constructor MUST call initialize the email report.
		/// </summary>
		public SmtpCore (Utility.Util oUtil) : base(oUtil) {
			m_oUtil = oUtil;
			InitializeEmailReport();
		}
		
		/// <summary>
		/// This method creates the appropriate network connections to communicate with the mail server.
		/// </summary>
		/// <returns>Error Code</returns>
		public ReturnCodes Connect() {
			string[] sServers;
			ReturnCodes oResult;
			int i;
			string sMessage;

			if (m_sServer == "" || m_sServer == null) {
				m_oUtil.CaptureError("Server Address is blank");
				return ReturnCodes.FAILURE_NEEDS_SERVER_ADDRESS;
			}
			
			oResult = ReturnCodes.SUCCESS;
			// A comma-separated list is tried in order. Host names hold no spaces, so any around
			// the names are dropped.
			sServers = m_sServer.Replace(" ", "").Split(',');	// can list multiple servers

			// for each server listed...
			foreach (string oneServer in sServers) {
				// ...try to connect and ...
				// retry number of retries desired or until successful
				for(i = 0; i <= ConnectionRetries; i++) {
					oResult = Initialize(oneServer);
					if (oResult != ReturnCodes.SUCCESS) {
						if (sServers.GetLength(0) > 1) {	// if multiple servers
							sMessage = String.Format("Warning: The mail server {0} could not be reached.\r\nCheck the following:" +
								"\r\n1. The mail server exists and is active and running." + 
								"\r\n2. The machine Smtp.NET is running on is connected to the Internet." +
								"\r\nTrying next server...", oneServer);
						} else {	// just one server
							sMessage = String.Format("The mail server {0} could not be reached.\r\nCheck the following:" + 
								"\r\n1. The mail server exists and is active and running." + 
								"\r\n2. The machine Smtp.NET is running on is connected to the Internet.", oneServer);
						}
						m_oUtil.CaptureError(sMessage);
						if (ConnectionRetries > 0) {
							System.Threading.Thread.Sleep(ConnectionRetryDelay);
						}
						continue;
					}
					// The socket timeouts are set only after a connection exists, because the
					// Timeout setter needs the TcpClient.
					Timeout = TimeoutConnect;
					sMessage = String.Format("Connecting to {0} (Try {1} of {2})", 
						oneServer, i+1, ConnectionRetries+1);
					m_oUtil.WriteToLogFile(sMessage);

					// send EHLO request
					if (SendRequest("EHLO " + oneServer) == ReturnCodes.SUCCESS) {
						oResult = GetResponse();

						if (m_nSmtpResponseCode == 421) {  // busy
							m_oUtil.WriteToLogFile("Warning: Server busy and not accepting log in requests.");
						} else {
							// Handle non-compliant extended SMTP server!
							if (m_nSmtpResponseCode == 500) {
								oResult = SendRequest("HELO " + oneServer);
								if (oResult == ReturnCodes.SUCCESS) {
									oResult = GetResponse();
									if (m_nSmtpResponseCode == 421) {  // busy
										m_oUtil.WriteToLogFile("Warning: Server busy and not accepting log in requests.");
									} else if (oResult == ReturnCodes.SUCCESS) {
										m_bConnected = true;
										break;
									}
								}
							} else if (oResult == ReturnCodes.SUCCESS) {
								m_bIsExtendedSmtp = true;
								m_bConnected = true;
								break;
							} else {
								if (ConnectionRetries > 0) {
									System.Threading.Thread.Sleep(ConnectionRetryDelay);
								}
								// Closes the socket before the next try opens another.
								CloseSocket();
								continue;
							}
						}
					
						m_oUtil.WriteToLogFile("Warning: Connection attempt failed");
					} else {
						m_oUtil.WriteToLogFile("Warning: Connection attempt failed");
					}
					
					if (ConnectionRetries > 0) {
						System.Threading.Thread.Sleep(ConnectionRetryDelay);
					}
				}
				if (m_bConnected) break;
				// Closes the last socket for a server before the next server in the list is tried.
				CloseSocket();
			} // for servers

			// did we successfully connect?
			if (!m_bConnected) {
				m_oUtil.CaptureError("Connection failed");
      			CloseSocket();
				return ReturnCodes.FAILURE_CONNECT;
			}
			m_oUtil.WriteToLogFile("Connected");

			// Authentication runs only when a login has been set. A failure here returns with the
			// connection still open and m_bConnected true.
			if (m_sAuthLogin != null) {
				m_oUtil.WriteToLogFile("Authenticating");
				if (Authenticate() != ReturnCodes.SUCCESS)
					return ReturnCodes.FAILURE_AUTHENTICATE;
				m_oUtil.WriteToLogFile("Authentication Succeeded.");
			}
			
			return ReturnCodes.SUCCESS;
		}

		/// <summary>
		/// This method resets the mail queue and connection
		/// </summary>
		/// <returns>Returns an error code</returns>
		public ReturnCodes Reset() {
			string sTempMessage = null;
			ReturnCodes oResult = ReturnCodes.SUCCESS;
			
			if (SendRequest("RSET") != ReturnCodes.SUCCESS) {
				sTempMessage = String.Format("Failed to send RSET command (SendRequest)");
				m_oUtil.CaptureError(sTempMessage);
				return ReturnCodes.FAILURE_SEND_MESSAGE;
			}
			
			oResult = GetResponse();

			// A reply code other than 250 is a failure even when the reply itself was read.
			if (oResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 250) {
				sTempMessage = String.Format("Failed to send RSET command (GetResponse)");
				m_oUtil.CaptureError(sTempMessage);
				return ReturnCodes.FAILURE_SEND_MESSAGE;
			}
				
			return ReturnCodes.SUCCESS;
		}
		
		/// <summary>
		/// This method adds a record to the email report.
		/// </summary>
		/// <param name="nType">Indicates which table to put address into</param>
		/// <param name="sEmailAddress">The address to add to the table</param>
		protected void AddRecordToEmailReport(int nType, string sEmailAddress) {
			string sTable = null;
			object[] oRowValues = new object[1];
			DataRow oNewRow;
			
			// An unknown type falls through to the "good" table.
			switch (nType) {
				case (int)EmailReportTypes.GOOD:
				default:
					sTable = "good";
					break;
				case (int)EmailReportTypes.BAD:
					sTable = "bad";
					break;
				case (int)EmailReportTypes.TEMP:
					sTable = "temp";
					break;
			}
					
			oNewRow = m_oEmailReport.Tables[sTable].NewRow();
			oRowValues[0] = sEmailAddress;
			oNewRow.ItemArray = oRowValues;
			m_oEmailReport.Tables[sTable].Rows.Add(oNewRow);
		}

		/// <summary>
		/// This method moves the contents of the temporary table into nType's table.
		/// </summary>
		/// <param name="nType">Contains an index into the report contaning the destination table, either good or bad</param>
		protected void MergeEmailReport(int nType) {
			object[] oRowValues = new object[1];
			string sTable = null;
			
			switch (nType) {
				case (int)EmailReportTypes.BAD:
					sTable = "bad";
					break;
				case (int)EmailReportTypes.GOOD:
				default:
					sTable = "good";
					break;
			}

			// Rows are copied with ImportRow, then the temp table is emptied, so each address ends
			// up in exactly one destination table.
			foreach(DataRow oRow in EmailReport.Tables["temp"].Rows) {
				m_oEmailReport.Tables[sTable].ImportRow(oRow);
			}

			m_oEmailReport.Tables["temp"].Rows.Clear();

		}
		
		/// <summary>
		/// This method initializes the email report
		/// </summary>
		private void InitializeEmailReport() {
			this.m_oEmailReport = new DataSet();
			m_oEmailReport.Tables.Add("good");
			m_oEmailReport.Tables.Add("bad");
			m_oEmailReport.Tables.Add("temp");
			m_oEmailReport.Tables["good"].Columns.Add("email");
			m_oEmailReport.Tables["bad"].Columns.Add("email");
			m_oEmailReport.Tables["temp"].Columns.Add("email");
		}

		/// <summary>
		/// No comments necessary. Easy to figure out from name.
		/// </summary>
		/// <returns>Returns an error code.</returns>
		private ReturnCodes Authenticate() {
			// Both branches use AUTH LOGIN, whichever greeting the server accepted.
			if (m_bIsExtendedSmtp) {
				return AuthenticatePlainText();
			} else {
				return AuthenticatePlainText();
			}
		}

		private ReturnCodes AuthenticatePlainText() {
			string sEncodedPassword = "";
			ReturnCodes oResult;
			bool bLogMessages;

			if (SendRequest("AUTH LOGIN") != ReturnCodes.SUCCESS) {
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}

			// AUTH LOGIN expects 334 after the command and after the user name, and 235 after the
			// password.
			if (GetResponse() != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 334) {
				m_oUtil.CaptureError("Authentication Failed: Plain Text authentication not supported");
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}

			if (SendRequest(Utility.Base64.ToBase64(m_sAuthLogin)) != ReturnCodes.SUCCESS) {
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}
			
			if (GetResponse() != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 334) {
				m_oUtil.CaptureError("Authentication Failed: Login incorrect");
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}
			
			// A null or empty password sends an empty line as the password reply.
			if (m_sAuthPassword != "" && m_sAuthPassword != null) {
				try {
					sEncodedPassword = Utility.Base64.ToBase64(m_sAuthPassword);
				} catch (Exception e) {
					m_oUtil.CaptureException(e);
					return ReturnCodes.FAILURE_AUTHENTICATE;
				}
			}
			
			// keep the password out of the log file
			bLogMessages = m_bLogMailServerMessages;
			m_bLogMailServerMessages = false;
			oResult = SendRequest(sEncodedPassword);
			m_bLogMailServerMessages = bLogMessages;

			if (oResult != ReturnCodes.SUCCESS) {
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}
			
			if (GetResponse() != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 235) {
				m_oUtil.CaptureError("Authentication Failed: Password and/or login incorrect");
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}
			
			return ReturnCodes.SUCCESS;
		}
	} // class
} // namespace
