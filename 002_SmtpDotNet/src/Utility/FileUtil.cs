/*
 * Opens files for text writing, text reading or binary writing, and offers whole-file string
 * helpers and unique temporary names. Each Create method returns both the FileStream and the
 * reader or writer wrapped around it through out parameters, so the caller owns and must close
 * both. A null pathname leaves both outs null instead of throwing. StringToFile and FileToString
 * open and close their own streams.
 */
namespace Utility {

	#region Using Directives
	using System;
	using System.IO;
	#endregion


	internal sealed class FileUtil {

		/// <summary>
		/// In append mode the file is created if absent and the position moved to its end;
		/// otherwise an existing file is truncated. Other processes may read the file but not write
		/// to it while it is open. With bAutoFlush true, each Write reaches the file at once.
		/// </summary>
		internal static void CreateFileStream(string sPathname, bool bAppend, bool bAutoFlush, out FileStream oFileStream, out StreamWriter oStreamWriter) {

			oFileStream = null;
			oStreamWriter = null;

			if (sPathname != null) {

				if (bAppend) {
					oFileStream = new FileStream(sPathname, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
					oFileStream.Seek(0,SeekOrigin.End);
				} else {
					oFileStream = new FileStream(sPathname, FileMode.Create, FileAccess.Write, FileShare.Read);
				}
				oStreamWriter = new StreamWriter(oFileStream);
				oStreamWriter.AutoFlush = bAutoFlush;
			}

		}

		internal static void CreateReadStream(string sPathname, out FileStream oFileStream, out StreamReader oStreamReader) {

			oFileStream = null;
			oStreamReader = null;

			if (sPathname != null) {

				oFileStream = new FileStream(sPathname, FileMode.Open, FileAccess.Read, FileShare.Read);
				oStreamReader = new StreamReader(oFileStream);
			}
		}

		/// <summary>
		/// Unlike the text writer, the stream is opened ReadWrite; append and truncate behave as in
		/// CreateFileStream.
		/// </summary>
		internal static void CreateBinaryStream(string sPathname, bool bAppend, out FileStream oFileStream, out System.IO.BinaryWriter oBinaryWriter ) {

			oFileStream = null;
			oBinaryWriter = null;

			if (sPathname != null) {

				if (bAppend) {
					oFileStream = new FileStream(sPathname, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
					oFileStream.Seek(0,SeekOrigin.End);
				} else {
					oFileStream = new FileStream(sPathname, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
				}
				oBinaryWriter = new BinaryWriter(oFileStream);
			}
		}

		/// <summary>
		/// Always overwrites the file; autoflush is on, so the text is written out before the
		/// streams close.
		/// </summary>
		internal static void StringToFile(string sPathname, string sBuffer) {

			FileStream oFileStream;
			StreamWriter oStreamWriter;

			CreateFileStream(sPathname, false, true, out oFileStream, out oStreamWriter);
			oStreamWriter.Write(sBuffer);

			oStreamWriter.Close();
			oFileStream.Close();

		}

		internal static string FileToString(string sPathname) {

			FileStream oFileStream;
			StreamReader oStreamReader;
			
			// The file may still be open for writing, as the log file is, so writers may share it
			oFileStream = new FileStream(sPathname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			oStreamReader = new StreamReader(oFileStream);
			try {
				return oStreamReader.ReadToEnd();
			} finally {
				oStreamReader.Close();
				oFileStream.Close();
			}
		}

		internal static string GetTempFilename(string sPrefix, string sDirectory, string sExtension) {
			Random random = new Random();
			return GetTempFilename(sPrefix, sDirectory, sExtension, random);
		}

		/// <summary>
		/// The name is directory\prefix, then hour, minute and millisecond run together, then a
		/// random non-negative int, then "." and the extension; at 9:05 with 42 ms the timestamp
		/// part is "9542". A new random number is drawn until no file of that name exists. The file
		/// itself is not created.
		/// </summary>
		internal static string GetTempFilename(string sPrefix, string sDirectory, string sExtension, Random oRandomObject) {

			string sTempFilename;
			DateTime dt = DateTime.Now;

			if (oRandomObject == null)
				oRandomObject = new Random();

			string sTimestamp = string.Format("{0}{1}{2}", dt.Hour, dt.Minute, dt.Millisecond);
			

			do {
				sTempFilename = string.Format("{0}\\{1}{2}{3}.{4}", sDirectory, sPrefix, sTimestamp, oRandomObject.Next().ToString(), sExtension);
			} while (File.Exists(sTempFilename));

			return sTempFilename;
		}
	}
}
