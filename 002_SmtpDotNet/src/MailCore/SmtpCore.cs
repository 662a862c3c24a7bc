/*
 * Opens an SMTP session over the socket layer from Core, greets the server, optionally logs in,
 * and keeps a DataSet report of addresses sorted into good, bad and temp tables. Connect walks a
 * comma-separated server list, calling Initialize, then EHLO (falling back to HELO on a 500
 * reply), and sets m_bConnected and m_bIsExtendedSmtp for later calls. Every exchange pairs
 * SendRequest with GetResponse, and each check reads m_nSmtpResponseCode, which GetResponse leaves
 * from the last reply line it read. Authentication runs only inside Connect, after a successful
 * greeting, when AuthLogin is not null.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using Utility;
using System.Data;
using System.Net.Mail;
using SmtpDotNet;

namespace MailCore
{
	/// <summary>
	/// Smtp Core functionality
	/// </summary>
	internal class SmtpCore : Core
	{
		#region Protected Members


		/// <summary>
		/// Connect applies this to the socket right after Initialize succeeds, so the greeting and
		/// login exchanges run under it rather than under Core's default Timeout.
		/// </summary>
		protected int m_nTimeoutConnect = 5000;
		/// <summary>
		/// Smtp.SendMessage switches Timeout to this value before DATA, so the message transfer
		/// gets the longer limit while the connect phase keeps m_nTimeoutConnect.
		/// </summary>
		protected int m_nTimeoutGeneral = 60000;

		/// <summary>
		/// These values reach AddRecordToEmailReport and MergeEmailReport as int, and those methods
		/// map them to the table names good, bad and temp.
		/// </summary>
		protected enum EmailReportTypes
		{
			GOOD = 0,
			BAD = 1,
			TEMP = 2
		};

        #endregion // Protected Members

        #region Private Members

        // Is this Smtp server ESMTP?
        private bool m_bIsExtendedSmtp = false;
		/// <summary>
		/// When this is null, Connect skips authentication entirely; any other value, including an
		/// empty string, starts AUTH LOGIN.
		/// </summary>
		private string m_sAuthLogin;
		private string m_sAuthPassword;
		/// <summary>
		/// InitializeEmailReport builds this with tables good, bad and temp, each holding one email
		/// column, and the report methods look the tables up by those names.
		/// </summary>
		private DataSet m_oEmailReport;

        #endregion // Private Members

        #region Constructor(s)

        // class constructor
        public SmtpCore(Utility.Util oUtil) : base (oUtil)
		{
			m_oUtil = oUtil;
			// The report tables are built here, before any record can be added.
			InitializeEmailReport();
		}

        #endregion // Constructor(s)

        #region Public Members

        public DataSet EmailReport
		{
			get { return m_oEmailReport; }
			// A replacement set must carry the same three table names with the address as the
			// first column, because AddRecordToEmailReport and MergeEmailReport index the tables
			// by name.
			set { m_oEmailReport = value; }
		}
		
		//a connection can timeout and generall timeout.  we seperate both so we can
		//choose between fast connect or fast general timeout
		public int TimeoutConnect
		{
			get { return m_nTimeoutConnect; }
			set { m_nTimeoutConnect = value; }
		}
		
		//a connection can timeout and generall timeout.  we seperate both so we can
		//choose between fast connect or fast general timeout
		public int TimeoutGeneral
		{
			get { return m_nTimeoutGeneral; }
			set { m_nTimeoutGeneral = value; }
		}

		public string AuthLogin
		{
			get { return m_sAuthLogin; }
			set { m_sAuthLogin = value; }
		}

		public string AuthPassword
		{
			get { return m_sAuthPassword; }
			set { m_sAuthPassword = value; }
		}
		
		public ReturnCodes Connect()
        {
            if (m_sServer == "" || m_sServer == null)
            {
                m_oUtil.CaptureError("Server Address is blank");
                return ReturnCodes.FAILURE_NEEDS_SERVER_ADDRESS;
            }

            // Each comma-separated entry is tried in turn as written, without trimming. With
            // "a,b", a is tried first and then b, and the first server that greets successfully
            // ends the search.
            string[] sServers = m_sServer.Split(',');

            string sMessage;
            int nRetry;

            ReturnCodes nResult;
            nResult = ReturnCodes.SUCCESS;

            foreach (string sServer in sServers)
            {
                // ConnectionRetries counts extra attempts, so the loop runs ConnectionRetries + 1
                // times per server. With 2, the log shows Try 1 of 3 through Try 3 of 3.
                for (nRetry = 0; nRetry <= ConnectionRetries; nRetry++)
                {
                    // Try to initialize the connection
					nResult = Initialize(sServer);

                    if (nResult != ReturnCodes.SUCCESS)
                    {
                        // The warning mentions a next server only when the list has more than one
                        // entry.
                        if (sServers.GetLength(0) > 1)
                        {
                            sMessage = String.Format("Warning: The mail server {0} could not be reached.\r\n" +
                                "Check the following:\r\n" +
                                "1. The mail server exists and is active and running.\r\n" +
                                "2. The machine Smtp.NET is running on is connected to the Internet.\r\n" +
                                "Trying next server...", sServer);
                        }
                        else
                        {
                            sMessage = String.Format("The mail server {0} could not be reached.\r\n" +
                                "Check the following:\r\n" +
                                "1. The mail server exists and is active and running.\r\n" +
                                "2. The machine Smtp.NET is running on is connected to the Internet.", sServer);
                        }

                        m_oUtil.CaptureError(sMessage);

                        // When no retries are configured there is no wait, so the next attempt or
                        // the next server follows at once.
                        if (ConnectionRetries > 0)
                        {
                            System.Threading.Thread.Sleep(ConnectionRetryDelay);
                        }

                        continue;
                    }

                    // Initialize has already applied m_nTimeout; this replaces it with the connect
                    // timeout for the greeting and the login.
                    this.Timeout = m_nTimeoutConnect;

                    // message log
                    sMessage = String.Format("Connecting to {0} (Try {1} of {2})", sServer, nRetry + 1, ConnectionRetries + 1);
                    m_oUtil.WriteToLogFile(sMessage);

                    // The greeting names this machine.
                    if (SendRequest("EHLO " + System.Net.Dns.GetHostName()) == ReturnCodes.SUCCESS)
                    {
                        nResult = GetResponse();

                        // A 421 reply means the server is busy. Control falls through to the delay
                        // at the bottom of the loop, and the next retry calls Initialize again.
                        if (m_nSmtpResponseCode == 421)
                        {
                            m_oUtil.WriteToLogFile("Warning: Server busy and not accepting log in requests.");
                            m_oUtil.WriteToLogFile("Warning: Connection attempt failed");
                        }
                        else if (m_nSmtpResponseCode == 500)
                        {
                            // No support for Extended SMTP try basic SMTP <g>
                            nResult = SendRequest("HELO " + System.Net.Dns.GetHostName());

                            if (nResult == ReturnCodes.SUCCESS)
                            {
                                nResult = GetResponse();

                                if (m_nSmtpResponseCode == 421)
                                {
                                    m_oUtil.WriteToLogFile("Warning: Server busy and not accepting log in requests.");
                                    m_oUtil.WriteToLogFile("Warning: Connection attempt failed");
                                }
                                else if (nResult == ReturnCodes.SUCCESS)
                                {
                                    // A HELO success leaves m_bIsExtendedSmtp false, and that is
                                    // the only difference from the EHLO path.
                                    m_bConnected = true;
                                    break;
                                }
                                else
                                {
                                    m_oUtil.WriteToLogFile("Warning: Connection attempt failed");
                                }
                            }
                            else
                            {
                                m_oUtil.WriteToLogFile("Warning: Connection attempt failed");
                            }
                        }
                        else if (nResult == ReturnCodes.SUCCESS)
                        {
                            m_bIsExtendedSmtp = true;
                            m_bConnected = true;

                            break;
                        }
                        else
                        {
                            // EHLO was sent, but GetResponse failed. The attempt is retried after
                            // this delay, and continue skips the delay at the bottom, so the wait
                            // happens once.
                            if (ConnectionRetries > 0)
                            {
                                System.Threading.Thread.Sleep(ConnectionRetryDelay);
                            }

                            continue;
                        }
                    }
                    else
                    {
                        m_oUtil.WriteToLogFile("Warning: Connection attempt failed");
                    }

                    if (ConnectionRetries > 0)
                    {
                        System.Threading.Thread.Sleep(ConnectionRetryDelay);
                    }
                }

                // Leaving the server loop here keeps the open socket from being closed below.
                if (m_bConnected)
                {
                    break;
                }

                // This server failed all of its attempts, so its socket is closed before the next
                // entry is tried.
                CloseSocket();
            }

            if (!m_bConnected)
            {
                m_oUtil.CaptureError("Connection failed");
                CloseSocket();
                return ReturnCodes.FAILURE_CONNECT;
            }

            m_oUtil.WriteToLogFile("Connected");

            // Login runs only after a greeting. A failure returns FAILURE_AUTHENTICATE while the
            // connection stays open and m_bConnected stays true.
            if (m_sAuthLogin != null)
            {
                m_oUtil.WriteToLogFile("Authenticating");

                if (Authenticate() != ReturnCodes.SUCCESS)
                {
                    return ReturnCodes.FAILURE_AUTHENTICATE;
                }
                else
                {
                    m_oUtil.WriteToLogFile("Authentication Succeeded.");
                }
            }

            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Sends RSET to drop the current sender and recipients while keeping the connection. A
        /// reply code other than 250 is logged and returned as a failure.
        /// </summary>
        public ReturnCodes Reset()
        {
            string sMessage = null;
            ReturnCodes nResult = ReturnCodes.SUCCESS;

            if (SendRequest("RSET") != ReturnCodes.SUCCESS)
            {
                sMessage = string.Format("Failed to send RSET command (SendRequest)");
                m_oUtil.CaptureError(sMessage);
                return ReturnCodes.FAILURE_SEND_MESSAGE;
            }

            nResult = GetResponse();

            if (nResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 250)
            {
                sMessage = string.Format("Failed to send RSET command (GetResponse)");
                m_oUtil.CaptureError(sMessage);
                return ReturnCodes.FAILURE_SEND_MESSAGE;
            }

            return ReturnCodes.SUCCESS;
        }

		/// <summary>
		/// Adds one row holding the address to the table chosen by nType; any value other than BAD
		/// or TEMP goes to good.
		/// </summary>
		protected void AddRecordToEmailReport(int nType, string sEmailAddress)
		{
			object[] oRowValues = new object[1];
			string sTable = null;
			DataRow oDataRow;

			switch (nType)
			{
				case (int)SmtpCore.EmailReportTypes.BAD:
					sTable = "bad";
					break;
				case (int)SmtpCore.EmailReportTypes.TEMP:
					sTable = "temp";
					break;
				case (int)SmtpCore.EmailReportTypes.GOOD:
				default:
					sTable = "good";
					break;
			}

			oDataRow = m_oEmailReport.Tables[sTable].NewRow();
			oRowValues[0] = sEmailAddress;
			// The one-element ItemArray fills the first column, which is email.
			oDataRow.ItemArray = oRowValues;
			m_oEmailReport.Tables[sTable].Rows.Add(oDataRow);
		}

		/// <summary>
		/// Moves every row in temp into good or bad and then empties temp; TEMP or any unknown
		/// value lands in good. For example, merging two temp rows with BAD adds two rows to bad
		/// and leaves temp empty.
		/// </summary>
		protected void MergeEmailReport(int nType)
		{
			string sTable = null;

			switch (nType)
			{
				case (int)SmtpCore.EmailReportTypes.GOOD:
					sTable = "good";
					break;
				case (int)SmtpCore.EmailReportTypes.BAD:
					sTable = "bad";
					break;
				default:
					sTable = "good";
					break;
			}

			foreach (DataRow oRow in EmailReport.Tables["temp"].Rows)
			{
				m_oEmailReport.Tables[sTable].ImportRow(oRow);
			}

			m_oEmailReport.Tables["temp"].Rows.Clear();
		}

		private void InitializeEmailReport()
		{
			m_oEmailReport = new DataSet();
			m_oEmailReport.Tables.Add("good");
			m_oEmailReport.Tables.Add("bad");
			m_oEmailReport.Tables.Add("temp");

			m_oEmailReport.Tables["good"].Columns.Add("email");
			m_oEmailReport.Tables["bad"].Columns.Add("email");
			m_oEmailReport.Tables["temp"].Columns.Add("email");
		}
		private ReturnCodes Authenticate()
		{
			// Both branches use AUTH LOGIN, so the EHLO or HELO outcome does not change the login
			// method.
			if (m_bIsExtendedSmtp)
			{
				return AuthenticatePlainText();
			}
			else
			{
				return AuthenticatePlainText();
			}
		}

		/// <summary>
		/// Runs the AUTH LOGIN exchange. Each base64 step must get 334 before the next is sent, and
		/// the password step must get 235. Any other code, or a socket failure, stops with
		/// FAILURE_AUTHENTICATE.
		/// </summary>
		private ReturnCodes AuthenticatePlainText()
		{
			if (SendRequest("AUTH LOGIN") != ReturnCodes.SUCCESS)
			{
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}
			if (GetResponse() != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 334)
			{
				m_oUtil.CaptureError("Authentication Failed: Plain Text authentication not supported");
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}

			// Base64.ToBase64 turns the login into ASCII bytes before encoding it.
			if (SendRequest(Base64.ToBase64(m_sAuthLogin)) != ReturnCodes.SUCCESS)
			{
                return ReturnCodes.FAILURE_AUTHENTICATE;
			}
			if (GetResponse() != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 334)
			{
				m_oUtil.CaptureError("Authentication Failed: Login incorrect");
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}

			string sPass = "";
			// A null or empty password leaves sPass empty, so an empty line is sent as the
			// password reply.
			if (m_sAuthPassword != "" && m_sAuthPassword != null)
			{
				try
				{
					sPass = Base64.ToBase64(m_sAuthPassword);
				}
				catch (System.Exception eX)
				{
					m_oUtil.CaptureException(eX);
					return ReturnCodes.FAILURE_AUTHENTICATE;
				}
			}

			// keep the encoded password out of the server message log
			bool bLogMessages = m_bLogMailServerMessages;
			// Logging is restored straight after the send, so the server's reply to the password
			// is still logged when logging was on.
			m_bLogMailServerMessages = false;
			ReturnCodes nPassResult = SendRequest(sPass);
			m_bLogMailServerMessages = bLogMessages;

			if (nPassResult != ReturnCodes.SUCCESS)
			{
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}
			if (GetResponse() != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 235)
			{
				m_oUtil.CaptureError("Authentication Failed: Password and/or login incorrect");
				return ReturnCodes.FAILURE_AUTHENTICATE;
			}

			return ReturnCodes.SUCCESS;
		}

        #endregion // Public Members

    }
}
