/*
 * Identifies a device by key, display name, integer version and phone number, and converts to and
 * from JSON; a missing Version field parses as 0.
 */
using Newtonsoft.Json;

namespace DeviceExtenderService.DataClasses
{
    public class DeviceInfo
    {
        public string DeviceKey { get; set; }
        public string DisplayName { get; set; }
        public int Version { get; set; }
        public string PhoneNumber { get; set; }

        // Convenience member functions
        public static DeviceInfo Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<DeviceInfo>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
