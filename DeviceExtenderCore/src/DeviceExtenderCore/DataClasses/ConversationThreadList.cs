/*
 * Groups ConversationThreadItem entries for one contact together with its display name and a
 * cutoff, parsed from and serialized to JSON.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class ConversationThreadList
    {
        public List<ConversationThreadItem> Threads { get; set; }
        public string ContactId { get; set; }
        /// <summary>
        /// MessagesAfter is typed as a string here, unlike the long in RequestConversationThread.
        /// </summary>
        public string MessagesAfter { get; set; }
        public string DisplayName { get; set; }

        // Convenience member functions
        public static ConversationThreadList Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ConversationThreadList>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
