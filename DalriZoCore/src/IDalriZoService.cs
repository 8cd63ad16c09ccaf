namespace DalriZoCore
{
    using Intel.ApplicationPairing;

    /// <summary>
    /// Device authorization handler
    /// </summary>
    /// <param name="deviceId">Device id (IWC identity)</param>
    /// <param name="authToken">Auth token that client has provided for verification</param>
    public delegate void DeviceAuthHandler(string deviceId, string authToken);

    /// <summary>
    /// Problem starting server
    /// </summary>
    public enum ServerStartStatus
    {
        /// <summary>
        /// Unknown issue with the server, adverstising service, check for exceptions to provide details
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Server successfully started
        /// </summary>
        Success,

        /// <summary>
        /// System does not have bonjour installed (mac), or bonjour not available
        /// </summary>
        NoBonjour,

        /// <summary>
        /// Bonjour is actually not running
        /// </summary>
        BonjourNotRunning,

        /// <summary>
        /// Unable to find a compatible driver
        /// </summary>
        Incompatible,

        /// <summary>
        /// Unknown error happened
        /// </summary>
        UnknownError,

        /// <summary>
        /// The service is disabled. Recent bootup
        /// - only 3 services can be running at once, so cleanup and re-start apps if they exist.
        /// </summary>
        Disabled
    }

    /// <summary>
    /// New pin handler
    /// </summary>
    /// <param name="pin">Pin passed which should be displayed</param>
    public delegate void NewPinHandler(string pin);

    /// <summary>
    /// Pairing packet handler
    /// </summary>
    /// <param name="connectionId">Connection id instance</param>
    public delegate void ConnectionIdHandler(string connectionId);

    /// <summary>
    /// Listener packet handler
    /// </summary>
    /// <param name="deviceId">Device id instance</param>
    /// <param name="packetId">Packet ID received from the listener</param>
    /// <param name="payload">Data associated with packet</param>
    public delegate void PacketHandler(string deviceId, OpCodeBase packetId, string payload);

    /// <summary>
    /// DalriZo Service interface
    /// </summary>
    public interface IDalriZoService
    {
        /// <summary>
        /// Occurs when device requests authorization.
        /// </summary>
        event DeviceAuthHandler OnDeviceRequestingAuthorization;

        /// <summary>
        /// Occurs when connection id is disconnected
        /// </summary>
        event ConnectionIdHandler OnDeviceDisconnected;

        /// <summary>
        /// Occurs when connectionId is connected
        /// </summary>
        event ConnectionIdHandler OnDeviceConnected;

        /// <summary>
        /// Occurs when new packet has been received.
        /// </summary>
        event PacketHandler OnPacketReceived;

        /// <summary>
        /// Occurs when pairing with the connectionId has failed (exceeded max count)
        /// </summary>
        event ConnectionIdHandler OnPairingFailed;

        /// <summary>
        /// Queried by SDK to see if we should Allow clients to be added to the dictionary or not
        /// </summary>
        /// <param name="connectionId">Connection id of the device</param>
        /// <param name="authToken">Auth token from device</param>
        /// <returns>true if pairing allowed</returns>
        bool AllowPairing(string connectionId, string authToken);

        /// <summary>
        /// Called to accept the pairing
        /// </summary>
        /// <param name="connectionId">connection id to allow pairing</param>
        void AcceptPairing(string connectionId);

        /// <summary>
        /// Removes the pending authentication connection ids
        /// </summary>
        /// <param name="connectionId">Id of connection to remain in tact</param>
        void ClearPendingPairings(string connectionId);
        
        /// <summary>
        /// Called to deny the pairing
        /// </summary>
        /// <param name="connectionId">connection id to deny pairing</param>
        void DenyPairing(string connectionId);

        /// <summary>
        /// Cancels the authentication
        /// </summary>
        /// <param name="connectionId">connection id to cancel authentication</param>
        void CancelAuthentication(string connectionId);

        /// <summary>
        /// Called to disconnect the client
        /// </summary>
        /// <param name="connectionId">connection id to disconnect</param>
        void Disconnect(string connectionId);


        /// <summary>
        /// Called to send a packet to a client
        /// </summary>
        /// <param name="connectionId">The connection id of the client</param>
        /// <param name="packetId">The packet id</param>
        /// <param name="payload">The packet payload</param>
        /// <returns>true if send packet succeeded</returns>
        bool SendPacket(string connectionId, OpCodeBase packetId, string payload);

        /// <summary>
        /// Clears the storage in the dalrizo service
        /// </summary>
        /// <returns> true if storage cleared, false if could not clear</returns>
        bool ClearStorage();

        /// <summary>
        /// Restart the listener
        /// </summary>
        /// <param name="serviceName">Optional name to re-start listener with</param>
        /// <returns>Status of the start call</returns>
        ServerStartStatus Initialize(string serviceName);

        /// <summary>
        /// Initialize the service, call once  
        /// </summary>
        /// <param name="appName"> The application name to use for encrypted storage and other Intel DalriZo options</param>
        /// <returns>Status of the start call</returns>
        ServerStartStatus SdkInitialize(string appName);

        /// <summary>
        /// Destroy service
        /// </summary>
        void Destroy();

        /// <summary>
        /// Set the advertised name
        /// </summary>
        /// <param name="name">Name</param>
        void SetName(string name);

        /// <summary>
        /// Stop the current listener. This doesn't clean up SDK resources
        /// </summary>
        void Stop();
    }
}
