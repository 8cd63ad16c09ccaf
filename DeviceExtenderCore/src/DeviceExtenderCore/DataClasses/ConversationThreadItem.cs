/*
 * Represents one conversation entry with its sender, message text, read state and thread ID. Parse
 * and ToJsonString map all nine properties to and from JSON.
 */
using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class ConversationThreadItem
    {
        public string Address { get; set; }
        /// <summary>
        /// MessageDate is a long taken as-is from JSON; no unit or epoch conversion happens here.
        /// </summary>
        public long MessageDate { get; set; }
        public string ContactId { get; set; }
        public string Message { get; set; }
        public int MessageType { get; set; }
        public int Read { get; set; }
        public int ThreadId { get; set; }
        public int UnreadCount { get; set; }
        public string DisplayName { get; set; }

        // Convenience member functions
        public static ConversationThreadItem Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ConversationThreadItem>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
