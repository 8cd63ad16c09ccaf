/*
 * Bridges the host to paired phones over a DalriZoService, speaking opcodes with JSON payloads.
 * The constructor hooks the service's events. DeviceConnected records a connection, a ClientInit
 * packet makes that connection ready and active, and DeviceDisconnected drops it. Outgoing
 * requests serialize a data class and go to the active connection only. Incoming packets pass
 * through PacketReceived to HandlePacket, which parses the payload and raises the matching event
 * with the sender's connection id and device key. The connection set, ready-device map and active
 * id share the sync lock, each event is raised with that lock released, and SMS and contact
 * request ids come from one shared counter.
 */
namespace DeviceExtenderService.DeviceAccess
{
  #region Using Declarations

  using System;
  using System.Collections.Generic;
  using System.Threading;
  using AppsCommon.IoC;
  using AppsCommon.Logging;
  using DeviceExtenderCore.DataClasses;
  using DeviceExtenderCore.DeviceAccess;
  using DeviceExtenderCore.Interfaces;
  using DeviceExtenderService.DataClasses;
  using DeviceExtenderService.Helpers;
  using DeviceExtenderService.Interfaces;
  using DalriZoCore;

  #endregion

  /// <summary>
  /// Device access service. Speaks the device protocol (opcodes with JSON payloads) over a DalriZoService:
  /// requests go to the active device, packets from a device are raised as events with its connection id
  /// and device key.
  /// </summary>
  public class DeviceAccess : IReadyDeviceAccess, IDeviceAccess, IDeviceCalls, IDeviceMessaging, IDeviceServices, IDeviceContacts
  {
    #region Private Data Members

    /// <summary>
    /// Server/client stack the devices connect through
    /// </summary>
    private readonly DalriZoService service;

    /// <summary>
    /// Device database, told of every device that becomes ready
    /// </summary>
    private readonly IDeviceDb deviceDb = new DeviceDb();

    /// <summary>
    /// Guards the connection data below
    /// </summary>
    private readonly object sync = new object();

    /// <summary>
    /// Connection ids of the connected devices
    /// </summary>
    private readonly HashSet<string> connections = new HashSet<string>();

    /// <summary>
    /// Device info of the ready devices (those that sent ClientInit), keyed by connection id
    /// </summary>
    private readonly Dictionary<string, DeviceInfo> readyDevices = new Dictionary<string, DeviceInfo>();

    /// <summary>
    /// Connection id of the device requests go to, empty when there is none
    /// </summary>
    private string activeConnectionId = string.Empty;

    /// <summary>
    /// Last request id handed out
    /// </summary>
    private int lastRequestId;

    #endregion

    /// <summary>
    /// Creates the device access over a DalriZoService whose SDK has been initialized
    /// </summary>
    /// <param name="service">DalriZo service</param>
    public DeviceAccess(DalriZoService service)
    {
      this.service = service;
      // The two lambdas read the public events at the moment the service fires, so handlers added
      // after construction are reached; subscribing the event fields directly would hand the
      // service only the empty delegate present now.
      this.service.OnDeviceRequestingAuthorization += (deviceId, authToken) => this.OnRequestingAuthorization(deviceId, authToken);
      this.service.OnPairingFailed += (connectionId) => this.OnDevicePairingFailed(connectionId);
      // DeviceConnected only records the id; readiness comes later, from the ClientInit packet.
      this.service.OnDeviceConnected += this.DeviceConnected;
      this.service.OnDeviceDisconnected += this.DeviceDisconnected;
      // Every packet from any device, ready or not, enters here.
      this.service.OnPacketReceived += this.PacketReceived;
    }

    #region Events

    /// <summary>
    /// Each event starts with an empty delegate, so the private code raises them without a null
    /// check even when nobody has subscribed.
    /// </summary>
    public event DeviceReadyHandler OnDeviceReady = delegate { };
    public event ConnectionIdHandler OnDeviceDisconnected = delegate { };
    public event DeviceAuthHandler OnRequestingAuthorization = delegate { };
    public event ConnectionIdHandler OnDevicePairingFailed = delegate { };
    public event ConnectionIdHandler OnPairingSucceeded = delegate { };
    public event Action OnCallIgnored = delegate { };
    public event CallHistoryHandler OnCallHistoryReceived = delegate { };
    public event CallNotificationHandler OnCallNotification = delegate { };
    public event ConversationListHandler OnConversationThreadReceived = delegate { };
    public event ConversationListHandler OnConversationOverviewReceived = delegate { };
    public event ConversationListHandler OnConversationSearchResultsReceived = delegate { };
    public event SmsMessageHandler OnSmsMessageReceived = delegate { };
    public event SmsSentMessageHandler OnSmsMessageSent = delegate { };
    public event SmsSendStatusHandler OnSmsSendStatus = delegate { };
    public event Action OnConversationCacheReset = delegate { };
    public event PhoneAlarmSilencedHandler OnPhoneAlarmSilenced = delegate { };
    public event DeviceStatusHandler OnDeviceStatus = delegate { };
    public event ContactUpdateSentHandler OnContactUpdateSent = delegate { };
    public event ContactListHandler OnContactListNotification = delegate { };
    public event ThumbnailListHandler OnThumbnailListNotification = delegate { };
    public event ContactQueryHandler OnContactQueryAnswered = delegate { };
    public event ContactInfoHandler OnContactInfoReceived = delegate { };
    public event Action OnContactListComplete = delegate { };

    #endregion

    #region IReadyDeviceAccess

    /// <summary>
    /// Connection ids of the devices that are ready (have sent ClientInit)
    /// </summary>
    public List<string> ReadyDevices
    {
      get
      {
        lock (this.sync)
        {
          // Returns a copy taken under the lock, so callers can enumerate it while devices connect
          // and disconnect.
          return new List<string>(this.readyDevices.Keys);
        }
      }
    }

    /// <summary>
    /// Connection id of the active device, empty when none is ready
    /// </summary>
    public string GetActiveConnectionId()
    {
      lock (this.sync)
      {
        // Empty until the first ClientInit and again after the active device disconnects.
        return this.activeConnectionId;
      }
    }

    /// <summary>
    /// Device key of the active device, empty when none is ready
    /// </summary>
    public string GetActiveConnectionKey()
    {
      lock (this.sync)
      {
        DeviceInfo info;
        // Empty both when the active id has no ready entry (including when the id itself is empty)
        // and when the device sent no key; GetDeviceKey, by contrast, yields null.
        return this.readyDevices.TryGetValue(this.activeConnectionId, out info) ? info.DeviceKey ?? string.Empty : string.Empty;
      }
    }

    #endregion

    #region IDeviceAccess

    public ServerStartStatus Initialize(string advertisedName)
    {
      return this.service.Initialize(advertisedName);
    }

    public void Close()
    {
      this.service.Destroy();
    }

    public void Accept(string connectionId)
    {
      this.service.AcceptPairing(connectionId);
    }

    public void Cancel(string connectionId)
    {
      this.service.CancelAuthentication(connectionId);
    }

    /// <summary>
    /// Only asks the service to drop the link; connections and readyDevices change when the service
    /// reports it through DeviceDisconnected.
    /// </summary>
    public void Disconnect(string connectionId)
    {
      this.service.Disconnect(connectionId);
    }

    public void ClearStoredPairings()
    {
      this.service.ClearStorage();
    }

    public void UpdateServerName(string name)
    {
      this.service.SetName(name);
    }

    #endregion

    #region IDeviceCalls

    public void SilenceCall()
    {
      // Like every request here that has no connection argument, this goes to the active device
      // only; the flag from Send is dropped, so with no active device the call only logs.
      this.Send(OpCode.SilencePhoneCall, string.Empty);
    }

    public void MarkCallHistoryRead(ulong allCallsAfter)
    {
      this.Send(OpCode.NotifyCallHistoryRead, new CallDataRequest { AllCallsAfter = allCallsAfter }.ConvertToJson());
    }

    public void SendCallHistoryRequest(ulong allCallsAfter, bool initialRequest)
    {
      this.Send(OpCode.RequestCallHistory, new CallDataRequest { AllCallsAfter = allCallsAfter, InitialRequest = initialRequest }.ConvertToJson());
    }

    #endregion

    #region IDeviceMessaging

    public void SendConversationOverviewRequest()
    {
      this.Send(OpCode.RequestConversationOverview, string.Empty);
    }

    public uint SendSms(string targetId, string target, string message)
    {
      // The id is taken before sending and returned even when Send fails; HandlePacket passes on
      // the RequestCode of a sent-message packet and the RequestId of a status packet, which
      // callers match against this id.
      uint requestId = this.NewRequestId();
      var sms = new NotifySmsMessage { TargetId = targetId, TargetAddress = target, MessageContent = message, RequestCode = requestId };
      this.Send(OpCode.NotifySmsMessage, sms.ToJsonString());
      return requestId;
    }

    public void RequestConversationThread(string lookupKey, long messagesAfter, long messageOffset)
    {
      // Fully qualified because inside this class the bare name RequestConversationThread binds to
      // this method, not to the data class.
      var request = new DeviceExtenderCore.DataClasses.RequestConversationThread { ContactId = lookupKey, MessagesAfter = messagesAfter, MessageOffset = messageOffset };
      this.Send(OpCode.RequestConversationThread, request.ToJsonString());
    }

    public void RequestFullRefresh()
    {
      this.Send(OpCode.RequestConversationRefresh, string.Empty);
    }

    public void MarkThreadAsRead(string contactId)
    {
      // Reuses the thread request class with only ContactId set; MessagesAfter and MessageOffset
      // keep their default values.
      var request = new DeviceExtenderCore.DataClasses.RequestConversationThread { ContactId = contactId };
      this.Send(OpCode.MarkConversationThreadRead, request.ToJsonString());
    }

    public void PerformSearch(string searchString)
    {
      this.Send(OpCode.RequestConversationSearch, new RequestConversationSearch { SearchString = searchString }.ToJsonString());
    }

    #endregion

    #region IDeviceServices

    public void SendLocatePhoneRequest()
    {
      this.Send(OpCode.LocatePhone, string.Empty);
    }

    public void SendLocatePhoneCancel()
    {
      // Cancelling a locate request is sent as the FoundPhone opcode.
      this.Send(OpCode.FoundPhone, string.Empty);
    }

    public void SendMapsRequest(string address)
    {
      this.Send(OpCode.OpenMap, new RequestMapPacket { Address = address }.ToJsonString());
    }

    public void SendNavigationRequest(string address)
    {
      this.Send(OpCode.OpenNavigation, new RequestNavigationPacket { Address = address }.ToJsonString());
    }

    public bool SendPing(string connectionId)
    {
      // A ping targets the given connection, whether or not it is ready or active; a null or empty
      // id returns false without touching the service.
      return !string.IsNullOrEmpty(connectionId) && this.service.SendPacket(connectionId, OpCode.Ping, string.Empty);
    }

    public void UpdateDeviceDisplayName(string connectionId, string displayName)
    {
      // An empty id does nothing; the service's result is discarded, and the
      // DeviceInfo.DisplayName held in readyDevices is left unchanged.
      if (!string.IsNullOrEmpty(connectionId))
      {
        this.service.SendPacket(connectionId, OpCode.UpdateClientDisplayName, new UpdateDeviceNameRequest { DisplayName = displayName }.ToJsonString());
      }
    }

    public bool GetDeviceDisplayName(out string displayName)
    {
      lock (this.sync)
      {
        DeviceInfo info;
        // True only when the active device is ready and its DisplayName is non-null; an empty name
        // still counts as found.
        displayName = this.readyDevices.TryGetValue(this.activeConnectionId, out info) ? info.DisplayName : null;
        return displayName != null;
      }
    }

    #endregion

    #region IDeviceContacts

    /// <summary>
    /// Sends the contact update to the device; once sent, OnContactUpdateSent carries it to the listeners.
    /// For name fields rowId holds the contact id, for phone and email fields the data row id.
    /// </summary>
    public void UpdateContact(string contactId, string rowId, int updateCommand, int field, string currentValue, string proposedValue)
    {
      // contactId is not part of the packet; it reaches listeners only through
      // OnContactUpdateSent.
      var update = new DeviceExtenderCore.DataClasses.UpdateContact
      {
        RowId = rowId,
        Command = updateCommand,
        Field = field,
        CurrentValue = currentValue,
        ProposedValue = proposedValue
      };

      string connectionId;
      // The event fires only when the service accepted the packet, and it carries the connection
      // id that the packet went to.
      if (this.Send(OpCode.UpdateContact, update.ToJsonString(), out connectionId))
      {
        // The int arguments are cast to the enums without a range check, so a field number such as
        // 9 arrives as an unnamed ContactField value.
        this.OnContactUpdateSent(connectionId, this.GetDeviceKey(connectionId), contactId, rowId, (UpdateCommand)updateCommand, (ContactField)field, currentValue, proposedValue);
      }
    }

    public uint SendContactQuery(List<ContactQuery> contactQueryList)
    {
      // Same shared counter as SendSms; the NotifyContactId reply carries RequestCode, which
      // reaches OnContactQueryAnswered.
      uint requestId = this.NewRequestId();
      this.Send(OpCode.QueryContactId, new ContactQueryList { QueryList = contactQueryList, RequestCode = requestId }.ToJsonString());
      return requestId;
    }

    public uint SendContactInfoRequest(string contactId)
    {
      uint requestId = this.NewRequestId();
      // A one-entry query with only ContactId set; the reply arrives as NotifyContactInfo, whose
      // event carries no request id.
      var query = new ContactQueryList { QueryList = new List<ContactQuery> { new ContactQuery { ContactId = contactId } }, RequestCode = requestId };
      this.Send(OpCode.RequestContactInfo, query.ToJsonString());
      return requestId;
    }

    public void SendThumbnailRequest(List<string> imageIdList)
    {
      // No request id is issued; replies land in the thumbnail cache keyed by contact id.
      this.Send(OpCode.RequestThumbnails, new ThumbnailRequest { ImageList = imageIdList }.ToJsonString());
    }

    #endregion

    #region Private Methods

    private uint NewRequestId()
    {
      // Interlocked keeps ids distinct across threads, and the first id is 1. In an unchecked
      // context the counter wraps from 2147483647 to -2147483648, which casts to 2147483648, so
      // ids keep rising through 4294967295 and then reach 0.
      return (uint)Interlocked.Increment(ref this.lastRequestId);
    }

    private string GetDeviceKey(string connectionId)
    {
      lock (this.sync)
      {
        DeviceInfo info;
        // Null, not empty, for a connection that has not sent ClientInit.
        return this.readyDevices.TryGetValue(connectionId, out info) ? info.DeviceKey : null;
      }
    }

    private bool Send(OpCodeBase opCode, string payload)
    {
      string connectionId;
      return this.Send(opCode, payload, out connectionId);
    }

    /// <summary>
    /// Sends a packet to the active device
    /// </summary>
    private bool Send(OpCodeBase opCode, string payload, out string connectionId)
    {
      // The lock is released before sending, so the packet goes to whichever device was active
      // when the id was read.
      connectionId = this.GetActiveConnectionId();
      if (string.IsNullOrEmpty(connectionId))
      {
        // Nothing is queued: with no active device the request is logged and dropped, and false is
        // returned.
        Log.LogError("No active device to send opcode {0} to", opCode.Value);
        return false;
      }

      return this.service.SendPacket(connectionId, opCode, payload);
    }

    private void DeviceConnected(string connectionId)
    {
      lock (this.sync)
      {
        // Connected is not ready: the id joins connections only, and requests keep going to the
        // current active device until this one sends ClientInit.
        this.connections.Add(connectionId);
      }

      // Raised after the lock is released so handlers do not run while sync is held.
      this.OnPairingSucceeded(connectionId);
    }

    private void DeviceDisconnected(string connectionId)
    {
      lock (this.sync)
      {
        bool known = this.connections.Remove(connectionId);
        // |= evaluates the right side even when the first removal succeeded, so the id leaves both
        // collections; || would skip the second removal.
        known |= this.readyDevices.Remove(connectionId);
        if (!known)
        {
          // An id found in neither collection raises nothing, so a repeated disconnect produces
          // only one OnDeviceDisconnected.
          return;
        }

        if (this.activeConnectionId == connectionId)
        {
          // Only the active device clears the active id, and no other ready device is promoted, so
          // requests are dropped until another ClientInit arrives.
          this.activeConnectionId = string.Empty;
        }
      }

      Log.LogInformation("Device disconnected: " + connectionId);
      this.OnDeviceDisconnected(connectionId);
    }

    private void PacketReceived(string connectionId, OpCodeBase packetId, string payload)
    {
      try
      {
        // The raw number is cast to the enum; a number with no named value reaches the default
        // case.
        this.HandlePacket(connectionId, (OpCodeValue)packetId.Value, payload);
      }
      catch (Exception e)
      {
        // Parse errors and exceptions from handlers end here and are logged with the opcode in
        // hex, for example 0x0077 for call history; they never reach the service.
        Log.LogError(e, string.Format("Exception handling opcode 0x{0:X4} from {1}", packetId.Value, connectionId));
      }
    }

    /// <summary>
    /// Parses a packet from a device with its data class and raises the matching event
    /// </summary>
    private void HandlePacket(string connectionId, OpCodeValue opCode, string payload)
    {
      // ClientInit is handled before the device key lookup because it is the packet that supplies
      // the key.
      if (opCode == OpCodeValue.ClientInit)
      {
        DeviceInfo info = DeviceInfo.Parse(payload);
        lock (this.sync)
        {
          // Adding to connections covers a ClientInit whose DeviceConnected was not seen, and the
          // indexer replaces the info on a repeat ClientInit. The sender becomes active, so with
          // several devices the requests go to the latest one to initialize.
          this.connections.Add(connectionId);
          this.readyDevices[connectionId] = info;
          this.activeConnectionId = connectionId;
        }

        Log.LogInformation("Device ready: {0} on connection {1}", info.DisplayName, connectionId);
        // The database hears about every ClientInit, repeats included.
        this.deviceDb.AddDevice(info.DeviceKey, info.DisplayName);
        this.OnDeviceReady(connectionId, info);
        return;
      }

      // Null for a connection that has not sent ClientInit; the events below then carry a null
      // device key.
      string deviceKey = this.GetDeviceKey(connectionId);
      switch (opCode)
      {
        case OpCodeValue.NotifySmsMessage:
          NotifySmsMessage sms = NotifySmsMessage.Parse(payload);
          // One opcode carries both directions: a sender address marks an incoming text, and
          // otherwise the packet is a message the phone sent, reported with its target fields and
          // RequestCode.
          if (!string.IsNullOrEmpty(sms.SenderAddress))
          {
            this.OnSmsMessageReceived(connectionId, deviceKey, sms.SenderAddress, sms.SenderId, sms.SenderDisplayName, sms.MessageContent);
          }
          else
          {
            // The display-name argument is filled from SenderDisplayName even for a sent message.
            this.OnSmsMessageSent(connectionId, deviceKey, sms.TargetAddress, sms.TargetId, sms.SenderDisplayName, sms.MessageContent, sms.RequestCode);
          }

          break;

        case OpCodeValue.SmsSendStatusUpdate:
          SmsSendStatus status = SmsSendStatus.Parse(payload);
          // RequestId here is compared by callers with the value SendSms returned.
          this.OnSmsSendStatus(connectionId, status.RequestId, status.SendStatus);
          break;

        case OpCodeValue.NotifyPhoneCall:
          CallNotification call = CallNotification.Parse(payload);
          this.OnCallNotification(connectionId, deviceKey, call.SenderAddress, call.SenderId, call.SenderDisplayName, call.GetParsedNotificationType());
          break;

        case OpCodeValue.SilencePhoneCall:
          // This is the same opcode the host sends in SilenceCall; inbound it raises OnCallIgnored
          // with no arguments.
          this.OnCallIgnored();
          break;

        case OpCodeValue.NotifyThumbnails:
          ThumbnailList thumbnails = ThumbnailList.Parse(payload);
          // The cache is resolved from the IoC container for each packet.
          IThumbCache cache = IoC.Resolve<IThumbCache>();
          foreach (Thumbnail thumbnail in thumbnails.ImageList)
          {
            // Entries with empty image data are skipped for the cache but stay in the list the
            // event receives; ThumbCache.AddImage also returns early on a null device key, so
            // thumbnails from a connection without ClientInit are not stored there.
            if (!string.IsNullOrEmpty(thumbnail.ImageData))
            {
              // Invalid base64 throws here, which stops the loop and skips the event, and
              // PacketReceived logs it. Images go into the cache before the event, so handlers can
              // already look them up.
              cache.AddImage(thumbnail.ContactId, deviceKey, Convert.FromBase64String(thumbnail.ImageData));
            }
          }

          this.OnThumbnailListNotification(connectionId, deviceKey, thumbnails);
          break;

        case OpCodeValue.NotifySilencedAlarm:
          this.OnPhoneAlarmSilenced(connectionId);
          break;

        case OpCodeValue.DeviceStatus:
          // Status events carry no connection id, so listeners cannot tell which device sent them.
          this.OnDeviceStatus(DeviceExtenderCore.DataClasses.DeviceStatus.Parse(payload));
          break;

        case OpCodeValue.NotifyContactList:
          this.OnContactListNotification(connectionId, deviceKey, ContactInfo.ParseList(payload));
          break;

        case OpCodeValue.NotifyContactListComplete:
          this.OnContactListComplete();
          break;

        case OpCodeValue.NotifyContactId:
          ContactQueryList answer = ContactQueryList.Parse(payload);
          // The answer's RequestCode is the number SendContactQuery returned; no device key is
          // passed.
          this.OnContactQueryAnswered(connectionId, answer.QueryList, answer.RequestCode);
          break;

        case OpCodeValue.NotifyContactInfo:
          this.OnContactInfoReceived(connectionId, deviceKey, ContactInfo.Parse(payload));
          break;

        case OpCodeValue.NotifyConversationOverview:
          ConversationThreadList overview = ConversationThreadList.Parse(payload);
          // The contactId argument comes from the payload's ContactId; the overview, thread and
          // search cases differ only in which event they raise.
          this.OnConversationOverviewReceived(connectionId, overview.ContactId, overview);
          break;

        case OpCodeValue.NotifyConversationThread:
          ConversationThreadList thread = ConversationThreadList.Parse(payload);
          this.OnConversationThreadReceived(connectionId, thread.ContactId, thread);
          break;

        case OpCodeValue.NotifySearchResults:
          ConversationThreadList results = ConversationThreadList.Parse(payload);
          this.OnConversationSearchResultsReceived(connectionId, results.ContactId, results);
          break;

        case OpCodeValue.NotifyConversationRefreshed:
          this.OnConversationCacheReset();
          break;

        case OpCodeValue.NotifyCallHistory:
          this.OnCallHistoryReceived(connectionId, deviceKey, CallHistoryList.Parse(payload));
          break;

        default:
          // This case also catches host-to-device opcodes and any others without a case here, for
          // example RejectBadVersion, which is logged as 0x0101.
          Log.LogWarning(string.Format("Unhandled opcode 0x{0:X4} from {1}", (ushort)opCode, connectionId));
          break;
      }
    }

    #endregion
  }
}
