/*
 * Wraps native toolkit calls in managed types. The event argument classes carry a status, and for
 * connections a state, out to listener events. Resolver owns a native resolver handle from
 * construction until Dispose and hands service instances to the native resolve call.
 * ConnectionHandle destroys a native connection when it is released. ScopedSdkInstance checks the
 * driver version and initializes the SDK when constructed, and uninitializes it on Dispose or
 * finalization. Every native call returns an IapStatus, and any value other than NoError becomes
 * an IapStatusException, so callers see either success or an exception.
 */
using System;
using System.Text;
using System.Diagnostics.Contracts;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;

namespace Intel.ApplicationPairing
{
    // *************************
    //          Events
    // *************************

    /// <summary>Event arguments for the <see cref="Listener.OnStarted"/> and
    /// <see cref="Listener.OnStopped"/> events.</summary>
    /// <remarks>These events are raised by the listener after a successful or
    /// unsuccessful start or stop request. The parent object sender can be cast
    /// to a <see cref="Listener"/> object to get access to the listener's
    /// properties.</remarks>
    public class ListenerStartStopEventArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only this library creates these arguments. The private setter keeps the
        /// status fixed for every handler that receives the same instance.
        /// </summary>
        internal ListenerStartStopEventArgs(IapStatus status)
        {
            this.Status = status;
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status { get; private set; }

        /// <summary>
        /// Joins the runtime type name and the status, with each followed by ": ". The status is
        /// written by its enum name.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.GetType().ToString());
            sb.Append(": ");
            sb.Append(this.Status);
            sb.Append(": ");

            return sb.ToString();
        }
    }

    /// <summary>Event arguments for the <see cref="Connection.OnProgress"/> event.</summary>
    /// <remarks>These events are raised by the listener after a client requests
    /// an <see cref="ConnectionState.Open"/> or <see cref="ConnectionState.Closed"/>
    /// connection state transition.</remarks>
    /// <remarks>This event can be raised with an empty connection parameter to
    /// indicate a connection state transition failure.</remarks>
    public sealed class ConnectionProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are set only here, and the private setters keep them unchanged for handlers.
        /// </summary>
        internal ConnectionProgressEventArgs(IapStatus status, ConnectionState state)
        {
            this.Status = status;
            this.State = state;
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status { get; private set; }

        public ConnectionState State { get; private set; }

        /// <summary>
        /// Produces "type name: status: state", using the enum names of both values.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.GetType().ToString());
            sb.Append(": ");
            sb.Append(this.Status);
            sb.Append(": ");
            sb.Append(this.State);

            return sb.ToString();
        }
    }

    // *************************
    //       Client COM
    // *************************

    /// <summary>Resolves a service instance to a set of network paths where the
    /// service may be available.</summary>
    /// <example>The following code creates a resolver instance and resolves a
    /// service instance.
    /// <code>
    /// using(Resolver resolver = new Resolver()){
    ///     resolver.Resolve(serviceInstance);
    /// }
    /// </code></example>
    /// <seealso cref="ServiceInstance.Resolve"/>
    public sealed class Resolver : IDisposable
    {
        /// <summary>
        /// Valid from a successful constructor until Dispose sets it to null. Resolve checks it so
        /// that it cannot pass a released handle to native code.
        /// </summary>
        ResolverHandle _resolverHandle;

        /// <summary>Constructs a <see cref="ResolverHandle"/> and creates the
        /// underlying IAP Client SDK resolver instance</summary>
        public Resolver()
        {
            //Native call
            IapStatus status = NativeMethods.IapResolverCreate(out _resolverHandle);
            // The status is checked before the handle, so a native failure reaches the caller with
            // its own code rather than the generic NotInitialized below.
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            // NoError with no usable handle is still treated as failure. As a result, every
            // Resolver that is constructed holds a valid handle until it is disposed.
            if (null == _resolverHandle || _resolverHandle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.NotInitialized);
            }
        }

        /// <summary>Releases the native handle.If called indirectly through the
        /// <see cref="IDisposable"/> interface then the destructor is suppressed</summary>
        public void Dispose()
        {
            // Release runs first. Suppressing finalization afterwards skips a finalizer whose only
            // job is already done.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Releases all resources associated with the instance</summary>
        ~Resolver()
        {
            // Runs the same release path when Dispose was never called.
            Dispose(false);
        }

        /// <summary>Resolves a service instance to one or more network paths where
        /// the service may be available from this host.</summary>
        /// <param name="serviceInstance">the service instance to resolve</param>
        /// <remarks>any paths discovered prior to a call to Dispose wlll not be affected</remarks>
        /// <seealso cref="ServiceInstance.Resolve"/>
        public void Resolve(ServiceInstance serviceInstance)
        {
            // After Dispose the field is null, so a late call raises InvalidOperationException
            // instead of reaching native code.
            if (null == _resolverHandle || _resolverHandle.IsInvalid)
            {
                throw new InvalidOperationException("the resolver has been closed.");
            }
            if (serviceInstance == null)
            {
                throw new ArgumentNullException("serviceInstance");
            }
            // The instance's native pointer is passed on directly, so an invalid instance is
            // rejected before the native call.
            if (serviceInstance.IsInvalid)
            {
                throw new ArgumentException("the serviceInstance is invalid");
            }
            // The service instance is turned into its raw pointer through its explicit IntPtr
            // conversion. Nothing is returned; only a non-NoError status changes the outcome, by
            // throwing.
            IapStatus status = NativeMethods.IapResolverResolve(_resolverHandle, (IntPtr)serviceInstance);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>
        /// The Dispose and finalizer paths both close the handle and then null the field. Any
        /// repeated call therefore returns at the first check and never closes the handle twice.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (null == _resolverHandle || _resolverHandle.IsClosed)
            {
                return;
            }
            _resolverHandle.Close();
            _resolverHandle = null;
        }
    }

    /// <summary>Represents a client connection</summary>
    /// <seealso cref="Listener"/>
    public sealed class ConnectionHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle owned, so ReleaseHandle runs when it is closed or
        /// finalized.
        /// </summary>
        internal ConnectionHandle() : base(true) { }

        /// <summary>
        /// Takes ownership of a raw connection pointer. The connection is destroyed when this
        /// object releases it, so the pointer must not be destroyed elsewhere.
        /// </summary>
        internal ConnectionHandle(IntPtr handle) : base(true)
        {
            this.SetHandle(handle);
        }

        /// <summary>
        /// Returns false when native destroy reports a status other than NoError. This reports the
        /// failure to the runtime rather than throwing.
        /// </summary>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            //Native call
            IapStatus status = NativeMethods.IapConnectionDestroy(this.handle);

            return (IapStatus.NoError == status);
        }

        /// <summary>Gets the value of  the underlying handle for the connection</summary>
        /// <returns>The handle value</returns>
        public override string ToString()
        {
            // The result is never null: both branches always assign a formatted string.
            Contract.Ensures(Contract.Result<string>() != null);

            string result;

            // The format depends on pointer size. On 64-bit the handle is widened to Int64 and
            // printed in hex with at least 8 digits, so 0x1A2B prints as 00001A2B. On 32-bit it is
            // printed with at least 4 digits, so the same value prints as 1A2B.
            if (4 != IntPtr.Size)
            {
                result = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X8}", (Int64)handle);
            }
            else
            {
                result = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X4}", (Int32)handle);
            }

            return result;
        }
    }

    /// <summary>Represents a scoped usage of the IAP Client SDK.</summary>
    /// <remarks>This class ensures that all native resources are released
    /// when the object goes out of scope</remarks>
    /// <example>
    /// The following creates and uses a scoped entity:
    /// <code>
    /// using (ScopedSdkInstance sdk = new ScopedSdkInstance(1, 0)) {
    ///     // do work with the IAP resources
    /// }
    /// </code>
    /// where 1.0 is the current supported version number of the IAP Client SDK
    /// and indicates the version of the product's device driver package. Use the
    /// <see cref="ScopedSdkInstance.Version"/> property to get the build version of the SDK.
    /// </example>
    /// <seealso cref="Resolver"/>
    /// <seealso cref="ServiceInstance"/>
    public sealed class ScopedSdkInstance : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Instantiates this class and checks to see if the motherboard package
        /// supports the IAP Client SDK based on the reported version number.
        /// </summary>
        /// <param name="majorVersion">the expected major version of the driver,
        /// <paramref name="minorVersion"/></param>
        /// <param name="minorVersion">the expected minor version of the driver,
        /// <paramref name="majorVersion"/></param>
        public ScopedSdkInstance(Int32 majorVersion, Int32 minorVersion)
        {
            // The finalizer's Uninitialize belongs to a successful Initialize only, so it is
            // registered again once that has run.
            GC.SuppressFinalize(this);
            // 1. Ensure that the installed Intel product supports the installed version
            // of the SDK.
            SdkInstance.ThrowIfUnsupportedVersion(majorVersion, minorVersion);
            // Initialize runs only after the version check passes. A rejected driver therefore
            // throws before any SDK state exists. The Uninitialize in Dispose or the finalizer is
            // the counterpart of this call.
            SdkInstance.Initialize();
            GC.ReRegisterForFinalize(this);
        }

        /// <summary>
        /// Retrieves the underlying current version number of the IAP Client SDK.
        /// </summary>
        public static Int32 Version
        {
            // Static, so the SDK version can be read without constructing an instance or passing
            // the version check.
            get { return SdkInstance.Version; }
        }

        /// <summary>
        /// Releases all resources associated with the current IAP Client SDK instance.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose of the same instance does nothing, so one Initialize gets one
            // Uninitialize.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Uninitialize runs before finalization is suppressed, so the finalizer does not
            // uninitialize a second time for this instance.
            SdkInstance.Uninitialize();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor. Called when the object goes out of scope
        /// </summary>
        ~ScopedSdkInstance()
        {
            // Covers instances that are never disposed, so their Initialize still gets a matching
            // Uninitialize.
            SdkInstance.Uninitialize();
        }

        /// <summary>
        /// Enables or disables all activity of the Host that can be performed by a client
        /// application.
        /// </summary>
        /// <remarks>To resume host activity, call this method with <paramref name="enable"/>
        /// set to true.</remarks>
        /// <param name="enable">Set to true to enable the Host and allow service
        /// instances to be browsed and connected to, or False to disable all host
        /// activity</param>
        public static void EnableIapHost(bool enable)
        {
            //Native call
            IapStatus status = NativeMethods.IapHostEnable(enable);
            // Nothing confirms the new state on success. Read it back with IsIapHostEnabled if
            // needed.
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>
        /// Enables or disables all activity of the user that can be performed by a client
        /// application.
        /// </summary>
        /// <remarks>To resume user activity, call this method with <paramref name="enable"/>
        /// set to true.</remarks>
        /// <param name="enable">Set to true to enable the user and all of its instances
        /// to be browsed and connected to, or False to disable all user
        /// activity</param>
        /// <param name="userSid">The SID of the user to enable/disable</param>
        public static void EnableIapUser(bool enable, System.Security.Principal.SecurityIdentifier userSid)
        {
            // Checked before the native call because the SID's string form is read from it.
            if (userSid == null)
            {
                throw new ArgumentNullException("userSid");
            }

            // SecurityIdentifier.Value is the SID in its string form, such as S-1-5-18, and that
            // string is what the native call receives.
            IapStatus status = NativeMethods.IapUserEnable(enable, userSid.Value);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>
        /// Determines if the host is active. The host
        /// can be enabled or disabled using the method <see cref="EnableIapHost"/>.
        /// </summary>
        /// <returns>true if host is enabled, false otherwise</returns>
        public static bool IsIapHostEnabled()
        {
            // Native call
            bool result = false;
            // The native call fills result through ref. It starts as false and is returned only
            // when the status is NoError; any other status throws instead.
            IapStatus status = NativeMethods.IapHostIsEnabled(ref result);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return result;
        }

        /// <summary>
        /// Determines if a given user session is active. The user session
        /// can be enabled or disabled using the method <see cref="EnableIapUser"/>.
        /// </summary>
        /// <param name="userSid">the sid of the user to query</param>
        /// <returns>true if user is enabled, false otherwise</returns>
        public static bool IsIapUserEnabled(System.Security.Principal.SecurityIdentifier userSid)
        {
            if (userSid == null)
            {
                throw new ArgumentNullException("userSid");
            }
            // Native call
            bool result = false;
            // Same pattern as IsIapHostEnabled, scoped to one user by the SID's string form. With
            // a failing status no value is returned, only an IapStatusException.
            IapStatus status = NativeMethods.IapUserIsEnabled(ref result, userSid.Value);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            return result;
        }
    }
}
