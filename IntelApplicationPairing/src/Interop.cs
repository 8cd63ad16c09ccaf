/*
 * Defines the handle and callback-table types that sit between the managed wrappers and the native
 * calls. The event structs bundle delegates that are passed by ref to the native subscribe calls.
 * Each subscription handle stores a copy of the struct so the delegates stay referenced for as
 * long as the subscription lives. It also keeps its parent browser or advertiser handle so that
 * ReleaseHandle can unsubscribe from that parent. ResolverHandle destroys its native resolver on
 * release, and ListenerClientDroppedEventArgs carries a status and a connection that Code
 * Contracts require to be non-null.
 */
using System;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace Intel.ApplicationPairing
{
    /// <summary>
    /// This struct is passed by ref to the native subscribe call, so the order of its fields is the
    /// layout native code sees.
    /// </summary>
    internal struct BrowserUIEvents
    {
        internal OnBrowseUIErrorT OnError;
        internal OnBrowseUICanceledT OnCanceled;
        internal OnBrowseUIServiceSelectedT OnServiceSelected;

        public override int GetHashCode()
        {
            // Hashing requires all three delegates to be set. A struct with any null delegate
            // throws InvalidOperationException here instead of returning a value.
            if (OnError == null || OnCanceled == null || OnServiceSelected == null)
            {
                throw new InvalidOperationException("event interface contains a null delegate");
            }

            // XOR of the three delegate hashes. Structs that compare equal hash equally because
            // delegate equality and delegate hashing agree.
            return OnError.GetHashCode() ^ OnCanceled.GetHashCode() ^ OnServiceSelected.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Exact type check, so a boxed value of any other type returns false instead of
            // failing on the cast.
            if (null == obj || obj.GetType() != typeof(BrowserUIEvents))
            {
                return false;
            }

            return Equals((BrowserUIEvents)obj);
        }

        public bool Equals(BrowserUIEvents other)
        {
            if (OnError == null || OnCanceled == null || OnServiceSelected == null)
            {
                throw new InvalidOperationException("event interface contains a null delegate");
            }

            // Delegate equality compares target and method, so two structs built from the same
            // methods on the same objects are equal. The null check covers only this instance's
            // delegates.
            return (OnError == other.OnError && OnCanceled == other.OnCanceled && OnServiceSelected == other.OnServiceSelected);
        }

        public static bool operator ==(BrowserUIEvents x, BrowserUIEvents y)
        {
            // Both operators go through Equals, so they throw when the left operand has a null
            // delegate.
            return x.Equals(y);
        }

        public static bool operator !=(BrowserUIEvents x, BrowserUIEvents y)
        {
            return !x.Equals(y);
        }
    };

    internal sealed class BrowserUISubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Parent handle needed to unsubscribe. It is set by Create, and if it is missing or
        /// already closed, ReleaseHandle returns false without calling native code.
        /// </summary>
        private BrowserUIHandle _browserUIHandle;

        /// <summary>
        /// Holds the delegates handed to native code so they are not collected while the
        /// subscription exists.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private BrowserUIEvents _eventInterface;

        internal BrowserUISubscription() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // A parent browser UI handle that is closed first makes unsubscribing impossible.
            // Subscriptions should therefore be released before their parent.
            if (null == _browserUIHandle || _browserUIHandle.IsInvalid || _browserUIHandle.IsClosed)
            {
                return false;
            }

            //Native call
            IapStatus status = NativeMethods.IapBrowserUIUnsubscribe(_browserUIHandle, this.handle);

            return (IapStatus.NoError == status);
        }

        public static BrowserUISubscription Create(BrowserUIHandle browserUIHandle,
            OnBrowseUIErrorT onError,
            OnBrowseUICanceledT onCanceled,
            OnBrowseUIServiceSelectedT onServiceSelected,
            IntPtr context)
        {
            // An invalid handle is reported as ArgumentNullException under the parameter name
            // browserUIHandle, just like a null one.
            if (null == browserUIHandle || browserUIHandle.IsInvalid)
            {
                throw new ArgumentNullException("browserUIHandle");
            }
            if (null == onError)
            {
                throw new ArgumentNullException("onError");
            }
            if (null == onCanceled)
            {
                throw new ArgumentNullException("onBrowseUICancel");
            }
            if (null == onServiceSelected)
            {
                throw new ArgumentNullException("onBrowseUIServiceSelected");
            }
            // Marks the checks above as the Code Contracts precondition block for this method.
            Contract.EndContractBlock();

            BrowserUIEvents eventInterface = new BrowserUIEvents()
            {
                OnError = onError,
                OnCanceled = onCanceled,
                OnServiceSelected = onServiceSelected
            };

            BrowserUISubscription handle;

            //Native call
            IapStatus status = NativeMethods.IapBrowserUISubscribe(browserUIHandle, ref eventInterface, context, out handle);
            // The native status is checked before the returned handle, so a success code paired
            // with an invalid handle becomes an Internal error.
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == handle || handle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
            // Fields are set only after both checks pass, so every subscription returned holds its
            // delegates and its parent handle.
            handle._eventInterface = eventInterface;
            handle._browserUIHandle = browserUIHandle;

            return handle;
        }
    }

    internal struct AdvertiserEvents
    {
        internal OnAdvertiseErrorT OnError;
        internal OnAdvertisedT OnAdvertised;

        public override int GetHashCode()
        {
            // Unlike BrowserUIEvents, null delegates are allowed here and each one hashes as 0.
            // With both delegates null, the hash is 0.
            int h1 = OnAdvertised != null ? OnAdvertised.GetHashCode() : 0;
            int h2 = OnError != null ? OnError.GetHashCode() : 0;
            return h1 ^ h2;
        }

        public override bool Equals(object obj)
        {
            // Returns false for null or any other type. Otherwise it compares the fields through
            // the typed overload.
            return (null != obj && obj.GetType() == typeof(AdvertiserEvents))
                ? Equals((AdvertiserEvents)obj) : false;
        }

        public bool Equals(AdvertiserEvents other)
        {
            return (OnAdvertised == other.OnAdvertised && OnError == other.OnError);
        }

        public static bool operator ==(AdvertiserEvents x, AdvertiserEvents y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(AdvertiserEvents x, AdvertiserEvents y)
        {
            return !x.Equals(y);
        }
    };

    internal class AdvertiserSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Parent advertiser handle used by ReleaseHandle to unsubscribe. It is set by Create after
        /// the native subscribe succeeds.
        /// </summary>
        private AdvertiserHandle _advertiserHandle;

        /// <summary>
        /// Keeps the advertised and error delegates referenced while native code may call them.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private AdvertiserEvents _eventInterface;

        /// <summary>
        /// Private, so instances are produced only by the native subscribe call filling the out
        /// parameter in Create.
        /// </summary>
        private AdvertiserSubscription() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // Returns false without unsubscribing when the parent advertiser handle is missing,
            // invalid or already closed.
            if (null == _advertiserHandle || _advertiserHandle.IsInvalid || _advertiserHandle.IsClosed)
            {
                return false;
            }

            //Native call
            IapStatus status = NativeMethods.IapAdvertiserUnsubscribe(_advertiserHandle, this.handle);

            return (IapStatus.NoError == status);
        }

        internal static AdvertiserSubscription Create(
            AdvertiserHandle advertiserHandle,
            OnAdvertisedT onAdvertised,
            OnAdvertiseErrorT onError,
            IntPtr context)
        {
            // Only the parent handle is validated here. The delegates are placed in the struct as
            // given.
            if (null == advertiserHandle || advertiserHandle.IsInvalid)
            {
                throw new ArgumentNullException("advertiserHandle");
            }

            AdvertiserEvents advertiserEvents = new AdvertiserEvents()
            {
                OnAdvertised = onAdvertised,
                OnError = onError
            };

            AdvertiserSubscription handle;

            //Native call
            IapStatus status = NativeMethods.IapAdvertiserSubscribe(advertiserHandle, ref advertiserEvents, context, out handle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == handle)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
            // Fields are assigned only after the status and null checks, so a failed subscribe
            // leaves no returned object.
            handle._advertiserHandle = advertiserHandle;
            handle._eventInterface = advertiserEvents;

            return handle;
        }
    }

    // *************************
    //       Client COM
    // *************************

    internal class ResolverHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle owned, so the native resolver is destroyed when the handle
        /// is closed or finalized.
        /// </summary>
        internal ResolverHandle() : base(true) { }

        /// <summary>
        /// Release succeeds only when native destroy returns NoError. Resolver.Dispose reaches this
        /// through Close.
        /// </summary>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            //Native call
            return (IapStatus.NoError == NativeMethods.IapResolverDestroy(this.handle));
        }
    }

    #region Client OperationEvents

    /// <summary>Event arguments for the <see cref="Listener.OnClientDropped"/> event.</summary>
    /// <remarks>These events are raised by the listener after a client requests
    /// an <see cref="ConnectionState.Open"/> or <see cref="ConnectionState.Closed"/>
    /// connection state transition.</remarks>
    public class ListenerClientDroppedEventArgs : EventArgs
    {
        /// <summary>
        /// The object invariant below requires this field to be non-null.
        /// </summary>
        private ConnectionHandle _clientSession;
        private IapStatus _status;

        internal ListenerClientDroppedEventArgs(IapStatus status, ConnectionHandle connection)
        {
            this.Status = status;
            this.Connection = connection;
        }

        /// <summary>The handle of the associated connection</summary>
        /// <remarks>This object handle can be used to post completion results</remarks>
        public ConnectionHandle Connection
        {
            get
            {
                // Promises a non-null result, which the invariant on the backing field supports.
                Contract.Ensures(null != Contract.Result<ConnectionHandle>());

                return _clientSession;
            }
            private set
            {
                // Precondition: a connection must always be supplied, which keeps the invariant
                // true after the setter.
                Contract.Requires(null != value);
                _clientSession = value;
            }
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status
        {
            get
            {
                return _status;
            }
            private set
            {
                _status = value;
            }
        }

        /// <summary>
        /// Relies on Connection being non-null, since the connection's ToString is called without a
        /// check.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.GetType().ToString());
            sb.Append(": ");
            sb.Append(this.Status);
            sb.Append(": ");
            // Appends the handle in hex as formatted by ConnectionHandle.ToString.
            sb.Append(this.Connection.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Code Contracts checks this invariant when runtime contract checking is enabled.
        /// </summary>
        [ContractInvariantMethod]
        private void ObjectInvariant()
        {
            Contract.Invariant(null != _clientSession);
        }
    }

    #endregion
}
