namespace PhoneExtender.Models
{
    /// <summary>
    /// Type of a contact's phone number, as the device's contacts number it
    /// </summary>
    public enum PhoneType
    {
        /// <summary>
        /// Home number
        /// </summary>
        Home = 1,

        /// <summary>
        /// Mobile number
        /// </summary>
        Mobile = 2,

        /// <summary>
        /// Work number
        /// </summary>
        Work = 3,

        /// <summary>
        /// Other number
        /// </summary>
        Other = 7,
    }
}
