/*
 * Collects errors and writes a timestamped log, either to a file or to an in-memory list that can
 * later be saved or rendered as text or HTML. When InMemoryLog is true, InitalizeInMemoryLog must
 * run before WriteToLogFile so the list exists, and SaveInMemoryLog writes it out. Otherwise
 * InitializeLogFile opens an autoflushing writer and CloseLogFile closes it. CaptureError records
 * a message as LastError, appends it to ErrorCollectionStrings and logs it, and CaptureException
 * expands an exception into several such entries only when LogExceptions is set.
 */
namespace Utility {
    #region Using Directives

	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.IO;
	using System.Net.Sockets;
	using System.Net.NetworkInformation;

    #endregion

	#region DataStructs
	public class ErrorCollection : StringCollection {
		
		/// <summary>
		/// Each entry has its CRLFs turned into &lt;br&gt; and gets a trailing &lt;br&gt; unless it
		/// already ends with one: "a\r\nb" becomes "a&lt;br&gt;b&lt;br&gt;", while "a\r\n" becomes
		/// just "a&lt;br&gt;". The source collection is not changed.
		/// </summary>
		public ErrorCollection ToHtml() {
			ErrorCollection htmlCollection = new ErrorCollection();
			string sBuffer;
			string sBufferLoop;

			StringEnumerator enumerator = base.GetEnumerator();

			while (enumerator.MoveNext()) {
				sBuffer = enumerator.Current;
				sBufferLoop = sBuffer.Replace("\r\n", "<br>");
				if (sBufferLoop.LastIndexOf("<br>") == -1 || sBufferLoop.LastIndexOf("<br>") != sBufferLoop.Length - 4) {
					sBufferLoop += "<br>";
				}
				htmlCollection.Add(sBufferLoop);
			}

			return htmlCollection;
		}
	}

	#endregion

	public sealed class Util {
        #region Class Members
		FileStream m_oFileStream;
		StreamWriter m_oStreamWriter;
		ErrorCollection m_oErrorCollection;
		/// <summary>
		/// Set when the Util is constructed; CloseLogFile reports the time elapsed since then.
		/// </summary>
		DateTime m_oStartTime = DateTime.Now;
		bool m_bInMemoryLog = false;
		StringCollection m_oMemoryLog = null;
		bool m_bInMemoryLogInitialized = false;
		bool m_bLogExceptions = false;
		string m_sLogFilename = null;
		string m_sLastError = null;
        #endregion

		public Util() {
			m_oErrorCollection = new ErrorCollection();
		}

        #region Properties
		public bool InMemoryLogInitialized {
			get { return m_bInMemoryLogInitialized; }
			set { m_bInMemoryLogInitialized = value; }
		}

		public bool InMemoryLog {
			get { return m_bInMemoryLog; }
			set { m_bInMemoryLog = value; }
		}

		public bool LogExceptions {
			get { return m_bLogExceptions; }
			set { m_bLogExceptions = value; }
		}


		public ErrorCollection ErrorCollectionStrings {
			get { return m_oErrorCollection; }
		}

		public string LastError {
			get { return m_sLastError; }
		}

        #endregion

        #region Logging Methods
		/// <summary>
		/// Writes the joined memory log without HTML encoding (or the log file's contents in file
		/// mode). Any failure is recorded through CaptureError and reported as false.
		/// </summary>
		public bool SaveInMemoryLog(string sLogFilename) {
			try {
				FileUtil.StringToFile(sLogFilename, GetLogFileString(false));
			} catch (Exception ex) {
				CaptureError("Could not Save in memory log");
				CaptureException(ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// In file mode the whole file is read with sharing that tolerates the open log writer. In
		/// memory mode every entry is followed by CRLF, and a list that was never created yields
		/// "". Angle brackets are escaped before CRLFs become &lt;br&gt;, so the inserted tags stay
		/// intact. A failed file read returns null.
		/// </summary>
		public string GetLogFileString(bool htmlEncode) {
			string sLogBuffer = "";
			string sBuffer;

			if (InMemoryLog == false) {
				try {
					sLogBuffer = FileUtil.FileToString(m_sLogFilename);
				}
				catch (Exception ex) {
					CaptureError("Could not load log file to string");
					CaptureException(ex);
					return null;
				}
			} else if (m_oMemoryLog != null) {
				StringEnumerator enumerator = m_oMemoryLog.GetEnumerator();
				while (enumerator.MoveNext()) {
					sBuffer = enumerator.Current;
					sLogBuffer = sLogBuffer + sBuffer + "\r\n";
				}
			}

			if (htmlEncode == true) {
				sLogBuffer = sLogBuffer.Replace("<", "&lt;");
				sLogBuffer = sLogBuffer.Replace(">", "&gt;");
				sLogBuffer = sLogBuffer.Replace("\r\n", "<br>");
			}

			return sLogBuffer;
		}

		/// <summary>
		/// Initializes the in memory log.
		/// </summary>
		public void InitalizeInMemoryLog() {
			// Replaces any existing list, so earlier in-memory entries are discarded. Nothing
			// happens while InMemoryLog is false.
			if (InMemoryLog) {
				m_oMemoryLog = new StringCollection();
				m_bInMemoryLogInitialized = true;
			} else { // end if
				return;
			} // end else
		}

		/// <summary>
		/// Initializes the log file.
		/// </summary>
		public void InitializeLogFile(string sLogFilename, bool bAppend) {

			m_sLogFilename = sLogFilename.Trim();

			if ((m_sLogFilename != null) && (m_sLogFilename != "")) {

				// Any writer from an earlier call is closed before the new one opens, so the
				// previous file is not left locked.
				if (m_oStreamWriter != null) {
					m_oStreamWriter.Close();
					m_oStreamWriter = null;
				}

				if (m_oFileStream != null) {
					m_oFileStream.Close();
					m_oFileStream = null;
				}

				FileUtil.CreateFileStream(m_sLogFilename, bAppend, true, out m_oFileStream, out m_oStreamWriter);
			}

		}

		/// <summary>
		/// Write to the log.
		/// </summary>
		public void WriteToLogFile(string sBuffer) {

			// Writes only when a file writer is open or in-memory mode is on; otherwise the line
			// is dropped. In-memory mode takes precedence over the file.
			if (((m_sLogFilename != null) && (m_oStreamWriter != null)) || InMemoryLog) {
				DateTime dt = DateTime.Now;
				// The prefix is month/day/year followed by hour, minute and second padded to two
				// digits and milliseconds padded to three, all inside square brackets before the
				// message.
				sBuffer = string.Format("[{2}/{1}/{3} {4:d2}:{5:d2}:{6:d2}:{7}]{0}",
					sBuffer,
					dt.Day.ToString(),
					dt.Month.ToString(),
					dt.Year.ToString(),
					dt.Hour.ToString("d2"),
					dt.Minute.ToString("d2"),
					dt.Second.ToString("d2"),
					dt.Millisecond.ToString("d3"));

				if (InMemoryLog) {
					m_oMemoryLog.Add(sBuffer);
				} else {
					m_oStreamWriter.WriteLine(sBuffer);
				}
			}
		}

		/// <summary>
		/// Used when the app is shutting down to 'flush' and close the log file.
		/// </summary>
		public void CloseLogFile() {

			// The elapsed-time line is written before the streams close so that it lands in the
			// log.
			TimeSpan ts = DateTime.Now.Subtract(m_oStartTime);
			WriteToLogFile(string.Format("Total Operation Time: {0}", FormatTimeSpan(ts)));



			if (m_sLogFilename != null) {

				if (m_oStreamWriter != null) {
					m_oStreamWriter.Close();
					m_oStreamWriter = null;
				}

				if (m_oFileStream != null) {
					m_oFileStream.Close();
					m_oFileStream = null;
				}

			}

		}
        #endregion

        #region Helper Methods
		/// <summary>
		/// Shows the largest non-zero unit among the Hours, Minutes, Seconds and Milliseconds
		/// components, plus all smaller ones. A span of 62.03 s gives "1min 2sec, 30ms", and a zero
		/// span gives "". The Days component is not shown.
		/// </summary>
		public string FormatTimeSpan(TimeSpan oSpan) {

			if (oSpan.Hours > 0) {
				return string.Format("{0}hour {1}min {2}sec, {3}ms", oSpan.Hours, oSpan.Minutes, oSpan.Seconds, oSpan.Milliseconds);
			} else if (oSpan.Minutes > 0) {
				return string.Format("{0}min {1}sec, {2}ms", oSpan.Minutes, oSpan.Seconds, oSpan.Milliseconds);
			} else if (oSpan.Seconds > 0) {
				return string.Format("{0}sec, {1}ms", oSpan.Seconds, oSpan.Milliseconds);
			} else if (oSpan.Milliseconds > 0) {
				return string.Format("{0}ms", oSpan.Milliseconds);
			} else
				return "";
		} // end function

		#endregion

		#region Exception Handling

		public void CaptureException(Exception oException) {

			if (this.LogExceptions) {
				CaptureError("An exception occurred.  Details:");
				CaptureError("--------------------------------");
				CaptureError("Site: " + oException.TargetSite);
				CaptureError("Source: " + oException.Source);
				CaptureError("Message: " + oException.Message);
				CaptureError("Stack Trace: " + oException.StackTrace);
				CaptureError("--------------------------------");
			}
		} // end function

		/// <summary>
		/// If writing to the log throws, LastError is replaced with a description of that failure
		/// and added to the collection too, and an exception is then thrown to the caller.
		/// </summary>
		public void CaptureError(string sError) {
			m_sLastError = sError;
			CaptureErrorCollection();

			try {
				WriteToLogFile(sError);
			}
			catch (Exception ex) {
				m_sLastError = string.Format("CaptureError failed while trying to write error to log file. Detail: {0}", ex.Message);
				try {
					CaptureErrorCollection();
					throw new Exception ("CaptureError failed while trying to write error to log file");
				} catch (Exception collectionEx) {
					throw collectionEx;
				}
			}
		}

		private void CaptureErrorCollection() {
			try {
				m_oErrorCollection.Add(m_sLastError);
			}
			catch (InvalidOperationException ex) {
				throw ex;
			}
		} 

		#endregion



		/// <summary>
		/// Runs sApplication from the system directory through "cmd /C" (or "command" off Win32NT)
		/// with no window. It reads standard output to the end and discards it, which blocks until
		/// the program closes its output.
		/// </summary>
		public static void ShellExecute(string sApplication, string sParameters) {

			System.Diagnostics.Process oDotNetProcess;

						
            oDotNetProcess = new System.Diagnostics.Process();

            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
                oDotNetProcess.StartInfo.FileName = System.Environment.SystemDirectory + "\\cmd ";
            } else {
                oDotNetProcess.StartInfo.FileName = System.Environment.SystemDirectory + "\\command ";
            }
			oDotNetProcess.StartInfo.Arguments = "/C " + System.Environment.SystemDirectory + "\\" + sApplication + " " + sParameters;
			oDotNetProcess.StartInfo.CreateNoWindow = true;
			oDotNetProcess.StartInfo.UseShellExecute = false;
			oDotNetProcess.StartInfo.RedirectStandardOutput = true;

			oDotNetProcess.Start();
			oDotNetProcess.StandardOutput.ReadToEnd();
			
						
			oDotNetProcess.Close();

				

		}



	}
}
