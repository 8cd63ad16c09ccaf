/*
 * Holds one message of a conversation: its text, direction and time, together with the request id
 * and phone timestamp that MessagingThread uses to match send results and to tell live items from
 * history items.
 */
using System;
using PhoneExtender.Interfaces;

namespace PhoneExtender.Models
{
    public class MessagingThreadItem : IMessagingThreadItem
    {
        /// <summary>
        /// Items created for live messages pass 0 as the phone timestamp and false for
        /// fromPhoneHistory; only SendingStatus can change after construction.
        /// </summary>
        public MessagingThreadItem(string message, ThreadItemType itemType, DateTime timeStamp, long phoneTimestamp, uint requestId, bool fromPhoneHistory)
        {
            this.Message = message;
            this.ItemType = itemType;
            this.TimeStamp = timeStamp;
            this.RequestId = requestId;
            this.IsFromPhoneHistory = fromPhoneHistory;
            this.PhoneTimeStamp = phoneTimestamp;
        }

        #region IMessagingThreadItemInterface

        public bool IsFromPhoneHistory { get; private set; }
        public uint RequestId { get; private set; }
        public SendingStatus SendingStatus { get; set; }

        public string Message { get; private set; }
        public ThreadItemType ItemType { get; private set; }
        public long PhoneTimeStamp { get; private set; } //in ms since epoch
        public DateTime TimeStamp { get; private set; }

        #endregion
    }
}
