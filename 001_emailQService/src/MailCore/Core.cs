using System;
using System.IO;
using System.Text;
using System.Data;
using System.Collections;
using System.Net.Sockets;

using SmtpDotNet;

namespace MailCore { 
	/// <summary>
	/// Holds one SMTP session: the socket, the stream and line reader over it, the last response
	/// line and code, and the recipient counters. Only one connection is open at a time; Initialize
	/// replaces the fields and CloseSocket clears them.
	/// </summary>
	internal class Core {
		protected string m_sServer = "localhost";					//email server name/address
		protected int m_nPort = 25;									// email server port
		protected bool m_bLogMailServerMessages = false;			// indicates if mail server communications are logged
		protected Utility.Util m_oUtil;								// general utility object
		protected NetworkStream m_oNetStream = null;		// stream for communicating with mail server
		protected StreamReader m_oReadStream = null;		// stream reader for NetReader
		protected TcpClient m_oSmtpServ = null;				// connects to smtp
		protected string m_sResponse = null;				// holds last response from mail server

		protected ArrayList m_oResponseList	= null;			// All messages sent by the server
		protected int m_nSmtpResponseCode = 0;				// holds last response code from mail server
		protected bool m_bConnected = false;				// Indicates if a connection has been made to the server
		protected int m_nConnectionRetries = 0;				// tells how many times to retry connecting to server before failing
		protected string m_sResponseCode = null;			// This property receives the respose code from the server

		protected int m_nConnectionRetryDelay = 3000;		// This is the delay interval between retries. Default = 3 seconds
		private bool m_bTestMode = false;					// Tells whether the object is in test mode

		private uint m_uEmailCountGood = 0;					// The number of good email addresses sent
		private uint m_uEmailCountBad = 0;					// The number of bad email addresses sent.
		private int m_nTimeout = 5000;						// The default timeout for network operations

		/// <summary>
		/// This sets the number of times to retry connecting to a server
		/// </summary>
		public int ConnectionRetries {
			get {return m_nConnectionRetries; }
			set {m_nConnectionRetries = value;}
		}
		
		/// <summary>
		/// This sets the amount of time to wait before retrying a connection in ms. Default=3000
		/// </summary>
		public int ConnectionRetryDelay {
			get {return m_nConnectionRetryDelay;}
			// Values below 1 are raised to 1, so zero or a negative value still gives a 1 ms pause
			// between retries.
			set {
				m_nConnectionRetryDelay = value;
				if (m_nConnectionRetryDelay < 1)
					m_nConnectionRetryDelay = 1;
			}
		}

		/// <summary>
		/// Indicates whether Smtp has made a connection
		/// </summary>
		public bool IsConnected {
			get {return m_bConnected;}
		}

		
		/// <summary>
		/// This sets the time in milliseconds to wait before timing out waiting for a response from the server
		/// </summary>
		public int Timeout {
			get {return m_nTimeout; }
			set {
				m_nTimeout = value; 
				// Without a TcpClient the value is only kept; Initialize applies it to the next one.
				if (m_oSmtpServ != null) {
					m_oSmtpServ.ReceiveTimeout = m_nTimeout;		// TcpClient's timeout
					m_oSmtpServ.SendTimeout = m_nTimeout;			// TcpClient's timeout
				}
			}
		}
		
		/// <summary>
		/// The destination port number where the mail server is listening for mail connections.
		/// The default is 25.
		/// </summary>
		public int Port {
			get {return m_nPort;}
			set {m_nPort = value;}
		}

		/// <summary>
		/// The address (IP) of the mail server smtp is connecting to
		/// </summary>
		public string ServerAddress {
			get {return m_sServer;}
			set {m_sServer = value;}
		}

		/// <summary>
		/// Holds the number of Good email addresses sent to the mail server
		/// </summary>
		public uint EmailCountGood {
			get {return m_uEmailCountGood;}
			set {m_uEmailCountGood = value;}
		}

		/// <summary>
		/// Holds the number of bad email addresses rejected by the mail server.
		/// Almost all mail servers send a success response for all SMTP commands.
		/// This counter is incremented if an email address is rejected.
		/// </summary>
		public uint EmailCountBad {
			get {return m_uEmailCountBad;}
			set {m_uEmailCountBad = value;}
		}
		
		/// <summary>
		/// Tells whether to actually send an email or only simulate
		/// sending it
		/// </summary>
		public bool TestMode {
			get {return m_bTestMode;}
			set {m_bTestMode = value;}
		}
	
		/// <summary>
		/// Enabled/Disables writing mail server messages to the log file
		/// </summary>
		public bool LogMailServerMessages {
			get {return m_bLogMailServerMessages;}
			set {m_bLogMailServerMessages = value;}
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oUtil">General utility object</param>
		public Core(Utility.Util oUtil) {
			m_oUtil = oUtil;
			m_oResponseList = new ArrayList();
		}
		
		/// <summary>
		/// This should be called before using SendRequest or GetResponse. Specifically, it is
		/// used to initialize the internal fields of the object
		/// </summary>
		/// <param name="sServer">Address of mail server</param>
		/// <returns>Error Code</returns>
		public ReturnCodes Initialize(string sServer) {
			
			// verify server
			if (sServer == null) {
				m_oUtil.CaptureError("Server name is required. It cannot be blank.");
				return ReturnCodes.FAILURE_SMTP_INITIALIZE;
			}
			
			// verify port
			if (m_nPort <= 0) {
				m_oUtil.CaptureError("Port number cannot be <= 0.  Value=" + m_nPort);
				return ReturnCodes.FAILURE_SMTP_INITIALIZE;
			}
			
			// Connect to the SMTP server
			try {
				// This constructor resolves the name and connects synchronously, so a server that
				// cannot be reached blocks here for as long as the operating system's own connect
				// timeout lasts.
				m_oSmtpServ = new TcpClient(sServer, m_nPort );
				Timeout = m_nTimeout;
			} catch (Exception e) {
				m_oUtil.CaptureException(e);
				return ReturnCodes.FAILURE_SMTP_INITIALIZE;
			}

			// initialize network stream from mail server
			try {
				m_oNetStream = m_oSmtpServ.GetStream();
			} catch (Exception e) {
				m_oUtil.CaptureException(e);
				return ReturnCodes.FAILURE_SMTP_INITIALIZE;
			}
			
			// initialize reader from stream
			try {
				m_oReadStream = new StreamReader(m_oNetStream);
			} catch (Exception e) {
				m_oUtil.CaptureException(e);
				return ReturnCodes.FAILURE_SMTP_INITIALIZE;
			}
			return ReturnCodes.SUCCESS;
		}

		/// <summary>
		/// This method ends the session with the mail server and closes
		/// the network connections.
		/// </summary>
		/// <returns>Error Code</returns>
		public ReturnCodes Disconnect() {
			ReturnCodes oResult;
			
			// issue the command
			oResult = SendRequest("QUIT");
			
			// get the response
			if (oResult == ReturnCodes.SUCCESS)
				oResult = GetResponse();
			
			m_bConnected = false;
			// The socket is closed whether or not QUIT got a reply.
			CloseSocket();
			return oResult;
		}

		/// <summary>
		/// Used to send a command to the mail server. A connection to the mail server
		/// must be established before calling this Method.
		/// </summary>
		/// <param name="sRequest">Command to send to mail server</param>
		/// <returns>Returns an Error Code</returns>
		protected ReturnCodes SendRequest(string sRequest) {
			byte[] bytBuffer;
			string sNewLine = "\r\n";			// the standard new line (\r\n) or (CRLF)
			string sLogMessage;

			// Log cmd to the log file
			if (m_bLogMailServerMessages) {
				sLogMessage = "-----> " + sRequest;
				try {
					m_oUtil.WriteToLogFile(sLogMessage);
				} catch (Exception e) {
					m_oUtil.CaptureError("Unable to write to the log file");
					m_oUtil.CaptureException(e);
					return ReturnCodes.FAILURE_GENERAL;
				}
			}
			// Smtp clients MUST terminate a command with a Newline. The SMTP client should not return a \n alone.

			sRequest = sRequest + sNewLine;

			try {
				// Encoding.Default is the machine's ANSI code page, so characters outside it are
				// replaced when converted to bytes.
				bytBuffer = Encoding.Default.GetBytes(sRequest.ToCharArray());
				m_oNetStream.Write(bytBuffer, 0, bytBuffer.Length);
			} catch (Exception e) {
				m_oUtil.CaptureException(e);
				return ReturnCodes.FAILURE_SOCKET_ERROR;
			}

			return ReturnCodes.SUCCESS;
		}

		/// <summary>
		/// This method is called immediately after properly formatting an SMTP request
		/// it is used to receive the servers response to the request
		/// </summary>
		/// <returns>Returns an error code</returns>
		protected ReturnCodes GetResponse() {
			string sLogMessage;
			
			if (m_oResponseList == null) {
				return ReturnCodes.FAILURE_GENERAL;
			}
		
			// The list is cleared on each call, so after the call it holds only the lines of the
			// latest reply.
			m_oResponseList.Clear();
		
			do {
			// Loop until Stream reader has data
				try {
					int i; 
					i = 0;
									
					// ReadLine returns null at end of stream. The loop retries with a 25 ms sleep
					// and gives up on the 400th try, which is about 400 × 25 ms = 10 s plus the
					// time the reads themselves take.
					do {
						if (i > 0) {		// Pause waiting for response from server
							System.Threading.Thread.Sleep(25);
						}
						m_sResponse = m_oReadStream.ReadLine();
						i++;
						
						if (i == 400) {		// Response reading timeout after about 10 secs
							return ReturnCodes.FAILURE_SOCKET_ERROR;
						}
					} while(m_sResponse==null);

					m_oResponseList.Add(m_sResponse);
				} catch (Exception e) {
					m_oUtil.CaptureException(e);
					return ReturnCodes.FAILURE_SOCKET_ERROR;
				}

				// Log response to file
				if (m_bLogMailServerMessages) {
					sLogMessage = "<----- " + m_sResponse;
					try {
						m_oUtil.WriteToLogFile(sLogMessage);
					} catch (Exception e) {
						m_oUtil.CaptureError("Unable to write to log file");
						m_oUtil.CaptureException(e);
						return ReturnCodes.FAILURE_GENERAL;
					}
				}
			
				try {
					// Only the first three characters are parsed as the code. For example,
					// "250-SIZE 1000" gives 250. A line that is not numeric, such as a
					// continuation line, leaves the code at 0 instead of failing the call.
					if (m_sResponse.Length >= 3) {
						m_sResponseCode = m_sResponse.Substring(0,3);
					} else {
						m_sResponseCode = m_sResponse;
					}
					m_nSmtpResponseCode = Int32.Parse(m_sResponseCode);
				} catch (Exception e) {
					m_oUtil.CaptureException(e);
					m_nSmtpResponseCode = 0;
				}
			} while(m_oReadStream.Peek() > -1 || m_nSmtpResponseCode == 220 || m_sResponse.IndexOf("250-") > -1);
			// When sent to Smtp, EHLO returns a multiline response. However, the final line does not begin with 
			// a hyphen (-) as the other lines do.

			return ReturnCodes.SUCCESS;
		}

		/// <summary>
		/// This method is  used when a data message is sent to the mail server. The mail server
		/// echos back each line sent to it, and terminates that echoing when it receives a dot (.) on its
		/// own line.
		/// </summary>
		/// <returns>Returns an error code</returns>
		protected ReturnCodes GetResponseRetreive() {
			// Reads lines until one is exactly "."; a null line means the server closed the
			// connection.
			string sLogMessage;
			
			m_oResponseList.Clear();
			
			do {
				try {
					m_sResponse = m_oReadStream.ReadLine();
					if (m_sResponse == null) {
						return ReturnCodes.FAILURE_SOCKET_ERROR;
					}

					m_oResponseList.Add(m_sResponse);
				} catch (Exception e) {
					m_oUtil.CaptureException(e);
					return ReturnCodes.FAILURE_SOCKET_ERROR;
				}

				// Log response to file
				if (m_bLogMailServerMessages) {
					sLogMessage = "<----- " + m_sResponse;
					
					try {
						m_oUtil.WriteToLogFile(sLogMessage);
					} catch (Exception e) {
						m_oUtil.CaptureError("Unable to write to log file");
						m_oUtil.CaptureException(e);
						return ReturnCodes.FAILURE_GENERAL;
					}
				}
				
			}while(m_sResponse!=".");
			
			return ReturnCodes.SUCCESS;
		}

		/// <summary>
		/// This method cleans up locally created objects
		/// </summary>
		protected void CloseSocket() {
			
			// Closed from the inside out: the reader, then the network stream, then the client.
			// Each field is set to null so that a second call does nothing.
			if (null != m_oReadStream) {
				m_oReadStream.Close();
				m_oReadStream = null;
			}
			
			if (null != m_oNetStream) {
				m_oNetStream.Close();
				m_oNetStream = null;
			}
			
			if (null != m_oSmtpServ) {
				m_oSmtpServ.Close();
				m_oSmtpServ = null;
			}
		}

		/// <summary>
		/// This method formats an email message so that its lines do not exceed nWrapPos bytes
		/// and correctly wraps such that words are not split
		/// </summary>
		/// <param name="sText">Text to wrap</param>
		/// <param name="nWrapPos">Number of characters per line (1-998)</param>
		public static string WrapText (string sText, uint nWrapPos) {
			return WrapText(sText, nWrapPos, EncodingTypes._7BIT);
		}

		/// <summary>
		/// Used to format an email message so that its lines do not exceed nWrapPos
		/// bytes and correctly wraps such that words are not split. Depending on the
		/// encoding type, the proper wrapping will be performed.
		/// </summary>
		/// <param name="sOriginalText">Text to wrap</param>
		/// <param name="nWrapPos">Number of characters per line (1-998)</param>
		/// <param name="oEncoding">The encoding type</param>
		public static string WrapText (string sOriginalText, uint nWrapPos, EncodingTypes oEncoding) {
			if (sOriginalText == "" || sOriginalText == null) {
				return null;
			}
			
			string sNewText;
			string sText = sOriginalText;
			StringBuilder oTextBuilder = new StringBuilder(sText.Length);
			int nPosition = 0;
			int nLoop = 0;
			int nEOL = 0;
			int nEOLx = 0;
			int nEQ_Pos;
			int nWrapLimit = -1;
			
			if (oEncoding == EncodingTypes.QUOTED_PRINTABLE) {
				sText = sText.Replace("=", "=3D");
				sText = sText.Replace("\t", "");
			}
			
			if (sText != "" && sText != null) {
				// Each pass takes a window of nWrapPos characters starting at nLoop and moves
				// nLoop past the text it has written. When fewer than nWrapPos characters remain,
				// they are left for the final append.
				while (nLoop < sText.Length - nWrapPos) {	
					sNewText = sText.Substring(nLoop, (int)nWrapPos);
					
					if (oEncoding == EncodingTypes.QUOTED_PRINTABLE) {
						// A window must not end partway through a "=3D" escape. If '=' appears in
						// the last two positions, the window is cut just before it, so "=3D"
						// always starts the next line.
						nEQ_Pos = sNewText.IndexOf("=", (int)nWrapPos-2);
						
						if (nEQ_Pos > -1) {
							sNewText = sText.Substring(nLoop, nEQ_Pos);
							nWrapLimit = nEQ_Pos;
						} else {
							nWrapLimit = (int)nWrapPos;
						}
					} else {
						nWrapLimit = (int)nWrapPos;
					}
	
					nPosition = sNewText.LastIndexOf(" ");
					nEOL = sNewText.LastIndexOf("\r\n");
					nEOLx = sNewText.LastIndexOf("\n");
					
					// A line break already inside the window takes priority over a space. The text
					// up to the break is written with CRLF and the break is passed over: two
					// characters for CRLF, one for a lone LF.
					if (nEOL > -1 || nEOLx > -1) {
						
						if (nEOL > -1) {
							nPosition = nEOL;
						} else {
							nPosition = nEOLx;
						}
						
						// Make sure to escape leading single periods for SMTP transmision
						oTextBuilder.Append(FixLeadingPeriod(sNewText.Substring(0, nPosition)));
				
						if (oEncoding == EncodingTypes.QUOTED_PRINTABLE) {
							oTextBuilder.Append("=20");
						}
				
						if (nEOL > -1) {
							oTextBuilder.Append("\r\n");
							nPosition += 2;
						} else {
							oTextBuilder.Append("\r\n");
							++nPosition;
						}
					} else if (nPosition == -1 || nPosition + 3 > nWrapLimit) {
						
						if (nPosition == -1) {
							nPosition = nWrapLimit;
						}
						
						// Make sure to escape leading single periods for SMTP transmision
						oTextBuilder.Append(FixLeadingPeriod(sNewText.Substring(0, nPosition)));
						
						if (oEncoding != EncodingTypes.QUOTED_PRINTABLE) {
							oTextBuilder.Append("\r\n");
						} else {
							oTextBuilder.Append("=\r\n");
						}
					} else {
						
						if (nEOL > nPosition) {
							nPosition = nEOL;
						}
						
						// Make sure to escape leading single periods for SMTP transmision
						oTextBuilder.Append(FixLeadingPeriod(sNewText.Substring(0, nPosition)));
						
						if (oEncoding != EncodingTypes.QUOTED_PRINTABLE) {
							oTextBuilder.Append("\r\n");
						} else {
							oTextBuilder.Append("=20\r\n");
						}
	
						// Skips the space at which the line was broken so it does not start the
						// next line.
						++nPosition;
						
						if (nPosition > nWrapLimit) {
							--nPosition;
						}
					}
	
					nLoop += nPosition;
				}
				
				// What the loop left starts a line, as does text too short to enter the loop, so it
				// is appended after its leading periods are fixed.
				oTextBuilder.Append(FixLeadingPeriod(sText.Substring(nLoop)));
			}
			
			return oTextBuilder.ToString();
		}

		/// <summary>
		/// Prepares leading single period in a line for SMTP transmision.
		/// SMTP indicates that a line read that begins with a single period
		/// means end of data. Therefore, all leading periods will be turned
		/// into leading double periods. Both  lines with a leading single period
		/// and all lines with a leading double period will become ".." when
		/// read by an SMTP server or it's callbak
		/// </summary>
		/// <param name="sLine">A line of data</param>
		protected static string FixLeadingPeriod(string sLine) {
			sLine = sLine.Replace("\r\n.", "\r\n..");
			
			if (sLine.IndexOf('.') == 0) {
				return "." + sLine;
			} else {
				return sLine;
			}
		}
	}
}
