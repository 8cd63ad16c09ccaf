namespace DeviceExtenderCore.Interfaces
{
  using DataClasses;
  using DeviceExtenderService.DataClasses;
  using DeviceExtenderService.Interfaces;
  using DalriZoCore;

  /// <param name="uniqueConnectionId">Connection ID for client</param>
  /// <summary>
  /// Phone alarm silenced handler.
  /// </summary>
  public delegate void PhoneAlarmSilencedHandler(
    string uniqueConnectionId);

  /// <param name="status">Status reported by the device</param>
  /// <summary>
  /// Device status handler.
  /// </summary>
  public delegate void DeviceStatusHandler(
    DeviceExtenderCore.DataClasses.DeviceStatus status);

  /// <summary>
  /// Contains methods for sending miscellaneous service requests to connected
  /// devices and conversely handling the miscellaneous type requests coming in  
  /// </summary>
  public interface IDeviceServices
  {
    /// <summary>
    /// Event fired when device reports that an alarm with continuous ring enabled that was previously silent
    /// has been notified and begun to ring (so that users don't lose the ring when both options are set)
    /// </summary>
    event PhoneAlarmSilencedHandler OnPhoneAlarmSilenced;

    /// <summary>
    /// Event fired when the device sends a status report (this includes current battery level and any
    /// other data).  This is sent after the client has been fully initialized, after any status change,
    /// and may also be sent on a time interval.
    /// </summary>
    event DeviceStatusHandler OnDeviceStatus;

    /// <summary>
    /// Request the phone make a sound that allows the owner to locate it
    /// </summary>
    void SendLocatePhoneRequest();

    /// <summary>
    /// Request the phone cancel any locate phone request that may be in progress
    /// </summary>
    void SendLocatePhoneCancel();

    /// <summary>
    /// Request the phone open a map of the address specified.
    /// </summary>
    /// <param name="address">Unstructured address</param>
    void SendMapsRequest(string address);

    /// <summary>
    /// Request the phone start navigation to the unstructured address specified
    /// </summary>
    /// <param name="address">Unstructured address to start navigation to</param>
    void SendNavigationRequest(string address);

    /// <summary>
    /// Send a ping request, returns false if there was no active connection, true otherwise
    /// </summary>
    /// <param name="connectionId">Connection ID to ping</param>
    bool SendPing(string connectionId);

    /// <summary>
    /// Updates the displayName of a the device.  The displayName is a string
    /// used to describe the host to the device for the user's subsequent recognition
    /// </summary>
    /// <param name="connectionId">Connection ID of device being updated</param>
    /// <param name="displayName">Display name to set</param>
    void UpdateDeviceDisplayName(string connectionId, string displayName);

    /// <summary>
    /// Gets the device display name. Return false if no display name can be retrieved.
    /// </summary>
    /// <param name="displayName">Out. Display name</param>
    bool GetDeviceDisplayName(out string displayName);
  }
}
