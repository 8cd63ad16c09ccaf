namespace DalriZoCore
{
    using System;
    using Intel.ApplicationPairing;

    /// <summary>
    /// Notify instance group change event. Used if we want to refresh our UI when new instances are added/removed
    /// from the network
    /// </summary>
    /// <param name="changeType">Change type. The following Enumeration lists the valid changes to for ServiceGroupChanged.</param>
    /// <param name="id"> The id of the changed instance </param>
    /// <param name="name"> The name of the changed instance </param>
    public delegate void NotifyInstanceChanged(InstanceChangeType changeType, string id, string name);

    /// <summary>
    /// Pair handler event
    /// </summary>
    /// <param name="instance">Dalrizo instance</param>
    public delegate void PairHandler(ServiceInstance instance);

    /// <summary>
    /// Pair handler for new packets received
    /// </summary>
    /// <param name="opCode">Opcode of packet</param>
    /// <param name="payload">Packet data</param>
    public delegate void NewPacketHandler(OpCodeBase opCode, string payload);

    /// <summary>
    /// Pair request handler, provides service id and server token to verify on user side
    /// </summary>
    /// <param name="serviceId">service id of server</param>
    /// <param name="authToken">auth token of server</param>
    public delegate void PairRequestHandler(string serviceId, string authToken);

    /// <summary>
    /// Interface for client communicating with dalrizo module instance
    /// </summary>
    public interface IClientBrowser
    {
        /// <summary>
        /// Occurs when instance has made a change.
        /// </summary>
        event NotifyInstanceChanged OnNotifyInstanceChanged;

        /// <summary>
        /// Occurs when pairing needs authenticating with user
        /// </summary>
        event PairRequestHandler OnPairRequest;

        /// <summary>
        /// On received new packet
        /// </summary>
        event NewPacketHandler OnNewPacket;

        /// <summary>
        /// On when a client has finished connecting
        /// </summary>
        event Action OnClientConnected;

        /// <summary>
        /// Occurs when server is sending us an OTP to enter to authenticate
        /// </summary>
        event Action OnEnterPin;

        /// <summary>
        /// Init the client with given service id and directory path to store certificates in
        /// </summary>
        /// <param name="serviceId">The dalrizo service id for server</param>
        /// <param name="configPath">Path to store certificates and other secure data in</param>
        void Initialize(string serviceId, string configPath);
        
        /// <summary>
        /// Close client instance
        /// </summary>
        void Close();
        
        /// <summary>
        /// Pair with instance id after pairing has finished client will be connected
        /// </summary>
        /// <param name="id">Id of dalrizo instance</param>
        void Pair(string id);

        /// <summary>
        /// Allows pairing/authentication
        /// </summary>
        void PairingAllow();

        /// <summary>
        /// If pairing has been denied this may be
        /// set to null if no pin required to pair
        /// If pin required and pair requested we should first prompt user to enter a pin
        /// This can only happen if client first successfully paired and then can only pair again if pin
        /// passes verification
        /// Result may lead to disconnection
        /// </summary>
        /// <param name="pin">Pin to authentication with, null for no pin</param>
        void TryPasscode(string pin);

        /// <summary>
        /// Send packet to dalrizo instance to process
        /// </summary>
        /// <param name="code">Opcode</param>
        /// <param name="payload">Payload</param>
        void SendPacket(OpCodeBase code, string payload);
    }
}
