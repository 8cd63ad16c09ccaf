// DeviceAccess over DalriZoService against the phone stand-in, joined as App.xaml.cs joins them (through DeviceStack).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppsCommon.IoC;
using DeviceExtenderCore.DataClasses;
using DeviceExtenderCore.Helpers;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderService.DataClasses;
using DeviceExtenderService.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PhoneStandIn;
using Xunit;

public class DeviceAccessTests
{
    private static readonly JObject Data = JObject.Parse(File.ReadAllText(DeviceStack.PhoneDataFile));

    [Fact]
    public void PhoneThatPairsBecomesTheActiveReadyDeviceAndSendsItsContactsAndStatus()
    {
        using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
        {
            var access = stack.Access;
            var asked = new List<string>();
            var paired = new List<string>();
            var ready = new List<Tuple<string, DeviceInfo>>();
            var contactEvents = new List<string>();
            var contacts = new List<Tuple<string, string, IEnumerable<ContactInfo>>>();
            var statuses = new List<DeviceExtenderCore.DataClasses.DeviceStatus>();
            access.OnRequestingAuthorization += (id, token) => Add(asked, id);
            access.OnPairingSucceeded += id => Add(paired, id);
            access.OnDeviceReady += (id, info) => Add(ready, Tuple.Create(id, info));
            access.OnContactListNotification += (id, key, list) => { Add(contacts, Tuple.Create(id, key, list)); Add(contactEvents, "list"); };
            access.OnContactListComplete += () => Add(contactEvents, "complete");
            access.OnDeviceStatus += status => Add(statuses, status);

            stack.ConnectPhone();

            string connectionId = WaitFor(ready).Item1;
            DeviceInfo info = ready[0].Item2;
            Assert.Equal((string)Data["Device"]["DeviceKey"], info.DeviceKey);
            Assert.Equal((string)Data["Device"]["PhoneNumber"], info.PhoneNumber);
            Assert.Equal(new[] { connectionId }, asked);
            Assert.Equal(new[] { connectionId }, paired);
            Assert.Equal(new[] { connectionId }, access.ReadyDevices);
            Assert.Equal(connectionId, access.GetActiveConnectionId());
            Assert.Equal(info.DeviceKey, access.GetActiveConnectionKey());
            string displayName;
            Assert.True(access.GetDeviceDisplayName(out displayName));
            Assert.Equal((string)Data["Device"]["DisplayName"], displayName);

            WaitFor(contactEvents, 2);
            Assert.Equal(new[] { "list", "complete" }, contactEvents);
            Assert.Equal(connectionId, contacts[0].Item1);
            Assert.Equal(info.DeviceKey, contacts[0].Item2);
            Assert.Equal(Data["Contacts"].Select(c => (string)c["LookupKey"]), contacts[0].Item3.Select(c => c.LookupKey));

            var status = WaitFor(statuses);
            Assert.Equal((int)Data["BatteryLevel"], status.BatteryLevel);
            Assert.NotEqual(2, status.BatteryStatus);
        }
    }

    [Fact]
    public void PairingNameAndStoredPairingsPassThroughToTheService()
    {
        using (DeviceStack stack = DeviceStack.Start(autoAccept: false, connectPhone: false))
        {
            var access = stack.Access;
            var asked = new List<string>();
            var failed = new List<string>();
            var ready = new List<string>();
            // Answered off the pairing callback, as the pairing view answers: the first phone is refused, the others accepted.
            access.OnRequestingAuthorization += (id, token) =>
            {
                Add(asked, id);
                bool refuse = Snapshot(asked).Count == 1;
                ThreadPool.QueueUserWorkItem(x =>
                {
                    if (refuse)
                    {
                        access.Cancel(id);
                    }
                    else
                    {
                        access.Accept(id);
                    }
                });
            };
            access.OnDevicePairingFailed += id => Add(failed, id);
            access.OnDeviceReady += (id, info) => Add(ready, id);
            string newName = stack.PcName + "-2";
            access.UpdateServerName(newName);

            using (var refused = new Phone(DeviceStack.PhoneDataFile, TextWriter.Null))
            {
                Assert.False(refused.Connect(newName, 3000));
            }

            Assert.Equal(asked[0], WaitFor(failed));
            Assert.Empty(ready);

            using (var accepted = new Phone(DeviceStack.PhoneDataFile, TextWriter.Null))
            {
                Assert.True(accepted.Connect(newName, 10000));
                Assert.Equal(asked[1], WaitFor(ready));
                Assert.Matches("^[0-9]{6}$", accepted.Token);
            }

            // The pairing is remembered: the phone connects again without being asked, until the stored pairings are cleared.
            DeviceStack.WaitUntil(() => access.ReadyDevices.Count == 0);
            using (var remembered = new Phone(DeviceStack.PhoneDataFile, TextWriter.Null))
            {
                Assert.True(remembered.Connect(newName, 10000));
                WaitFor(ready, 2);
                Assert.Equal(2, Snapshot(asked).Count);
            }

            DeviceStack.WaitUntil(() => access.ReadyDevices.Count == 0);
            access.ClearStoredPairings();
            using (var again = new Phone(DeviceStack.PhoneDataFile, TextWriter.Null))
            {
                Assert.True(again.Connect(newName, 10000));
                WaitFor(ready, 3);
                Assert.Equal(3, Snapshot(asked).Count);
            }
        }
    }

    [Fact]
    public void ThumbnailsThatArriveLandInTheThumbCache()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            string key = stack.Access.GetActiveConnectionKey();
            var cache = (ThumbCache)IoC.Resolve<IThumbCache>();
            cache.RemoveDevice(key);
            var arrived = new List<Tuple<string, ThumbnailList>>();
            stack.Access.OnThumbnailListNotification += (id, deviceKey, list) => Add(arrived, Tuple.Create(deviceKey, list));

            stack.Access.SendThumbnailRequest(new List<string> { "1001r1", "1004r4" });

            Assert.Equal(key, WaitFor(arrived).Item1);
            byte[] image;
            Assert.True(cache.GetImageData("1001r1", key, out image));
            string expected = (string)Data["Thumbnails"].First(t => (string)t["ContactId"] == "1001r1")["ImageData"];
            Assert.Equal(Convert.FromBase64String(expected), image);
            Assert.False(cache.GetImageData("1004r4", key, out image));
        }
    }

    [Fact]
    public void ContactInfoUpdateAndQueryCarryFreshRequestIds()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            var access = stack.Access;
            string key = access.GetActiveConnectionKey();
            var infos = new List<ContactInfo>();
            var updates = new List<object[]>();
            var answers = new List<Tuple<uint, List<ContactQuery>>>();
            var infoRequests = Record(stack.Phone, OpCodeValue.RequestContactInfo);
            access.OnContactInfoReceived += (id, deviceKey, contact) => Add(infos, deviceKey == key ? contact : null);
            access.OnContactUpdateSent += (id, deviceKey, contactId, rowId, command, field, current, proposed) =>
                Add(updates, new object[] { deviceKey, contactId, rowId, command, field, current, proposed });
            access.OnContactQueryAnswered += (id, list, requestId) => Add(answers, Tuple.Create(requestId, list));

            uint infoId = access.SendContactInfoRequest("1002r2");
            ContactInfo bob = WaitFor(infos);
            Assert.Equal("1002r2", bob.LookupKey);
            Assert.Equal("Bob Baker", bob.DisplayName);
            Assert.Equal(2, bob.RawContacts.SelectMany(r => r.PhoneNumbers).Count());
            Assert.Equal(infoId, ContactQueryList.Parse(WaitFor(infoRequests)).RequestCode);

            // A changed phone number goes to the phone, is announced as sent, and the phone's contact comes back changed.
            access.UpdateContact("1001r1", "1101", (int)UpdateCommand.UpdateField, (int)ContactField.PhoneNumber, "+15550100101", "+15550100177");
            Assert.Equal(new object[] { key, "1001r1", "1101", UpdateCommand.UpdateField, ContactField.PhoneNumber, "+15550100101", "+15550100177" }, WaitFor(updates));
            ContactInfo alice = WaitFor(infos, 2);
            Assert.Equal("1001r1", alice.LookupKey);
            Assert.Contains("+15550100177", alice.RawContacts.SelectMany(r => r.PhoneNumbers).Select(p => p.Data));

            uint queryId = access.SendContactQuery(new List<ContactQuery> { new ContactQuery { PhoneNumber = "+15550100102" } });
            Assert.NotEqual(infoId, queryId);
            var answer = WaitFor(answers);
            Assert.Equal(queryId, answer.Item1);
            Assert.Equal("1002r2", answer.Item2.Single().ContactId);
        }
    }

    [Fact]
    public void CallHistoryAfterATimeAndAnIncomingCall()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            var access = stack.Access;
            string key = access.GetActiveConnectionKey();
            var histories = new List<Tuple<string, CallHistoryList>>();
            var calls = new List<Tuple<string, string, string, CallNotificationType>>();
            var readRequests = Record(stack.Phone, OpCodeValue.NotifyCallHistoryRead);
            var silenceRequests = Record(stack.Phone, OpCodeValue.SilencePhoneCall);
            access.OnCallHistoryReceived += (id, deviceKey, list) => Add(histories, Tuple.Create(deviceKey, list));
            access.OnCallNotification += (id, deviceKey, address, senderId, name, type) => Add(calls, Tuple.Create(address, senderId, name, type));
            List<ulong> times = Data["Calls"].Select(c => (ulong)c["CallTime"]).OrderBy(t => t).ToList();

            access.SendCallHistoryRequest(0, true);
            var all = WaitFor(histories);
            Assert.Equal(key, all.Item1);
            Assert.True(all.Item2.InitialRequest);
            Assert.Equal(times, all.Item2.CallList.Select(c => c.CallTime).OrderBy(t => t));

            access.SendCallHistoryRequest(times[1], false);
            var newer = WaitFor(histories, 2).Item2;
            Assert.False(newer.InitialRequest);
            Assert.Equal(times.Skip(2), newer.CallList.Select(c => c.CallTime).OrderBy(t => t));

            access.MarkCallHistoryRead(times[1]);
            Assert.Equal(times[1], JsonConvert.DeserializeObject<CallDataRequest>(WaitFor(readRequests)).AllCallsAfter);

            stack.Phone.Execute("ring +15550100101");
            Assert.Equal(Tuple.Create("+15550100101", "1001r1", "Alice Archer", CallNotificationType.Ringing), WaitFor(calls));
            access.SilenceCall();
            WaitFor(silenceRequests);
            stack.Phone.Execute("hangup +15550100101");
            Assert.Equal(CallNotificationType.Idle, WaitFor(calls, 2).Item4);
        }
    }

    [Fact]
    public void ConversationsSearchAndSms()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            var access = stack.Access;
            string key = access.GetActiveConnectionKey();
            var overviews = new List<ConversationThreadList>();
            var threads = new List<Tuple<string, ConversationThreadList>>();
            var results = new List<ConversationThreadList>();
            var statuses = new List<Tuple<uint, SendStatus>>();
            var received = new List<string[]>();
            var resets = new List<bool>();
            var smsRequests = Record(stack.Phone, OpCodeValue.NotifySmsMessage);
            access.OnConversationOverviewReceived += (id, contactId, list) => Add(overviews, list);
            access.OnConversationThreadReceived += (id, contactId, list) => Add(threads, Tuple.Create(contactId, list));
            access.OnConversationSearchResultsReceived += (id, contactId, list) => Add(results, list);
            access.OnSmsSendStatus += (id, requestId, status) => Add(statuses, Tuple.Create(requestId, status));
            access.OnSmsMessageReceived += (id, deviceKey, address, senderId, name, text) => Add(received, new[] { deviceKey, address, senderId, name, text });
            access.OnConversationCacheReset += () => Add(resets, true);
            List<string> alice = Data["Conversations"].First(c => (string)c["ContactId"] == "1001r1")["Messages"].Select(m => (string)m["Message"]).ToList();
            List<string> texts = Data["Conversations"].SelectMany(c => c["Messages"]).Select(m => (string)m["Message"]).ToList();

            access.SendConversationOverviewRequest();
            Assert.Equal(Data["Conversations"].Count(), WaitFor(overviews).Threads.Count);

            // Alice's thread comes in chunks: the second request starts after the first chunk.
            access.RequestConversationThread("1001r1", 0, 0);
            var first = WaitFor(threads);
            Assert.Equal("1001r1", first.Item1);
            int chunk = first.Item2.Threads.Count;
            Assert.InRange(chunk, 1, alice.Count - 1);
            access.RequestConversationThread("1001r1", 0, chunk);
            var rest = WaitFor(threads, 2).Item2.Threads;
            Assert.Equal(alice.OrderBy(m => m), first.Item2.Threads.Concat(rest).Select(m => m.Message).OrderBy(m => m));

            access.PerformSearch("invoice");
            var found = WaitFor(results).Threads.Select(m => m.Message);
            Assert.Equal(texts.Where(m => m.IndexOf("invoice", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(m => m), found.OrderBy(m => m));

            uint sent = access.SendSms("1002r2", "+15550100102", "See you at five");
            uint empty = access.SendSms("1002r2", "+15550100102", string.Empty);
            Assert.NotEqual(sent, empty);
            WaitFor(statuses, 2);
            Assert.Contains(Tuple.Create(sent, SendStatus.MessageSent), statuses);
            Assert.Contains(Tuple.Create(empty, SendStatus.FailedToSend), statuses);
            NotifySmsMessage request = NotifySmsMessage.Parse(WaitFor(smsRequests));
            Assert.Equal(new object[] { sent, "1002r2", "+15550100102", "See you at five" }, new object[] { request.RequestCode, request.TargetId, request.TargetAddress, request.MessageContent });

            stack.Phone.Execute("sms +15550100102 Running late");
            Assert.Equal(new[] { key, "+15550100102", "1002r2", "Bob Baker", "Running late" }, WaitFor(received));
            stack.Phone.Execute("refresh");
            WaitFor(resets);
        }
    }

    [Fact]
    public void DeviceStatusAlarmAndPhoneServices()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            var access = stack.Access;
            string connectionId = access.GetActiveConnectionId();
            var statuses = new List<DeviceExtenderCore.DataClasses.DeviceStatus>();
            var alarms = new List<string>();
            var requests = new List<Tuple<ushort, string>>();
            access.OnDeviceStatus += status => Add(statuses, status);
            access.OnPhoneAlarmSilenced += id => Add(alarms, id);
            stack.Phone.OnRequest += (code, payload) => Add(requests, Tuple.Create(code.Value, payload));

            stack.Phone.Execute("status 15 true");
            DeviceStack.WaitUntil(() => Snapshot(statuses).Any(s => s.BatteryLevel == 15 && s.BatteryStatus == 2));
            stack.Phone.Execute("alarm");
            Assert.Equal(connectionId, WaitFor(alarms));

            access.SendLocatePhoneRequest();
            access.SendLocatePhoneCancel();
            access.SendMapsRequest("1 Main Street");
            access.SendNavigationRequest("2 Side Road");
            access.UpdateDeviceDisplayName(connectionId, "Desk PC");
            Assert.True(access.SendPing(connectionId));
            Assert.False(access.SendPing("no-such-connection"));
            WaitFor(requests, 6);
            Assert.Equal(
                new[] { OpCodeValue.LocatePhone, OpCodeValue.FoundPhone, OpCodeValue.OpenMap, OpCodeValue.OpenNavigation, OpCodeValue.UpdateClientDisplayName, OpCodeValue.Ping }.Select(v => v.ToString()),
                Snapshot(requests).Select(r => ((OpCodeValue)r.Item1).ToString()));
            Assert.Equal("1 Main Street", JsonConvert.DeserializeObject<RequestMapPacket>(requests[2].Item2).Address);
            Assert.Equal("2 Side Road", JsonConvert.DeserializeObject<RequestNavigationPacket>(requests[3].Item2).Address);
            Assert.Equal("Desk PC", UpdateDeviceNameRequest.Parse(requests[4].Item2).DisplayName);
        }
    }

    [Fact]
    public void DisconnectClearsTheActiveDeviceAndAReconnectingPhoneTakesItsPlace()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            var access = stack.Access;
            var gone = new List<string>();
            access.OnDeviceDisconnected += id => Add(gone, id);
            string first = access.GetActiveConnectionId();

            access.Disconnect(first);
            Assert.Equal(first, WaitFor(gone));
            Assert.Empty(access.ReadyDevices);
            Assert.Equal(string.Empty, access.GetActiveConnectionId());
            Assert.Equal(string.Empty, access.GetActiveConnectionKey());
            string displayName;
            Assert.False(access.GetDeviceDisplayName(out displayName));
            access.SendConversationOverviewRequest();

            // The phone comes back on a new connection, which becomes the active one; when it goes, that is raised too.
            Phone phone = stack.ConnectPhone();
            string second = access.GetActiveConnectionId();
            Assert.NotEqual(first, second);
            Assert.Equal(new[] { second }, access.ReadyDevices);
            phone.Dispose();
            Assert.Equal(second, WaitFor(gone, 2));
            Assert.Empty(access.ReadyDevices);
        }
    }

    private static void Add<T>(List<T> list, T item)
    {
        lock (list)
        {
            list.Add(item);
        }
    }

    private static List<T> Snapshot<T>(List<T> list)
    {
        lock (list)
        {
            return list.ToList();
        }
    }

    /// <summary>
    /// Waits until list holds count items and returns the count-th
    /// </summary>
    private static T WaitFor<T>(List<T> list, int count = 1)
    {
        DeviceStack.WaitUntil(() => Snapshot(list).Count >= count, 10000);
        return Snapshot(list)[count - 1];
    }

    /// <summary>
    /// Payloads of the packets of one opcode that reach the phone
    /// </summary>
    private static List<string> Record(Phone phone, OpCodeValue code)
    {
        var payloads = new List<string>();
        phone.OnRequest += (opCode, payload) =>
        {
            if (opCode.Value == (ushort)code)
            {
                Add(payloads, payload);
            }
        };
        return payloads;
    }
}
