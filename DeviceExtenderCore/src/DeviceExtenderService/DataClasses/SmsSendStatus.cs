/*
 * Reports the send result for one request, pairing a uint RequestId with a SendStatus value, and
 * converts that pair to and from JSON.
 */
using Newtonsoft.Json;

namespace DeviceExtenderService.DataClasses
{
    public class SmsSendStatus
    {
        public uint RequestId { get; set; }
        public SendStatus SendStatus { get; set; }

        // Convenience member functions
        public static SmsSendStatus Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<SmsSendStatus>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
