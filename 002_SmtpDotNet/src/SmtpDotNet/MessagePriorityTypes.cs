namespace SmtpDotNet
{
	/// <summary>
	/// Message priority types.
	/// 
	/// NOTE: Not all mail clients are compatible with these values.
	/// </summary>
	public enum MessagePriorityTypes
	{
		/// <summary>
		/// Low
		/// </summary>
		LOW,
		/// <summary>
		/// Normal
		/// </summary>
		NORMAL,
		/// <summary>
		/// High
		/// </summary>
		HIGH
	}
}
