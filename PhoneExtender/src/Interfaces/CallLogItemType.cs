namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// The type of a call log entry, as the device's call log numbers it
    /// </summary>
    public enum CallLogItemType
    {
        /// <summary>
        /// Incoming call
        /// </summary>
        IncomingCall = 1,

        /// <summary>
        /// Outgoing call
        /// </summary>
        OutgoingCall = 2,

        /// <summary>
        /// Missed call
        /// </summary>
        MissedCall = 3,

        /// <summary>
        /// Voicemail
        /// </summary>
        Voicemail = 4,
    }
}
