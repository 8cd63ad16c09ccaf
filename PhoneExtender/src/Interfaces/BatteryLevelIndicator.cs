namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// How the battery level of the device is shown
    /// </summary>
    public enum BatteryLevelIndicator
    {
        /// <summary>
        /// Normal level
        /// </summary>
        Green,

        /// <summary>
        /// Fully charged
        /// </summary>
        Full,

        /// <summary>
        /// Low level
        /// </summary>
        Yellow,

        /// <summary>
        /// Critical level
        /// </summary>
        Red,
    }
}
