/*
 * Holds what an incoming-call notification shows: caller name, address, id, phone type and
 * thumbnail. Each setter raises a property change so bound views update. The "Ignore" button is
 * turned into an OnIgnore event for the owner to handle.
 */
namespace PhoneExtender.ViewModels
{
    using System;
    using AppsCommon.UI.ViewModelHelpers;
    using PhoneExtender.Models;

    /// <summary>
    /// Implementation of IButtonViewModel that the CallNotification will use for its viewmodel type.
    /// </summary>
    public class CallNotificationViewModel : ViewModelBase<CallNotificationViewModel>, IButtonViewModel
    {
        /// <summary>
        /// Null until SetThumbnail is called; views bound to ThumbnailData should allow for no
        /// image.
        /// </summary>
        private byte[] thumbnailData;
        private string displayName = string.Empty;
        private string senderAddress = string.Empty;
        private string senderId = string.Empty;
        /// <summary>
        /// Starts as Other until the owner sets a type for the caller's number.
        /// </summary>
        private PhoneType phoneNumberType = PhoneType.Other;

        public CallNotificationViewModel()
        {
            this.IgnoreCallTag = new ButtonTag("Ignore", this);
        }

        /// <summary>
        /// Starts with an empty handler, so ButtonClick can raise it when nothing is subscribed.
        /// </summary>
        public event Action OnIgnore = delegate { };

        public ButtonTag IgnoreCallTag { get; private set; }

        public PhoneType PhoneNumberType
        {
            get
            {
                return this.phoneNumberType;
            }

            set
            {
                this.phoneNumberType = value;
                this.NotifyPropertyChanged(p => p.PhoneNumberType);
            }
        }

        public string SenderAddress
        {
            get
            {
                return this.senderAddress;
            }

            set
            {
                this.senderAddress = value;
                this.NotifyPropertyChanged(p => p.SenderAddress);
            }
        }

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }

            set
            {
                this.displayName = value;
                this.NotifyPropertyChanged(p => p.DisplayName);
            }
        }

        public string SenderId
        {
            get
            {
                return this.senderId;
            }

            set
            {
                this.senderId = value;
                this.NotifyPropertyChanged(p => p.SenderId);
            }
        }

        /// <summary>
        /// Read-only so the image can only be replaced through SetThumbnail, which also raises the
        /// change.
        /// </summary>
        public byte[] ThumbnailData
        {
            get 
            {
                return this.thumbnailData;
            }
        }

        public void ButtonClick(string propertyName)
        {
            // Any other button id is ignored.
            if (propertyName == "Ignore")
            {
                this.OnIgnore();
            }
        }

        public void SetThumbnail(byte[] thumb)
        {
            this.thumbnailData = thumb;
            // Raised by hand because ThumbnailData has no setter to raise it.
            this.NotifyPropertyChanged(p => p.ThumbnailData);
        }
    }
}
