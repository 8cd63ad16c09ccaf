namespace PhoneExtender.Interfaces
{
    using System;

    /// <summary>
    /// One call log entry of a device
    /// </summary>
    public interface ICallLogItem
    {
        /// <summary>
        /// Unique key of the device the call was made on
        /// </summary>
        string DeviceKey { get; }

        /// <summary>
        /// Phone number of the other party
        /// </summary>
        string PhoneNumber { get; }

        /// <summary>
        /// Contact id of the other party, if known
        /// </summary>
        string ContactId { get; }

        /// <summary>
        /// Length of the call
        /// </summary>
        TimeSpan Duration { get; }

        /// <summary>
        /// When the call took place
        /// </summary>
        DateTime Timestamp { get; }

        /// <summary>
        /// The type of call entry
        /// </summary>
        CallLogItemType Type { get; }
    }
}
