namespace PhoneExtender.Interfaces
{
    using System;

    /// <summary>
    /// One message of a conversation thread
    /// </summary>
    public interface IMessagingThreadItem
    {
        bool IsFromPhoneHistory { get; }

        uint RequestId { get; }

        SendingStatus SendingStatus { get; set; }

        string Message { get; }

        ThreadItemType ItemType { get; }

        /// <summary>
        /// Phone timestamp in ms since epoch, 0 for messages received or sent live
        /// </summary>
        long PhoneTimeStamp { get; }

        DateTime TimeStamp { get; }
    }
}
