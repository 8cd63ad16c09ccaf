/*
 * Keeps a newest-first collection of call-log entry view models in step with the call-log model
 * and device connection events, and adds drag scrolling and a text search filter. Full refreshes
 * and new-item batches build their item view models on the calling thread, then hand the
 * collection change to the dispatcher. Each item's mouse-down and send-SMS events are subscribed
 * when it is created and removed again before the list is rebuilt or cleared. All reads and writes
 * of CallLog go through synchLock, both on event threads and inside dispatcher callbacks. Search
 * typing re-evaluates every item's Visible flag instead of removing rows.
 */
namespace PhoneExtender.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using AppsCommon.Debug;
    using AppsCommon.UI.Util;
    using AppsCommon.UI.ViewModelHelpers;
    using AppsCommon.UI.ViewModels;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Interfaces;
    using DeviceExtenderService.DataClasses;
    using PhoneExtender.Interfaces;
    using DalriZoCore;

    /// <summary>
    /// Implementation of TreeViewModel that displays the current call log.
    /// </summary>
    public class CallLogViewModel : ViewModelBase<CallLogViewModel>, ITouchScrollViewModel, ILiveTextBoxViewModel, IButtonViewModel
    {
        /// <summary>
        /// Attached bool property; when its value changes, TouchScrollViewHandler.Callback runs,
        /// wiring an element to this view model's drag scrolling.
        /// </summary>
        public readonly static System.Windows.DependencyProperty TouchScrollViewHandlerProperty = System.Windows.DependencyProperty.RegisterAttached( // Attribute for using a touch scroller
            "TouchScrollViewHandler",
            typeof(bool),
            typeof(CallLogViewModel),
            new System.Windows.UIPropertyMetadata(false, TouchScrollViewHandler.Callback));

        private const string MarkReadButtonId = "MarkRead";

        private readonly IDispatcherViewModel dispatcher;
        private readonly ICallLogModel callLogModel;
        private readonly IThumbCache thumbCache;
        private readonly IContactsModel contactsModel;
        /// <summary>
        /// Guards CallLog and its items across event threads and dispatcher callbacks. Monitor
        /// locks are re-entrant, so TextChange can hold it while UpdateSearchLogText takes it
        /// again.
        /// </summary>
        private readonly object synchLock = new object();

        private System.Windows.Controls.ScrollViewer scroller;
        /// <summary>
        /// Starts empty; only a disconnect whose id matches the most recent OnDeviceReady id clears
        /// the list.
        /// </summary>
        private string currentConnectionId = string.Empty;
        /// <summary>
        /// Last pointer Y during a drag; -1 means no drag is in progress. Only positive values
        /// count as active.
        /// </summary>
        private double verticalMousePosition = -1;
        private string logSearchText = string.Empty;

        public CallLogViewModel(
            IDispatcherViewModel dispatch,
            IReadyDeviceAccess readyDevices,
            ICallLogModel callLogModel,
            IThumbCache thumbCache,
            IContactsModel contactsModel)
        {
            Contract.Assert(dispatch != null, "dispatch must not be null");
            Contract.Assert(callLogModel != null, "callLogModel must not be null");
            Contract.Assert(thumbCache != null, "thumbCache must not be null");
            Contract.Assert(contactsModel != null, "contactModel must not be null");

            this.dispatcher = dispatch;
            this.callLogModel = callLogModel;
            this.thumbCache = thumbCache;
            this.contactsModel = contactsModel;

            this.callLogModel.OnRefreshCallHistory += this.OnRefreshCallHistory;
            this.contactsModel.OnUpdateThumbnails += this.OnUpdateThumbnails;
            this.callLogModel.CallLogItemListAdded += this.CallLogItemListAdded;

            readyDevices.OnDeviceDisconnected += this.OnDeviceDisconnected;
            readyDevices.OnDeviceReady += this.OnDeviceReady;

            this.CallLog = new SortableObservableCollection<CallLogItemViewModel>();
            this.CallLogListScrollTag = new TouchScrollTag("CallLogListScroll", this);
            this.LogSearchTextTag = new LiveTextBoxTag("SearchLog", this);
            this.ClearLogSearchTag = new ButtonTag("ClearSearch", this);

            this.InitializeCallLog();
        }

        public static bool GetTouchScrollViewHandler(System.Windows.DependencyObject obj)
        {
            return (bool)obj.GetValue(TouchScrollViewHandlerProperty);
        }

        public static void SetTouchScrollViewHandler(System.Windows.DependencyObject obj, bool value)
        {
            obj.SetValue(TouchScrollViewHandlerProperty, value);
        }

        public event SendSmsToContactHandler OnSendSms = delegate { };

        public SortableObservableCollection<CallLogItemViewModel> CallLog { get; private set; }

        public TouchScrollTag CallLogListScrollTag { get; private set; }

        public LiveTextBoxTag LogSearchTextTag { get; private set; }

        public ButtonTag ClearLogSearchTag { get; private set; }

        public string LogSearchText
        {
            get
            {
                return this.logSearchText;
            }

            set
            {
                // The setter only raises the change; it does not re-filter. Visibility is
                // recomputed when TextChange receives "SearchLog", so clearing the text here does
                // not by itself unhide rows.
                this.logSearchText = value;
                this.NotifyPropertyChanged(p => p.LogSearchText);
            }
        }

        public int UnreadCalls { get { return (int)this.callLogModel.UnreadCalls; } }

        public void Link(string propertyName, IFrameworkElement frameworkElem)
        {
            // Any element that is not a ScrollViewer sets the field to null; MouseMove then tries
            // the element it receives.
            this.scroller = frameworkElem as System.Windows.Controls.ScrollViewer;
        }

        public void MouseMove(System.Windows.FrameworkElement elem, System.Windows.Input.MouseEventArgs e)
        {
            if (this.scroller == null)
            {
                this.scroller = elem as System.Windows.Controls.ScrollViewer;
            }

            if (this.scroller == null)
            {
                return;
            }

            // Scrolls by how far the pointer moved since the last event, in the opposite
            // direction, so the content follows the finger. For example, from Y 100 to 130 the
            // delta is 30, and an offset of 200 becomes 170.
            if (this.verticalMousePosition > 0)
            {
                // Find out how far the mouse has moved since the touch event
                double curPos = e.GetPosition(elem).Y;
                double delta = curPos - this.verticalMousePosition;

                // Use the delta to set the offset from our cached offset position
                double initialOffset = this.scroller.ContentVerticalOffset;
                double newOffset = initialOffset - delta;
                this.scroller.ScrollToVerticalOffset(newOffset);

                // Set the new position to the old position
                this.verticalMousePosition = curPos;
            }
        }

        public void MouseUp(System.Windows.FrameworkElement elem, System.Windows.Input.MouseEventArgs e)
        {
            // Ends the drag, so later moves without a new press do not scroll.
            this.verticalMousePosition = -1;
        }

        // Intentionally blank
        public void MouseDown(System.Windows.FrameworkElement elem, System.Windows.Input.MouseEventArgs e)
        {
        }

        public void ResetCallLogCount()
        {
            lock (this.synchLock)
            {
                this.callLogModel.MarkCallHistoryRead();
            }

            // Raised after the lock is released; UnreadCalls reads the model again for its new
            // count.
            this.NotifyPropertyChanged(x => x.UnreadCalls);
        }

        // Intentionally left blank
        public void KeyPress(string propertyName, Key e)
        {
        }

        public void TextChange(string propertyName)
        {
            switch (propertyName)
            {
                case "SearchLog":
                    lock (this.synchLock)
                    {
                        this.UpdateSearchLogText(this.LogSearchText);
                    }

                    break;
            }
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "ClearSearch":
                    this.LogSearchText = string.Empty;
                    break;
            }
        }

        // a static util method for comparisons
        private static bool EvaluateLogSearch(string phoneNumber, string contactName, string findText)
        {
            phoneNumber = phoneNumber ?? string.Empty;
            contactName = contactName ?? string.Empty;
            findText = findText ?? string.Empty;

            // Matches when the cleaned search text appears in the cleaned phone number, or appears
            // in the contact name ignoring case. An empty search matches everything, since every
            // string contains the empty string. For example, "(555) 123-4567" becomes "5551234567"
            // and "123-45" becomes "12345", which matches.
            return PhoneNumberFilter(phoneNumber).Contains(PhoneNumberFilter(findText)) ||
                contactName.ToUpper().Contains(findText.ToUpper());
        }

        private static string PhoneNumberFilter(string text)
        {
            // remove '-','(',')' and ' ' characters from the input text
            text = text ?? string.Empty;
            // Only these four characters are removed; dots, plus signs and other characters stay
            // and must match exactly.
            return text.Replace("-", string.Empty).Replace(" ", string.Empty).Replace("(", string.Empty).Replace(")", string.Empty).ToUpper();
        }

        private void OnMouseDown(System.Windows.FrameworkElement elem, System.Windows.Input.MouseEventArgs e)
        {
            // Raised by an item when pressed; recording the Y relative to the scroller starts a
            // drag that MouseMove picks up.
            this.verticalMousePosition = e.GetPosition(this.scroller).Y;
        }

        private void OnUpdateThumbnails(string deviceKey)
        {
            lock (this.synchLock)
            {
                // Only items from the device whose thumbnails changed are told to re-read their
                // image.
                foreach (CallLogItemViewModel item in this.CallLog.Where(v => v.DeviceKey == deviceKey))
                {
                    item.NotifyThumbnailUpdate();
                }
            }
        }

        private void OnRefreshCallHistory()
        {
            this.LogSearchText = string.Empty; // reset search filter prior to new call history
            this.InitializeCallLog();
        }

        private void InitializeCallLog()
        {
            // A null history leaves the current list and its handler subscriptions untouched.
            IEnumerable<ICallLogItem> callHistory = this.callLogModel.CallHistory;

            if (callHistory == null)
            {
                return;
            }
            
            lock (this.synchLock)
            {
                // Handlers are removed from the old items before new ones are built, so discarded
                // rows stop calling back into this view model. Removal with a new delegate works
                // because delegates compare equal by target and method.
                foreach (CallLogItemViewModel item in this.CallLog)
                {
                    item.OnMouseDown -= new MouseDownHandler(this.OnMouseDown);
                    item.OnSendSmsToContact -= new SendSmsToContactHandler(this.OnSendSmsToContact);
                }
            }

            // Put together an insertion list
            List<CallLogItemViewModel> toInsert = new List<CallLogItemViewModel>();
            foreach (ICallLogItem item in callHistory)
            {
                CallLogItemViewModel itemViewModel = new CallLogItemViewModel(item, this.thumbCache, this.contactsModel);
                itemViewModel.OnMouseDown += new MouseDownHandler(this.OnMouseDown);
                itemViewModel.OnSendSmsToContact += new SendSmsToContactHandler(this.OnSendSmsToContact);
                toInsert.Add(itemViewModel);
            }

            // Sort list based on timestamp
            List<CallLogItemViewModel> sortedList = toInsert.OrderByDescending(v => v.Timestamp).ToList();

            // Add to the tree, acquire the lock (all clear calls also use this lock) - use a single battery friendly call
            this.dispatcher.BeginInvoke(
                new System.Threading.ThreadStart(() =>
                {
                    lock (this.synchLock)
                    {
                        // Clear and AddRange run together in one dispatcher callback, so the view
                        // never sees a half-filled list between them.
                        this.CallLog.Clear();
                        this.CallLog.AddRange(sortedList);
                    }
                }));
        }

        private void CallLogItemListAdded(List<ICallLogItem> itemList)
        {
            // Input added to list from the device (only comes into method during relevant runtime events)
            if (itemList == null)
            {
                return;
            }

            // Create list with same items from input - but make CallLogItemViewModel
            List<CallLogItemViewModel> listToAdd = new List<CallLogItemViewModel>();
            itemList.ForEach(
                p =>
                {
                    CallLogItemViewModel vm = new CallLogItemViewModel(p, this.thumbCache, this.contactsModel);
                    // Raises a DisplayName change straight away on the new item, before any view
                    // is bound to it.
                    vm.NotifyContactInfoUpdate();
                    vm.OnMouseDown += new MouseDownHandler(this.OnMouseDown);
                    vm.OnSendSmsToContact += new SendSmsToContactHandler(this.OnSendSmsToContact);
                    listToAdd.Add(vm);
                });

            // Sort list newest first, as InitializeCallLog does
            List<CallLogItemViewModel> sortedList = listToAdd.OrderByDescending(v => v.Timestamp).ToList();

            // Use new list of items in InsertRange function with the start to insert at the beginning of the collection
            this.dispatcher.BeginInvoke(
                new System.Threading.ThreadStart(() =>
                {
                    lock (this.synchLock)
                    {
                        // New entries go in at the front, ahead of existing ones, on the
                        // assumption that they are newer than the items already in the list.
                        this.CallLog.InsertRange(sortedList, 0);
                    }

                    // Raised after the items are in place so the unread count and the list update
                    // together.
                    this.NotifyPropertyChanged(x => x.UnreadCalls);
                }));
        }

        private void OnSendSmsToContact(string contactId, string contactAddress)
        {
            // We don't join with +1. It makes it more confusing for the user to compare.
            // Now it is straight comparison.
            this.OnSendSms(contactId, PhoneNumberScrubber.Scrub(contactAddress));
        }

        private void OnDeviceReady(string connectionId, DeviceInfo deviceInfo)
        {
            // Note that we don't support sending sms on both devices at different times.
            this.currentConnectionId = connectionId;
        }

        private void OnDeviceDisconnected(string connectionId)
        {
            // Disconnects from any connection other than the last ready one are ignored.
            if (connectionId == this.currentConnectionId)
            {
                lock (this.synchLock)
                {
                    foreach (CallLogItemViewModel item in this.CallLog)
                    {
                        item.OnMouseDown -= new MouseDownHandler(this.OnMouseDown);
                        item.OnSendSmsToContact -= new SendSmsToContactHandler(this.OnSendSmsToContact);
                    }
                }

                // The collection is cleared on the dispatcher; handlers were removed first, so an
                // item still on screen until then no longer raises into this view model.
                this.dispatcher.BeginInvoke(new System.Threading.ThreadStart(
                    () =>
                    {
                        lock (this.synchLock)
                        {
                            this.CallLog.Clear();
                        }
                    }));
            }
        }

        private void UpdateSearchLogText(string findText)
        {
            lock (this.synchLock)
            {
                foreach (CallLogItemViewModel item in this.CallLog)
                {
                    // Each non-null item is checked against the text passed in, using its current
                    // DisplayName, so contact name lookups run again for every item on each
                    // keystroke.
                    if (item != null)
                    {
                        item.Visible = EvaluateLogSearch(item.PhoneNumber, item.DisplayName, findText);
                    }
                }
            }
        }
    }
}
