using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Utility
{
	/// <summary>
	/// Used to encode/decode text to/from Base64
	/// </summary>
	/// <remarks>
	/// <b>Base64</b> encoding stores 4 encoded characters in place of every
	/// 3 characters in the original <see cref="System.String"/>, plus provides
	/// special padding characters in situations where the number of characters
	/// is not evenly divisible by 3.  A common usage of this encoding is for
	/// transmitting email attachments through NNTP (usenet) or SMTP
	/// (sending mail).  For example, using <see cref="ToBase64(string)" />, you can encode
	/// the string &quot;Twas brillig&quot; to &quot;VHdhcyBicmlsbGln&quot;.
	/// </remarks>
	internal sealed class Base64
	{
		/// <summary>
		/// Encoding.ASCII turns non-ASCII characters into '?' before they are encoded.
		/// </summary>
		internal static string ToBase64(string Source)
		{
			int idx = 0;
			byte[] ArrayInput = Encoding.ASCII.GetBytes(Source);
			MemoryStream MemStreamObj = new MemoryStream();
			ToBase64Transform Base64Transform = new ToBase64Transform();
			var cs = new CryptoStream(MemStreamObj, Base64Transform, CryptoStreamMode.Write);

			cs.Write(ArrayInput, 0, ArrayInput.Length);
			cs.FlushFinalBlock();
			// GetBuffer returns the whole backing array, which may be longer than the data
			// written. Base64 text never contains a zero byte, so the first zero marks where the
			// unused capacity begins.
			byte[] ArrayOutput = MemStreamObj.GetBuffer();
			foreach (byte j in ArrayOutput)
			{
				char c = (char)j;
				if (c == 0)
				{
					break;
				}
				idx++;
			}

			return Encoding.ASCII.GetString(ArrayOutput, 0, idx);
		}

		internal static string ToBase64(byte[] bytIn, int bytInLength)
		{
			int idx = 0;
			MemoryStream MemStreamObj = new MemoryStream();
			ToBase64Transform Base64Transform = new ToBase64Transform();
			var cs = new CryptoStream(MemStreamObj, Base64Transform, CryptoStreamMode.Write);

			cs.Write(bytIn, 0, bytInLength);
			cs.FlushFinalBlock();
			byte[] ArrayOutput = MemStreamObj.GetBuffer();
			foreach (byte i in ArrayOutput)
			{
				char c = (char)i;
				if (c == 0)
				{
					break;
				}
				idx++;
			}

			return Encoding.ASCII.GetString(ArrayOutput, 0, idx);
		}

		internal static string ToBase64(byte[] bytIn)
		{
			return ToBase64(bytIn, bytIn.Length);
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> containing the un-coded text for a Base64 encoded string.
		/// </summary>
		/// <param name="Source"><see cref="System.String"/> with base64 code in it</param>
		/// <param name="bNothing">Dummy variable to prevent from returning the number of
		/// characters in the string when we wanted a byte array.</param>
		/// <returns>the un-coded <see cref="System.String"/></returns>
		/// <seealso cref="ToBase64(string)"/>
		/// <seealso cref="FromBase64(string,out int)"/>
		//overload so we don't hit the (string, out int) method accidentally!
		public static string FromBase64(string Source, bool bNothing)
		{
			byte[] ArrayInput = Encoding.ASCII.GetBytes(Source);
			MemoryStream MemStreamObj = new MemoryStream();
			// Whitespace such as the line breaks inside encoded bodies is skipped. A
			// FormatException is thrown again as a plain Exception carrying the same message.
			FromBase64Transform Base64Transform = new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces);
			var cs = new CryptoStream(MemStreamObj, Base64Transform, CryptoStreamMode.Write);

			cs.Write(ArrayInput, 0, ArrayInput.Length);
			try
			{
				cs.FlushFinalBlock();
			}
			catch (FormatException e)
			{
				throw new System.Exception(e.Message);
			}
			// ToArray holds only the decoded data, not the stream's unused capacity.
			byte[] ArrayOutput = MemStreamObj.ToArray();
			return Encoding.ASCII.GetString(ArrayOutput, 0, ArrayOutput.Length);
		}

		/// <summary>
		/// Returns a Byte Array containing the un-coded text for a Base64 encoded <see cref="System.String"/>
		/// </summary>
		/// <remarks>
		/// <b>FromBase64</b> a base64 encoded <see cref="System.String"/> and returns a 
		/// binary coded byte array.  It is useful for taking binary email
		/// or newsgroup attachments that were encoded to Base64 for transmission back
		/// into their original binary versions (like an image).
		/// </remarks>
		/// <param name="Source">base64 encoded System.String</param>
		/// <param name="nLength">Size of uncoded System.String returned</param>
		/// <returns>Uncoded byte array just as it was originally encoded</returns>
		/// <seealso cref="ToBase64(byte[])"/>
		/// <seealso cref="ToBase64(byte[],int)"/>
		//return a byte array instead of a string so we can detect binary attachments
		public static byte[] FromBase64(string Source, out int nLength)
		{
			nLength = 0;
			byte[] ArrayInput = Encoding.ASCII.GetBytes(Source);
			MemoryStream MemStreamObj = new MemoryStream();
			FromBase64Transform Base64Transform = new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces);
			var cs = new CryptoStream(MemStreamObj, Base64Transform, CryptoStreamMode.Write);

			cs.Write(ArrayInput, 0, ArrayInput.Length);
			try
			{
				cs.FlushFinalBlock();
			}
			catch (FormatException e)
			{
				throw new System.Exception(e.Message);
			}
			// ToArray holds exactly the decoded bytes, zero bytes included.
			byte[] ArrayOutput = MemStreamObj.ToArray();

			// Throws FormatException on input that Convert rejects; the result is discarded.
			Convert.FromBase64String(Source);

			nLength = ArrayOutput.Length;

			return ArrayOutput;
		}
	}
}
