namespace SmtpDotNet
{
	/// <summary>
	/// Address types.
	/// </summary>
	public enum AddressTypes
	{
		/// <summary>
		/// Values are implicitly 0, 1, 2, so reordering changes any stored numbers.
		/// </summary>
		TO,
		CC,
		BCC
	}
}
