using System;
using System.IO;
using System.Text;
using SmtpDotNet;

namespace MailCore
{
	/// <summary>
	/// Delivers mail messages to a mail spool for remote delivery
	/// to a mail server or to another mail spool.
	/// The SmtpCore class does the basic work of the Submit Mail
	/// transaction state.
	/// </summary>
	internal class Smtp : SmtpCore
	{
		#region Constructor(s)
		// class constructor
		public Smtp(Utility.Util oUtil) : base(oUtil)
		{
			m_oUtil = oUtil;
        }
        #endregion // Constructor(s)

        #region Public Members
        /// <summary>
        /// Sends email message header to the server
		/// &amp; Email Sending: It is required first to tell the server who the email is coming from,
		///formatted like so MAIL FROM: &lt;user@mydomain.com&gt;.
		///The response from the server should be 250.
        /// The response messages are evaluated and it is also possible to 
        /// detect a relaying error.
        /// </summary>
        /// <param name="sFromAddress"></param>
        /// <returns>ReturnCodes.SUCCESS (Address is sucessfully formatted)
        /// ReturnCodes.FAILURE_PREPARE</returns>
        public ReturnCodes AddressMessageFrom(string sFromAddress)
		{
			m_oUtil.WriteToLogFile("Addressing the message");

			if (sFromAddress.IndexOf("@") > -1)
			{
				sFromAddress = string.Format("MAIL FROM: <{0}>", sFromAddress);
			}
			else
			{
				sFromAddress = string.Format("MAIL FROM: {0}", sFromAddress);
			}

			ReturnCodes nResult = SendRequest(sFromAddress);

			if (nResult != ReturnCodes.SUCCESS)
			{
				return ReturnCodes.FAILURE_PREPARE;
			}

			nResult = GetResponse();

			//do not allow a non standard response
			if (nResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 250)
			{
				// sFromAddress now holds the full MAIL FROM command, so that is what gets logged.
				string sMessage = string.Format("Message addressing for {0} failed", sFromAddress);
				m_oUtil.CaptureError(sMessage);
				return ReturnCodes.FAILURE_PREPARE;
			}
			return nResult;
		}

        /// <summary>
        /// Here recipients of the email are sent to the server. This is formatted like so: 
        /// RCPT TO: user@somewhere.com.  Outcomes for the server response include 
        /// success (250) 
        /// Server addressing error (450), 
        /// Not an email account and user does not exist (550) 
        /// or service currently unavailable (421). 
        /// The success response indicates that the server is willing to receive the email 
        /// and forward it on.The 450, 550 and 421 error messages indicates that the email 
        /// account may not exist or may be due to some spam provision on the remote server.
        /// Accepted and rejected recipients are counted and logged.
        /// </summary>
        /// <param name="sEmail">The email address to test</param>
        /// <returns>ReturnCodes.SUCCESS or the failure code of the exchange</returns>
        public ReturnCodes AddressMessageRecipient(string sEmail)
		{
            ReturnCodes nResult;
			string sTo;

			if (sEmail.IndexOf("@") == -1)
			{
				sTo = string.Format("RCPT TO: {0}", sEmail);
			}
			else
			{
				sTo = string.Format("RCPT TO: <{0}>", sEmail);
			}

			nResult = SendRequest(sTo);

			if (nResult != ReturnCodes.SUCCESS)
			{
				return nResult;
			}
			nResult = GetResponse();

			if (nResult != ReturnCodes.SUCCESS)
			{
				return nResult;
			}

			if (m_nSmtpResponseCode != 250)
			{
				// The counter is incremented before formatting, so the first rejection is logged
				// as "Rejected(1)".
				m_oUtil.WriteToLogFile(String.Format("Rejected({0}): {1}", EmailCountBad += 1, sEmail));
			}
			else
			{
				m_oUtil.WriteToLogFile(String.Format("Added({0}): {1}", EmailCountGood += 1, sEmail));
			}

            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Sends the message contents to the server.  The message must contain
        /// correctly formatted data.
        /// </summary>
        /// <returns>ReturnCodes.SUCCESS
        /// ReturnCodes.FAILURE_SEND_MESSAGE</returns>
        public ReturnCodes SendMessage(StreamReader oStreamReader)
		{
			string sBuffer = null;
			StringBuilder oStringBuilder = new System.Text.StringBuilder();
			ReturnCodes nResult = ReturnCodes.SUCCESS;

			m_oUtil.WriteToLogFile("Sending the message");
			// Timeout throws if no connection is open.
			Timeout = m_nTimeoutGeneral;

            if (!TestMode)
            {
                if (SendRequest("DATA") != ReturnCodes.SUCCESS)
                {
                    sBuffer = string.Format("Failed to send DATA command (SendRequest)");
                    m_oUtil.CaptureError(sBuffer);
                    return ReturnCodes.FAILURE_SEND_MESSAGE;
                }

                nResult = GetResponse();

                if (nResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 354)
                {
                    sBuffer = String.Format("Failed to send DATA command (GetResponse)");
                    m_oUtil.CaptureError(sBuffer);
                    return ReturnCodes.FAILURE_SEND_MESSAGE;
                }
            }

            while (oStreamReader.Peek() > -1)
            {
                sBuffer = oStreamReader.ReadLine();
                // A line that starts with a dot gets a second one, so a line of a single dot does
                // not end the DATA section.
                sBuffer = FixLeadingPeriod(sBuffer);

                if (!TestMode)
                {
                    if (SendRequest(sBuffer) != ReturnCodes.SUCCESS)
                    {
                        sBuffer = String.Format("Failed to send message body (SendRequest)");
                        m_oUtil.CaptureError(sBuffer);
                        return ReturnCodes.FAILURE_SEND_MESSAGE;
                    }
                }
                else
                {
                    oStringBuilder.Append(sBuffer);
                }
            }
            if (!TestMode)
            {
            nResult = SendRequest("\r\n.");

            if (nResult != ReturnCodes.SUCCESS)
            {
                sBuffer = string.Format("Failed to send End of DATA command (SendRequest)");
                m_oUtil.CaptureError(sBuffer);
                return nResult;
            }

            // Only 250 to the final "." means the server took the message.
            nResult = GetResponse();
            if (nResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 250)
            {
                sBuffer = string.Format("Failed to send End of DATA command (GetResponse)");
                m_oUtil.CaptureError(sBuffer);
                return ReturnCodes.FAILURE_SEND_MESSAGE;
            }
            }

            // Only TestMode fills the builder; in normal mode this logs an empty string.
            if (m_bLogMailServerMessages)
            {
            m_oUtil.WriteToLogFile(oStringBuilder.ToString());
            }

            if (TestMode)
            {
                m_oUtil.WriteToLogFile("Send Test successful");

                nResult = Reset();
                if (nResult != ReturnCodes.SUCCESS)
                {
                    return nResult;
                }
            }

            return ReturnCodes.SUCCESS;
        }
        #endregion // Public Members
    }
}
