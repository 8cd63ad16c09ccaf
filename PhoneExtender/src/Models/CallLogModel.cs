/*
 * Keeps an in-memory call history for the connected device, plus an unread-call count for a badge,
 * all filled from device events. When a device becomes ready, a new device key clears everything
 * and requests history from timestamp 0. The same key asks only for calls from the newest stored
 * timestamp on. Each history response is appended, counted and passed on as one batch through
 * CallLogItemListAdded, and a call going idle triggers a delayed incremental request.
 */
namespace PhoneExtender.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using AppsCommon.Debug;
    using AppsCommon.Logging;

    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Interfaces;

    using DeviceExtenderService.DataClasses;

    using PhoneExtender.Interfaces;

    /// <summary>
    /// Model for the call log entries currently on the device.
    /// </summary>
    public class CallLogModel : ICallLogModel
    {
        /// <summary>
        /// Guards callHistory and unreadCalls, which device callbacks change while UI code reads
        /// them.
        /// </summary>
        private readonly object synchLock = new object();
        private readonly IReadyDeviceAccess readyDeviceAccess;
        private readonly IDeviceCalls deviceCalls;
        private readonly List<CallLogItem> callHistory = new List<CallLogItem>();
        private uint unreadCalls;
        private string lastDeviceKey = string.Empty;

        public CallLogModel(
            IReadyDeviceAccess readyDeviceAccess, 
            IDeviceCalls deviceCalls, 
            IContactsModel contactsModel)
        {
            Contract.Assert(readyDeviceAccess != null, "readDeviceAccess must not be null");
            Contract.Assert(deviceCalls != null, "deviceCalls must not be null");
            Contract.Assert(contactsModel != null, "contactsModel must not be null");

            this.readyDeviceAccess = readyDeviceAccess;
            this.deviceCalls = deviceCalls;

            this.readyDeviceAccess.OnDeviceReady += this.OnDeviceReady;
            this.deviceCalls.OnCallHistoryReceived += this.OnCallHistoryReceived;
            this.deviceCalls.OnCallNotification += this.OnCallNotification;
        }

        /// <summary>
        /// Both events start with an empty handler, so raising them needs no null check.
        /// </summary>
        public event CallLogItemListHandler CallLogItemListAdded = (v) => { };

        public event Action OnRefreshCallHistory = () => { };

        /// <summary>
        /// The list of call log entries
        /// </summary>
        public IEnumerable<ICallLogItem> CallHistory
        {
            get
            {
                lock (this.synchLock)
                {
                    // Returns a copy of the list, so callers can enumerate it after the lock is
                    // released while responses keep adding items.
                    return this.callHistory.Select(v => v).ToList();
                }
            }
        }

        /// <summary>
        /// A track of the number of unread incoming calls to determine the badge count
        /// </summary>
        public uint UnreadCalls
        {
            get
            {
                lock (this.synchLock)
                {
                    return this.unreadCalls;
                }
            }
        }

        /// <summary>
        /// Newest timestamp held, or 0 when empty, used as the starting point for incremental
        /// history requests; with stored timestamps 1000 and 1500 it gives 1500.
        /// </summary>
        private ulong LastAvailableCallTimestamp
        {
            get
            {
                lock (synchLock)
                {
                    return this.callHistory.Count > 0
                        ? this.callHistory.Max(v => v.TimeStampValue)
                        : 0;
                }
            }
        }

        /// <summary>
        /// Mark call history as read.
        /// </summary>
        public void MarkCallHistoryRead()
        {
            lock (this.synchLock)
            {
                this.unreadCalls = 0;
            }
        }

        private void OnDeviceReady(string connectionId, DeviceInfo info)
        {
            // lastDeviceKey starts empty, so the first device with a non-empty key takes the reset
            // branch.
            if (info.DeviceKey != this.lastDeviceKey)
            {
                lock (this.synchLock)
                {
                    // new device connected, reset everything
                    this.lastDeviceKey = info.DeviceKey;
                    this.unreadCalls = 0;
                    this.callHistory.Clear();
                    // OnRefreshCallHistory fires before the history request is sent, on both
                    // branches.
                    this.OnRefreshCallHistory();
                    this.deviceCalls.SendCallHistoryRequest(0, true);
                }
            }
            else
            {
                // reconnect, request only missed calls
                OnRefreshCallHistory();
                this.deviceCalls.SendCallHistoryRequest(this.LastAvailableCallTimestamp, true);
            }
        }

        private void OnCallHistoryReceived(string uniqueConnectionId, string deviceKey, CallHistoryList callList)
        {
            // A missing list is logged and dropped without raising CallLogItemListAdded.
            if (callList == null || callList.CallList == null)
            {
                Log.LogError("Null call list passed to call history received");
                return;
            }

            var newItemsList = new List<ICallLogItem>();
            // add calls to call history
            foreach (var call in callList.CallList)
            {
                if (call == null)
                {
                    continue;
                }

                var newItem = new CallLogItem(call.Address ?? string.Empty, deviceKey, call.Duration, call.CallTime);
                newItem.ContactId = call.ContactId;
                newItem.Type = (CallLogItemType)call.Type;
                
                lock (synchLock)
                {
                    // Only incoming calls from responses not flagged InitialRequest raise the
                    // badge count, so history in an initial response adds nothing to it.
                    if (!callList.InitialRequest && newItem.Type == CallLogItemType.IncomingCall)
                    { 
                        this.unreadCalls++;
                    }

                    this.callHistory.Add(newItem);
                }

                newItemsList.Add(newItem);
            }

            // Raised once per response, outside the lock, with the items in arrival order; a list
            // of only null entries still raises it with an empty batch.
            this.CallLogItemListAdded(newItemsList);
        }

        private void OnCallNotification(
            string uniqueConnectionId, 
            string deviceKey, 
            string senderAddress,
            string senderId,
            string senderDisplayName, 
            CallNotificationType notificationType)
        {
            // There isn't at the give time we attempt to read the call log above, but give it some time
            // to let Android write it to the call log DB.
            if (notificationType == CallNotificationType.Idle)
            {
                // The wait runs on a thread-pool thread so the notification handler returns at
                // once. The request starts from the newest timestamp known when the wait ends.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    Thread.Sleep(2500);
                    this.deviceCalls.SendCallHistoryRequest(this.LastAvailableCallTimestamp, false);
                });
            }
        }
    }
}
