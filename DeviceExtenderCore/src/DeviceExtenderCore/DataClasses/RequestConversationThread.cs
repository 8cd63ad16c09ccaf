/*
 * Builds a conversation-thread request for one contact, with a time cutoff and an offset,
 * serialized to JSON on demand.
 */
using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class RequestConversationThread
    {
        public string ContactId { get; set; }
        public long MessagesAfter { get; set; }
        public long MessageOffset { get; set; }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
	}
}
