/*
 * One connection between a client and a listener. The client builds it from an identity and a
 * browsed service instance, which connects to the service; the listener side wraps the handle
 * that Listener.OnClientAdded gave out. Pair starts the pairing: OnAuthorizationRequired asks the
 * owner to attach an AuthorizationListener, AuthorizationCommands answers the request, and
 * OnConnected or OnError ends it. After OnConnected, GetStream gives the data stream.
 */
using System;
using System.Text;

namespace Intel.ApplicationPairing
{
    /// <summary>Event arguments for <see cref="Connection.OnConnected"/> and
    /// <see cref="Connection.OnError"/>.</summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        internal ConnectionStatusEventArgs(IapStatus status, int error)
        {
            this.Status = status;
            this.Error = error;
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status { get; private set; }

        /// <summary>The error code; 0 when there was none</summary>
        public int Error { get; private set; }
    }

    /// <summary>A connection to a service, or from a client of a listener.</summary>
    public sealed class Connection
    {
        private ConnectionHandle _connectionHandle;

        /// <summary>
        /// Holds the callbacks handed to native code for as long as the connection lives.
        /// </summary>
        private ConnectionSubscription _subscription;

        private AuthorizationCommands _authorizationCommands;

        /// <summary>
        /// Keeps the delegates handed to native code for the attached listener alive while native
        /// code may call them.
        /// </summary>
        private AuthorizationListener _authorizationListener;

        /// <summary>Connects to a browsed service instance, pairing as the given
        /// identity.</summary>
        public Connection(Guid identityMoniker, ServiceInstance serviceInstance)
        {
            if (null == serviceInstance)
            {
                throw new ArgumentNullException("serviceInstance");
            }
            if (serviceInstance.IsInvalid)
            {
                throw new ArgumentException("the serviceInstance is invalid");
            }

            ConnectionHandle connectionHandle;

            //Native call
            IapStatus status = NativeMethods.IapConnectionCreate(identityMoniker, (IntPtr)serviceInstance, out connectionHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            this.Initialize(connectionHandle);
        }

        /// <summary>Wraps a connection given out by <see cref="Listener.OnClientAdded"/>.</summary>
        public Connection(ConnectionHandle connectionHandle)
        {
            this.Initialize(connectionHandle);
        }

        public event EventHandler<EventArgs> OnAuthorizationRequired;

        public event EventHandler<ConnectionStatusEventArgs> OnConnected;

        public event EventHandler<ConnectionStatusEventArgs> OnError;

        public event EventHandler<ConnectionProgressEventArgs> OnProgress;

        /// <summary>The native connection handle</summary>
        public ConnectionHandle ConnectionHandle
        {
            get { return _connectionHandle; }
        }

        /// <summary>The commands that answer a pairing request on this connection</summary>
        public AuthorizationCommands AuthorizationCommands
        {
            get { return _authorizationCommands; }
        }

        /// <summary>Attaches the callbacks raised while pairing, or detaches them with
        /// null.</summary>
        public void SetAuthorizationListener(AuthorizationListener authorizationListener)
        {
            // Native code gets a copy whose slots run the caller's callbacks through
            // Callbacks.Invoke, so that an exception in one cannot unwind into native frames.
            AuthorizationListener guarded = null;
            if (null != authorizationListener)
            {
                AuthorizationListener l = authorizationListener;
                guarded = new AuthorizationListener()
                {
                    OnVisualPending = null == l.OnVisualPending ? null : new OnVisualPendingT(d => Callbacks.Invoke(() => l.OnVisualPending(d))),
                    OnVisual = null == l.OnVisual ? null : new OnVisualT(d => Callbacks.Invoke(() => l.OnVisual(d))),
                    OnPasscodeDisplayPending = null == l.OnPasscodeDisplayPending ? null : new OnPasscodeDisplayPendingT(p => Callbacks.Invoke(() => l.OnPasscodeDisplayPending(p))),
                    OnPasscodeDisplay = null == l.OnPasscodeDisplay ? null : new OnPasscodeDisplayT(p => Callbacks.Invoke(() => l.OnPasscodeDisplay(p))),
                    OnPasscodeEntryPending = null == l.OnPasscodeEntryPending ? null : new OnPasscodeEntryPendingT(c => Callbacks.Invoke(() => l.OnPasscodeEntryPending(c))),
                    OnPasscodeEntry = null == l.OnPasscodeEntry ? null : new OnPasscodeEntryT((a, m) => Callbacks.Invoke(() => l.OnPasscodeEntry(a, m))),
                    OnLogin = null == l.OnLogin ? null : new OnLoginT((u, a, m, r) => Callbacks.Invoke(() => l.OnLogin(u, a, m, r))),
                    OnSuccess = null == l.OnSuccess ? null : new OnSuccessT(() => Callbacks.Invoke(() => l.OnSuccess())),
                    OnFailed = null == l.OnFailed ? null : new OnFailedT(e => Callbacks.Invoke(() => l.OnFailed(e))),
                    OnDenied = null == l.OnDenied ? null : new OnDeniedT(() => Callbacks.Invoke(() => l.OnDenied())),
                    OnCanceled = null == l.OnCanceled ? null : new OnCanceledT(() => Callbacks.Invoke(() => l.OnCanceled()))
                };
            }

            //Native call
            IapStatus status = NativeMethods.IapConnectionSetAuthorizationListener(_connectionHandle, guarded);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            // Detaching keeps the last listener referenced: a native thread may be about to call
            // a slot it read just before.
            _authorizationListener = guarded ?? _authorizationListener;
        }

        /// <summary>Sets the pairing methods this side accepts.</summary>
        public void SetPairingMethods(PairingMethod[] methods)
        {
            if (null == methods)
            {
                throw new ArgumentNullException("methods");
            }

            //Native call
            IapStatus status = NativeMethods.IapConnectionSetPairingMethods(_connectionHandle, methods, methods.Length);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>Starts pairing; the outcome arrives through the events.</summary>
        public void Pair()
        {
            //Native call
            IapStatus status = NativeMethods.IapConnectionPair(_connectionHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>Closes the connection; a blocked read returns 0 and no event is raised
        /// afterwards.</summary>
        public void Close()
        {
            //Native call
            IapStatus status = NativeMethods.IapConnectionClose(_connectionHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>The data stream of a connected connection.</summary>
        public DataStream GetStream()
        {
            DataStreamHandle dataStreamHandle;

            //Native call
            IapStatus status = NativeMethods.IapConnectionGetStream(_connectionHandle, out dataStreamHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == dataStreamHandle || dataStreamHandle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
            return new DataStream(dataStreamHandle);
        }

        /// <summary>
        /// Shared by both constructors: subscribes to the connection's events and fetches its
        /// authorization commands.
        /// </summary>
        private void Initialize(ConnectionHandle connectionHandle)
        {
            if (null == connectionHandle || connectionHandle.IsInvalid)
            {
                throw new ArgumentNullException("connectionHandle");
            }
            _connectionHandle = connectionHandle;

            _subscription = ConnectionSubscription.Create(_connectionHandle, new ConnectionEvents()
            {
                OnConnected = this.Connected,
                OnError = this.Error,
                OnProgress = this.Progress,
                OnAuthorizationRequired = this.AuthorizationRequired
            }, IntPtr.Zero);

            AuthorizationCommands authorizationCommands = new AuthorizationCommands();

            //Native call
            IapStatus status = NativeMethods.IapConnectionGetAuthorizationCommands(_connectionHandle, authorizationCommands);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            _authorizationCommands = authorizationCommands;
        }

        private void Connected(IapStatus status, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnConnected?.Invoke(this, new ConnectionStatusEventArgs(status, 0)));
        }

        private void Error(IapStatus status, int error, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnError?.Invoke(this, new ConnectionStatusEventArgs(status, error)));
        }

        private void Progress(IapStatus status, ConnectionState state, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnProgress?.Invoke(this, new ConnectionProgressEventArgs(status, state)));
        }

        private void AuthorizationRequired(IapStatus status, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnAuthorizationRequired?.Invoke(this, EventArgs.Empty));
        }
    }

    /// <summary>The byte stream of a connected connection.</summary>
    public sealed class DataStream
    {
        private readonly DataStreamHandle _dataStreamHandle;

        internal DataStream(DataStreamHandle dataStreamHandle)
        {
            _dataStreamHandle = dataStreamHandle;
        }

        /// <summary>Fills the whole buffer, or returns fewer bytes when the stream ends; 0 once
        /// it has ended.</summary>
        public int Read(byte[] buffer)
        {
            if (null == buffer)
            {
                throw new ArgumentNullException("buffer");
            }

            int total = 0;
            while (total < buffer.Length)
            {
                int read = this.Read(buffer, total, buffer.Length - total);
                if (0 == read)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>Reads at most count bytes into buffer at offset, waiting for at least one;
        /// 0 when the peer has closed the stream or it was closed here.</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (null == buffer)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            //Native call
            int read = NativeMethods.IapDataStreamRead(_dataStreamHandle, buffer, offset, count);
            if (read < 0)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
            return read;
        }

        /// <summary>Sends the whole buffer.</summary>
        public void Write(byte[] buffer)
        {
            if (null == buffer)
            {
                throw new ArgumentNullException("buffer");
            }

            //Native call
            int written = NativeMethods.IapDataStreamWrite(_dataStreamHandle, buffer, 0, buffer.Length);
            if (written != buffer.Length)
            {
                throw new IapStatusException(IapStatus.Internal);
            }
        }

        /// <summary>Write hands every byte to the connection before it returns, so nothing is
        /// left to send here.</summary>
        public void Flush()
        {
        }
    }
}
