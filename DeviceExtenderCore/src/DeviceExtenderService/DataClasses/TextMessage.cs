namespace DeviceExtenderService.DataClasses
{
    public class TextMessage
    {
        public string SendToAddress { get; set; }        // Message received on this phone
        public string ReceivedFromAddress { get; set; }  // Message received from this phone
        public string DisplayText { get; set; }          // Display Text
        public string ReceivedFromContactId { get; set; }// Contact ID of device for received message
        public string ReceivedFromDisplayName { get; set; } // Received message Display Name
        public string ContactThumbnailData { get; set; } // Received from Contact Thumbnail
    }
}
