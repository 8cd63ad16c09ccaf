/*
 * Turns a stored conversation message into a search result row with a name, text, time and, when
 * cached, the contact's thumbnail for the active connection.
 */
namespace PhoneExtender.ViewModels
{
    using System;
    using AppsCommon.IoC;
    using AppsCommon.UI.ViewModelHelpers;
    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderCore.DeviceAccess;
    using DeviceExtenderCore.Helpers;
    using DeviceExtenderCore.Interfaces;

    public class SearchResultViewModel : ViewModelBase<SearchResultViewModel>
    {
        public SearchResultViewModel(ConversationThreadItem item)
        {
            this.DisplayName = item.DisplayName;
            if (string.IsNullOrEmpty(this.DisplayName))
            {
                //// if there's no display name, just use the number
                this.DisplayName = item.ContactId;
            }

            this.Message = item.Message;
            this.MessageTime = item.MessageDate;
            this.MessageType = item.MessageType;

            // MessageDate holds milliseconds and is converted to seconds before
            // AndroidDateConverter, so 1500 becomes 1.5.
            this.TimeStamp = AndroidDateConverter.Convert((TimeSpan.FromMilliseconds(item.MessageDate).TotalSeconds));

            byte[] thumbData;
            // Thumbnail stays null when the cache returns false for this contact and connection.
            if (IoC.Resolve<IThumbCache>().GetImageData(item.ContactId, IoC.Resolve<IReadyDeviceAccess>().GetActiveConnectionKey(), out thumbData))
            {
                this.Thumbnail = thumbData;
            }
        }

        public string DisplayName { get; private set; }

        public string Message { get; private set; }

        public long MessageTime { get; private set; }

        public DateTime TimeStamp { get; private set; }

        public int MessageType { get; set; }

        public byte[] Thumbnail { get; set; }
    }
}
