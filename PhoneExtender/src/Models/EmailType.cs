namespace PhoneExtender.Models
{
    /// <summary>
    /// Type of a contact's email address, as the device's contacts number it
    /// </summary>
    public enum EmailType
    {
        /// <summary>
        /// Home address
        /// </summary>
        Home = 1,

        /// <summary>
        /// Work address
        /// </summary>
        Work = 2,

        /// <summary>
        /// Other address
        /// </summary>
        Other = 3,

        /// <summary>
        /// Mobile address
        /// </summary>
        Mobile = 4,
    }
}
