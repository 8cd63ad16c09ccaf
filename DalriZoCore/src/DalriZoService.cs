namespace DalriZoCore
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Threading;
    using AppsCommon.Debug;
    using AppsCommon.Logging;
    using Intel.ApplicationPairing;

    /// <summary>
    /// Dalrizo service
    /// </summary>
    public class DalriZoService : IDalriZoService
    {
        /// <summary>
        /// Client dictionary of connected clients
        /// </summary>
        private Dictionary<string, ClientConnection> clientDictionary = new Dictionary<string, ClientConnection>();

        /// <summary>
        /// Server configuration
        /// </summary>
        private readonly ServerConfig serverConfig;

        /// <summary>
        /// Listener that receives new connections
        /// </summary>
        private Listener listener;

        /// <summary>
        /// Server name
        /// </summary>
        private string serverName;

        /// <summary>
        /// Server service type
        /// </summary>
        private string serviceType;

        /// <summary>
        /// StorageWrapper instance
        /// </summary>
        private StorageWrapper storageWrapper;

        /// <summary>
        /// Flag to know if listener is running
        /// </summary>
        private bool listenerRunning;

        /// <summary>
        /// Flag to know that sdk is initialized
        /// </summary>
        private bool sdkInitialized;

        /// <summary>
        /// New pin event handler
        /// </summary>
        private NewPinHandler newPinHandler = (pin) => { };

        /// <summary>
        /// On asking app for user permission to pair
        /// </summary>
        private DeviceAuthHandler asyncPairing = (deviceId, authToken) => { };

        /// <summary>
        /// On connectionId disconnect
        /// </summary>
        private ConnectionIdHandler connectionIdDisconnect = (connectionId) => { };

        /// <summary>
        /// On connectionId connected
        /// </summary>
        private ConnectionIdHandler connectionIdConnected = (connectionId) => { };

        /// <summary>
        /// On new packet
        /// </summary>
        private PacketHandler newPacketReceived = (connectionId, packetId, payload) => { };

        /// <summary>
        /// On connectionId pairing failure
        /// </summary>
        private ConnectionIdHandler connectionIdPairingFailed = (connectionId) => { };

        /// <summary>
        /// Initializes a new instance of the <see cref="DalriZoService" /> class.
        /// </summary>
        /// <param name='serviceTypeId'>
        /// Service type identifier
        /// </param>
        /// <param name='configPath'>
        /// Configuration path for dalrizo.
        /// </param>
        public DalriZoService(string serviceTypeId, string configPath)
        {
            this.serviceType = serviceTypeId;
            this.serverConfig = new ServerConfig(configPath);
        }

        /// <summary>
        /// Occurs when we've provided a random pin.
        /// </summary>
        public event NewPinHandler OnNewPin
        {
            add { this.newPinHandler += value; }
            remove { this.newPinHandler -= value; }
        }

        /// <summary>
        /// Occurs when device requests authorization.
        /// </summary>
        public event DeviceAuthHandler OnDeviceRequestingAuthorization
        {
            add { this.asyncPairing += value; }
            remove { this.asyncPairing -= value; }
        }

        /// <summary>
        /// Occurs when connection id has been disconnected
        /// </summary>
        public event ConnectionIdHandler OnDeviceDisconnected
        {
            add { this.connectionIdDisconnect += value; }
            remove { this.connectionIdDisconnect -= value; }
        }

        /// <summary>
        /// Occurs when device has been connected
        /// </summary>
        public event ConnectionIdHandler OnDeviceConnected
        {
            add { this.connectionIdConnected += value; }
            remove { this.connectionIdConnected -= value; }
        }

        /// <summary>
        /// Occurs when new packet has been received.
        /// </summary>
        public event PacketHandler OnPacketReceived
        {
            add { this.newPacketReceived += value; }
            remove { this.newPacketReceived -= value; }
        }

        /// <summary>
        /// Occurs when pairing has failed
        /// </summary>
        public event ConnectionIdHandler OnPairingFailed
        {
            add { this.connectionIdPairingFailed += value; }
            remove { this.connectionIdPairingFailed -= value; }
        }

        /// <summary>
        /// Initializes the SDK, the storage and the listener.
        /// </summary>
        /// <param name="appName">string to be used with storage</param>
        /// <returns>Status of the server start</returns>
        public ServerStartStatus SdkInitialize(string appName)
        {
            try
            {
                SdkInstance.Initialize();
                this.sdkInitialized = true;

                Log.LogInformation("WC Service initialized successfully");

                // Initialize new pattern with storage instantiation
                this.storageWrapper = new StorageWrapper(appName);
              
                this.InitializeStorage(this.serviceType, appName);

                Log.LogInformation("Creating listener");
                this.listener = new Listener(this.serverConfig.IdentityMoniker, this.serverConfig.ServiceMoniker);
            }
            catch (IapStatusException e)
            {
                if (e.Status == IapStatus.Incompatible)
                {
                    return ServerStartStatus.Incompatible;
                }
                else if (e.Status == IapStatus.NotSupported)
                {
                    return ServerStartStatus.NoBonjour;
                }
                else if (e.Status == IapStatus.BonjourNotRunning)
                {
                    return ServerStartStatus.BonjourNotRunning;
                }
                else if (e.Status == IapStatus.Service_Disabled)
                {
                    return ServerStartStatus.Disabled;
                }

                return ServerStartStatus.UnknownError;
            }

            return ServerStartStatus.Success;
        }

        /// <summary>
        /// Initialize true server listener
        /// </summary>
        /// <param name="name">Name to give the listener</param>
        /// <returns>Status of the server start</returns>
        public ServerStartStatus Initialize(string name)
        {
            Contract.Assert(this.listener != null, "Listener is null, must call SDK Initialize first");
            if (this.listener == null)
            {
                return ServerStartStatus.UnknownError;
            }

            // Store the name to be used
            this.serverName = name;

            // Store Server Name and create listener instance
            if (!string.IsNullOrEmpty(this.serverName) && this.serverName.Length <= 25)
            {
                Log.LogInformation("Setting listener name to: " + this.serverName);
                try
                {
                    this.listener.InstanceName = this.serverName;
                }
                catch (IapStatusException iapException)
                {
                    Log.LogError("Server name was invalid", iapException);
                }
            }
            else
            {
                Log.LogError("No server name found, using default server instance name");
            }

            // Setup event handlers
            this.listener.OnClientAdded += this.Listener_OnClientAdded;
            this.listener.OnClientDropped += this.Listener_OnClientDropped;
            this.listener.OnError += delegate(object sender, ListenerErrorEventArgs e)
            {
                Trace.WriteLine("Listener error");
            };

            this.listener.OnProgress += delegate(object sender, ListenerProgressEventArgs e)
            {
                Trace.WriteLine("Listener progresss: " + e.Status);
            };

            this.listener.OnStarted += delegate(object sender, ListenerStartStopEventArgs e)
            {
                Trace.WriteLine("Listener started");
            };

            this.listener.OnStopped += delegate(object sender, ListenerStartStopEventArgs e)
            {
                Trace.WriteLine("Listener stopped");
            };

            try
            {
                Log.LogInformation("Starting listener");
                this.listenerRunning = true;
                this.listener.Start();
            }
            catch (IapStatusException iapStart)
            {
                Log.LogError(iapStart, "SDKInstance Listener Start error");
                if (iapStart.Status == IapStatus.Service_Disabled)
                {
                    return ServerStartStatus.Disabled;    
                }

                return ServerStartStatus.UnknownError;
            }

            return ServerStartStatus.Success;
        }

        /// <summary>
        /// Stops the listener, but doesn't clean up any SDK resources
        /// </summary>
        public void Stop()
        {
            if (this.listenerRunning && this.listener != null)
            {
                this.listenerRunning = false;
                try
                {
                    this.listener.Stop();
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception occurred stopping dalrizo listener");
                }
            }
        }

        /// <summary>
        /// Remove all but provided connection id if it is currently in pending auth state
        /// </summary>
        /// <param name="connectionId">Id of connection to remain in tact</param>
        public void ClearPendingPairings(string connectionId)
        {
            List<string> pendingAuth = new List<string>();
            lock (this.clientDictionary)
            {
                 foreach(KeyValuePair<string, ClientConnection> p in this.clientDictionary)
                {
                    if (p.Key != connectionId && p.Value.IsPendingAuthentication)
                    {
                        pendingAuth.Add(p.Key);
                    }
                }
            }
            
            Log.LogInformation("Found connections to remove from pending pairings: " + pendingAuth.Count);
            
            pendingAuth.ForEach(delegate(string id)
            {
                ClientConnection conn = null;

                lock (this.clientDictionary)
                {
                    // the client may have dropped since its id was collected
                    if (!this.clientDictionary.TryGetValue(id, out conn))
                    {
                        return;
                    }
                }

                this.RemoveConnection(id);
                conn.Close();
            });
        }

        /// <summary>
        /// Destroy called to destroy instance. Multiple calls to destroy could possibly happen
        /// </summary>
        public void Destroy()
        {
            lock (this)
            {
                Log.LogInformation("WCService Destroy called");

                if (this.listener != null)
                {   
                    // Remove event handlers
                    this.listener.OnClientDropped -= this.Listener_OnClientDropped;

                    try
                    {
                        List<ClientConnection> clients = new List<ClientConnection>();
                        lock (this.clientDictionary)
                        {
                            foreach (string key in this.clientDictionary.Keys)
                            {
                                clients.Add(this.clientDictionary[key]);
                            }
                        }

                        foreach (ClientConnection conn in clients)
                        {
                            Log.LogInformation("Closing client: " + conn.GeneratedId);
                            conn.Close();
                            Log.LogInformation("Client close completed");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e, "Exception closing all items in client dictionary");
                    }

                    // Close listener locally since it's the real listener
                    if (this.listener != null && this.sdkInitialized)
                    {
                        Log.LogInformation("Closing WC Listener");
                        if (this.listenerRunning)
                        {
                            this.listenerRunning = false;
                            this.listener.Stop();
                        }

                        Log.LogInformation("WC Listener close completed");
                    }
                }

                if (this.sdkInitialized)
                {
                    Log.LogInformation("Uninitializing SDK");
                    SdkInstance.Uninitialize();
                    Log.LogInformation("Done uninitializing SDK");
                }

                this.sdkInitialized = false;
            }
        }

        /// <summary>
        /// Internal check to see if we should Allow clients to be added to the dictionary or not
        /// </summary>
        /// <param name="deviceId">Device Id token</param>
        /// <param name="authToken">Auth token from device</param>
        /// <returns>true if pairing allowed</returns>
        public bool AllowPairing(string deviceId, string authToken)
        {
            return true;
        }

        /// <summary>
        /// Called to set  the name
        /// </summary>
        /// <param name="name"> The string containing the new Server name</param>
        public void SetName(string name)
        {
            Log.LogInformation("Setting listener name to: " + name);
            try
            {
                this.listener.InstanceName = name;
            }
            catch (IapStatusException iapException)
            {
                Log.LogError("Server name was invalid", iapException);
            }
        }

        /// <summary>
        /// Accept pairing with this id
        /// </summary>
        /// <param name="connectionId">Connection id we want to allow pairing with</param>
        public void AcceptPairing(string connectionId)
        {
            // Look up in dictionary and call respond auth with yes
            Log.LogInformation("Accept pairing called for connection: {0}", connectionId);
            ClientConnection c = null;

            lock (this.clientDictionary)
            {
                if (this.clientDictionary.ContainsKey(connectionId))
                {
                    c = this.clientDictionary[connectionId];
                    c.Accept();
                }
            }
        }

        /// <summary>
        /// Deny pairing with this id
        /// </summary>
        /// <param name="connectionId">Connection id we want to deny pairing with</param>
        public void DenyPairing(string connectionId)
        {
            // Look up in dictionary and call respond auth with no
            Log.LogInformation("Deny Pairing called for connection: " + connectionId);
            ClientConnection c = null;

            lock (this.clientDictionary)
            {
                if (this.clientDictionary.ContainsKey(connectionId))
                {
                    c = this.clientDictionary[connectionId];
                    c.Deny();
                }
            }
        }

        /// <summary>
        /// Disconnect client
        /// </summary>
        /// <param name="connectionId">Connection id we want to disconnect</param>
        public void Disconnect(string connectionId)
        {
            Log.LogInformation("Disconnect called for connection: " + connectionId);
            ClientConnection conn = null;

            lock (this.clientDictionary)
            {
                if (this.clientDictionary.ContainsKey(connectionId))
                {
                    conn = this.clientDictionary[connectionId];
                }
            }

            if (conn != null)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Cancels the authentication
        /// </summary>
        /// <param name="connectionId">Connection id we want to cancel authentication</param>
        public void CancelAuthentication(string connectionId)
        {
            // Look up in dictionary and cancel the authentication
            Log.LogInformation("Cancel Auth called for connection: " + connectionId);
            ClientConnection c = null;

            lock (this.clientDictionary)
            {
                if (this.clientDictionary.ContainsKey(connectionId))
                {
                    c = this.clientDictionary[connectionId];
                    c.CancelAuthentication();
                }
            }
        }

        /// <summary>
        /// Send packet to specific client identifier
        /// </summary>
        /// <param name="connectionId">Connection id we want to send the packet to</param>
        /// <param name="packetId">The packet id, must be unique between other packets</param>
        /// <param name="payload">packet payload</param>
        /// <returns>true if sending packet to app</returns>
        public bool SendPacket(string connectionId, OpCodeBase packetId, string payload)
        {
            // Look up connection in dictionary using connectionId, then if it exists call SendPacket
            ClientConnection conn = null;

            lock (this.clientDictionary)
            {
                if (this.clientDictionary.ContainsKey(connectionId))
                {
                    conn = this.clientDictionary[connectionId];
                }
            }

            if (conn != null)
            {
                if (!conn.SendPacket(packetId, payload))
                {
                    // Fallback to disconnect
                    ThreadPool.QueueUserWorkItem((x) =>
                    {
                        this.connectionIdDisconnect(connectionId);
                    });
                }
                else
                {
                    return true;
                }
            }

            Log.LogError("Attempt to send packet to unknown device: " + connectionId);
            
            return false;
        }

        /// <summary>
        /// Clears the storage of the service
        /// </summary>
        /// <returns>true if storage cleared, false if could not clear</returns>
        public bool ClearStorage()
        {
            return this.storageWrapper.ClearStorage();
        }

        /// <summary>
        /// Initializes the storage for the service
        /// </summary>
        /// <param name='serviceTypeName'>
        /// Service type name.
        /// </param>
        /// <param name='appName'>
        /// App name for this instance
        /// </param>
        private void InitializeStorage(string serviceTypeName, string appName)
        {
            // Validate (and create if necessary) each storage item
            if (!Storage.IsValidStore(this.serverConfig.StoreMoniker))
            {
                Log.LogError("WCService: Invalid storage: " + this.serverConfig.StoreMoniker);
                this.serverConfig.StoreMoniker = Storage.CreateStore(appName, string.Empty, string.Empty);
            }

            Storage.SetStore(this.serverConfig.StoreMoniker);

            if (!Storage.IsValidServiceDescription(this.serverConfig.ServiceMoniker))
            {
                Log.LogError("WCService: Invalid service: " + this.serverConfig.ServiceMoniker);
                this.serverConfig.ServiceMoniker = Storage.CreateServiceDescription(serviceTypeName, string.Empty, 0, 0x10);
            }

            if (!Storage.IsValidIdentity(this.serverConfig.IdentityMoniker))
            {
                Log.LogError("WCService: Invalid identity: " + this.serverConfig.IdentityMoniker);
                this.serverConfig.IdentityMoniker = Storage.CreateIdentity();
            }
        }

        /// <summary>
        /// Event handler when Listener has a new client connect
        /// </summary>
        /// <param name="sender">Parent object</param>
        /// <param name="e">Arguments for the event</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Connection is a member variable")]
        private void Listener_OnClientAdded(object sender, ListenerClientAddedEventArgs e)
        {
            Log.LogInformation(string.Format("Client added, Status {0}", e.Status));
            if (e.Status == IapStatus.NoError)
            {
                Log.LogInformation("New client has no error status");
                ConnectionHandle connection = e.Connection;

                if (connection != null && !connection.IsInvalid && !connection.IsClosed)
                {
                    Log.LogInformation("Creating new client from listener");

                    // Setup connection to wrap this connection handle object
                    ClientConnection client = new ClientConnection(connection);

                    client.OnPairRequest += (id, token) => this.asyncPairing(id, token);

                    client.OnPairingFailed += () => this.connectionIdPairingFailed(client.GeneratedId);

                    client.OnClientDisconnected += () =>
                    {
                        ThreadPool.QueueUserWorkItem((x) =>
                        {
                            this.connectionIdDisconnect(client.GeneratedId);
                            this.RemoveConnection(client.GeneratedId);
                        });
                    };

                    client.OnClientConnected += () =>
                    {
                        this.connectionIdConnected(client.GeneratedId);

                        client.OnNewPacket += (id, opcode, payload) => this.newPacketReceived(id, opcode, payload);
                    };

                    lock (this.clientDictionary)
                    {
                        this.clientDictionary.Add(client.GeneratedId, client);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the connection for the specified ID from the client dictionary.
        /// </summary>
        /// <param name='connectionId'>
        /// Connection identifier.
        /// </param>
        private void RemoveConnection(string connectionId)
        {
            lock (this.clientDictionary)
            {
                this.clientDictionary.Remove(connectionId);
            }
        }

        /// <summary>
        /// Event handler when client has dropped
        /// </summary>
        /// <param name="sender">Parent object</param>
        /// <param name="e">Arguments for the event</param>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle", Justification = "Required by SDK")]
        private void Listener_OnClientDropped(object sender, ListenerClientDroppedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(delegate(object y)
            {
                Log.LogInformation("Listener OnClientDropped called");
                lock (this.clientDictionary)
                {
                    foreach (string key in this.clientDictionary.Keys)
                    {
                        ClientConnection conn = this.clientDictionary[key];
                        ConnectionHandle connection = e.Connection;
                        if (conn.HandleId == connection.DangerousGetHandle())
                        {
                            this.clientDictionary.Remove(key);

                            ThreadPool.QueueUserWorkItem((x) =>
                            {
                                this.connectionIdDisconnect(conn.GeneratedId);
                            });
                            break;
                        }
                    }
                }
            });
        }
    }
}
