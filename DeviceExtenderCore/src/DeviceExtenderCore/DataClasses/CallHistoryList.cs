/*
 * Parse turns a JSON string into a call-history batch, filling CallList with CallData items and
 * copying the InitialRequest flag.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class CallHistoryList
    {
        public bool InitialRequest { get; set; }
        public List<CallData> CallList { get; set; }

        // Convenience member functions
        public static CallHistoryList Parse(string jsonString)
        {
            return JsonConvert.DeserializeObject<CallHistoryList>(jsonString);
        }
    }
}
