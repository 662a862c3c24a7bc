namespace MailCore
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Collections;
	using System.Text;
	using System.Data;
	using SmtpDotNet;
	
	/// <summary>
	/// Base for the SMTP session: holds the socket, its streams and the last parsed reply. Commands
	/// go out through SendRequest and replies come back through GetResponse, so every command must
	/// be followed by exactly one GetResponse to keep the two in step.
	/// </summary>
	internal class Core
	{
		protected string m_sServer = "localhost";
		protected int m_nPort = 25;

		//--------------
		//These m_s.... variables are only here for simple debugging.  The debugger
		//can show you the string that is returned or that you are trying to send
		//so the memory of the stream reader is not really reliable after you clear it.
		//when you click next on the debugger it goes and clears them again and their contents are lost.
		//--------------
		protected bool m_bLogMailServerMessages = false;
		// The protected stream which is used to read the input
		protected NetworkStream m_oNetStream = null;
		// The protected stream which is used to read the input
		protected StreamReader m_oReadStream = null;
		// The socket object which is used to connect to Smtp
		protected System.Net.Sockets.TcpClient m_oSmtpServ = null;
		// The response from the Smtp process
		protected string m_sResponse = null;
		//Holds each full response from the server one at a time
		protected ArrayList m_oResponseList = null;
		// The response code
		protected int m_nSmtpResponseCode = 0;
		// Are we connected to Smtp?
		protected bool m_bConnected = false;
		// How many times to try and connect to the server
		protected int m_nConnectionRetries = 0;
		// The response code
		protected string m_sResponseCode = null;
		// the delay between connection attempts
		protected int m_nConnectionRetryDelay = 3000; //3 seconds
		// Test Mode doesn't send message body, useful for testing server acceptance of recipients
		private bool m_bTestMode = false;
		// keep a count of time the emails are good or bad
		private uint m_uEmailCountGood = 0;
		private uint m_uEmailCountBad = 0;


        // class constructor
        public Core(Utility.Util oUtil)
        {
            m_oUtil = oUtil;
            // GetResponse returns FAILURE_GENERAL while this list is null, so it must be created
            // here, before any reply is read.
            m_oResponseList = new ArrayList();
        }
        protected Utility.Util m_oUtil;
        public int ConnectionRetries
        {
            get { return m_nConnectionRetries; }
            set { m_nConnectionRetries = value; }
        }
        //the delay between connection attempts
        public int ConnectionRetryDelay
        {
            get { return m_nConnectionRetryDelay; }
            set
            {
                m_nConnectionRetryDelay = value;
                // Values below 1 are raised to 1, so zero or a negative delay still sleeps 1 ms
                // between attempts.
                if (m_nConnectionRetryDelay < 1)
                {
                    m_nConnectionRetryDelay = 1;
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_bConnected;
            }
        }

        private int m_nTimeout = 5000;

        public int Timeout
        {
            get { return m_nTimeout; }
            // m_oSmtpServ exists only after Initialize succeeds; before then, or after
            // CloseSocket, the value is only kept, and Initialize applies it to the next client.
            set
            {
                m_nTimeout = value;
                // Both directions get the same value, in milliseconds, so a stalled read and a
                // stalled write fail after the same wait.
                if (m_oSmtpServ != null)
                {
                    m_oSmtpServ.ReceiveTimeout = m_nTimeout;
                    m_oSmtpServ.SendTimeout = m_nTimeout;
                }
            }
        }

        public int Port
        {
            get
            {
                return m_nPort;
            }
            set
            {
                m_nPort = value;
            }
        }

        public string ServerAddress
        {
            get
            {
                return m_sServer;
            }
            set
            {
                m_sServer = value;
            }
        }

        public uint EmailCountGood
        {
            get { return m_uEmailCountGood; }
            set { m_uEmailCountGood = value; }
        }

        public uint EmailCountBad
        {
            get { return m_uEmailCountBad; }
            set { m_uEmailCountBad = value; }
        }

        public bool TestMode
        {
            get { return m_bTestMode; }
            set { m_bTestMode = value; }
        }

        public bool LogMailServerMessages
        {
            get
            {
                return m_bLogMailServerMessages;
            }
            set
            {
                m_bLogMailServerMessages = value;
            }
        }


        /// <summary>
        /// Opens the TCP connection and wraps it in a reader. Returns FAILURE_SMTP_INITIALIZE on
        /// any failure, leaving whichever objects were already created in place for CloseSocket to
        /// release. An empty string is not rejected here; Connect checks for it before calling.
        /// </summary>
        public ReturnCodes Initialize(string sServer)
        {
            if (sServer == null)
            {
                m_oUtil.CaptureError("Server name is required. It cannot be blank.");
                return ReturnCodes.FAILURE_SMTP_INITIALIZE;
            }

            // Only values of zero or below are rejected; a port above 65535 gets through to the
            // TcpClient constructor, which throws and is reported by the catch below.
            if (m_nPort <= 0)
            {
                m_oUtil.CaptureError("Port number cannot be <= 0.  Value=" + m_nPort);
                return ReturnCodes.FAILURE_SMTP_INITIALIZE;
            }

            try
            {
                m_oSmtpServ = new System.Net.Sockets.TcpClient(sServer, m_nPort);
                Timeout = m_nTimeout;
            }
            catch (Exception eX)
            {
                m_oUtil.CaptureException(eX);
                return ReturnCodes.FAILURE_SMTP_INITIALIZE;
            }

            try
            {
                m_oNetStream = m_oSmtpServ.GetStream();
            }
            catch (Exception eX)
            {
                m_oUtil.CaptureException(eX);
                return ReturnCodes.FAILURE_SMTP_INITIALIZE;
            }

            try
            {
                m_oReadStream = new StreamReader(m_oNetStream);
            }
            catch (Exception eX)
            {
                m_oUtil.CaptureException(eX);
                return ReturnCodes.FAILURE_SMTP_INITIALIZE;
            }
            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Sends QUIT and waits for its reply, then closes the socket whether or not either step
        /// failed.
        /// </summary>
        public ReturnCodes Disconnect()
        {
            ReturnCodes nResult = SendRequest("QUIT");

            if (nResult == ReturnCodes.SUCCESS)
            {
                nResult = GetResponse();
            }

            m_bConnected = false;
            CloseSocket();
            return nResult;
        }

        /// <summary>
        /// encapsulates socket writing
        /// </summary>
        protected ReturnCodes SendRequest(string sRequest)
        {
            byte[] bytWriteBuffer;
            // SMTP ends every command line with CRLF, so callers pass bare text. Passing "\r\n."
            // therefore puts ".\r\n" on the wire after the blank line it starts with.
            string ccCRLF = "\r\n";
            if (m_bLogMailServerMessages)
            {
                string sLogMessage = "-----> " + sRequest;
                try
                {
                    m_oUtil.WriteToLogFile(sLogMessage);
                }
                catch (Exception eX)
                {
                    m_oUtil.CaptureError("Unable to write to the log file");
                    m_oUtil.CaptureException(eX);
                    return ReturnCodes.FAILURE_GENERAL;
                }
            }

            sRequest += ccCRLF;

            try
            {
                // Encoding.Default is the machine's ANSI code page, so characters outside it are
                // replaced before they are sent.
                bytWriteBuffer = Encoding.Default.GetBytes(sRequest.ToCharArray());
                m_oNetStream.Write(bytWriteBuffer, 0, bytWriteBuffer.Length);
            }
            catch (Exception eX)
            {
                m_oUtil.CaptureException(eX);
                return ReturnCodes.FAILURE_SOCKET_ERROR;
            }
            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Reads one whole reply, which may span several lines, into m_oResponseList. Afterwards
        /// m_sResponse holds the last line and m_nSmtpResponseCode holds its first three digits, or
        /// 0 if they do not parse. Returns SUCCESS even when the code is an error code; callers
        /// have to test m_nSmtpResponseCode themselves.
        /// </summary>
        protected ReturnCodes GetResponse()
        {
            string sLogMessage;

            if (m_oResponseList == null)
            {
                return ReturnCodes.FAILURE_GENERAL;
            }

            m_oResponseList.Clear();


            do  //Collect the response output just in case we have an exception to log.
            //Multi-line responses continue while lines carry the "250-" prefix, like so:
            //   250-EXPN<CR><LF>
            //   250-SEND<CR><LF>
            //   250-SOML<CR><LF>
            //   250-SAML<CR><LF>
            //   250-TICK<CR><LF>
            //   250 XVSQ<CR><LF>
            {
                try
                {
                    // ReadLine returns null at end of stream. Retrying 400 times with a 25 ms
                    // sleep between tries gives up after about 10 seconds: 399 × 25 ms = 9975 ms.
                    int tries = 0;
                    do
                    {
                        if (tries > 0)
                        {//sleep if the server isn't ready yet
                            //we need this to prevent a tight loop
                            System.Threading.Thread.Sleep(25);
                        }

                        m_sResponse = m_oReadStream.ReadLine();
                        tries++;
                        if (tries == 400)//break out if we never get a response ever
                        {
                            //we waited a total of 10 seconds
                            return ReturnCodes.FAILURE_SOCKET_ERROR;
                        }
                    } while (m_sResponse == null);

                    m_oResponseList.Add(m_sResponse);
                }
                catch (Exception eX)
                {
                    m_oUtil.CaptureException(eX);
                    return ReturnCodes.FAILURE_SOCKET_ERROR;
                }
                if (m_bLogMailServerMessages)
                {
                    sLogMessage = "<----- " + m_sResponse;
                    try
                    {
                        m_oUtil.WriteToLogFile(sLogMessage);
                    }
                    catch (Exception eX)
                    {
                        m_oUtil.CaptureError("Unable to write to log file");
                        m_oUtil.CaptureException(eX);
                        return ReturnCodes.FAILURE_GENERAL;
                    }
                }

                try
                {
                    // Replies shorter than three characters are parsed whole. A line such as "ok"
                    // fails int.Parse, which is logged through the catch and leaves the code at 0.
                    if (m_sResponse.Length >= 3)
                    {
                        m_sResponseCode = m_sResponse.Substring(0, 3);
                    }
                    else
                    {
                        m_sResponseCode = m_sResponse;
                    }
                    m_nSmtpResponseCode = int.Parse(m_sResponseCode);
                }
                catch (Exception eX)
                {
                    m_oUtil.CaptureException(eX);
                    m_nSmtpResponseCode = 0;
                }

            } while (m_oReadStream.Peek() > -1 || m_nSmtpResponseCode == 220 || m_sResponse.IndexOf("250-") > -1);


            return ReturnCodes.SUCCESS;
        }

        // new for retreiv
        protected ReturnCodes GetResponseRetreive()
        {
            string sLogMessage;

            m_oResponseList.Clear();

            do
            {
                try
                {
                    // null means the server closed the connection
                    m_sResponse = m_oReadStream.ReadLine();
                    if (m_sResponse == null)
                    {
                        return ReturnCodes.FAILURE_SOCKET_ERROR;
                    }

                    m_oResponseList.Add(m_sResponse);
                }
                catch (Exception eX)
                {
                    m_oUtil.CaptureException(eX);
                    return ReturnCodes.FAILURE_SOCKET_ERROR;
                }
                if (m_bLogMailServerMessages)
                {
                    sLogMessage = "<----- " + m_sResponse;
                    try
                    {
                        m_oUtil.WriteToLogFile(sLogMessage);
                    }
                    catch (Exception eX)
                    {
                        m_oUtil.CaptureError("Unable to write to log file");
                        m_oUtil.CaptureException(eX);
                        return ReturnCodes.FAILURE_GENERAL;
                    }
                }
            } while (m_sResponse != ".");

            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Closes in the order reader, stream, client, and nulls each one, so calling this twice,
        /// or after a failed Initialize, is harmless.
        /// </summary>
        protected void CloseSocket()
        {
            if (m_oReadStream != null)
            {
                m_oReadStream.Close();
                m_oReadStream = null;
            }
            if (m_oNetStream != null)
            {
                m_oNetStream.Close();
                m_oNetStream = null;
            }
            if (m_oSmtpServ != null)
            {
                m_oSmtpServ.Close();
                m_oSmtpServ = null;
            }
        }

        // Text Wrapping since ".Net" does not allow changing the wrap pos for some stupid
        // reason!
        public static string WrapText(string sText, uint nWrapPos)
        {
            // Defaults to 7-bit rules, which means "=" is turned into "=3D" and tabs are removed.
            return WrapText(sText, nWrapPos, EncodingTypes._7BIT);
        }

        /// <summary>
        /// Returns text wrapped according to nWrapPos characters.
        /// 
        /// We intelligently determine where we should wrap to avoid wrapping
        /// in the middle of a word.  If the word length + 3 is greater than
        /// the the length of the area between the wrap pos and blanks found
        /// before wrap pos then we wrap exactly at the wrap position.  If the
        /// current wrap position has a carriage return on the line then we do
        /// not need to perform any more checks and we wrap at the carriage return.
        /// We also add a carriage return at the last blank where we know we would
        /// wrap.
        /// Returns null if the given text is empty.
        /// </summary>
        /// <param name="sOriginalText">the original text to wrap</param>
        /// <param name="nWrapPos">the wrap point</param>
        /// <param name="oEncoding">the message encoding type</param>
        /// <returns>text wrapped to nWrapPos</returns>
        public static string WrapText(string sOriginalText, uint nWrapPos, EncodingTypes oEncoding)
        {
            // Empty and null input both return null rather than an empty string.
            if (sOriginalText == "" || sOriginalText == null)
                return null;

            string sLine;
            // keep the sText we are working with as a local variable since we do not want to
            // actually modify the body of the email message.
            string sText = sOriginalText;
            StringBuilder sRetval = new StringBuilder(sText.Length);
            int nWrapTo = 0;
            int nCurrPos = 0;
            int nLastCrLfPos = 0;
            int nLastLineFeedPos = 0;
            int nLineLength = -1;

            if (oEncoding == EncodingTypes._7BIT)
            {
                // Replaced before wrapping so that the "=" checks below see the escaped form. Tabs
                // are deleted, not expanded.
                sText = sText.Replace("=", "=3D");
                sText = sText.Replace("\t", "");
            }
            if (sText != null && sText != "")
            {
                // nWrapPos is uint, so sText.Length - nWrapPos is evaluated as long and a text
                // shorter than nWrapPos skips the loop. A nWrapPos of 0 gives an empty sLine;
                // nWrapTo then stays 0 and nCurrPos never moves.
                while (nCurrPos < sText.Length - nWrapPos)
                {
                    // get the substring
                    sLine = sText.Substring(nCurrPos, (int)nWrapPos);

                    if (oEncoding == EncodingTypes._7BIT)
                    {
                        // Searches only the last two characters for "="; if one is found, the line
                        // is cut in front of it so that an "=3D" sequence is never split. For
                        // example, with a width of 76, an "=" at position 75 gives a 75-character
                        // line.
                        int EqualPos = sLine.IndexOf("=", (int)(nWrapPos - 2));
                        if (EqualPos > -1)
                        {
                            sLine = sText.Substring(nCurrPos, EqualPos);
                            nLineLength = EqualPos;
                        }
                        else
                        {
                            nLineLength = (int)nWrapPos;
                        }
                    }
                    else
                    {
                        nLineLength = (int)nWrapPos;
                    }

                    // The short-circuit means nLastLineFeedPos is updated only when no CRLF is
                    // found. The branch below depends on that order.
                    if ((nLastCrLfPos = sLine.LastIndexOf("\r\n")) > -1
                        || (nLastLineFeedPos = sLine.LastIndexOf("\n")) > -1
                        )
                    {
                        if (nLastCrLfPos > -1)
                        {
                            nWrapTo = nLastCrLfPos;
                        }
                        else
                        {
                            nWrapTo = nLastLineFeedPos;
                        }
                        sRetval.Append(FixLeadingPeriod(sLine.Substring(0, nWrapTo)));
                        switch (oEncoding)
                        {
                            case EncodingTypes.QUOTED_PRINTABLE:
                                sRetval.Append("=20");
                                break;
                        }
                        if (nLastCrLfPos > -1)
                        {
                            sRetval.Append("\r\n");
                            // Skips past the line break that was already copied, so the next slice
                            // starts after it.
                            nWrapTo += 2;
                        }
                        else
                        {
                            sRetval.Append("\r\n");
                            nWrapTo++;
                        }
                    }
                    else if ((nWrapTo = sLine.LastIndexOf(" ")) == -1 || nWrapTo + 3 > nLineLength)
                    {
                        if (nWrapTo == -1)
                        {
                            nWrapTo = nLineLength;
                        }
                        sRetval.Append(FixLeadingPeriod(sLine.Substring(0, nWrapTo)));
                        switch (oEncoding)
                        {
                            case EncodingTypes.QUOTED_PRINTABLE:
                                sRetval.Append("=\r\n");
                                break;
                            default:
                                sRetval.Append("\r\n");
                                break;
                        }
                    }
                    else
                    {
                        // decide if we should use the Last blank we found or the last CrLf we found
                        if (nLastCrLfPos > nWrapTo)
                        {
                            nWrapTo = nLastCrLfPos;
                        }
                        // append up to the last blank
                        // sLine is the wrapped at nWrapPos characters sText
                        sRetval.Append(FixLeadingPeriod(sLine.Substring(0, nWrapTo)));
                        switch (oEncoding)
                        {
                            case EncodingTypes.QUOTED_PRINTABLE:
                                sRetval.Append("=20\r\n");
                                break;
                            default:
                                sRetval.Append("\r\n");
                                break;
                        }
                        // Steps over the space so the next line does not start with it. The
                        // decrement below makes sure the step never moves past the slice's own
                        // length.
                        nWrapTo++; // to prevent an infinite loop
                        if (nWrapTo > nLineLength)
                        {
                            nWrapTo--;
                        }
                    }
                    nCurrPos += nWrapTo;
                }
                // append the rest, the whole text when the loop never ran; it starts a line, so
                // its leading periods are fixed. could be empty
                sRetval.Append(FixLeadingPeriod(sText.Substring(nCurrPos)));
            }
            // return the sText we have wrapped at nWrapPos
            return sRetval.ToString();
        }
        /// <summary>
        /// SMTP ends the DATA section at a line holding only ".", so every line that starts with
        /// "." has a second dot added in front. Embedded "\r\n." sequences get the same treatment.
        /// </summary>
        protected static string FixLeadingPeriod(string sLine)
        {
            sLine = sLine.Replace("\r\n.", "\r\n..");

            if (sLine.IndexOf('.') == 0)
            {
                return ("." + sLine);
            }
            else
            {
                return sLine;
            }
        }
	}
}
