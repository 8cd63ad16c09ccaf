namespace PhoneExtender.Interfaces
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Call log entries were added
    /// </summary>
    /// <param name="items">The new entries</param>
    public delegate void CallLogItemListHandler(List<ICallLogItem> items);

    /// <summary>
    /// The call log of the connected device
    /// </summary>
    public interface ICallLogModel
    {
        /// <summary>
        /// Raised when call log entries arrived
        /// </summary>
        event CallLogItemListHandler CallLogItemListAdded;

        /// <summary>
        /// Raised when the call history is requested anew and its list should be reloaded
        /// </summary>
        event Action OnRefreshCallHistory;

        /// <summary>
        /// The list of call log entries
        /// </summary>
        IEnumerable<ICallLogItem> CallHistory { get; }

        /// <summary>
        /// Number of unread incoming calls
        /// </summary>
        uint UnreadCalls { get; }

        /// <summary>
        /// Marks the call history as read
        /// </summary>
        void MarkCallHistoryRead();
    }
}
