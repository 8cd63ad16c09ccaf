/*
 * Process-wide SDK calls: initialize, uninitialize, the library version and the version check that
 * ScopedSdkInstance runs before initializing.
 */
using System;

namespace Intel.ApplicationPairing
{
    /// <summary>Initializes and uninitializes the IAP Client SDK for the process.</summary>
    public static class SdkInstance
    {
        /// <summary>Initializes the SDK; every call needs a matching <see cref="Uninitialize"/>.</summary>
        public static void Initialize()
        {
            //Native call
            IapStatus status = NativeMethods.IapInitialize();
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>Uninitializes the SDK once for each earlier <see cref="Initialize"/>.</summary>
        public static void Uninitialize()
        {
            //Native call
            IapStatus status = NativeMethods.IapUninitialize();
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>The version of the native library: the major version in the high 16 bits,
        /// the minor version in the low 16 bits.</summary>
        public static Int32 Version
        {
            get { return NativeMethods.IapVersion(); }
        }

        /// <summary>
        /// Throws an <see cref="IapStatusException"/> (normally <see cref="IapStatus.Incompatible"/>)
        /// when the native library does not support the given version.
        /// </summary>
        public static void ThrowIfUnsupportedVersion(Int32 majorVersion, Int32 minorVersion)
        {
            // The version travels in the same form that Version reports.
            IapStatus status = NativeMethods.IapVersionIsSupported((majorVersion << 16) | (minorVersion & 0xFFFF));
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }
    }
}
