// Stand-in playing the phone: finds the PC through ClientBrowser, pairs, sends ClientInit, and answers the PC's requests from its data.
namespace PhoneStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using DalriZoCore;
    using DeviceExtenderCore.DataClasses;
    using DeviceExtenderService.DataClasses;
    using DeviceExtenderService.Helpers;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The phone side of the protocol: requests ("OS -> Java" opcodes) come in, replies ("Java -> OS") go out
    /// </summary>
    public class Phone : IDisposable
    {
        /// <summary>
        /// Service type the PC advertises
        /// </summary>
        private const string ServiceType = "teleportext";

        /// <summary>
        /// Messages per conversation thread chunk
        /// </summary>
        private const int ThreadChunkSize = 20;

        /// <summary>
        /// Longest SMS text the phone sends (ten concatenated parts)
        /// </summary>
        private const int MaxSmsLength = 1530;

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly PhoneData data;

        private readonly TextWriter output;

        /// <summary>
        /// Guards the data: requests arrive on the read thread, commands on the caller's
        /// </summary>
        private readonly object dataLock = new object();

        private readonly ManualResetEvent connected = new ManualResetEvent(false);

        /// <summary>
        /// When each number started ringing, for the duration of the call hangup adds
        /// </summary>
        private readonly Dictionary<string, DateTime> ringing = new Dictionary<string, DateTime>();

        private ClientBrowser browser;

        private string pcName;

        /// <summary>
        /// 1 once Pair has been started
        /// </summary>
        private int pairStarted;

        private int nextMessageId = 1;

        public Phone(string dataFile, TextWriter output)
        {
            this.output = TextWriter.Synchronized(output ?? TextWriter.Null);
            this.data = PhoneData.Load(dataFile);
            this.output.WriteLine("Phone data loaded: {0} contacts, {1} calls, {2} conversations",
                this.data.Contacts.Count, this.data.Calls.Count, this.data.Conversations.Count);
        }

        /// <summary>
        /// Raised for every packet from the PC, before it is answered
        /// </summary>
        public event Action<OpCodeBase, string> OnRequest = (code, payload) => { };

        /// <summary>
        /// The 6-digit pairing token seen, null before
        /// </summary>
        public string Token { get; private set; }

        /// <summary>
        /// Browses for the PC advertised as pcName, pairs with it, waits until connected and sends ClientInit
        /// </summary>
        /// <param name="pcName">Advertised name of the PC</param>
        /// <param name="timeoutMs">How long to wait for the connection</param>
        /// <returns>true when connected in time</returns>
        public bool Connect(string pcName, int timeoutMs)
        {
            this.pcName = pcName;
            this.browser = new ClientBrowser();
            this.browser.OnNotifyInstanceChanged += this.Browser_OnNotifyInstanceChanged;
            this.browser.OnPairRequest += this.Browser_OnPairRequest;
            this.browser.OnClientConnected += this.Browser_OnClientConnected;
            this.browser.OnClientDisconnected += this.Browser_OnClientDisconnected;
            this.browser.OnNewPacket += this.Browser_OnNewPacket;
            this.browser.OnEnterPin += () => this.output.WriteLine("The PC asks for a PIN; this phone pairs visually only");

            this.output.WriteLine("Looking for PC \"{0}\"", pcName);
            this.browser.Initialize(ServiceType, this.ConfigPath());

            if (!this.connected.WaitOne(timeoutMs))
            {
                this.output.WriteLine("Not connected to \"{0}\" within {1} ms", pcName, timeoutMs);
                return false;
            }

            this.output.WriteLine("Connected to \"{0}\"", pcName);
            lock (this.dataLock)
            {
                this.Send(OpCode.ClientInit, this.data.Device.ToJsonString());
                this.SendDeviceStatus();
                this.SendContactList();
            }

            return true;
        }

        /// <summary>
        /// Runs one typed command (see README-phone): ring, hangup, sms, status, alarm, refresh
        /// </summary>
        /// <param name="command">Command line</param>
        public void Execute(string command)
        {
            string[] words = (command ?? string.Empty).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            if (this.browser == null || !this.connected.WaitOne(0))
            {
                this.output.WriteLine("Not connected; \"{0}\" ignored", command);
                return;
            }

            lock (this.dataLock)
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "ring":
                        if (words.Length == 2)
                        {
                            this.Ring(words[1]);
                            return;
                        }

                        break;
                    case "hangup":
                        if (words.Length == 2)
                        {
                            this.HangUp(words[1]);
                            return;
                        }

                        break;
                    case "sms":
                        if (words.Length >= 3)
                        {
                            // The text is the rest of the line after the number, spacing kept.
                            string rest = command.Trim().Substring(words[0].Length).TrimStart();
                            this.ReceiveSms(words[1], rest.Substring(words[1].Length).Trim());
                            return;
                        }

                        break;
                    case "status":
                        int level;
                        bool charging;
                        if (words.Length == 3 && int.TryParse(words[1], out level) && level >= 0 && level <= 100 && bool.TryParse(words[2], out charging))
                        {
                            this.data.BatteryLevel = level;
                            this.data.Charging = charging;
                            this.SendDeviceStatus();
                            return;
                        }

                        break;
                    case "alarm":
                        this.Send(OpCode.NotifySilencedAlarm, string.Empty);
                        return;
                    case "refresh":
                        this.Send(OpCode.NotifyConversationRefreshed, string.Empty);
                        return;
                }
            }

            this.output.WriteLine("Commands: ring <number> | hangup <number> | sms <number> <text...> | status <battery 0-100> <charging true|false> | alarm | refresh | quit");
        }

        /// <summary>
        /// Closes the ClientBrowser
        /// </summary>
        public void Dispose()
        {
            if (this.browser != null)
            {
                this.browser.Close();
                this.browser = null;
            }
        }

        private static long NowMs()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// The id a request names: a JSON object's ContactId or LookupKey (or its QueryList's first one), a JSON string, or the payload itself
        /// </summary>
        private static string ReadId(string payload)
        {
            try
            {
                JToken token = JToken.Parse(payload);
                JObject obj = token as JObject;
                JArray queries = obj != null ? obj.GetValue("QueryList", StringComparison.OrdinalIgnoreCase) as JArray : null;
                if (queries != null && queries.Count > 0)
                {
                    // A contact info request names its contact in a ContactQueryList.
                    obj = queries[0] as JObject;
                }

                if (obj != null)
                {
                    JToken id = obj.GetValue("ContactId", StringComparison.OrdinalIgnoreCase) ?? obj.GetValue("LookupKey", StringComparison.OrdinalIgnoreCase);
                    return id != null ? id.ToString() : null;
                }

                return token.ToString();
            }
            catch (JsonException)
            {
                return payload.Trim();
            }
        }

        private string ConfigPath()
        {
            string folder = Environment.GetEnvironmentVariable("IAP_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.GetTempPath();
            }

            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "phone-" + this.data.Device.DeviceKey + ".config");
        }

        private void Send(OpCodeBase code, string payload)
        {
            this.output.WriteLine("-> {0} ({1} chars)", (OpCodeValue)code.Value, payload.Length);
            this.browser.SendPacket(code, payload);
        }

        private void Browser_OnNotifyInstanceChanged(InstanceChangeType changeType, string id, string name)
        {
            this.output.WriteLine("PC instance {0}: \"{1}\"", changeType, name);
            if ((changeType == InstanceChangeType.Add || changeType == InstanceChangeType.Update)
                && name == this.pcName
                && Interlocked.CompareExchange(ref this.pairStarted, 1, 0) == 0)
            {
                // Pairing starts off the browser's callback thread.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    try
                    {
                        this.output.WriteLine("Pairing with \"{0}\"", name);
                        this.browser.Pair(id);
                    }
                    catch (Exception e)
                    {
                        this.output.WriteLine("Pairing could not start: " + e.Message);
                        Interlocked.Exchange(ref this.pairStarted, 0);
                    }
                });
            }
        }

        private void Browser_OnPairRequest(string serviceId, string authToken)
        {
            this.Token = authToken;
            this.output.WriteLine("Pairing token: {0} (accept it on the PC)", authToken);
            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    this.browser.PairingAllow();
                }
                catch (Exception e)
                {
                    this.output.WriteLine("PairingAllow failed: " + e.Message);
                }
            });
        }

        private void Browser_OnClientConnected()
        {
            this.connected.Set();
        }

        private void Browser_OnClientDisconnected()
        {
            this.connected.Reset();
            this.output.WriteLine("Disconnected from \"{0}\"", this.pcName);
        }

        private void Browser_OnNewPacket(OpCodeBase code, string payload)
        {
            this.output.WriteLine("<- {0} ({1} chars)", (OpCodeValue)code.Value, payload == null ? 0 : payload.Length);
            this.OnRequest(code, payload);
            try
            {
                lock (this.dataLock)
                {
                    this.Answer((OpCodeValue)code.Value, payload ?? string.Empty);
                }
            }
            catch (Exception e)
            {
                this.output.WriteLine("Request {0} not answered: {1}", (OpCodeValue)code.Value, e.Message);
            }
        }

        /// <summary>
        /// Answers one request from the PC
        /// </summary>
        private void Answer(OpCodeValue code, string payload)
        {
            switch (code)
            {
                case OpCodeValue.RequestThumbnails:
                    this.AnswerThumbnails(ThumbnailRequest.Parse(payload));
                    break;
                case OpCodeValue.QueryContactId:
                    this.AnswerContactQuery(ContactQueryList.Parse(payload));
                    break;
                case OpCodeValue.RequestContactInfo:
                    this.AnswerContactInfo(ReadId(payload));
                    break;
                case OpCodeValue.UpdateContact:
                    this.UpdateContact(payload);
                    break;
                case OpCodeValue.RequestCallHistory:
                    this.AnswerCallHistory(JsonConvert.DeserializeObject<CallDataRequest>(payload));
                    break;
                case OpCodeValue.NotifyCallHistoryRead:
                    ulong after = string.IsNullOrEmpty(payload) ? 0 : JsonConvert.DeserializeObject<CallDataRequest>(payload).AllCallsAfter;
                    this.data.Calls.Where(c => c.CallTime > after).ToList().ForEach(c => c.New = 0);
                    this.output.WriteLine("Calls after {0} marked read", after);
                    break;
                case OpCodeValue.RequestConversationOverview:
                    this.AnswerOverview();
                    break;
                case OpCodeValue.RequestConversationThread:
                    this.AnswerThread(JsonConvert.DeserializeObject<RequestConversationThread>(payload));
                    break;
                case OpCodeValue.MarkConversationThreadRead:
                    this.MarkThreadRead(ReadId(payload));
                    break;
                case OpCodeValue.RequestConversationRefresh:
                    this.Send(OpCode.NotifyConversationRefreshed, string.Empty);
                    break;
                case OpCodeValue.RequestConversationSearch:
                    this.AnswerSearch(JsonConvert.DeserializeObject<RequestConversationSearch>(payload).SearchString);
                    break;
                case OpCodeValue.NotifySmsMessage:
                    this.SendSms(NotifySmsMessage.Parse(payload));
                    break;
                case OpCodeValue.SilencePhoneCall:
                    this.output.WriteLine("Ringer silenced");
                    break;
                case OpCodeValue.LocatePhone:
                    this.output.WriteLine("Locate: the phone plays its locate sound");
                    break;
                case OpCodeValue.FoundPhone:
                    this.output.WriteLine("Locate cancelled: the locate sound stops");
                    break;
                case OpCodeValue.OpenMap:
                    this.output.WriteLine("Map opened at: " + JsonConvert.DeserializeObject<RequestMapPacket>(payload).Address);
                    break;
                case OpCodeValue.OpenNavigation:
                    this.output.WriteLine("Navigation started to: " + JsonConvert.DeserializeObject<RequestNavigationPacket>(payload).Address);
                    break;
                case OpCodeValue.UpdateClientDisplayName:
                    this.output.WriteLine("The PC names this phone: " + UpdateDeviceNameRequest.Parse(payload).DisplayName);
                    break;
                case OpCodeValue.Ping:
                case OpCodeValue.DeviceAllowed:
                case OpCodeValue.DeviceDisallowed:
                    this.output.WriteLine("{0} from the PC", code);
                    break;
                default:
                    this.output.WriteLine("No answer for {0}", code);
                    break;
            }
        }

        private void SendDeviceStatus()
        {
            DeviceStatus status = new DeviceStatus
            {
                SignalStrength = this.data.SignalStrength,
                BatteryLevel = this.data.BatteryLevel,
                BatteryStatus = this.data.Charging ? 2 : 3
            };
            this.Send(OpCode.DeviceStatus, status.ToJsonString());
        }

        /// <summary>
        /// The whole contact list (the {"Contacts": [...]} ContactInfo.ParseList reads), then its completion
        /// </summary>
        private void SendContactList()
        {
            this.Send(OpCode.NotifyContactList, JsonConvert.SerializeObject(new { Contacts = this.data.Contacts }));
            this.Send(Create(OpCodeValue.NotifyContactListComplete), string.Empty);
        }

        /// <summary>
        /// OpCode has no property for every value
        /// </summary>
        private static OpCodeBase Create(OpCodeValue value)
        {
            return OpCode.Create(value);
        }

        private void AnswerThumbnails(ThumbnailRequest request)
        {
            ThumbnailList list = new ThumbnailList();
            foreach (string id in request.ImageList ?? new List<string>())
            {
                // An id without an image gets empty data: the image is no longer available.
                Thumbnail thumbnail = this.data.Thumbnails.FirstOrDefault(t => t.ContactId == id);
                list.Add(new Thumbnail(id, thumbnail != null ? thumbnail.ImageData : string.Empty));
            }

            this.Send(OpCode.NotifyThumbnails, list.ToJsonString());
        }

        /// <summary>
        /// One answer per queried number: the contact that has it, or the number alone
        /// </summary>
        private void AnswerContactQuery(ContactQueryList query)
        {
            List<DeviceExtenderService.DataClasses.ContactQuery> answers = new List<DeviceExtenderService.DataClasses.ContactQuery>();
            foreach (DeviceExtenderService.DataClasses.ContactQuery q in query.QueryList ?? new List<DeviceExtenderService.DataClasses.ContactQuery>())
            {
                ContactInfo contact = this.data.FindContactByNumber(q.PhoneNumber);
                ContactData number = contact == null ? null
                    : contact.RawContacts.SelectMany(r => r.PhoneNumbers).First(p => PhoneData.NumbersMatch(p.Data, q.PhoneNumber));
                answers.Add(new DeviceExtenderService.DataClasses.ContactQuery
                {
                    ContactId = contact != null ? contact.LookupKey : string.Empty,
                    DisplayName = contact != null ? contact.DisplayName : (string.IsNullOrEmpty(q.DisplayName) ? q.PhoneNumber : q.DisplayName),
                    PhoneNumber = q.PhoneNumber,
                    FormattedNumber = number != null ? number.Data : q.PhoneNumber
                });
            }

            this.Send(OpCode.NotifyContactId, new ContactQueryList { QueryList = answers, RequestCode = query.RequestCode }.ToJsonString());
        }

        private void AnswerContactInfo(string contactId)
        {
            ContactInfo contact = this.data.FindContact(contactId);
            if (contact == null)
            {
                this.output.WriteLine("No contact \"{0}\"", contactId);
                return;
            }

            this.Send(OpCode.NotifyContactInfo, contact.ToJsonString());
        }

        /// <summary>
        /// Applies a field update (UpdateContact's fields; the contact by a ContactId if given, else by RowId) and sends the fresh contact
        /// </summary>
        private void UpdateContact(string payload)
        {
            UpdateContact update = DeviceExtenderCore.DataClasses.UpdateContact.Parse(payload);
            long rowId;
            long.TryParse(update.RowId, NumberStyles.Integer, CultureInfo.InvariantCulture, out rowId);
            // For name and thumbnail fields the PC passes the contact id as RowId; for phone and email fields the data row.
            string contactId = ReadId(payload);
            ContactInfo contact = !string.IsNullOrEmpty(contactId) ? this.data.FindContact(contactId)
                : (this.data.FindContact(update.RowId) ?? this.data.FindContactByRow(rowId));
            if (contact == null)
            {
                this.output.WriteLine("Update for an unknown contact \"{0}\" ignored", contactId);
                return;
            }

            UpdateCommand command = (UpdateCommand)update.Command;
            ContactField field = (ContactField)update.Field;
            string value = command == UpdateCommand.DeleteField ? string.Empty : (update.ProposedValue ?? string.Empty);
            switch (field)
            {
                case ContactField.DisplayName:
                    contact.DisplayName = value;
                    break;
                case ContactField.FirstName:
                case ContactField.MiddleName:
                case ContactField.LastName:
                    if (field == ContactField.FirstName)
                    {
                        contact.FirstName = value;
                    }
                    else if (field == ContactField.MiddleName)
                    {
                        contact.MiddleName = value;
                    }
                    else
                    {
                        contact.LastName = value;
                    }

                    // The phone shows the structured name as the display name.
                    contact.DisplayName = string.Join(" ", new[] { contact.FirstName, contact.MiddleName, contact.LastName }.Where(s => !string.IsNullOrEmpty(s)));
                    break;
                case ContactField.PhoneNumber:
                case ContactField.PhoneType:
                case ContactField.EmailAddress:
                case ContactField.EmailType:
                    bool phone = field == ContactField.PhoneNumber || field == ContactField.PhoneType;
                    if (!this.UpdateRow(contact, phone, field == ContactField.PhoneType || field == ContactField.EmailType, command, rowId, update.CurrentValue, value))
                    {
                        this.output.WriteLine("No row {0} (\"{1}\") in contact \"{2}\"", update.RowId, update.CurrentValue, contact.DisplayName);
                        return;
                    }

                    break;
                case ContactField.Thumbnail:
                    this.data.Thumbnails.RemoveAll(t => t.ContactId == contact.LookupKey);
                    if (command == UpdateCommand.DeleteField || value.Length == 0)
                    {
                        contact.ImageId = 0;
                    }
                    else
                    {
                        this.data.Thumbnails.Add(new Thumbnail(contact.LookupKey, value));
                        contact.ImageId = contact.ImageId > 0 ? contact.ImageId : this.data.Contacts.Max(c => c.ImageId) + 1;
                    }

                    break;
                default:
                    this.output.WriteLine("Unknown contact field {0}", update.Field);
                    return;
            }

            this.output.WriteLine("Contact \"{0}\": {1} {2} -> \"{3}\"", contact.DisplayName, command, field, value);
            this.Send(OpCode.NotifyContactInfo, contact.ToJsonString());
        }

        /// <summary>
        /// Creates, deletes or changes a phone number / email row (found by row id, else by its current value)
        /// </summary>
        private bool UpdateRow(ContactInfo contact, bool phone, bool type, UpdateCommand command, long rowId, string currentValue, string value)
        {
            RawContact raw = contact.RawContacts.FirstOrDefault();
            if (raw == null)
            {
                raw = new RawContact { RawID = contact.RawContacts.Count() + 1, PhoneNumbers = new List<ContactData>(), EmailAddresses = new List<ContactData>() };
                contact.RawContacts = contact.RawContacts.Concat(new[] { raw }).ToList();
            }

            if (command == UpdateCommand.CreateField && !type)
            {
                List<ContactData> target = (List<ContactData>)(phone ? raw.PhoneNumbers : raw.EmailAddresses);
                target.Add(new ContactData { RowId = this.data.NextRowId(), Data = value, Type = phone ? 2 : 1 });
                return true;
            }

            foreach (RawContact r in contact.RawContacts)
            {
                List<ContactData> rows = (List<ContactData>)(phone ? r.PhoneNumbers : r.EmailAddresses);
                ContactData row = rows.FirstOrDefault(d => rowId != 0 && d.RowId == rowId) ?? rows.FirstOrDefault(d => d.Data == currentValue);
                if (row == null)
                {
                    continue;
                }

                if (type)
                {
                    int newType;
                    if (!int.TryParse(value, out newType))
                    {
                        return false;
                    }

                    row.Type = newType;
                }
                else if (command == UpdateCommand.DeleteField)
                {
                    rows.Remove(row);
                }
                else
                {
                    row.Data = value;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Calls after the given time, oldest first
        /// </summary>
        private void AnswerCallHistory(CallDataRequest request)
        {
            CallHistoryList list = new CallHistoryList
            {
                InitialRequest = request.InitialRequest,
                CallList = this.data.Calls.Where(c => c.CallTime > request.AllCallsAfter).OrderBy(c => c.CallTime).ToList()
            };
            this.Send(OpCode.NotifyCallHistory, JsonConvert.SerializeObject(list));
        }

        /// <summary>
        /// One item per conversation: its newest message and its unread count, newest conversation first
        /// </summary>
        private void AnswerOverview()
        {
            List<ConversationThreadItem> items = new List<ConversationThreadItem>();
            foreach (Conversation conversation in this.data.Conversations.Where(c => c.Messages.Count > 0))
            {
                ConversationThreadItem last = conversation.Messages.OrderBy(m => m.MessageDate).Last();
                ConversationThreadItem item = Copy(last);
                item.UnreadCount = conversation.Messages.Count(m => m.MessageType == 1 && m.Read == 0);
                items.Add(item);
            }

            ConversationThreadList overview = new ConversationThreadList { Threads = items.OrderByDescending(i => i.MessageDate).ToList() };
            this.Send(OpCode.NotifyConversationOverview, overview.ToJsonString());
        }

        /// <summary>
        /// A chunk of one conversation: messages after MessagesAfter, newest first, skipping MessageOffset of them
        /// </summary>
        private void AnswerThread(RequestConversationThread request)
        {
            Conversation conversation = this.data.FindConversation(request.ContactId);
            List<ConversationThreadItem> chunk = conversation == null
                ? new List<ConversationThreadItem>()
                : conversation.Messages.Where(m => m.MessageDate > request.MessagesAfter)
                    .OrderByDescending(m => m.MessageDate)
                    .Skip((int)Math.Max(0, request.MessageOffset))
                    .Take(ThreadChunkSize)
                    .Select(Copy)
                    .ToList();
            ConversationThreadList thread = new ConversationThreadList
            {
                ContactId = request.ContactId,
                MessagesAfter = request.MessagesAfter.ToString(CultureInfo.InvariantCulture),
                DisplayName = chunk.Count > 0 ? chunk[0].DisplayName : request.ContactId,
                Threads = chunk
            };
            this.Send(OpCode.NotifyConversationThread, thread.ToJsonString());
        }

        private void MarkThreadRead(string contactId)
        {
            Conversation conversation = this.data.FindConversation(contactId);
            if (conversation == null)
            {
                this.output.WriteLine("No conversation \"{0}\" to mark read", contactId);
                return;
            }

            conversation.Messages.ForEach(m => m.Read = 1);
            this.output.WriteLine("Conversation \"{0}\" marked read", contactId);
        }

        /// <summary>
        /// Messages whose text contains the search string (any case), newest first
        /// </summary>
        private void AnswerSearch(string searchString)
        {
            List<ConversationThreadItem> found = string.IsNullOrEmpty(searchString)
                ? new List<ConversationThreadItem>()
                : this.data.Conversations.SelectMany(c => c.Messages)
                    .Where(m => m.Message != null && m.Message.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    .OrderByDescending(m => m.MessageDate)
                    .Select(Copy)
                    .ToList();
            this.output.WriteLine("Search \"{0}\": {1} messages", searchString, found.Count);
            this.Send(Create(OpCodeValue.NotifySearchResults), new ConversationThreadList { Threads = found }.ToJsonString());
        }

        /// <summary>
        /// The PC asks the phone to send an SMS: it is added to the conversation and its send status is reported
        /// </summary>
        private void SendSms(NotifySmsMessage request)
        {
            SendStatus status = SendStatus.MessageSent;
            if (string.IsNullOrEmpty(request.TargetAddress) || string.IsNullOrEmpty(request.MessageContent))
            {
                status = SendStatus.FailedToSend;
            }
            else if (request.MessageContent.Length > MaxSmsLength)
            {
                status = SendStatus.FailedToSendTooLong;
            }
            else
            {
                Conversation conversation = this.data.GetOrAddConversation(request.TargetId, request.TargetAddress);
                ConversationThreadItem message = new ConversationThreadItem { MessageDate = this.NextMessageTime(conversation), Message = request.MessageContent, MessageType = 2, Read = 1 };
                this.data.FillMessage(conversation, message);
                conversation.Messages.Add(message);
                this.output.WriteLine("SMS sent to {0}: {1}", request.TargetAddress, request.MessageContent);
            }

            this.Send(OpCode.SmsSendStatusUpdate, new SmsSendStatus { RequestId = request.RequestCode, SendStatus = status }.ToJsonString());
        }

        private void Ring(string number)
        {
            ContactInfo contact = this.data.FindContactByNumber(number);
            this.ringing[number] = DateTime.UtcNow;
            this.SendCallNotification(number, contact, CallNotificationType.Ringing);
        }

        /// <summary>
        /// The call ends: the PC is told, and the call joins the history as an incoming call lasting since it rang
        /// </summary>
        private void HangUp(string number)
        {
            ContactInfo contact = this.data.FindContactByNumber(number);
            DateTime started;
            ulong duration = 0;
            if (this.ringing.TryGetValue(number, out started))
            {
                duration = (ulong)Math.Max(0, (DateTime.UtcNow - started).TotalSeconds);
                this.ringing.Remove(number);
            }

            ulong newest = this.data.Calls.Count == 0 ? 0 : this.data.Calls.Max(c => c.CallTime);
            this.data.Calls.Add(new CallData
            {
                Address = number,
                ContactId = contact != null ? contact.LookupKey : string.Empty,
                CallTime = Math.Max((ulong)NowMs(), newest + 1),
                Duration = duration,
                Type = 1,
                New = 1
            });
            this.SendCallNotification(number, contact, CallNotificationType.Idle);
        }

        private void SendCallNotification(string number, ContactInfo contact, CallNotificationType type)
        {
            CallNotification notification = new CallNotification
            {
                SenderAddress = number,
                SenderId = contact != null ? contact.LookupKey : string.Empty,
                SenderDisplayName = contact != null ? contact.DisplayName : number,
                NotificationType = (int)type
            };
            this.Send(OpCode.NotifyPhoneCall, notification.ToJsonString());
        }

        /// <summary>
        /// An SMS arrives: it joins its conversation unread and the PC is notified
        /// </summary>
        private void ReceiveSms(string number, string text)
        {
            ContactInfo contact = this.data.FindContactByNumber(number);
            Conversation conversation = this.data.GetOrAddConversation(contact != null ? contact.LookupKey : null, number);
            ConversationThreadItem message = new ConversationThreadItem { MessageDate = this.NextMessageTime(conversation), Message = text, MessageType = 1, Read = 0 };
            this.data.FillMessage(conversation, message);
            conversation.Messages.Add(message);

            NotifySmsMessage sms = new NotifySmsMessage
            {
                TargetAddress = this.data.Device.PhoneNumber,
                SenderAddress = number,
                SenderId = contact != null ? contact.LookupKey : string.Empty,
                SenderDisplayName = contact != null ? contact.DisplayName : number,
                MessageTime = message.MessageDate.ToString(CultureInfo.InvariantCulture),
                MessageId = (this.nextMessageId++).ToString(CultureInfo.InvariantCulture),
                MessageContent = text
            };
            this.Send(OpCode.NotifySmsMessage, sms.ToJsonString());
        }

        /// <summary>
        /// Now, or just after the conversation's newest message when the clock is behind it
        /// </summary>
        private long NextMessageTime(Conversation conversation)
        {
            long newest = conversation.Messages.Count == 0 ? 0 : conversation.Messages.Max(m => m.MessageDate);
            return Math.Max(NowMs(), newest + 1);
        }

        private static ConversationThreadItem Copy(ConversationThreadItem item)
        {
            return ConversationThreadItem.Parse(item.ToJsonString());
        }
    }
}
