/*
 * Keeps one conversation's messages in a time-ordered list and loads its history from the phone in
 * chunks: UpdateHistory sends the first request, each reply arrives in AddConversationThreadList,
 * and that method asks for the next chunk until a short chunk arrives or the item limit is
 * reached. RequestNextThreadHistoryChunk is the only place that sends requests, and it is held
 * back by the paused, retrieved and request-in-flight flags. Messages received or sent live are
 * appended as local items. RequireUpdateFromPhone marks the thread stale, so that the next
 * UpdateHistory either reloads everything or drops the local items and fetches only what is newer
 * than the latest history item. Listeners are told through events after each change, and the list
 * and flags are shared under synchLock.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderCore.DataClasses;
using DeviceExtenderCore.Helpers;
using DeviceExtenderService.DataClasses;
using AppsCommon.Logging;
using PhoneExtender.Interfaces;

namespace PhoneExtender.Models
{
    public class MessagingThread : IMessagingThread
    {
        #region Events

        /// <summary>
        /// Every event starts with an empty handler, so the code can raise it without a null check.
        /// </summary>
        public event Action OnPhoneThreadReceived = () => { };
        public event Action OnUpdateRequired = () => { };
        public event Action OnOverviewChanged = () => { };
        public event NewThreadItemAvailableDelegate OnNewThreadItemAvailable = (c) => { };
        public event ThreadItemSendStatusChangedDelegate OnThreadItemSendStatusChanged = (c) => { };
        public event ThreadItemsChangedDelegate OnThreadItemsRemoved = (c) => { };
        public event ThreadItemsChangedDelegate OnNewThreadHistoryItemsAvailable = (c) => { };
        #endregion

        #region Members

        /// <summary>
        /// Cap on the first full load: once that load holds at least this many items, no more
        /// chunks are requested.
        /// </summary>
        private const int MaxHistoryItems = 200;
        /// <summary>
        /// A reply with fewer entries than this is taken as the end of the history.
        /// </summary>
        private const int ThreadItemChunkSize = 20;
        private IDeviceMessaging deviceMessaging;
        private List<IMessagingThreadItem> threadItems = new List<IMessagingThreadItem>();
        private object synchLock = new object();
        private bool historyRequested = false;
        private bool historyRetrieved = false;
        private bool requireUpdate = false;
        /// <summary>
        /// Phone timestamp in ms since epoch from which to fetch; 0 means a full load from the
        /// newest message back, non-zero means only newer messages.
        /// </summary>
        private long fetchTimeOffset = 0;
        /// <summary>
        /// Count of entries already received in the current load, sent as the paging offset
        /// together with fetchTimeOffset.
        /// </summary>
        private long fetchOffset = 0;
        private bool updatePaused = false;
        /// <summary>
        /// True while a chunk request is outstanding, so pausing and resuming or repeated calls
        /// never send a second request before the reply arrives.
        /// </summary>
        private bool requestSent = false;

        private string overviewMessage = string.Empty;
        private DateTime overviewTimestamp = DateTime.MinValue;
        private int overviewUnreadCount = 0;

        #endregion

        #region Properties

        public string ConnectionId { get; private set; }
        public string PhoneNumber { get; private set; }
        public string ContactId { get; private set; }
        public string ContactName { get; set; }
        public byte[] ThumbnailData { get; set; }

        public string OverviewMessage
        {
            get 
            {
                var result = string.Empty;
                
                // The last list item is used only when history is loaded and not stale; otherwise
                // the value comes from SetOverviewItem.
                if (historyRequested && !requireUpdate && threadItems.Count > 0)
                {
                    lock (synchLock)
                    {
                        if (threadItems.Count > 0)
                        {
                            result = threadItems.Last().Message;
                        }
                    }
                }
                else
                {
                    result = overviewMessage;
                }
                
                // Line breaks become spaces for a one-line preview, e.g. "Hi\r\nthere" gives "Hi
                // there".
                return result.Replace(Environment.NewLine, " ").Replace("\n", " ").Trim(); 
            }
        }

        public DateTime OverviewTimestamp
        { 
            get 
            {
                lock (synchLock)
                {
                    if (historyRequested && !requireUpdate && threadItems.Count > 0)
                    {
                        if (threadItems.Count > 0)
                        {
                            return threadItems.Last().TimeStamp;
                        }
                    }
                    else
                        return overviewTimestamp;
                }

                return DateTime.MinValue;
            }
        }

        public int UnreadCount 
        { get { return overviewUnreadCount; }
        set 
        {
            overviewUnreadCount = value;
            OnUpdateRequired();
        }}

        public IEnumerable<IMessagingThreadItem> Items 
        { 
            get 
            {
                lock (synchLock)
                {
                    // A copy, so that readers on other threads never see the list change under them.
                    return threadItems.ToList();
                }
            }
        }

        /// <summary>
        /// Live items carry a phone timestamp of 0, so this is the newest history item's time, or 0
        /// when the list is empty.
        /// </summary>
        private long LatestItemPhoneTimestamp
        {
            get
            {
                lock (synchLock)
                {
                    if (threadItems.Count > 0)
                    {
                        return threadItems.Max(v => v.PhoneTimeStamp);
                    }
                }

                return 0;
            }
        }

        #endregion

        public MessagingThread(string connectionId, string contactId, string phoneNumber, IDeviceMessaging messaging)
        {
            deviceMessaging = messaging;
            this.ContactId = contactId;
            this.PhoneNumber = phoneNumber;
            this.ConnectionId = connectionId;
            
            // ContactId is the key sent to the phone for history and mark-read requests, so the
            // phone number stands in when no contact id is given.
            if (string.IsNullOrEmpty(contactId))
            {
                this.ContactId = phoneNumber;
            }
        }

        /// <summary>
        /// While paused, no chunk request is sent, and a reply that arrives meanwhile does not
        /// trigger the next one.
        /// </summary>
        public void PauseUpdating()
        {
            lock (synchLock)
            {
                if (!updatePaused)
                {
                    updatePaused = true;
                }
            }
        }

        public void ResumeUpdating()
        {
            lock (synchLock)
            {
                if (updatePaused)
                {
                    updatePaused = false;

                    // Picks the load back up only if one is under way and not stale; requestSent
                    // still blocks a duplicate if a reply is pending.
                    if (historyRequested && !requireUpdate)
                    {
                        //Carry on where we left off
                        RequestNextThreadHistoryChunk();
                    }
                }
            }
        }

        public void UpdateHistory()
        {
            //Fetch the very first chunk of texts in this thread
            if (!historyRequested)
            {
                historyRequested = true;
                requireUpdate = false;
                fetchOffset = 0;
                fetchTimeOffset = 0;
                RequestNextThreadHistoryChunk();
            }
            else
            {
                // Once history is loaded, only a stale thread is refreshed; otherwise repeated
                // calls do nothing.
                if (requireUpdate)
                {
                    requireUpdate = false;

                    List<IMessagingThreadItem> itemsToRemove = null;

                    lock (synchLock)
                    {
                        // Live items are dropped because the phone's history returns its own
                        // copies of them, which the fetch below will bring in.
                        itemsToRemove = threadItems.Where(v => !v.IsFromPhoneHistory).ToList();
                        itemsToRemove.ForEach(v => threadItems.Remove(v));
                    }

                    if (itemsToRemove.Count > 0)
                    {
                        OnThreadItemsRemoved(itemsToRemove);
                    }

                    lock (synchLock)
                    {
                        historyRetrieved = false;
                        // Fetching from the newest history timestamp gets only newer messages; if
                        // no history items remain this is 0 and the reply triggers a full reload.
                        fetchTimeOffset = LatestItemPhoneTimestamp;
                        fetchOffset = 0;

                        RequestNextThreadHistoryChunk();
                    }
                }
            }
        }

        /// <summary>
        /// If the first load has not finished, historyRequested is cleared so that the next
        /// UpdateHistory starts over instead of making an incremental fetch.
        /// </summary>
        public void RequireUpdateFromPhone()
        {
            requireUpdate = true;

            lock (synchLock)
            {
                if (!historyRetrieved)
                {
                    historyRequested = false;
                }
            }
        }

        /// <summary>
        /// Unlike the UnreadCount setter, this does not raise OnUpdateRequired.
        /// </summary>
        public void MarkAllRead()
        {
            overviewUnreadCount = 0;
            deviceMessaging.MarkThreadAsRead(ContactId);
        }

        public void OnSmsSendStatus(uint requestId, SendStatus sendStatus)
        {
            IMessagingThreadItem itemChanged = null;

            lock (synchLock)
            {
                // Sent items are matched by the request id given in OnMessageSent; SingleOrDefault
                // throws if two sent items share one.
                itemChanged = threadItems.SingleOrDefault(v => v.ItemType == ThreadItemType.Sent && v.RequestId == requestId);

                if (itemChanged != null)
                {
                    // Status values not listed leave the item unchanged, but the change event
                    // below still fires for the matched item.
                    switch (sendStatus)
                    {
                        case SendStatus.MessageSent:
                            itemChanged.SendingStatus = SendingStatus.Sent;
                            break;
                        case SendStatus.FailedToSend:
                        case SendStatus.FailedToSendTooLong:
                            itemChanged.SendingStatus = SendingStatus.FailedToSend;
                            break;
                        case SendStatus.FailedToSendNoService:
                            itemChanged.SendingStatus = SendingStatus.FailedToSendNoService;
                            break;
                        case SendStatus.FailedToSendRadioOff:
                            itemChanged.SendingStatus = SendingStatus.FailedToSendRadioOff;
                            break;
                    }
                }
            }

            if (itemChanged != null)
            {
                OnThreadItemSendStatusChanged(itemChanged);
            }
        }

        public void OnMessageReceived(string message, DateTime timeStamp)
        {
            // Live items get phone timestamp 0 and are not flagged as history, so the next
            // incremental update removes them.
            var messageItem = new MessagingThreadItem(message, ThreadItemType.Received, timeStamp, 0, 0, false);

            lock (synchLock)
            {
                threadItems.Add(messageItem);
            }

            OnNewThreadItemAvailable(messageItem);   
        }

        public void OnMessageSent(string message, uint requestId, DateTime timeStamp)
        {
            var messageItem = new MessagingThreadItem(message, ThreadItemType.Sent, timeStamp, 0, requestId, false);
            // Starts as Sending until OnSmsSendStatus reports the result for this request id.
            messageItem.SendingStatus = SendingStatus.Sending;

            lock (synchLock)
            {
                threadItems.Add(messageItem);
            }

            OnNewThreadItemAvailable(messageItem);   
        }

        public void SetOverviewItem(string message, DateTime timeStamp)
        {
            lock (synchLock)
            {
                this.overviewMessage = message;
                this.overviewTimestamp = timeStamp;
            }

            OnOverviewChanged();
        }

        public void AddConversationThreadList(ConversationThreadList thread)
        {
            if(thread == null || thread.Threads == null)
            {
                Log.LogError("Conversation Thread was null");
                return;
            }

            // Cleared first so that the next chunk can be requested from this reply.
            requestSent = false;

            // An empty reply stops the chunk requests without setting historyRetrieved, but
            // OnPhoneThreadReceived is still raised.
            if (thread.Threads.Count > 0)
            {
                var newItems = new List<IMessagingThreadItem>();

                // Both offsets at 0 means the first chunk of a full load, so everything held
                // before is replaced.
                if (fetchOffset == 0 && fetchTimeOffset == 0)
                {
                    List<IMessagingThreadItem> itemsToRemove = null;

                    lock (synchLock)
                    {
                        itemsToRemove = threadItems.ToList();
                        threadItems.Clear();
                    }

                    OnThreadItemsRemoved(itemsToRemove);
                }

                lock (synchLock)
                {
                    foreach (var t in thread.Threads)
                    {
                        var dateTimeSpanSinceEpoch = TimeSpan.FromMilliseconds(t.MessageDate);
                        var messageTime = AndroidDateConverter.Convert(dateTimeSpanSinceEpoch.TotalSeconds); //Convert it to a C# DateTime object

                        var type = ThreadItemType.Ignore;

                        //Depending on the type of message...
                        switch (t.MessageType)
                        {
                            case (int)ThreadItemType.Received:
                                type = ThreadItemType.Received;
                                break;
                            case (int)ThreadItemType.Sent:
                                type = ThreadItemType.Sent;
                                break;
                            default:
                                Log.LogInformation("Received unknown thread type for messaging thread");
                                // Entries of other types are skipped but still counted in
                                // fetchOffset below, so paging stays aligned with the phone's
                                // list.
                                continue;
                        }

                        var item = new MessagingThreadItem(t.Message, type, messageTime, t.MessageDate, 0, true);
                        threadItems.Add(item);
                        newItems.Add(item);
                    }

                    //Sort by time
                    threadItems = threadItems.OrderBy(v => v.TimeStamp).ToList();

                    fetchOffset += thread.Threads.Count; //Update offset - works in combination with fetch date
                }

                OnNewThreadHistoryItemsAvailable(newItems);

                //If we're not up to MaxHistoryItems, and we're not finished, request the next chunk
                lock (synchLock)
                {
                    // The cap applies only to full loads: with 20-entry chunks and all entries
                    // kept, the tenth reply brings the count to 200 and loading stops. An
                    // incremental fetch continues until a chunk comes back short.
                    bool fullySynced = (fetchTimeOffset == 0 && threadItems.Count >= MaxHistoryItems);

                    if (!fullySynced && thread.Threads.Count >= ThreadItemChunkSize)
                    {
                        RequestNextThreadHistoryChunk();
                    }
                    else
                    {
                        historyRetrieved = true;
                    }
                }
            }

            OnPhoneThreadReceived();
        }

        private void RequestNextThreadHistoryChunk()
        {
            lock (synchLock)
            {
                // All three must hold: not paused, not finished, and no reply outstanding.
                if (!updatePaused && !historyRetrieved && !requestSent)
                {
                    requestSent = true;
                    Log.LogInformation("Requesting thread history");
                    deviceMessaging.RequestConversationThread(ContactId, fetchTimeOffset, fetchOffset);
                }
            }
        }
    }
}
