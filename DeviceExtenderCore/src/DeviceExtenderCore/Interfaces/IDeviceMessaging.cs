namespace DeviceExtenderCore.Interfaces
{
  #region Using Declarations

  using System; 
  using System.Linq;
  using DeviceExtenderCore.DataClasses;
  using DeviceExtenderService.DataClasses;

  #endregion

  /// <param name="uniqueConnectionId">Connection id for client stack</param>
  /// <param name="contactId">Phone number or other relavent contact id</param>
  /// <param name="overview">Conversation thread and overview data</param>
  /// <summary>
  /// Conversation handler
  /// </summary>
  public delegate void ConversationListHandler(
    string uniqueConnectionId,
    string contactId,
    ConversationThreadList overview);

  /// <summary>
  /// Contains conversation data for a single-contact. In theory this
  /// could be group chat or another multi-user message setup, but it's not there
  /// yet.
  /// </summary>
  public interface IDeviceMessaging
  {
    /// <summary>
    /// Event fired after a phone receives a conversation thread. The conversation thread holds all text
    /// messages associated with a specified contact.
    /// </summary>
    event ConversationListHandler OnConversationThreadReceived;

    /// <summary>
    /// Event fired after a phone receives a conversation overview. A conversation overview contains
    /// basic information about all sms conversations: contact id, display name, last message sent, last message
    /// time, last message read, and the number of unread messages
    /// </summary>
    event ConversationListHandler OnConversationOverviewReceived;

    /// <summary>
    /// Event fired when search results from a phone come in
    /// </summary>
    event ConversationListHandler OnConversationSearchResultsReceived;

    /// <summary>
    /// Event fired when a new SMS message is received
    /// </summary>
    event SmsMessageHandler OnSmsMessageReceived;

    /// <summary>
    /// Event fired when an sms message is sent by the device
    /// </summary>
    event SmsSentMessageHandler OnSmsMessageSent;

    /// <summary>
    /// Event fired when a SMS message is sent/fails
    /// </summary>
    event SmsSendStatusHandler OnSmsSendStatus;

    /// <summary>
    /// Event fired when conversation cache needs to be cleared and refreshed via another overview request (the cache has become stale, or another client
    /// marked something as read)
    /// </summary>
    event Action OnConversationCacheReset;

    /// <summary>
    /// Sends a conversation overview request to the device. the device
    /// replies with all conversations represented by the OnConversationOverviewReceived event.
    /// </summary>
    void SendConversationOverviewRequest();

    /// <summary>
    /// This method sends a request that the device send an sms message to the address
    /// indicated.
    /// </summary>
    /// <param name="targetId">Id of target contact</param>
    /// <param name="target">phone number to which the sms should be sent</param>
    /// <param name="message">Message text</param>
    /// <returns>Unique request id that can be used to match up responses, regardless of any other type of ambiguity</returns>
    uint SendSms(string targetId, string target, string message);

    /// <summary>
    /// Request the conversation thread messages for a single contact.
    /// </summary>
    /// <param name="lookupKey">Lookup key supplied from ConversationListOverview object</param>
    /// <param name="messagesAfter">Limits request to messages whose timestamp is newer than a certain android date. Use zero to specify all of them</param>
    /// <param name="messageOffset">Limits request to most recent number of messages.  Use zero to specify all of them.</param>
    void RequestConversationThread(
      string lookupKey,
      long messagesAfter,
      long messageOffset);

    /// <summary>
    /// Requests a full update/refresh of all conversations checked against the Sms system of the phone, ensuring
    /// that both the phone and everyone's add-in is up to date (i.e. so if you delete texts on your phone that
    /// are no longer kept anywhere, all receiving add-ins will still update).
    /// </summary>
    void RequestFullRefresh();

    /// <summary>
    /// Request that all received texts in this thread are marked as read on the device (so the user does not
    /// get notified)
    /// </summary>
    /// <param name="contactId">Contact ID to mark thread as read for</param>
    void MarkThreadAsRead(string contactId);

    /// <summary>
    /// Initiates a search request on the cell phone, searching for a certain type of messages. 
    /// </summary>
    /// 
    /// <param name="searchString">Search string to query in conversation searching</param>
    void PerformSearch(string searchString);
  }
}
