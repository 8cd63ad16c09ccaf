/*
 * Same shape as RequestMapPacket: one address serialized to JSON, here for navigation.
 */
using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class RequestNavigationPacket
    {
        public string Address { get; set; }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
   }
}
