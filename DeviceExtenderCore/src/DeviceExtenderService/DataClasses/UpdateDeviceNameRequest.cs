/*
 * Carries a new display name for the device as a one-property object that Parse reads from JSON
 * and ToJsonString writes back.
 */
using Newtonsoft.Json;

namespace DeviceExtenderService.DataClasses
{
    public class UpdateDeviceNameRequest
    {
        public string DisplayName { get; set; }

        // Convenience member functions
        public static UpdateDeviceNameRequest Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<UpdateDeviceNameRequest>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
