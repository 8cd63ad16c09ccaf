/*
 * Describes one contact lookup result: its ID, display name, and both raw and formatted phone
 * number. Its JSON parse and serialize helpers round-trip all four strings.
 */
using Newtonsoft.Json;

namespace DeviceExtenderService.DataClasses
{
    public class ContactQuery
    {
        public string ContactId { get; set; }
        public string DisplayName { get; set; }
        public string PhoneNumber { get; set; }
        public string FormattedNumber { get; set; }

        // Convenience member functions
        public static ContactQuery Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ContactQuery>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
