using Newtonsoft.Json;

namespace DeviceExtenderService.DataClasses
{
    public class NotifySmsMessage
    {
        public string TargetId { get; set; }            // Target ID for delivery
        public string TargetAddress { get; set; }       // Target address for delivery
        public string SenderId { get; set; }            // Sender ID
        public string SenderAddress { get; set; }       // Sender address
        public string SenderDisplayName { get; set; }   // Sender Display Name
        public string MessageTime { get; set; }         // Message time
        public string MessageId { get; set; }           // Message ID
        public string MessageContent { get; set; }      // Message Content
        public uint RequestCode { get; set; }           // Request code

        // Convenience member functions
        public static NotifySmsMessage Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<NotifySmsMessage>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
