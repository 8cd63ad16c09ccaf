/*
 * Wraps one call-log entry for display, adding derived values on top of what the item supplies.
 * The constructor works out a duration figure and unit, and flags the entry as private from its
 * phone number. DisplayName and ThumbnailData are looked up on every read from the contacts model
 * and thumbnail cache, using the entry's contact id and device key. Callers must call
 * NotifyContactInfoUpdate or NotifyThumbnailUpdate so bound views read them again. Mouse-down and
 * "SendSms" button clicks are passed out through events for the owning list to handle.
 */
namespace PhoneExtender.ViewModels
{
    using AppsCommon.UI.ViewModelHelpers;
    using DeviceExtenderCore.Interfaces;
    using PhoneExtender.Interfaces;

    /// <summary>
    /// Implementation of the IButtonViewModel that the CallLogItemControl will use for its viewmodel type.
    /// </summary>
    public class CallLogItemViewModel : ViewModelBase<CallLogItemViewModel>, IButtonViewModel, ITouchScrollViewModel
    {
        /// <summary>
        /// Attached bool property; when its value changes, TouchScrollViewHandler.Callback runs,
        /// which lets markup wire an element to this view model's touch scrolling.
        /// </summary>
        public readonly static System.Windows.DependencyProperty TouchScrollViewHandlerProperty = System.Windows.DependencyProperty.RegisterAttached( // Attribute for using a touch scroller
            "TouchScrollViewHandler",
            typeof(bool),
            typeof(CallLogItemViewModel),
            new System.Windows.UIPropertyMetadata(false, TouchScrollViewHandler.Callback));

        private readonly IContactsModel contactsModel;
        private readonly ICallLogItem callLogItem;
        private readonly IThumbCache thumbCache;

        /// <summary>
        /// Starts true so a new entry shows until a search filter hides it.
        /// </summary>
        private bool visible = true;

        public CallLogItemViewModel(ICallLogItem logItem, IThumbCache thumbCache, IContactsModel contactsModel)
        {
            AppsCommon.Debug.Contract.Assert(contactsModel != null, "contactsModel must not be null");
            AppsCommon.Debug.Contract.Assert(logItem != null, "logItem must not be null");
            AppsCommon.Debug.Contract.Assert(thumbCache != null, "thumbCache must not be null");

            this.contactsModel = contactsModel;
            this.callLogItem = logItem;
            this.thumbCache = thumbCache;

            this.SendSmsButtonTag = new ButtonTag("SendSms", this);
            this.CallLogScrollTag = new TouchScrollTag("CallLogItemScroll", this);

            // Duration is shown in seconds below two minutes and in whole minutes from there on.
            // For example, 119 s stays 119 seconds, while 150 s gives TotalMinutes 2.5, truncated
            // to 2 with UnitsAreMinutes set.
            this.DisplayUnits = (int)logItem.Duration.TotalSeconds;
            if (this.DisplayUnits >= 120)
            {
                this.DisplayUnits = (int)logItem.Duration.TotalMinutes;
                this.UnitsAreMinutes = true;   
            }

            this.PrivateNumber = false;
            // Only the exact strings "-1" and "-2" set the flag; any other value, formatted or
            // not, leaves it false.
            if (this.callLogItem.PhoneNumber.Equals("-1") || this.callLogItem.PhoneNumber.Equals("-2"))
            {
                this.PrivateNumber = true;
            }
        }

        public static bool GetTouchScrollViewHandler(System.Windows.DependencyObject obj)
        {
            return (bool)obj.GetValue(TouchScrollViewHandlerProperty);
        }

        public static void SetTouchScrollViewHandler(System.Windows.DependencyObject obj, bool value)
        {
            obj.SetValue(TouchScrollViewHandlerProperty, value);
        }

        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers never hits
        /// null.
        /// </summary>
        public event SendSmsToContactHandler OnSendSmsToContact = delegate { };

        public event MouseDownHandler OnMouseDown = delegate { };

        public bool UnitsAreMinutes { get; set; }

        public string DeviceKey { get { return this.callLogItem.DeviceKey; } }

        /// <summary>
        /// Read again on every get rather than cached, so a later contacts update shows up once
        /// DisplayName change is notified. Falls back to the raw phone number when there is no
        /// contact id or the lookup fails.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(this.callLogItem.ContactId))
                {
                    string outname = null;
                    if (this.contactsModel.TryGetContactName(this.callLogItem.ContactId, this.callLogItem.DeviceKey, out outname))
                    {
                        return outname;
                    }
                }

                return this.callLogItem.PhoneNumber;
            }
        }

        public string PhoneNumber { get { return this.callLogItem.PhoneNumber; } }

        /// <summary>
        /// Read from the thumbnail cache on each get; null when there is no contact id or the cache
        /// has no image for it.
        /// </summary>
        public byte[] ThumbnailData
        {
            get
            {
                if (!string.IsNullOrEmpty(this.callLogItem.ContactId))
                {
                    byte[] thumb = null;
                    if (this.thumbCache.GetImageData(this.callLogItem.ContactId, this.callLogItem.DeviceKey, out thumb))
                    {
                        return thumb;
                    }
                }

                return null;
            }
        }

        public System.TimeSpan Duration { get { return this.callLogItem.Duration; } }

        public int DisplayUnits { get; set; }

        public System.DateTime Timestamp { get { return this.callLogItem.Timestamp; } }

        public CallLogItemType Type { get { return this.callLogItem.Type; } }

        /// <summary>
        /// Set by the owning list's search filter; raising the change lets the view hide or show
        /// the row.
        /// </summary>
        public bool Visible { get { return this.visible; } set { this.visible = value; this.NotifyPropertyChanged(x => x.Visible); } }

        public bool PrivateNumber { get; private set; }

        public ButtonTag SendSmsButtonTag { get; private set; }

        public TouchScrollTag CallLogScrollTag { get; private set; }

        public void NotifyContactInfoUpdate()
        {
            this.NotifyPropertyChanged(x => x.DisplayName);
        }

        public void NotifyThumbnailUpdate()
        {
            this.NotifyPropertyChanged(x => x.ThumbnailData);
        }

        public void Link(string propertyName, IFrameworkElement frameworkElem)
        {
        }

        public void MouseMove(System.Windows.FrameworkElement elem, System.Windows.Input.MouseEventArgs e)
        {
        }

        public void MouseUp(System.Windows.FrameworkElement elem, System.Windows.Input.MouseEventArgs e)
        {
        }

        public void MouseDown(System.Windows.FrameworkElement elem, System.Windows.Input.MouseEventArgs e)
        {
            this.OnMouseDown(elem, e);
        }

        public void ButtonClick(string propertyName)
        {
            // Only "SendSms" is handled; the contact id may be null or empty for numbers with no
            // contact, and the owner receives it as is.
            if (propertyName.Equals("SendSms"))
            {
                this.OnSendSmsToContact(this.callLogItem.ContactId, this.callLogItem.PhoneNumber);
            }
        }
    }
}
