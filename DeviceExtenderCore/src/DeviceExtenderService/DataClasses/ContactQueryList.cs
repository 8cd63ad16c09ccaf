/*
 * Batches ContactQuery entries under a single RequestCode, parsed from and serialized to JSON. A
 * RequestCode that is negative or exceeds the uint range makes Parse throw.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace DeviceExtenderService.DataClasses
{
    public class ContactQueryList
    {
        public List<ContactQuery> QueryList { get; set; }
        public uint RequestCode { get; set; }

        // Convenience member functions
        public static ContactQueryList Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<ContactQueryList>(jsonString);
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
