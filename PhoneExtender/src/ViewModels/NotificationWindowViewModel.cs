/*
 * Drives the pop-up notification window from phone events: incoming calls fill a single call
 * pop-up, and incoming SMS messages become items in a list, with newer senders at the top.
 * Handlers raised on other threads post list changes to the UI thread through the dispatcher.
 * After each change, UpdateVisibility recomputes whether the window is shown. A thread started in
 * the constructor ticks each second to fade and then remove items shown for more than 30 seconds,
 * and Close stops that thread. Replies sent from an item are recorded by request id, so a later
 * send status report reaches the item that sent it.
 */
namespace PhoneExtender.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using AppsCommon;
    using AppsCommon.Debug;
    using AppsCommon.Interop;
    using AppsCommon.IoC;
    using AppsCommon.Logging;
    using AppsCommon.UI.ViewModelHelpers;
    using AppsCommon.UI.ViewModels;
    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Interfaces;
    using DeviceExtenderService.DataClasses;
    using PhoneExtender.Interfaces;
    using PhoneExtender.Models;
    using Microsoft.Win32;
    using Environment = System.Environment;

    public class NotificationWindowViewModel : ViewModelBase<NotificationWindowViewModel>
    {
        /// <summary>
        /// Taken by the SMS, reply, send status and dismiss paths around their changes to
        /// Notifications and requestCodeMap.
        /// </summary>
        private readonly object notificationLock = new object();
        private readonly IThumbCache thumbCache = IoC.Resolve<IThumbCache>();
        private readonly EventWaitHandle closeEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Set to the connection id of the last ringing call that passed the settings check.
        /// </summary>
        private string callNotificationConnectionId = string.Empty;
        private IDispatcherViewModel dispatcher;
        private IReadyDeviceAccess deviceAccess;
        private IContactsModel contactModel;
        /// <summary>
        /// Maps the request id returned by SendSms to the NotificationId of the item that sent the
        /// reply. It is filled in OnReply and read in OnSmsSendStatus.
        /// </summary>
        private System.Collections.Generic.Dictionary<uint, string> requestCodeMap = new System.Collections.Generic.Dictionary<uint, string>();
        /// <summary>
        /// Auto-reset event the fader waits on between ticks. Close signals it to end the fader
        /// loop.
        /// </summary>
        private EventWaitHandle fadeWaitEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Starts Hidden until UpdateVisibility finds something to show.
        /// </summary>
        private Visibility visible = Visibility.Hidden;
        private bool callNotificationVisible = false;
        private Thread fadeThread = null;
        /// <summary>
        /// Time at which the last new SMS item was inserted into the list.
        /// </summary>
        private DateTime lastAddTime;
        private IDeviceCalls deviceCalls;
        private IDeviceMessaging deviceMessaging;
        private ISettingsModel settingsModel;

        public NotificationWindowViewModel(IDispatcherViewModel dispatch, IDeviceCalls calls, IDeviceMessaging messaging, IReadyDeviceAccess readyDevices, IContactsModel contactModel, ISettingsModel settings)
        {
            this.deviceAccess = readyDevices;
            this.dispatcher = dispatch;
            this.contactModel = contactModel;
            this.deviceCalls = calls;
            this.deviceMessaging = messaging;
            this.settingsModel = settings;

            this.Notifications = new ObservableCollection<NotificationItemViewModel>();
            this.CallNotification = new CallNotificationViewModel();

            this.CallNotification.OnIgnore += this.OnIgnore;
            this.deviceCalls.OnCallNotification += this.OnCallNotification;
            this.deviceMessaging.OnSmsMessageReceived += this.OnSmsMessage;
            this.deviceMessaging.OnSmsSendStatus += this.OnSmsSendStatus;
            this.deviceAccess.OnDeviceDisconnected += this.OnDeviceDisconnected;

            // A new Thread is a foreground thread by default, so this fader keeps running until
            // Close signals fadeWaitEvent.
            this.fadeThread = new Thread(this.RunFader);
            this.fadeThread.Start();
        }

        /// <summary>
        /// Starts with an empty handler so it can be invoked without a null check. It is raised on
        /// every Visible assignment, even when the value does not change.
        /// </summary>
        public event Action OnVisibleUpdate = delegate { };

        /// <summary>
        /// Gets/sets the visibility of the window
        /// </summary>
        public Visibility Visible
        {
            get
            {
                return this.visible;
            }

            set
            {
                this.visible = value;
                this.NotifyPropertyChanged(p => p.Visible);
                this.OnVisibleUpdate();
            }
        }

        public bool CallNotificationVisible
        {
            get
            {
                return this.callNotificationVisible;
            }

            set
            {
                this.callNotificationVisible = value;
                this.NotifyPropertyChanged(p => p.CallNotificationVisible);
            }
        }

        /// <summary>
        /// Index 0 holds the most recently inserted item.
        /// </summary>
        public ObservableCollection<NotificationItemViewModel> Notifications { get; private set; }

        public CallNotificationViewModel CallNotification { get; private set; }

        /// <summary>
        /// Setting the event makes the fader's WaitOne return true, which ends its loop. Join then
        /// blocks the caller until the thread has exited.
        /// </summary>
        public void Close()
        {
            Log.LogInformation("Closing NotificationWindowViewModel");

            this.fadeWaitEvent.Set();
            if (this.fadeThread.IsAlive)
            {
                this.fadeThread.Join(); // wait for thread to terminate
            }

            Log.LogInformation("Done closing NotificationWindowViewModel");
        }

        /// <summary>
        /// Finds the sender by Id among the device's contacts, then returns the type of whichever
        /// of its numbers equals senderAddress once every non-digit is stripped from both. For
        /// example, "(555) 010-2030" and "555.010.2030" both compare as "5550102030". Returns
        /// PhoneType.Other when there is no contact list, no matching contact or no matching
        /// number. It also returns Other on any exception, such as SingleOrDefault throwing when
        /// two contacts share the Id, or a null address.
        /// </summary>
        private PhoneType GetPhoneType(string deviceKey, string senderId, string senderAddress)
        {
            try
            {
                //// find the sender id in the device contacts
                var contacts = this.contactModel.GetContactDetailsByDevice(deviceKey);
                if (contacts != null)
                {
                    var match = contacts.SingleOrDefault(p => p.Id == senderId);
                    if (match != null)
                    {
                        //// find matching phone number
                        string convertedSenderPhoneNumber = Regex.Replace(senderAddress, @"[^\d]", string.Empty);
                        foreach (string phoneNumber in match.PhoneNumbers.Keys)
                        {
                            string convertedMatchNumber = Regex.Replace(phoneNumber, @"[^\d]", string.Empty);
                            if (convertedMatchNumber == convertedSenderPhoneNumber)
                            {
                                return match.PhoneNumbers[phoneNumber].GetPhoneType();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception, "Exception looking up phone type");
            }

            return PhoneType.Other;
        }

        /// <summary>
        /// Acts only when no active connection key remains, so a disconnect that leaves another
        /// connection active changes nothing. The call pop-up is hidden at once. The list is
        /// cleared later on the UI thread, and UpdateVisibility runs after the clear so it sees the
        /// empty list.
        /// </summary>
        private void OnDeviceDisconnected(string connectionId)
        {
            if (string.IsNullOrEmpty(this.deviceAccess.GetActiveConnectionKey()))
            {
                //// if the device just lost its active connection, blank out all pop ups to reset everything
                Log.LogInformation(@"Hiding displayed notifications since connection has been lost");
                this.CallNotificationVisible = false;
                lock (this.Notifications)
                {
                    // visibility is decided after the clear, on the UI thread
                    this.dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        this.Notifications.Clear();
                        this.UpdateVisibility();
                    }));
                }
            }
        }

        /// <summary>
        /// Hides the window when there are no items and no call pop-up. Otherwise it sets Visible
        /// only when NativeMethods.AcceptsNotifications() is true. When that is false, Visible
        /// keeps its previous value instead of being set to Hidden.
        /// </summary>
        private void UpdateVisibility()
        {
            Log.LogInformation(@"Update visibility invoked");
            if (this.Notifications.Count == 0 && !this.CallNotificationVisible)
            {
                Log.LogInformation(@"No notifications exists, and there is no call notification, not showing window");
                this.Visible = Visibility.Hidden;
                return;
            }

            if (NativeMethods.AcceptsNotifications())
            {
                Log.LogInformation(@"OS is allowing notifications, go ahead and display it");
                this.Visible = Visibility.Visible;
            }
            else
            {
                Log.LogInformation(@"OS has barred notifications");
            }
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Threading.WaitHandle.#WaitOne(System.Int32)", Justification = ".Net 3.5 SP1")]
        private void RunFader()
        {
            do
            {
                this.dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    lock (this.Notifications)
                    {
                        if (this.Notifications.Count > 0)
                        {
                            // Walks backwards so that RemoveAt does not shift the indices of items
                            // not yet visited.
                            for (int indexNotifications = this.Notifications.Count - 1; indexNotifications >= 0; indexNotifications--)
                            {
                                var notification = this.Notifications[indexNotifications];
                                TimeSpan timeVisible = DateTime.Now - notification.DisplayTime;

                                if (timeVisible.TotalSeconds > 30 && !notification.IsFocused)
                                {
                                    if (!notification.HasFadeStarted)
                                    {
                                        Log.LogInformation(@"Starting fadeout for message");
                                        notification.StartFade();
                                    }
                                    else if (notification.IsFadeComplete)
                                    {
                                        Log.LogInformation(@"Fadeout completing removing item");
                                        this.Notifications.RemoveAt(indexNotifications);
                                        this.UpdateVisibility();
                                    }
                                }

                                if (notification.IsFocused && notification.IsFadeComplete)
                                {
                                    Log.LogError(@"^^^^^^^^^^^^^^^^^^^^^^^^ THIS SHOULD NOT HAPPEN, item is focused but fade is not complete yet ^^^^^^^^^^^^^^");
                                }
                            }
                        }
                    }
                }));
            }
            while (!this.fadeWaitEvent.WaitOne(1000)); //// every second update the time on the notification & check fades
        }

        /// <summary>
        /// Only Ringing shows the pop-up. Every other notification type hides it and rechecks the
        /// window.
        /// </summary>
        private void OnCallNotification(string uniqueConnectionId, string deviceKey, string senderAddress, string senderId, string senderDisplayName, CallNotificationType notificationType)
        {
            Log.LogInformation("Notification window - Displaying call notification window");
            switch (notificationType)
            {
                case CallNotificationType.Ringing:
                    //// clear values
                    this.CallNotification.DisplayName = string.Empty;
                    this.CallNotification.SenderAddress = string.Empty;
                    this.CallNotification.PhoneNumberType = PhoneType.Other;

                    // The setting defaults to "True", so only a value that parses as false
                    // suppresses the pop-up, and an unparsable value still shows it. The fields
                    // were blanked just above, so a suppressed call leaves no caller data from an
                    // earlier call.
                    bool enableNotifications;
                    if (bool.TryParse(this.settingsModel.GetSetting(SettingKey.DisplayCallNotifications, bool.TrueString), out enableNotifications) && !enableNotifications)
                    {
                        return;
                    }

                    this.callNotificationConnectionId = uniqueConnectionId;

                    this.CallNotification.DisplayName = senderDisplayName;
                    // Without a display name, the address becomes the name and SenderAddress stays
                    // empty. A null address becomes an empty name.
                    if (string.IsNullOrEmpty(senderDisplayName))
                    {
                        this.CallNotification.DisplayName = senderAddress ?? string.Empty;
                    }
                    else
                    {
                        this.CallNotification.SenderAddress = senderAddress;
                    }

                    this.CallNotification.SenderId = senderId;
                    PhoneType type = this.GetPhoneType(deviceKey, senderId, senderAddress);
                    // PhoneNumberType was reset to Other above, so a lookup that finds nothing
                    // leaves it at that value.
                    if (type != PhoneType.Other)
                    {
                        this.CallNotification.PhoneNumberType = type;
                    }

                    Log.LogInformation("Looking for thumbnail for sender id: " + senderId);
                    // GetThumbnailData asserts a non-empty contact id, hence the check here. A
                    // null result is still passed on to SetThumbnail.
                    byte[] thumbData = string.IsNullOrEmpty(senderId) ? null : this.GetThumbnailData(senderId, deviceKey);
                    if (thumbData != null)
                    {
                        Log.LogInformation("Valid thumbnail found for call");
                    }
                    else
                    {
                        Log.LogInformation("No valid thumbnail found for incoming call");
                    }

                    this.CallNotification.SetThumbnail(thumbData);

                    this.CallNotificationVisible = true;
                    this.UpdateVisibility();
                    break;
                default:
                    this.CallNotificationVisible = false;
                    this.UpdateVisibility();
                    break;
            }
        }

        /// <summary>
        /// Checks the SMS setting the same way as the call path, then does the rest on the UI
        /// thread. A new item with a fresh GUID as its NotificationId is built each time. That item
        /// is inserted only when no existing item from the same senderAddress took the message;
        /// otherwise it is dropped.
        /// </summary>
        private void OnSmsMessage(string uniqueConnectionId, string deviceKey, string senderAddress, string senderId, string senderDisplayName, string message)
        {
            Log.LogInformation("OnSmsMessage received in notification window invoked");
            bool enableNotifications;
            if (bool.TryParse(this.settingsModel.GetSetting(SettingKey.DisplaySmsNotifications, bool.TrueString), out enableNotifications) && !enableNotifications)
            {
                Log.LogInformation("Suppressing Sms since it was disabled by user");
                return;
            }

            Log.LogInformation("Notification Window View Model Received Text Message, Connection Id: {0}", uniqueConnectionId);

            var textMessage = new TextMessageViewModel();
            textMessage.FromDisplay = senderAddress + " : " + senderDisplayName;
            textMessage.Message = message;

            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                Log.LogInformation("Executing notification window sms code in ui thread");

                // This GUID is the key that OnReply stores in requestCodeMap and that
                // OnSmsSendStatus searches for.
                string notificationId = Guid.NewGuid().ToString();

                byte[] thumbData = string.IsNullOrEmpty(senderId) ? null : this.GetThumbnailData(senderId, deviceKey);

                //// if we couldnt find the display name, use the number
                if (string.IsNullOrEmpty(senderDisplayName))
                {
                    Log.LogInformation("No display name found to display for user, using phone number");
                    senderDisplayName = senderAddress;
                }

                var item = new NotificationItemViewModel(notificationId, deviceKey, thumbData)
                {
                    SenderAddress = senderAddress, SenderDisplayName = senderDisplayName, SenderId = senderId
                };

                item.CreateTime = DateTime.Now;
                // Each item is wired to OnDismiss and OnReply, which both run under
                // notificationLock.
                item.OnDismiss += this.OnDismiss;
                item.OnReply += this.OnReply;

                item.AddMessage(message);

                lock (this.notificationLock)
                {
                    Log.LogInformation("Playing notification sound");
                    // The sound plays for every accepted message, whether it is merged into an
                    // existing item or inserted as a new one.
                    this.PlayMailBeep();

                    bool foundMatch = false;
                    // The loop does not stop at the first match: each item with the same address
                    // takes the message and gets a fresh DisplayTime. It stops at the first
                    // same-address item that has begun fading or is sending a reply. If no earlier
                    // item took the message by then, the message goes into the new item.
                    for (int indexItems = 0; indexItems < this.Notifications.Count; indexItems++)
                    {
                        if (this.Notifications[indexItems].SenderAddress == senderAddress)
                        {
                            if (this.Notifications[indexItems].HasFadeStarted)
                            {
                                Log.LogError(@"^^^^^^^^^^^^^^^ FADE HAS ALREADY STARTED AND WE'RE ADDING TO THE LIST, THIS IS BAD ^^^^^^^^^^^^^^^^^");
                                break;
                            }

                            if (this.Notifications[indexItems].ReplySending)
                            {
                                Log.LogInformation("Reply is sending so not adding to existing message");
                                break;
                            }

                            Log.LogInformation("Found a pre-existing notification window to add to, adding the message");
                            this.Notifications[indexItems].AddMessage(message);
                            this.Notifications[indexItems].NotificationVisible = true;
                            foundMatch = true;
                            this.Notifications[indexItems].DisplayTime = DateTime.Now;
                        }
                    }

                    item.DisplayTime = DateTime.Now;
                    if (!foundMatch)
                    {
                        Log.LogInformation("Creating new notification item and adding to list");
                        item.NotificationVisible = true;
                        this.lastAddTime = DateTime.Now;

                        //// add at the top of the list
                        this.Notifications.Insert(0, item);
                    }

                    Log.LogInformation("Calling update visibility for notification window");
                    this.UpdateVisibility();
                }
            }));
        }

        /// <summary>
        /// Silences the ringing call and hides the call pop-up straight away. The window's
        /// visibility is rechecked 500 ms later on a thread-pool thread rather than through the
        /// dispatcher.
        /// </summary>
        private void OnIgnore()
        {
            Log.LogInformation("Notification window view model received call ignore notification");
            //// hide the call notification window, keep any other items displayed
            this.deviceCalls.SilenceCall();
            this.CallNotificationVisible = false;

            ThreadPool.QueueUserWorkItem(x =>
            {
                Thread.Sleep(500);
                this.UpdateVisibility();
            });
        }

        /// <summary>
        /// Finds the item whose reply produced this requestId and hands it the status. An unknown
        /// request id, or an item already removed, makes this do nothing. Map entries remain after
        /// a status arrives, so later reports for the same request reach the same item.
        /// </summary>
        private void OnSmsSendStatus(string originatingDeviceKey, uint requestId, SendStatus sendStatus)
        {
            Log.LogInformation("Notification window view model received text message send status, Connection Id: {0}, Request Id: {1}, Send Status: {2}", originatingDeviceKey, requestId, sendStatus);

            //// on the UI thread, where the notifications are added and removed
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                lock (this.notificationLock)
                {
                    string messageGuid = null;
                    if (this.requestCodeMap.TryGetValue(requestId, out messageGuid))
                    {
                        foreach (var notification in this.Notifications)
                        {
                            if (notification.NotificationId == messageGuid)
                            {
                                notification.NotifySendingStatus(sendStatus);
                                break;
                            }
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Holding notificationLock across SendSms and Add means a status handler that takes the
        /// same lock cannot read the map between those two steps.
        /// </summary>
        private void OnReply(string messageId, string deviceKey, string senderId, string senderAddress, string message)
        {
            Log.LogInformation("Notification window view model sending reply. Message Id: {0}, Device Key: {1}, Send To: {2}", messageId, deviceKey, senderId);
            lock (this.notificationLock)
            {
                uint requestId = this.deviceMessaging.SendSms(senderId, senderAddress, message);

                // Each item is expected to reply once. Dictionary.Add also throws if SendSms
                // returns a request id that is already in the map.
                Contract.Assert(!this.requestCodeMap.ContainsValue(messageId), @"This message has already sent a response");
                this.requestCodeMap.Add(requestId, messageId);
            }
        }

        /// <summary>
        /// Removes every item with this id, walking backwards so removals keep the unvisited
        /// indices valid. For each removal it schedules a visibility recheck 500 ms later on a
        /// thread-pool thread. An unknown id removes nothing and schedules nothing.
        /// </summary>
        private void OnDismiss(string id)
        {
            Log.LogInformation(@"Dismissing notification Id {0}", id);
            lock (this.notificationLock)
            {
                for (int indexItems = this.Notifications.Count - 1; indexItems >= 0; indexItems--)
                {
                    if (this.Notifications[indexItems].NotificationId == id)
                    {
                        this.Notifications.RemoveAt(indexItems);
                        ThreadPool.QueueUserWorkItem(x =>
                        {
                            Thread.Sleep(500);
                            this.UpdateVisibility();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Helper method to locking and validating the thumb cache contents
        /// </summary>
        /// <param name="contactId">The contact id to lookup information for</param>
        /// <param name="deviceId">The device id under which the contact id can be found</param>
        /// <returns>The image data for the contact id thumbnail</returns>
        private byte[] GetThumbnailData(string contactId, string deviceId)
        {
            Contract.Assert(this.thumbCache != null, "ThumbCache must not be null");
            Contract.Assert(!string.IsNullOrEmpty(contactId), "contactId must not be null or empty");
            Contract.Assert(!string.IsNullOrEmpty(deviceId), "deviceId must not be null or empty");

            // Serializes lookups on the instance itself, which is a different lock from
            // notificationLock. A false return from the cache, or any exception, yields null, so
            // callers only have to handle a missing image.
            lock (this)
            {
                Log.LogInformation("Attempting to get image data for contact {0} and device {1}", contactId, deviceId);
                byte[] thumbData = null;
                try
                {
                    if (!this.thumbCache.GetImageData(contactId, deviceId, out thumbData))
                    {
                        thumbData = null;
                        Log.LogError("Image thumbnail retrieval from cache failed for contact ID {0}, device {1}", contactId, deviceId);
                    }
                }
                catch (Exception exception)
                {
                    Log.LogError(exception, string.Format(CultureInfo.InvariantCulture, @"Failure while loading thumbnail data for contact ID {0}", contactId));
                }

                return thumbData;
            }
        }

        /// <summary>
        /// Helper method to play a notification beep using the user specified beep
        /// Looks up the registry for the path to MailBeep and plays it if found
        /// </summary>
        private void PlayMailBeep()
        {
            // Plays nothing while AcceptsNotifications is false, the same check UpdateVisibility
            // uses before showing the window.
            if (NativeMethods.AcceptsNotifications())
            {
                try
                {
                    //// Lookup the registry to find the user path to the MailBeep
                    object registryValue;
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"AppEvents\Schemes\Apps\.Default\MailBeep\.Current"))
                    {
                        // The key's default value holds the sound file path.
                        registryValue = key.GetValue(string.Empty);
                    }

                    if (registryValue is string && !string.IsNullOrEmpty(registryValue as string))
                    {
                        string beepPath = registryValue as string;
                        // A relative path is resolved under the Media folder beside the system
                        // folder. With a system folder of C:\Windows\System32, the parent is
                        // C:\Windows, so beep.wav becomes C:\Windows\Media\beep.wav.
                        if (!Path.IsPathRooted(beepPath))
                        {
                            beepPath = Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.System)), Path.Combine(@"Media", beepPath));
                        }

                        using (var soundPlayer = new SoundPlayer(beepPath))
                        {
                            soundPlayer.Play();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Exception playing MailBeep sound");
                    Log.LogError(ex);
                }
            }
        }
    }
}
