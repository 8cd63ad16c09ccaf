/*
 * The client side of discovery: a browser reports the service instances of the service types
 * added to it as they appear, change and disappear. A ServiceInstance wraps the native instance
 * pointer those events carry; native code keeps the instance, so its properties stay readable
 * after it was removed.
 */
using System;
using System.Text;

namespace Intel.ApplicationPairing
{
    /// <summary>Event arguments for the <see cref="Browser"/> events.</summary>
    public class BrowserEventArgs : EventArgs
    {
        internal BrowserEventArgs(IapStatus status, ServiceInstance serviceInstance)
        {
            this.Status = status;
            this.ServiceInstance = serviceInstance;
        }

        /// <summary>The status of the operation</summary>
        public IapStatus Status { get; private set; }

        /// <summary>The service instance the event is about</summary>
        public ServiceInstance ServiceInstance { get; private set; }
    }

    /// <summary>Browses for service instances.</summary>
    public sealed class Browser
    {
        private readonly BrowserHandle _browserHandle;

        /// <summary>
        /// Holds the callbacks handed to native code for as long as the browser lives.
        /// </summary>
        private readonly BrowserSubscription _subscription;

        public Browser()
        {
            //Native call
            IapStatus status = NativeMethods.IapBrowserCreate(out _browserHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
            if (null == _browserHandle || _browserHandle.IsInvalid)
            {
                throw new IapStatusException(IapStatus.NotInitialized);
            }

            _subscription = BrowserSubscription.Create(_browserHandle, new BrowserEvents()
            {
                OnServiceAdded = this.ServiceAdded,
                OnServiceRemoved = this.ServiceRemoved,
                OnServiceUpdated = this.ServiceUpdated,
                OnError = this.BrowseError
            }, IntPtr.Zero);
        }

        public event EventHandler<BrowserEventArgs> OnServiceAdded;

        public event EventHandler<BrowserEventArgs> OnServiceRemoved;

        public event EventHandler<BrowserEventArgs> OnServiceUpdated;

        public event EventHandler<BrowserEventArgs> OnError;

        /// <summary>Adds a service type to browse for.</summary>
        public void AddServiceType(string serviceType, Domains domain)
        {
            IntPtr handle = IntPtr.Zero;

            //Native call
            IapStatus status = NativeMethods.IapBrowserAddServiceType(_browserHandle, serviceType, domain, ref handle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>Starts browsing.</summary>
        public void Start()
        {
            //Native call
            IapStatus status = NativeMethods.IapBrowserStart(_browserHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>Stops browsing; no event is raised afterwards.</summary>
        public void Stop()
        {
            //Native call
            IapStatus status = NativeMethods.IapBrowserStop(_browserHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        private void ServiceAdded(IapStatus status, bool more, IntPtr serviceInstance, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnServiceAdded?.Invoke(this, new BrowserEventArgs(status, new ServiceInstance(serviceInstance))));
        }

        private void ServiceRemoved(IapStatus status, bool more, IntPtr serviceInstance, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnServiceRemoved?.Invoke(this, new BrowserEventArgs(status, new ServiceInstance(serviceInstance))));
        }

        private void ServiceUpdated(IapStatus status, bool more, IntPtr serviceInstance, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnServiceUpdated?.Invoke(this, new BrowserEventArgs(status, new ServiceInstance(serviceInstance))));
        }

        private void BrowseError(IapStatus status, IntPtr serviceInstance, IntPtr context)
        {
            Callbacks.Invoke(() => this.OnError?.Invoke(this, new BrowserEventArgs(status, new ServiceInstance(serviceInstance))));
        }
    }

    /// <summary>A service instance found by a <see cref="Browser"/>.</summary>
    public sealed class ServiceInstance
    {
        /// <summary>
        /// The native instance; native code keeps it for the life of the process.
        /// </summary>
        private readonly IntPtr _serviceInstance;

        internal ServiceInstance(IntPtr serviceInstance)
        {
            _serviceInstance = serviceInstance;
        }

        /// <summary>A property of the instance, such as "serviceId" or "instanceName".</summary>
        public string this[string name]
        {
            get
            {
                if (this.IsInvalid)
                {
                    throw new InvalidOperationException("the service instance is invalid");
                }

                // The first call, without a buffer, asks for the size; the value can grow between
                // two calls, so the read repeats until the buffer was large enough.
                int size = 0;
                StringBuilder value = null;
                while (true)
                {
                    int capacity = size;

                    //Native call
                    IapStatus status = NativeMethods.IapServiceInstanceGetProperty(_serviceInstance, string.Empty, name, value, ref size);
                    if (IapStatus.NoError != status)
                    {
                        throw new IapStatusException(status);
                    }
                    if (null != value && size <= capacity)
                    {
                        return value.ToString();
                    }
                    value = new StringBuilder(size);
                }
            }
        }

        /// <summary>The name the service is advertised under</summary>
        public string InstanceName
        {
            get { return this["instanceName"]; }
        }

        /// <summary>True when there is no native instance</summary>
        public bool IsInvalid
        {
            get { return IntPtr.Zero == _serviceInstance; }
        }

        public static explicit operator IntPtr(ServiceInstance serviceInstance)
        {
            return serviceInstance._serviceInstance;
        }
    }
}
