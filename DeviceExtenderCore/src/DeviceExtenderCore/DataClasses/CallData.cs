/*
 * Holds one call record as settable properties; CallHistoryList.Parse fills a list of these from
 * JSON.
 */
using System;

namespace DeviceExtenderCore.DataClasses
{
    public class CallData
    {
        public string Address { get; set; }
        public String ContactId { get; set; }
        public UInt64 CallTime { get; set; }
        public UInt64 Duration { get; set; }
        public int Type { get; set; }
        public int New { get; set; }
    }
}
