/*
 * Holds one call-log entry built from device data: the number, the device key, the duration in
 * seconds turned into a TimeSpan, and the raw timestamp, which is converted to a DateTime on each
 * read.
 */
namespace PhoneExtender.Models
{
    using System;

    using DeviceExtenderCore.Helpers;

    using PhoneExtender.Interfaces;

    public class CallLogItem : ICallLogItem
    {
        public CallLogItem(string phoneNumber, string deviceKey, ulong callDuration, ulong callTimeStamp)
        {
            this.PhoneNumber = phoneNumber;
            this.DeviceKey = deviceKey;
            this.Duration = TimeSpan.FromSeconds(callDuration);
            this.TimeStampValue = callTimeStamp;
        }

        public string DeviceKey { get; private set; }

        /// <summary>
        /// The raw timestamp value identifying this call
        /// </summary>
        public ulong TimeStampValue { get; private set; }        
        public string PhoneNumber { get; private set; }
        /// <summary>
        /// ContactId and Type are left unset by the constructor; CallLogModel fills them right
        /// after creating the item.
        /// </summary>
        public string ContactId { get; set; }
        public TimeSpan Duration { get; private set; }
        public DateTime Timestamp
        {
            get
            {
                // The raw value is read as milliseconds and handed to AndroidDateConverter as
                // seconds, so 1500 becomes 1.5.
                return AndroidDateConverter.Convert(TimeSpan.FromMilliseconds(TimeStampValue).TotalSeconds);
            }
        }

        /// <summary>
        /// The type of call entry this is (incoming, outgoing, cancelled, missed, voicemail)
        /// </summary>
        public CallLogItemType Type { get; set; }
    }
}
