/*
 * Owned native handles and the callback tables of the listener, browser and connection. Each
 * handle destroys its native object when it is released. Each subscription keeps a copy of the
 * callback table it handed to native code, so the delegates live as long as the subscription, and
 * keeps its parent handle so that ReleaseHandle can unsubscribe from it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;

namespace Intel.ApplicationPairing
{
    internal delegate void OnAdvertisedT(IapStatus status, IntPtr context);
    internal delegate void OnAdvertiseErrorT(IapStatus status, int error, IntPtr context);
    internal delegate void AuthUICloseNotifyT(IntPtr context);

    internal sealed class ListenerHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal ListenerHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            //Native call
            return (IapStatus.NoError == NativeMethods.IapListenerDestroy(this.handle));
        }
    }

    internal sealed class BrowserHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal BrowserHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            //Native call
            return (IapStatus.NoError == NativeMethods.IapBrowserDestroy(this.handle));
        }
    }

    internal sealed class DataStreamHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal DataStreamHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            //Native call
            return (IapStatus.NoError == NativeMethods.IapDataStreamDestroy(this.handle));
        }
    }

    internal sealed class AdvertiserHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal AdvertiserHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            //Native call
            return (IapStatus.NoError == NativeMethods.IapAdvertiserDestroy(this.handle));
        }
    }

    internal sealed class BrowserUIHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal BrowserUIHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            //Native call
            return (IapStatus.NoError == NativeMethods.IapBrowserUIDestroy(this.handle));
        }
    }

    internal sealed class BrowserUISearch : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The browser UI the search was added to; without it the search cannot be removed.
        /// </summary>
        private BrowserUIHandle _browserUIHandle;

        internal BrowserUISearch() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            if (null == _browserUIHandle || _browserUIHandle.IsInvalid || _browserUIHandle.IsClosed)
            {
                return false;
            }

            //Native call
            return (IapStatus.NoError == NativeMethods.IapBrowserUIRemoveSearch(_browserUIHandle, this.handle));
        }
    }

    internal sealed class AdvertiserRequest : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The advertiser the request was added to; without it the request cannot be removed.
        /// </summary>
        private AdvertiserHandle _advertiserHandle;

        internal AdvertiserRequest() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            if (null == _advertiserHandle || _advertiserHandle.IsInvalid || _advertiserHandle.IsClosed)
            {
                return false;
            }

            //Native call
            return (IapStatus.NoError == NativeMethods.IapAdvertiserRemoveRequest(_advertiserHandle, this.handle));
        }
    }

    internal sealed class ServiceInstanceSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The service instance subscribed to, needed to unsubscribe.
        /// </summary>
        private IntPtr _serviceInstance;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private PropertyEvents _eventInterface;

        internal ServiceInstanceSubscription() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            if (IntPtr.Zero == _serviceInstance)
            {
                return false;
            }

            //Native call
            return (IapStatus.NoError == NativeMethods.IapServiceInstanceUnsubscribe(_serviceInstance, this.handle));
        }
    }

    /// <summary>
    /// Passed by ref to the native subscribe call; the field order is the layout native code sees.
    /// </summary>
    internal struct ListenerEvents
    {
        internal OnStartedT OnStarted;
        internal OnStoppedT OnStopped;
        internal OnClientAddedT OnClientAdded;
        internal OnClientDroppedT OnClientDropped;
        internal OnListenerErrorT OnError;
        internal OnListenerProgressT OnProgress;
    }

    internal sealed class ListenerSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Parent handle needed to unsubscribe; set by Create.
        /// </summary>
        private ListenerHandle _listenerHandle;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private ListenerEvents _eventInterface;

        internal ListenerSubscription() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            if (null == _listenerHandle || _listenerHandle.IsInvalid || _listenerHandle.IsClosed)
            {
                return false;
            }

            //Native call
            return (IapStatus.NoError == NativeMethods.IapListenerUnsubscribe(_listenerHandle, this.handle));
        }

        internal static ListenerSubscription Create(ListenerHandle listenerHandle, ListenerEvents eventInterface, IntPtr context)
        {
            if (null == listenerHandle || listenerHandle.IsInvalid)
            {
                throw new ArgumentNullException("listenerHandle");
            }

            ListenerSubscription handle;

            //Native call
            IapStatus status = NativeMethods.IapListenerSubscribe(listenerHandle, ref eventInterface, context, out handle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == handle || handle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
            handle._eventInterface = eventInterface;
            handle._listenerHandle = listenerHandle;

            return handle;
        }
    }

    /// <summary>
    /// Passed by ref to the native subscribe call; the field order is the layout native code sees.
    /// </summary>
    internal struct BrowserEvents
    {
        internal OnServiceAddedT OnServiceAdded;
        internal OnServiceRemovedT OnServiceRemoved;
        internal OnServiceUpdatedT OnServiceUpdated;
        internal OnBrowseErrorT OnError;
    }

    internal sealed class BrowserSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Parent handle needed to unsubscribe; set by Create.
        /// </summary>
        private BrowserHandle _browserHandle;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private BrowserEvents _eventInterface;

        internal BrowserSubscription() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            if (null == _browserHandle || _browserHandle.IsInvalid || _browserHandle.IsClosed)
            {
                return false;
            }

            //Native call
            return (IapStatus.NoError == NativeMethods.IapBrowserUnsubscribe(_browserHandle, this.handle));
        }

        internal static BrowserSubscription Create(BrowserHandle browserHandle, BrowserEvents eventInterface, IntPtr context)
        {
            if (null == browserHandle || browserHandle.IsInvalid)
            {
                throw new ArgumentNullException("browserHandle");
            }

            BrowserSubscription handle;

            //Native call
            IapStatus status = NativeMethods.IapBrowserSubscribe(browserHandle, ref eventInterface, context, out handle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == handle || handle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
            handle._eventInterface = eventInterface;
            handle._browserHandle = browserHandle;

            return handle;
        }
    }

    /// <summary>
    /// Passed by ref to the native subscribe call; the field order is the layout native code sees.
    /// </summary>
    internal struct ConnectionEvents
    {
        internal OnConnectionCompleteT OnConnected;
        internal OnConnectionErrorT OnError;
        internal OnConnectionProgressT OnProgress;
        internal OnAuthorizationRequiredT OnAuthorizationRequired;
    }

    internal sealed class ConnectionSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Parent handle needed to unsubscribe; set by Create.
        /// </summary>
        private ConnectionHandle _connectionHandle;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private ConnectionEvents _eventInterface;

        internal ConnectionSubscription() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            if (null == _connectionHandle || _connectionHandle.IsInvalid || _connectionHandle.IsClosed)
            {
                return false;
            }

            //Native call
            return (IapStatus.NoError == NativeMethods.IapConnectionUnsubscribe(_connectionHandle, this.handle));
        }

        internal static ConnectionSubscription Create(ConnectionHandle connectionHandle, ConnectionEvents eventInterface, IntPtr context)
        {
            if (null == connectionHandle || connectionHandle.IsInvalid)
            {
                throw new ArgumentNullException("connectionHandle");
            }

            ConnectionSubscription handle;

            //Native call
            IapStatus status = NativeMethods.IapConnectionSubscribe(connectionHandle, ref eventInterface, context, out handle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == handle || handle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
            handle._eventInterface = eventInterface;
            handle._connectionHandle = connectionHandle;

            return handle;
        }
    }
}
