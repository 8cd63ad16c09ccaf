namespace PhoneExtender.Interfaces
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One text conversation with a contact or number, its overview line and its messages
    /// </summary>
    public interface IMessagingThread
    {
        event Action OnUpdateRequired;

        event Action OnOverviewChanged;

        event NewThreadItemAvailableDelegate OnNewThreadItemAvailable;

        event ThreadItemSendStatusChangedDelegate OnThreadItemSendStatusChanged;

        event ThreadItemsChangedDelegate OnThreadItemsRemoved;

        event ThreadItemsChangedDelegate OnNewThreadHistoryItemsAvailable;

        string PhoneNumber { get; }

        /// <summary>
        /// The key the phone knows the conversation by: the contact id, or the phone number when there is none
        /// </summary>
        string ContactId { get; }

        string ContactName { get; }

        byte[] ThumbnailData { get; }

        string OverviewMessage { get; }

        DateTime OverviewTimestamp { get; }

        int UnreadCount { get; }

        IEnumerable<IMessagingThreadItem> Items { get; }

        void PauseUpdating();

        void ResumeUpdating();

        void UpdateHistory();

        void MarkAllRead();
    }
}
