namespace SmtpDotNet
{
	/// <summary>
	/// Body content formats.
	/// </summary>
	public enum BodyFormatTypes
	{
		/// <summary>
		/// PLAIN is 0, so an unset field of this type means PLAIN.
		/// </summary>
		PLAIN,
		HTML
	}
}
