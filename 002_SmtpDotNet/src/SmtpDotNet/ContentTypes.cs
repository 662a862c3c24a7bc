namespace SmtpDotNet
{
	/// <summary>
	/// Attachment content types.  Visit http://www.isi.edu/in-notes/iana/assignments/media-types/media-types for the latest
	/// content types.
	/// </summary>
	public enum ContentTypes
	{
		TEXT_PLAIN,
		TEXT_HTML,
		IMAGE_GIF,
		IMAGE_JPG,
		APPLICATION_OCTETSTREAM,
		/// <summary>
		/// Declared last, so IMAGE_PNG is 5 and the earlier members keep their numbers.
		/// </summary>
		IMAGE_PNG
	}
}
