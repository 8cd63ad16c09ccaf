namespace DeviceExtenderCore.Interfaces
{
  #region Using Declarations

  using System; 
  using System.Linq;
  using DeviceExtenderCore.DataClasses;

  #endregion

  /// <summary>
  /// Device call history action 
  /// </summary>
  /// <param name="uniqueConnectionId">Connection ID for client stack</param>
  /// <param name="deviceKey">Unique device ID key</param>
  /// <param name="callList">Call list for device</param>
  public delegate void CallHistoryHandler(
    string uniqueConnectionId,
    string deviceKey,
    CallHistoryList callList);

  /// <summary>
  /// Action delegate for notification from device that a call has been received 
  /// </summary>
  /// <param name="uniqueConnectionId">Unique connection ID for client stack</param>
  /// <param name="deviceKey">Unique device key</param>
  /// <param name="senderAddress">Phone number or other address of call sender</param>
  /// <param name="senderId">Sender contact ID, if any</param>
  /// <param name="senderDisplayName">Sender contact name</param>
  /// <param name="notificationType">Call notification type</param>
  public delegate void CallNotificationHandler(
    string uniqueConnectionId,
    string deviceKey,
    string senderAddress,
    string senderId,
    string senderDisplayName,
    CallNotificationType notificationType);

  /// <summary>
  /// Device call message interface. Allows client devices to receive call and call history
  /// related messages
  /// </summary>
  public interface IDeviceCalls
  {
    /// <summary>
    /// Event fired when the phone sends a carrier status message indicating that the host has chosen not to
    /// display the phone's call notification
    /// </summary>
    event Action OnCallIgnored;

    /// <summary>
    /// Event fired when a phone sends back its list of calls to the client
    /// </summary>
    event CallHistoryHandler OnCallHistoryReceived;

    /// <summary>
    /// Event fired when a phone calls a host that is registered with the device extender
    /// </summary>
    event CallNotificationHandler OnCallNotification;

    /// <summary>
    /// Request the device silence the incoming call on the device via whatever means it has
    /// </summary>
    void SilenceCall();

    /// <summary>
    /// Request that call history items after a specific time be marked as read
    /// </summary>
    /// <param name="allCallsAfter">Time in java date format</param>
    void MarkCallHistoryRead(ulong allCallsAfter);

    /// <summary>
    /// Request call history from a specific starting time until now
    /// </summary>
    /// <param name="allCallsAfter">Time in java format to read calls after</param>
    /// <param name="initialRequest">True if this is the first request made of this device in this session, false otherwise</param>
    void SendCallHistoryRequest(ulong allCallsAfter, bool initialRequest);
  }
}
