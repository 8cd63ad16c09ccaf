namespace DeviceExtenderCore.Interfaces
{
  #region Using Declarations

  using System; 
  using DeviceExtenderService.DataClasses;

  #endregion

  /// <summary>
  /// Action delegate for a phone reporting back the status of a requested sms message
  /// </summary>
  /// <param name="uniqueConnectionId">ConnectionId of client stack</param>
  /// <param name="requestId">Request ID that the host supplied to the request</param>
  /// <param name="sendStatus">Send status</param>
  public delegate void SmsSendStatusHandler(
    string uniqueConnectionId,
    uint requestId,
    SendStatus sendStatus);

  /// <summary>
  /// SMS received message event handler
  /// </summary>
  /// <param name="uniqueConnectionId">ConnectionId of client stack</param>
  /// <param name="deviceKey">Unique device key ID</param>
  /// <param name="senderAddress">Message sender phone number</param>
  /// <param name="senderId">Sender unique contact ID</param>
  /// <param name="senderDisplayName"> sender Message Display Name</param>
  /// <param name="message">Message text</param>
  public delegate void SmsMessageHandler(
    string uniqueConnectionId,
    string deviceKey,
    string senderAddress,
    string senderId,
    string senderDisplayName,
    string message);

  /// <summary>
  /// SMS sent message event handler
  /// </summary>
  /// <param name="uniqueConnectionId">ConnectionId of client stack</param>
  /// <param name="deviceKey">Unique device key ID</param>
  /// <param name="senderAddress">Message recipient phone number</param>
  /// <param name="senderId">Message recipient contact ID</param>
  /// <param name="senderDisplayName"> Message Recipient Name</param>
  /// <param name="message">Message text</param>
  /// <param name="requestId">Unique request ID</param>
  public delegate void SmsSentMessageHandler(
    string uniqueConnectionId,
    string deviceKey,
    string senderAddress,
    string senderId,
    string senderDisplayName,
    string message,
    uint requestId);
}
