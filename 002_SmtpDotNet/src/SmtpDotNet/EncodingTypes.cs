namespace SmtpDotNet
{
	/// <summary>
	/// Encoding types.
	/// </summary>
	public enum EncodingTypes
	{
		QUOTED_PRINTABLE,
		/// <summary>
		/// Underscore is needed because a C# identifier cannot begin with a digit.
		/// </summary>
		_7BIT,
		BASE64
	}
}
