using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Utility {
	/// <summary>
	/// This class contains functions for encoding and decoding
	/// Text to and from Base64 format.
	/// </summary>
	/// <remarks>Base64 is used for encoding/decoding user names and passwords for
	/// authentication with SMTP.
	/// </remarks>
	internal sealed class Base64 {

		/// <summary>
		/// This class encodes the string passed in (Source) to Base64 format
		/// and returns it as a string.
		/// </summary>
		/// <param name="Source">String to encode to Base64</param>
		/// <returns>String in Base64 format</returns>
		internal static string ToBase64(string Source) {
			int counter = 0;
			
			// ASCII encoding turns every non-ASCII character into '?' before encoding.
			byte[] bytSource = System.Text.Encoding.ASCII.GetBytes(Source);
			
			MemoryStream msTransform = new MemoryStream();
			ToBase64Transform tbtBase64 = new ToBase64Transform();
			CryptoStream csBase64 = new CryptoStream(msTransform, tbtBase64, CryptoStreamMode.Write);
			
			csBase64.Write(bytSource, 0, bytSource.Length);
			csBase64.FlushFinalBlock();
			
			// GetBuffer returns the whole internal buffer, which is usually longer than the data
			// and padded with zeros. The scan stops at the first zero byte, which never appears in
			// Base64 text, so only the encoded characters are returned.
			byte[] bytBase64 = msTransform.GetBuffer();
			
			// Read Base64 bytes into counter
			foreach (byte bytTemp in bytBase64) {
				char charTemp = (char)bytTemp;
				if (charTemp == 0) {
					break;
				}
				counter++;
			}
			
			// Convert Base64 output into an ASCII string. In addition, only read counter characters from byte array
			return System.Text.Encoding.ASCII.GetString(bytBase64, 0, counter);
		}

		/// <summary>
		/// This method encodes a byte array into Base64 format
		/// </summary>
		/// <param name="bytIn">Byte array to be encoded</param>
		/// <param name="bytInLength">Length of bytIn</param>
		/// <returns>Base64 encoded byte array</returns>
		internal static string ToBase64(byte [] bytIn, int bytInLength) {
			int counter = 0;
			
			MemoryStream msTransform = new MemoryStream();
			ToBase64Transform tbtBase64 = new ToBase64Transform();
			CryptoStream csBase64 = new CryptoStream(msTransform, tbtBase64, CryptoStreamMode.Write);
			
			csBase64.Write(bytIn, 0, bytInLength);
			csBase64.FlushFinalBlock();
			byte[] bytBase64 = msTransform.GetBuffer();
			
			// Read Base64 bytes into counter
			foreach (byte bytTemp in bytBase64) {
				char charTemp = (char)bytTemp;
				if (charTemp == 0) {
					break;
				}
				counter++;
			}
			
			// Convert Base64 output into an ASCII string. In addition, only read counter characters from byte array
			return System.Text.Encoding.ASCII.GetString(bytBase64, 0, counter);
		}

		/// <summary>
		/// This method encodes a byte array into Base64 format
		/// </summary>
		/// <param name="bytIn">Byte array to be encoded</param>
		/// <returns>Base64 encoded byte array</returns>
		internal static string ToBase64(byte [] bytIn) {
			return ToBase64(bytIn, bytIn.Length);
		}

		/// <summary>
		/// This method converts a Base64 encoded string (Source) into a simple ASCII string.
		/// </summary>
		/// <param name="Source">Base64 encoded string</param>
		/// <param name="bNothing">Has no meaning and is simply here to make this method unique.</param>
		/// <returns>Simple ASCII string</returns>
		public static string FromBase64(string Source, bool bNothing) {
			// The input is decoded as a whole, with whitespace ignored. Invalid Base64 surfaces as
			// a plain Exception that keeps the original message.
			byte[] bytSource = System.Text.Encoding.ASCII.GetBytes(Source);
						
			MemoryStream msTransform = new MemoryStream();
			FromBase64Transform fbtBase64 = new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces);
			CryptoStream csBase64 = new CryptoStream(msTransform, fbtBase64, CryptoStreamMode.Write);
			
			// Fix for strings with invalid Base64 length
			csBase64.Write(bytSource, 0, bytSource.Length); 
			try {
				csBase64.FlushFinalBlock();
			} catch (FormatException fe) {
				throw new Exception(fe.Message);
			}
						
			byte[] bytTran = msTransform.ToArray();
			
			// ToArray holds only the decoded data, not the stream's unused capacity.
			return  System.Text.Encoding.ASCII.GetString(bytTran, 0, bytTran.Length);
		}

		/// <summary>
		/// Converts a Base64 encoded string to a byte array
		/// </summary>
		/// <param name="Source">String to be converted</param>
		/// <param name="nLength">Receives the length of the decoded data where it can be determined.</param>
		/// <returns>Converted byte array.</returns>
		public static byte[] FromBase64(string Source, out int nLength) {
			nLength = 0;
			byte[] bytSource = System.Text.Encoding.ASCII.GetBytes(Source);
						
			MemoryStream msTransform = new MemoryStream();
			FromBase64Transform fbtBase64 = new FromBase64Transform(FromBase64TransformMode.IgnoreWhiteSpaces);
			CryptoStream csBase64 = new CryptoStream(msTransform, fbtBase64, CryptoStreamMode.Write);
			
			// Fix for strings with invalid Base64 length
			csBase64.Write(bytSource, 0, bytSource.Length); 
			try {
				csBase64.FlushFinalBlock();
			} catch (FormatException fe) {
				throw new Exception(fe.Message);
			}
			
			// ToArray holds exactly the decoded bytes, zero bytes included, so its length is the
			// length of the data.
			byte[] bytTran = msTransform.ToArray();
			
			// The code below will throw an exception if anything is wrong.
			System.Convert.FromBase64String(Source);
			
			nLength = bytTran.Length;
			
			return bytTran;
		}
	}
}
