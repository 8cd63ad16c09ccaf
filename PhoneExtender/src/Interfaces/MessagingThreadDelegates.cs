namespace PhoneExtender.Interfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// A message was received or sent live in a thread
    /// </summary>
    public delegate void NewThreadItemAvailableDelegate(IMessagingThreadItem item);

    /// <summary>
    /// The sending status of a sent message changed
    /// </summary>
    public delegate void ThreadItemSendStatusChangedDelegate(IMessagingThreadItem item);

    /// <summary>
    /// Items were added to or removed from a thread
    /// </summary>
    public delegate void ThreadItemsChangedDelegate(IEnumerable<IMessagingThreadItem> items);
}
