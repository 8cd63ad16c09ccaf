namespace DeviceExtenderService.Interfaces
{
  #region Using Declarations

  using System; 
  using System.Security.Cryptography;
  using DataClasses;
  using DeviceExtenderCore.DataClasses;
  using DeviceExtenderCore.DeviceAccess;
  using DalriZoCore;

  #endregion

  /// <summary>
  /// Action indicating that a connection id is ready to service requests and is broadcasting as a host
  /// </summary>
  /// <param name="connectionId">Connection ID that has come online</param>
  /// <param name="deviceInfo">Data about device being readied</param>
  public delegate void DeviceReadyHandler(
    string connectionId,
    DeviceInfo deviceInfo);

  /// <summary>
  /// Interface for a device access service (communicates with client via bt & ws)
  /// </summary>
  public interface IDeviceAccess
  {
    /// <summary>
    /// Event fired when the client stack comes online with the broadcast name and is ready to accept all messages
    /// </summary>
    event DeviceReadyHandler OnDeviceReady;

    /// <summary>
    /// Event fired when a device stack requests a pairing authorization. If you are using a custom pairing dialog,
    /// you use this event to display that model dialog.
    /// </summary>
    event DeviceAuthHandler OnRequestingAuthorization;

    /// <summary>
    /// Pairing failed handler. Fires when a pairing has failed (user invalid PIN or some other error). The client,
    /// if invalid or if it is a custom dialog, may use this host command to close their dialog. You can simply wait
    /// for the client to time out if you don't care.
    /// </summary>
    event ConnectionIdHandler OnDevicePairingFailed;

    /// <summary>
    /// Pairing success handler
    /// </summary>
    event ConnectionIdHandler OnPairingSucceeded;

    /// <summary>
    /// Initializes the client stack 
    /// </summary>
    /// <param name="advertisedName">Name to advertise the stack as</param>
    /// <returns>Returns ServerStartStatus</returns>
    ServerStartStatus Initialize(string advertisedName);

    /// <summary>
    /// Closes comm stacks
    /// </summary>
    void Close();

    /// <summary>
    /// Accepts pending pairing with host and sends back pin string
    /// </summary>
    /// <param name="connectionId">Connection Id for device to respond to</param>
    void Accept(string connectionId);

    /// <summary>
    /// Cancels pending pairing with host and sends back string size of 0
    /// </summary>
    /// <param name="connectionId">Connection ID to respond to</param>
    void Cancel(string connectionId);

    /// <summary>
    /// Disconnect the device, doesn't flush any trusted devices
    /// </summary>
    /// <param name="connectionId">Connection ID to disconnect</param>
    void Disconnect(string connectionId);

    /// <summary>
    /// Clears all previously stored unique pairing keys and forces a re-auth on the next connect.
    /// </summary>
    void ClearStoredPairings();

    /// <summary>
    /// Updates the name that devices see when browsing for pairing
    /// </summary>
    /// <param name="name">Name to advertise </param>
    void UpdateServerName(string name);
  }
}
