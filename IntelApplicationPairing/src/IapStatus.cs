/*
 * The status every native call returns, and the exception the wrappers raise for any status other
 * than NoError.
 */
using System;

namespace Intel.ApplicationPairing
{
    /// <summary>Status code returned by the native pairing library.</summary>
    public enum IapStatus : int
    {
        /// <summary>The call succeeded.</summary>
        NoError = 0,

        /// <summary>The call failed inside the library.</summary>
        Internal = 1,

        /// <summary>The SDK or the object used was not initialized.</summary>
        NotInitialized = 2,

        /// <summary>The requested version is not supported by the installed library.</summary>
        Incompatible = 3,

        /// <summary>The requested operation or method is not supported.</summary>
        NotSupported = 4,

        /// <summary>The discovery service is not running.</summary>
        BonjourNotRunning = 5,

        /// <summary>Host activity has been disabled.</summary>
        Service_Disabled = 6,
    }

    /// <summary>Raised when a native call returns a status other than
    /// <see cref="IapStatus.NoError"/>.</summary>
    public class IapStatusException : Exception
    {
        /// <summary>
        /// Carries the failing status; the message names it.
        /// </summary>
        public IapStatusException(IapStatus status)
            : base("Application pairing call failed: " + status)
        {
            this.Status = status;
        }

        /// <summary>The status returned by the native call.</summary>
        public IapStatus Status { get; private set; }
    }
}
