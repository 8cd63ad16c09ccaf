namespace PhoneExtender.Interfaces
{
    using System;
    using System.Collections.Generic;

    using DeviceExtenderCore.DataClasses;

    /// <summary>
    /// The text conversations of the connected phone: one thread per conversation
    /// </summary>
    public interface IMessagingModel
    {
        /// <summary>
        /// A conversation became known (from the overview or an incoming message)
        /// </summary>
        event Action<IMessagingThread> OnThreadAdded;

        /// <summary>
        /// Another phone connected: every thread was dropped
        /// </summary>
        event Action OnThreadsCleared;

        /// <summary>
        /// The phone answered a search with the matching messages
        /// </summary>
        event Action<ConversationThreadList> OnNotifySearchResultsReceived;

        IEnumerable<IMessagingThread> Threads { get; }

        /// <summary>
        /// Sends a text in a thread; the thread shows it as sending until its status arrives
        /// </summary>
        /// <returns>The request id of the send</returns>
        uint SendSms(IMessagingThread thread, string message);

        /// <summary>
        /// Asks the phone to check every conversation against its messages
        /// </summary>
        void RequestFullRefresh();

        /// <summary>
        /// Asks the phone for the messages holding a text
        /// </summary>
        void PerformSearch(string searchString);
    }
}
