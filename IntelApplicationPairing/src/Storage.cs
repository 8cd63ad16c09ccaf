/*
 * The pairing store: stores, identities and service descriptions, each named by a moniker Guid
 * that the native library creates, and the saved pairings, read as one XML document and deleted by
 * id. Every call turns a failing status into an IapStatusException.
 */
using System;
using System.Text;

namespace Intel.ApplicationPairing
{
    /// <summary>Creates and checks the persistent objects of the pairing library.</summary>
    public static class Storage
    {
        /// <summary>Creates a store for an application and returns its moniker.</summary>
        public static Guid CreateStore(string appName, string iconPath, string localizedIconPath)
        {
            Guid storeId = Guid.Empty;
            //Native call
            IapStatus status = NativeMethods.IapStoreCreate(ref storeId, appName, iconPath, localizedIconPath);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return storeId;
        }

        /// <summary>Makes the store the current one; identities and service descriptions created
        /// afterwards belong to it.</summary>
        public static void SetStore(Guid storeId)
        {
            IapStatus status = NativeMethods.IapStoreSet(storeId);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>True when the store exists.</summary>
        public static bool IsValidStore(Guid storeId)
        {
            bool isValid = false;
            IapStatus status = NativeMethods.IapStoreIsValid(storeId, ref isValid);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return isValid;
        }

        /// <summary>Creates an identity in the current store and returns its moniker.</summary>
        public static Guid CreateIdentity()
        {
            Guid identityMoniker = Guid.Empty;
            IapStatus status = NativeMethods.IapIdentityCreate(ref identityMoniker);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return identityMoniker;
        }

        /// <summary>True when the identity exists.</summary>
        public static bool IsValidIdentity(Guid identityMoniker)
        {
            bool isValid = false;
            IapStatus status = NativeMethods.IapIdentityIsValid(identityMoniker, ref isValid);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return isValid;
        }

        /// <summary>Creates a service description (a port of 0 lets the system choose one) and
        /// returns its moniker.</summary>
        public static Guid CreateServiceDescription(string serviceType, string serviceName, int port, int maxConnections)
        {
            Guid serviceDescriptionMoniker = Guid.Empty;
            IapStatus status = NativeMethods.IapServiceDescriptionCreate(serviceType, serviceName, port, maxConnections, ref serviceDescriptionMoniker);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return serviceDescriptionMoniker;
        }

        /// <summary>True when the service description exists.</summary>
        public static bool IsValidServiceDescription(Guid serviceDescriptionMoniker)
        {
            bool isValid = false;
            IapStatus status = NativeMethods.IapServiceDescriptionIsValid(serviceDescriptionMoniker, ref isValid);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return isValid;
        }

        /// <summary>Reads every saved pairing as an XML document
        /// (Usernames/Username/Pairings/Pairing).</summary>
        public static string ReadAllPairings()
        {
            // The first call, without a buffer, asks for the size. The size can grow between two
            // calls, so the read repeats until the buffer was large enough.
            int size = 0;
            StringBuilder xmlPairings = null;
            while (true)
            {
                int capacity = size;
                IapStatus status = NativeMethods.IapPairingReadAll(xmlPairings, ref size);
                if (IapStatus.NoError != status)
                {
                    throw new IapStatusException(status);
                }
                if (null != xmlPairings && size <= capacity)
                {
                    return xmlPairings.ToString();
                }
                xmlPairings = new StringBuilder(size);
            }
        }

        /// <summary>Deletes the pairing with the given id.</summary>
        public static void DeletePairing(string pairingId)
        {
            IapStatus status = NativeMethods.IapPairingDelete(pairingId);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }
    }
}
