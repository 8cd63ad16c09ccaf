/*
 * The server side: a listener created from an identity and a service description. Start listens
 * and advertises the service under InstanceName; every accepted client arrives through
 * OnClientAdded as a ConnectionHandle that the receiver owns. The listener remembers those handles
 * so that OnClientDropped hands out the same object for the same native connection.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Intel.ApplicationPairing
{
    /// <summary>Event arguments for <see cref="Listener.OnClientAdded"/>.</summary>
    public class ListenerClientAddedEventArgs : EventArgs
    {
        internal ListenerClientAddedEventArgs(IapStatus status, ConnectionHandle connection)
        {
            this.Status = status;
            this.Connection = connection;
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status { get; private set; }

        /// <summary>The new connection; the receiver owns it. Null when Status is not NoError.</summary>
        public ConnectionHandle Connection { get; private set; }
    }

    /// <summary>Event arguments for <see cref="Listener.OnError"/>.</summary>
    public class ListenerErrorEventArgs : EventArgs
    {
        internal ListenerErrorEventArgs(IapStatus status, int error)
        {
            this.Status = status;
            this.Error = error;
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status { get; private set; }

        /// <summary>The system error code</summary>
        public int Error { get; private set; }
    }

    /// <summary>Event arguments for <see cref="Listener.OnProgress"/>.</summary>
    public class ListenerProgressEventArgs : EventArgs
    {
        internal ListenerProgressEventArgs(IapStatus status, ListenerState state)
        {
            this.Status = status;
            this.State = state;
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status { get; private set; }

        /// <summary>The state the listener reached</summary>
        public ListenerState State { get; private set; }
    }

    /// <summary>Listens for client connections to a service and advertises it.</summary>
    public sealed class Listener
    {
        private readonly ListenerHandle _listenerHandle;

        /// <summary>
        /// Holds the callbacks handed to native code for as long as the listener lives.
        /// </summary>
        private readonly ListenerSubscription _subscription;

        /// <summary>
        /// The handles given out by OnClientAdded, by native connection, until the client drops.
        /// Weak, so that a connection its owner let go of can still be released.
        /// </summary>
        private readonly Dictionary<IntPtr, WeakReference<ConnectionHandle>> _clients = new Dictionary<IntPtr, WeakReference<ConnectionHandle>>();

        private string _instanceName;

        /// <summary>Creates a listener for a service description, using an identity for
        /// pairing.</summary>
        public Listener(Guid identityMoniker, Guid serviceDescriptionMoniker)
        {
            //Native call
            IapStatus status = NativeMethods.IapListenerCreate(out _listenerHandle, identityMoniker, serviceDescriptionMoniker);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == _listenerHandle || _listenerHandle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.NotInitialized);
            }

            _subscription = ListenerSubscription.Create(_listenerHandle, new ListenerEvents()
            {
                OnStarted = this.Started,
                OnStopped = this.Stopped,
                OnClientAdded = this.ClientAdded,
                OnClientDropped = this.ClientDropped,
                OnError = this.Error,
                OnProgress = this.Progress
            }, IntPtr.Zero);
        }

        public event EventHandler<ListenerStartStopEventArgs> OnStarted;

        public event EventHandler<ListenerStartStopEventArgs> OnStopped;

        public event EventHandler<ListenerClientAddedEventArgs> OnClientAdded;

        public event EventHandler<ListenerClientDroppedEventArgs> OnClientDropped;

        public event EventHandler<ListenerErrorEventArgs> OnError;

        public event EventHandler<ListenerProgressEventArgs> OnProgress;

        /// <summary>The name the service is advertised under; a running listener re-advertises
        /// at once.</summary>
        public string InstanceName
        {
            get { return _instanceName; }
            set
            {
                //Native call
                IapStatus status = NativeMethods.IapListenerSetInstanceName(_listenerHandle, value);
                if (IapStatus.NoError != status)
                {
                    throw new IapStatusException(status);
                }
                _instanceName = value;
            }
        }

        /// <summary>Starts listening and advertising.</summary>
        public void Start()
        {
            //Native call
            IapStatus status = NativeMethods.IapListenerStart(_listenerHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>Stops listening and withdraws the advertisement; connected clients stay
        /// connected.</summary>
        public void Stop()
        {
            //Native call
            IapStatus status = NativeMethods.IapListenerStop(_listenerHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        private void Started(IapStatus status, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnStarted?.Invoke(this, new ListenerStartStopEventArgs(status)));
        }

        private void Stopped(IapStatus status, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnStopped?.Invoke(this, new ListenerStartStopEventArgs(status)));
        }

        private void ClientAdded(IapStatus status, IntPtr handle, IntPtr context)
        {
            ConnectionHandle connection = null;
            if (IntPtr.Zero != handle)
            {
                // The handle takes ownership of the native connection.
                connection = new ConnectionHandle(handle);
                lock (_clients)
                {
                    _clients[handle] = new WeakReference<ConnectionHandle>(connection);
                }
            }
            Callbacks.Invoke(() => this.OnClientAdded?.Invoke(this, new ListenerClientAddedEventArgs(status, connection)));
        }

        private void ClientDropped(IapStatus status, IntPtr handle, IntPtr context)
        {
            WeakReference<ConnectionHandle> client;
            ConnectionHandle connection;
            lock (_clients)
            {
                if (!_clients.TryGetValue(handle, out client))
                {
                    return;
                }
                _clients.Remove(handle);
            }
            if (!client.TryGetTarget(out connection))
            {
                return;
            }
            Callbacks.Invoke(() => this.OnClientDropped?.Invoke(this, new ListenerClientDroppedEventArgs(status, connection)));
        }

        private void Error(IapStatus status, int error, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnError?.Invoke(this, new ListenerErrorEventArgs(status, error)));
        }

        private void Progress(IapStatus status, ListenerState state, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnProgress?.Invoke(this, new ListenerProgressEventArgs(status, state)));
        }
    }
}
