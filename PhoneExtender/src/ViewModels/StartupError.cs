namespace PhoneExtender.ViewModels
{
    /// <summary>
    /// The reason the application could not start, shown by the startup error window.
    /// </summary>
    public enum StartupError
    {
        /// <summary>
        /// The error is not known
        /// </summary>
        Unknown,

        /// <summary>
        /// The processor is not supported by the pairing library
        /// </summary>
        IncompatibleCpu,

        /// <summary>
        /// The discovery service is not running
        /// </summary>
        BonjourNotRunning,

        /// <summary>
        /// The pairing library is disabled on this machine
        /// </summary>
        Disabled
    }
}
