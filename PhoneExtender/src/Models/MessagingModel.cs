namespace PhoneExtender.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using AppsCommon.Debug;
    using AppsCommon.Logging;

    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Helpers;
    using DeviceExtenderCore.Interfaces;

    using DeviceExtenderService.DataClasses;

    using PhoneExtender.Interfaces;

    /// <summary>
    /// Model for the text conversations on the device: owns one MessagingThread per conversation, keyed by
    /// the contact id, or by the phone number when there is none (as MessagingThread keys itself).
    /// </summary>
    public class MessagingModel : IMessagingModel
    {
        private readonly object synchLock = new object();
        private readonly IReadyDeviceAccess readyDeviceAccess;
        private readonly IDeviceMessaging deviceMessaging;
        private readonly IThumbCache thumbCache;
        private readonly Dictionary<string, MessagingThread> threads = new Dictionary<string, MessagingThread>();
        private readonly Dictionary<uint, MessagingThread> sentRequests = new Dictionary<uint, MessagingThread>();
        private string connectionId = string.Empty;
        private string lastDeviceKey = string.Empty;

        public MessagingModel(IReadyDeviceAccess readyDeviceAccess, IDeviceMessaging deviceMessaging, IThumbCache thumbCache)
        {
            Contract.Assert(readyDeviceAccess != null, "readyDeviceAccess must not be null");
            Contract.Assert(deviceMessaging != null, "deviceMessaging must not be null");
            Contract.Assert(thumbCache != null, "thumbCache must not be null");

            this.readyDeviceAccess = readyDeviceAccess;
            this.deviceMessaging = deviceMessaging;
            this.thumbCache = thumbCache;

            this.readyDeviceAccess.OnDeviceReady += this.OnDeviceReady;
            this.deviceMessaging.OnConversationOverviewReceived += this.OnConversationOverviewReceived;
            this.deviceMessaging.OnConversationThreadReceived += this.OnConversationThreadReceived;
            this.deviceMessaging.OnConversationSearchResultsReceived += this.OnConversationSearchResultsReceived;
            this.deviceMessaging.OnSmsMessageReceived += this.OnSmsMessageReceived;
            this.deviceMessaging.OnSmsSendStatus += this.OnSmsSendStatus;
            this.deviceMessaging.OnConversationCacheReset += this.OnConversationCacheReset;
        }

        public event Action<IMessagingThread> OnThreadAdded = (t) => { };

        public event Action OnThreadsCleared = () => { };

        public event Action<ConversationThreadList> OnNotifySearchResultsReceived = (l) => { };

        /// <summary>
        /// The threads known, in no particular order
        /// </summary>
        public IEnumerable<IMessagingThread> Threads
        {
            get
            {
                lock (this.synchLock)
                {
                    return this.threads.Values.ToList();
                }
            }
        }

        public uint SendSms(IMessagingThread thread, string message)
        {
            MessagingThread messagingThread = thread as MessagingThread;
            Contract.Assert(messagingThread != null, "thread must be one of the model's threads");

            // Held while sending, so a status arriving at once waits until the thread knows the request.
            lock (this.synchLock)
            {
                uint requestId = this.deviceMessaging.SendSms(messagingThread.ContactId, messagingThread.PhoneNumber, message);
                this.sentRequests[requestId] = messagingThread;
                messagingThread.OnMessageSent(message, requestId, DateTime.Now);
                messagingThread.SetOverviewItem(message, DateTime.Now);
                return requestId;
            }
        }

        public void RequestFullRefresh()
        {
            this.deviceMessaging.RequestFullRefresh();
        }

        public void PerformSearch(string searchString)
        {
            this.deviceMessaging.PerformSearch(searchString);
        }

        /// <summary>
        /// Finds the thread of a conversation or starts one
        /// </summary>
        /// <param name="contactId">Contact id, may be empty</param>
        /// <param name="phoneNumber">Phone number</param>
        /// <param name="displayName">Name to show, the number when empty</param>
        /// <returns>The thread</returns>
        private MessagingThread GetOrAddThread(string contactId, string phoneNumber, string displayName)
        {
            string key = string.IsNullOrEmpty(contactId) ? phoneNumber : contactId;
            MessagingThread thread;
            bool added = false;

            lock (this.synchLock)
            {
                // A message without contact id still belongs to the thread of its number.
                if (!this.threads.TryGetValue(key ?? string.Empty, out thread) && string.IsNullOrEmpty(contactId))
                {
                    thread = this.threads.Values.FirstOrDefault(t => t.PhoneNumber == phoneNumber);
                }

                if (thread == null)
                {
                    thread = new MessagingThread(this.connectionId, contactId, phoneNumber, this.deviceMessaging);
                    this.threads[key ?? string.Empty] = thread;
                    added = true;
                }
            }

            if (!string.IsNullOrEmpty(displayName))
            {
                thread.ContactName = displayName;
            }
            else if (string.IsNullOrEmpty(thread.ContactName))
            {
                thread.ContactName = phoneNumber;
            }

            byte[] thumbnail;
            if (thread.ThumbnailData == null && !string.IsNullOrEmpty(contactId)
                && this.thumbCache.GetImageData(contactId, this.lastDeviceKey, out thumbnail))
            {
                thread.ThumbnailData = thumbnail;
            }

            if (added)
            {
                this.OnThreadAdded(thread);
            }

            return thread;
        }

        private void OnDeviceReady(string connectionId, DeviceInfo info)
        {
            bool cleared = false;

            lock (this.synchLock)
            {
                this.connectionId = connectionId;
                if (info.DeviceKey != this.lastDeviceKey)
                {
                    // new device connected, drop every thread
                    this.lastDeviceKey = info.DeviceKey;
                    this.threads.Clear();
                    this.sentRequests.Clear();
                    cleared = true;
                }
                else
                {
                    // reconnect, what we hold may be out of date
                    foreach (MessagingThread thread in this.threads.Values)
                    {
                        thread.RequireUpdateFromPhone();
                    }
                }
            }

            if (cleared)
            {
                this.OnThreadsCleared();
            }

            this.deviceMessaging.SendConversationOverviewRequest();
        }

        private void OnConversationOverviewReceived(string uniqueConnectionId, string contactId, ConversationThreadList overview)
        {
            if (overview == null || overview.Threads == null)
            {
                Log.LogError("Null conversation overview received");
                return;
            }

            foreach (ConversationThreadItem item in overview.Threads)
            {
                if (item == null)
                {
                    continue;
                }

                MessagingThread thread = this.GetOrAddThread(item.ContactId, item.Address, item.DisplayName);
                thread.UnreadCount = item.UnreadCount;
                thread.SetOverviewItem(item.Message ?? string.Empty, AndroidDateConverter.Convert(TimeSpan.FromMilliseconds(item.MessageDate).TotalSeconds));
            }
        }

        private void OnConversationThreadReceived(string uniqueConnectionId, string contactId, ConversationThreadList thread)
        {
            MessagingThread messagingThread;

            lock (this.synchLock)
            {
                this.threads.TryGetValue(contactId ?? string.Empty, out messagingThread);
            }

            if (messagingThread == null)
            {
                Log.LogError("Conversation thread received for an unknown conversation");
                return;
            }

            messagingThread.AddConversationThreadList(thread);
        }

        private void OnConversationSearchResultsReceived(string uniqueConnectionId, string contactId, ConversationThreadList results)
        {
            if (results == null || results.Threads == null)
            {
                Log.LogError("Null search results received");
                return;
            }

            this.OnNotifySearchResultsReceived(results);
        }

        private void OnSmsMessageReceived(string uniqueConnectionId, string deviceKey, string senderAddress, string senderId, string senderDisplayName, string message)
        {
            MessagingThread thread = this.GetOrAddThread(senderId, senderAddress, senderDisplayName);
            thread.OnMessageReceived(message, DateTime.Now);
            thread.SetOverviewItem(message, DateTime.Now);
            thread.UnreadCount = thread.UnreadCount + 1;
        }

        private void OnSmsSendStatus(string uniqueConnectionId, uint requestId, SendStatus sendStatus)
        {
            MessagingThread thread;

            lock (this.synchLock)
            {
                this.sentRequests.TryGetValue(requestId, out thread);
            }

            // Texts sent from elsewhere (the send-SMS window, a notification's reply) have no thread item.
            if (thread != null)
            {
                thread.OnSmsSendStatus(requestId, sendStatus);
            }
        }

        private void OnConversationCacheReset()
        {
            lock (this.synchLock)
            {
                foreach (MessagingThread thread in this.threads.Values)
                {
                    thread.RequireUpdateFromPhone();
                }
            }

            this.deviceMessaging.SendConversationOverviewRequest();
        }
    }
}
