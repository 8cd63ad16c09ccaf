/*
 * Describes a proposed edit to one contact row, holding its current and proposed values, and
 * converts it to and from JSON.
 */
using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class UpdateContact
    {
        public string RowId { get; set; }
        /// <summary>
        /// Command and Field stay raw ints; no mapping to named values happens here.
        /// </summary>
        public int Command { get; set; }
        public int Field { get; set; }
        public string CurrentValue { get; set; }
        public string ProposedValue { get; set; }

        // Convenience member functions
        public static UpdateContact Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<UpdateContact>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
