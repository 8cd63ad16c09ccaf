/*
 * Carries signal strength and battery readings as three ints that Parse reads from JSON and
 * ToJsonString writes back; fields absent from the JSON stay 0.
 */
using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class DeviceStatus
    {
        public int SignalStrength { get; set; }
        public int BatteryLevel { get; set; }
        public int BatteryStatus { get; set; }

        // Convenience member functions
        public static DeviceStatus Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<DeviceStatus>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
