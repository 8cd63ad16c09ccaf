namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// Sending state of a text message sent from the PC, as shown beside it
    /// </summary>
    public enum SendingStatus
    {
        NotSent = 0,
        Sending,
        Sent,
        FailedToSend,
        FailedToSendNoService,
        FailedToSendRadioOff,
        FailedToSendTooLong,
    }
}
