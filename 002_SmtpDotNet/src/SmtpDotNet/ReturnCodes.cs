namespace SmtpDotNet
{
	/// <summary>
	/// Return codes.
	/// </summary>
	public enum ReturnCodes
	{
		/// <summary>
		/// The email was sent successfully.
		/// </summary>
		SUCCESS,
		/// <summary>
		/// An unknown error occurred.
		/// </summary>
		FAILURE_GENERAL,
		/// <summary>
		/// A socket error occurred.
		/// </summary>
		FAILURE_SOCKET_ERROR,
		/// <summary>
		/// An error occurred writing to the log file.
		/// </summary>
		FAILURE_INITIALIZE_LOG_FILE,
		/// <summary>
		/// No to: email address was specified.
		/// </summary>
		FAILURE_NEEDS_TO_EMAIL_ADDRESS,
		/// <summary>
		/// No from: email address was specified.
		/// </summary>
		FAILURE_NEEDS_FROM_EMAIL_ADDRESS,
		/// <summary>
		/// There was an error loading the body message from the specified URL.
		/// </summary>
		FAILURE_LOAD_BODY_URL,
		/// <summary>
		/// There was an error loading the body message from the specified file.
		/// </summary>
		FAILURE_LOAD_BODY_FROM_FILE,
		/// <summary>
		/// There was an error while initializing the class for SMTP transactions.
		/// </summary>
		FAILURE_SMTP_INITIALIZE,
		/// <summary>
		/// There was an error connecting to the SMTP server.
		/// </summary>
		FAILURE_CONNECT,
		/// <summary>
		/// There was an error authenticating the email being sent.
		/// </summary>
		FAILURE_AUTHENTICATE,
		/// <summary>
		/// There was an error cleanly disconnecting from the SMTP server.
		/// </summary>
		FAILURE_DISCONNECT,
		/// <summary>
		/// There was an error preparing the email for sending.
		/// </summary>
		FAILURE_PREPARE,
		/// <summary>
		/// There was an error sending the message to the SMTP server.
		/// </summary>
		FAILURE_SEND_MESSAGE,
		/// <summary>
		/// There was a timeout while trying to connect to the SMTP server.
		/// </summary>
		FAILURE_TIMEOUT,
		/// <summary>
		/// There was an error attaching the alternate body to the send email.
		/// </summary>
		FAILURE_ALTERNATE_BODY,
		/// <summary>
		/// There was an error creating the temporary directory for use while
		/// sending emails.
		/// </summary>
		FAILURE_CREATE_TEMPORARY_DIRECTORY,
		/// <summary>
		/// No SMTP server address was specified.
		/// </summary>
		FAILURE_NEEDS_SERVER_ADDRESS,
		/// <summary>
		/// There was an error logging into the SMTP server.
		/// </summary>
		FAILURE_LOGIN,
		/// <summary>
		/// The SMTP server isn't in a connected state
		/// </summary>
		FAILURE_NOT_CONNECTED,
		/// <summary>
		/// We were denied write access to the registry.
		/// </summary>
		FAILURE_REGISTRY_ACCESS
	}
}
