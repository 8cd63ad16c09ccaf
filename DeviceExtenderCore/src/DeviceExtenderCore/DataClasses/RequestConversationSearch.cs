/*
 * Wraps a search string in an object whose only job is serializing itself to JSON.
 */
using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class RequestConversationSearch
    {
        public string SearchString { get; set; }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
   }
}
