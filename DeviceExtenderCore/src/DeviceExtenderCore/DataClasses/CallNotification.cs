/*
 * Parses a call-state notification from JSON and exposes its raw numeric NotificationType as a
 * CallNotificationType value. Parse and ToJsonString round-trip the same four properties.
 */
using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class CallNotification
    {
        public string SenderAddress { get; set; }
        public string SenderId { get; set; }
        public string SenderDisplayName { get; set; }
        public int NotificationType { get; set; }


        // Convenience member functions
        public static CallNotification Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<CallNotification>(jsonString);
        }

        /// <summary>
        /// Maps the raw code as 1 to Idle, 2 to Ringing and 3 to OffHook. Any other value,
        /// including 0 when the JSON omitted the field, gives None. For example,
        /// {"NotificationType":3} yields OffHook.
        /// </summary>
        public CallNotificationType GetParsedNotificationType()
        {
            switch(NotificationType)
            {
                case 1:
                    return CallNotificationType.Idle;
                case 2:
                    return CallNotificationType.Ringing;
                case 3:
                    return CallNotificationType.OffHook;
                default:
                    return CallNotificationType.None;
            }
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
