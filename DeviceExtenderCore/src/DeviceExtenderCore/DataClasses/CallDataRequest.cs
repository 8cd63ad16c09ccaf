/*
 * Carries a call-history request, and ConvertToJson turns its two public properties into a JSON
 * string.
 */
using System;

using Newtonsoft.Json;

namespace DeviceExtenderCore.DataClasses
{
    public class CallDataRequest
    {
        public UInt64 AllCallsAfter { get; set; }
        public bool InitialRequest { get; set; }

        // Convenience member functions
        public string ConvertToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
