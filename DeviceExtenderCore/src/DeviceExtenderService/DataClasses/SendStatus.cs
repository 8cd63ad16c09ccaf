namespace DeviceExtenderService.DataClasses {
	/// <summary>
	/// Enumeration indicating send status in response to a request to start sending an SMS message
	/// </summary>
	public enum SendStatus : uint {
		/// <summary>
		/// Undefined
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Message queued to send
		/// </summary>
		MessageSent = 1,

		/// <summary>
		/// Sms service returned a failure code to a send message command
		/// </summary>
		FailedToSend = 2,

		/// <summary>
		/// SMS service returned that the user has no service
		/// </summary>
		FailedToSendNoService = 3,

		/// <summary>
		/// The SMS service couldn't send the message because the radio is off
		/// </summary>
		FailedToSendRadioOff = 4,

		/// <summary>
		/// THe message isn't valid/too long for sms according to this version of android
		/// </summary>
		FailedToSendTooLong = 5,
	}
}
