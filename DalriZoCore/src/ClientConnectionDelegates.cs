namespace DalriZoCore
{
    /// <summary>
    /// Packet received event handler for server to provide packet data to app
    /// </summary>
    /// <param name="clientId">Generated id of client</param>
    /// <param name="packetType">The packet type received</param>
    /// <param name="payload">Payload</param>
    public delegate void ClientNewPacketHandler(string clientId, OpCodeBase packetType, string payload);

    /// <summary>
    /// Asynchrous authentication handler for clients when a new client is connecting to server
    /// </summary>
    /// <param name="clientId">Client Id JID if it exists or null</param>
    /// <param name="authToken">Authentication token provided by client</param>
    public delegate void ClientPairHandler(string clientId, string authToken);
}
