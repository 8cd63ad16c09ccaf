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
    public void PhoneThatPairsBecomesTheActiveReadyDeviceAndSendsItsContacts()
    {
        using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
        {
            var access = stack.Access;
            var asked = new List<string>();
            var paired = new List<string>();
            var ready = new List<Tuple<string, DeviceInfo>>();
            var contactEvents = new List<string>();
            var contacts = new List<Tuple<string, string, IEnumerable<ContactInfo>>>();
            access.OnRequestingAuthorization += (id, token) => Add(asked, id);
            access.OnPairingSucceeded += id => Add(paired, id);
            access.OnDeviceReady += (id, info) => Add(ready, Tuple.Create(id, info));
            access.OnContactListNotification += (id, key, list) => { Add(contacts, Tuple.Create(id, key, list)); Add(contactEvents, "list"); };
            access.OnContactListComplete += () => Add(contactEvents, "complete");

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
            Assert.Equal(infoId, ContactQueryList.Parse(WaitFor(infoRequests)).RequestCode);

            // A changed phone number goes to the phone and is announced as sent.
            access.UpdateContact("1001r1", "1101", (int)UpdateCommand.UpdateField, (int)ContactField.PhoneNumber, "+15550100101", "+15550100177");
            Assert.Equal(new object[] { key, "1001r1", "1101", UpdateCommand.UpdateField, ContactField.PhoneNumber, "+15550100101", "+15550100177" }, WaitFor(updates));

            uint queryId = access.SendContactQuery(new List<ContactQuery> { new ContactQuery { PhoneNumber = "+15550100102" } });
            Assert.NotEqual(infoId, queryId);
            var answer = WaitFor(answers);
            Assert.Equal(queryId, answer.Item1);
            Assert.Equal("1002r2", answer.Item2.Single().ContactId);
        }
    }

    [Fact]
    public void CallHistoryReadAndAnIncomingCallSilenced()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            var access = stack.Access;
            var calls = new List<Tuple<string, string, string, CallNotificationType>>();
            var readRequests = Record(stack.Phone, OpCodeValue.NotifyCallHistoryRead);
            var silenceRequests = Record(stack.Phone, OpCodeValue.SilencePhoneCall);
            access.OnCallNotification += (id, deviceKey, address, senderId, name, type) => Add(calls, Tuple.Create(address, senderId, name, type));
            List<ulong> times = Data["Calls"].Select(c => (ulong)c["CallTime"]).OrderBy(t => t).ToList();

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
    public void AlarmDisplayNameAndPing()
    {
        using (DeviceStack stack = DeviceStack.Start())
        {
            var access = stack.Access;
            string connectionId = access.GetActiveConnectionId();
            var alarms = new List<string>();
            var requests = new List<Tuple<ushort, string>>();
            access.OnPhoneAlarmSilenced += id => Add(alarms, id);
            stack.Phone.OnRequest += (code, payload) => Add(requests, Tuple.Create(code.Value, payload));

            stack.Phone.Execute("alarm");
            Assert.Equal(connectionId, WaitFor(alarms));

            access.UpdateDeviceDisplayName(connectionId, "Desk PC");
            Assert.True(access.SendPing(connectionId));
            Assert.False(access.SendPing("no-such-connection"));
            WaitFor(requests, 2);
            Assert.Equal(
                new[] { OpCodeValue.UpdateClientDisplayName, OpCodeValue.Ping }.Select(v => v.ToString()),
                Snapshot(requests).Select(r => ((OpCodeValue)r.Item1).ToString()));
            Assert.Equal("Desk PC", UpdateDeviceNameRequest.Parse(requests[0].Item2).DisplayName);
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
