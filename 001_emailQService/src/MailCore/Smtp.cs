using System;
using System.IO;
using System.Text;
using System.Threading;

using SmtpDotNet;

namespace MailCore {
	/// <summary>
	/// This type holds all SMTP methods. Everything sent to the mail server is through this object.
	/// </summary>
	internal class Smtp : SmtpCore {
		/// <summary>
		/// The constructor calls the super constructor
		/// </summary>
		/// <param name="oUtil">Utility object.</param>
		public Smtp(Utility.Util oUtil) : base(oUtil) {
			m_oUtil = oUtil;
		}
		
		/// <summary>
		/// This method sets the From address for a message.
		/// </summary>
		/// <param name="sFromAddress">The email address of the message sender</param>
		public ReturnCodes AddressMessageFrom(string sFromAddress) {
			ReturnCodes oResult;
			string sTempMessage;
			
			m_oUtil.WriteToLogFile("Addressing the message");
			
			// Addresses containing '@' are put in angle brackets. Others are sent as they stand,
			// which allows an already bracketed form or "<>".
			if (sFromAddress.IndexOf("@") > -1) {
				sFromAddress = String.Format("MAIL FROM: <{0}>", sFromAddress);
			} else {
				sFromAddress = String.Format("MAIL FROM: {0}", sFromAddress);
			}

			oResult = SendRequest(sFromAddress);
			
			if (oResult != ReturnCodes.SUCCESS) {
				return ReturnCodes.FAILURE_PREPARE;
			}
			
			oResult = GetResponse();

			if (oResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 250) {
				sTempMessage = String.Format("Message addressing for {0} failed", sFromAddress);
				m_oUtil.CaptureError(sTempMessage);
				return ReturnCodes.FAILURE_PREPARE;
			}
			
			return oResult;
		}

		/// <summary>
		/// This method is used to set the To email addresses for a message
		/// </summary>
		/// <param name="sEmail">Email address to receive the message</param>
		/// <returns>Returns an error code</returns>
		public ReturnCodes AddressMessageRecipient(string sEmail) {
			ReturnCodes oResult;
			string sRecipient;
			
			if (sEmail.IndexOf("@") == -1) {
				sRecipient = String.Format("RCPT TO: {0}", sEmail);
			} else {
				sRecipient = String.Format("RCPT TO: <{0}>", sEmail);
			}

			oResult = SendRequest(sRecipient);

			if (oResult != ReturnCodes.SUCCESS) {
				return oResult;
			}
				
			oResult = GetResponse();

			if (oResult != ReturnCodes.SUCCESS) {
				return oResult;
			}
				
			// Any code other than 250 or 251 (forwarded) counts as rejected. The method still
			// returns SUCCESS, so a rejected recipient does not stop the send.
			if (m_nSmtpResponseCode != 250 && m_nSmtpResponseCode != 251) {
				m_oUtil.WriteToLogFile(String.Format("Rejected({0}): {1}", ++EmailCountBad, sEmail));
			} else {
				m_oUtil.WriteToLogFile(String.Format("Added({0}): {1}", ++EmailCountGood, sEmail));
			}
			
			return ReturnCodes.SUCCESS;
		}

		/// <summary>
		/// This method is used to send a message to the mail server.
		/// </summary>
		/// <param name="oStreamReader">A stream of bytes containing the message with mail headers included.</param>
		public ReturnCodes SendMessage(StreamReader oStreamReader) {
			string sMessage;					// temp string to store messages for error reporting
			StringBuilder oTestMessage = new StringBuilder();
			ReturnCodes oResult = ReturnCodes.SUCCESS;
			
			m_oUtil.WriteToLogFile("Sending the message");
			
			// send the DATA request + get it's response	
			Timeout = TimeoutGeneral;

			// In test mode no DATA command is sent. The body is only gathered in memory and the
			// transaction is reset at the end.
			if (!TestMode) {
				if (SendRequest("DATA") != ReturnCodes.SUCCESS) {
					sMessage = String.Format("Failed to send DATA command (SendRequest)");
					m_oUtil.CaptureError(sMessage);
					return ReturnCodes.FAILURE_SEND_MESSAGE;
				}
				
				oResult = GetResponse();
				
				if (oResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 354) {
					sMessage = String.Format("Failed to send DATA command (GetResponse)");
					m_oUtil.CaptureError(sMessage);
					return ReturnCodes.FAILURE_SEND_MESSAGE;
				}
			}
						
			while (oStreamReader.Peek() > -1) {
				// according to the IETF guidelines, messages SHOULD NOT be longer than
				// 78 characters. They SHOULD at a minimum be short enough to not
				// hard wrap messages. Clients MUST clip large messages by inserting a
				// CRLF when detecting a hard wrap (see RFC 821, Section 4.5.3.1)
				
				// Dot quoting - if a dot is in the first character of a line the SMTP
				// client MUST add an extra dot to the <CRLF>. This effectively doubles any
				// dots in the first character of a line. When the SMTP server receives
				// the DATA, it will strip any extra dots.
				// This Task is handled by Core.FixLeadingPeriod.
					
				sMessage = FixLeadingPeriod(oStreamReader.ReadLine());
				
				if (!TestMode) {
					// Send the message body to the mail server
					if (SendRequest(sMessage) != ReturnCodes.SUCCESS) {
						sMessage = String.Format("Failed to send message body (SendRequest)");
						m_oUtil.CaptureError(sMessage);
						return ReturnCodes.FAILURE_SEND_MESSAGE;
					}
				} else {
					oTestMessage.Append(sMessage);
				}
			}
			
			if (!TestMode) {
				// send the end of data marker to the server  "<CRLF>.<CRLF>"
				oResult = SendRequest("\r\n.");
				
				if (oResult != ReturnCodes.SUCCESS) {
					sMessage = String.Format("Failed to send End of DATA command (SendRequest)");
					m_oUtil.CaptureError(sMessage);
					return oResult;
				}
				
				oResult = GetResponse();
				
				if (oResult != ReturnCodes.SUCCESS || m_nSmtpResponseCode != 250) {
					sMessage = String.Format("Failed to send End of DATA command (GetResponse)");
					m_oUtil.CaptureError(sMessage);
					return ReturnCodes.FAILURE_SEND_MESSAGE;
				}
			}
			
			// oTestMessage is filled only in test mode, so outside test mode this writes an empty
			// entry.
			if (LogMailServerMessages) {
				m_oUtil.WriteToLogFile(oTestMessage.ToString());
			}
			
			if (TestMode) {
				m_oUtil.WriteToLogFile("Send Test successful");
				oResult = Reset();
				
				if (oResult != ReturnCodes.SUCCESS) {
					return oResult;
				}
			}
			return ReturnCodes.SUCCESS;
		}
	}
}
