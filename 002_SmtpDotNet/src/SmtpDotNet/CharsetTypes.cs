namespace SmtpDotNet
{
	/// <summary>
	/// Character set types.
	/// </summary>
	public enum CharsetTypes
	{
		/// <summary>
		/// US_ASCII is 0, so a default-initialized value selects it.
		/// </summary>
		US_ASCII,
		ISO_8859_1
	}
}
