using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppsCommon.UI.ViewModels;
using DeviceExtenderCore.Helpers;
using DeviceExtenderService.Helpers;
using PhoneExtender.Interfaces;
using PhoneExtender.Models;
using PhoneExtender.ViewModels;
using Xunit;
using IoCContainer = AppsCommon.IoC.IoC;

namespace Tests
{
    /// <summary>
    /// Conversations, search and the send-SMS window (J7, J8, J9) over the device stack and the phone stand-in.
    /// </summary>
    public class MessagingTests
    {
        /// <summary>
        /// Stands for the UI thread: runs what view models post, in order, on one thread of its own; Run makes a user
        /// action there, so what the view model posts meanwhile runs after it, as on the UI thread.
        /// </summary>
        private sealed class QueueDispatcher : IDispatcherViewModel, IDisposable
        {
            private readonly BlockingCollection<Delegate> queue = new BlockingCollection<Delegate>();
            private readonly Thread thread;

            public QueueDispatcher()
            {
                this.thread = new Thread(() =>
                {
                    foreach (Delegate method in this.queue.GetConsumingEnumerable())
                    {
                        method.DynamicInvoke();
                    }
                }) { IsBackground = true };
                this.thread.Start();
            }

            public void BeginInvoke(Delegate method)
            {
                this.queue.Add(method);
            }

            public void Run(Action action)
            {
                Exception failure = null;
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    this.queue.Add(new Action(() =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception e)
                        {
                            failure = e;
                        }

                        done.Set();
                    }));
                    Assert.True(done.Wait(10000), "UI action did not finish");
                }

                Assert.Null(failure);
            }

            public void Dispose()
            {
                this.queue.CompleteAdding();
                this.thread.Join(2000);
            }
        }

        /// <summary>
        /// The models are registered and built before the phone connects, as App does, so they see the device get ready.
        /// </summary>
        private static IMessagingModel StartModels(DeviceStack stack, out PhoneStandIn.Phone phone, out ConcurrentQueue<KeyValuePair<OpCodeValue, string>> requests)
        {
            IoCContainer.RegisterSingleton<IMessagingModel, MessagingModel>();
            IoCContainer.RegisterSingleton<IContactsModel, ContactsModel>();
            IMessagingModel model = IoCContainer.Resolve<IMessagingModel>();
            IoCContainer.Resolve<IContactsModel>();

            phone = stack.ConnectPhone();
            var seen = new ConcurrentQueue<KeyValuePair<OpCodeValue, string>>();
            phone.OnRequest += (code, payload) => seen.Enqueue(new KeyValuePair<OpCodeValue, string>((OpCodeValue)code.Value, payload));
            requests = seen;
            DeviceStack.WaitUntil(() => model.Threads.Count() == 4 && model.Threads.All(t => !string.IsNullOrEmpty(t.OverviewMessage)));
            return model;
        }

        private static IMessagingThread ThreadOf(IMessagingModel model, string contactId)
        {
            return model.Threads.Single(t => t.ContactId == contactId);
        }

        private static int Count(ConcurrentQueue<KeyValuePair<OpCodeValue, string>> requests, OpCodeValue code)
        {
            return requests.Count(r => r.Key == code);
        }

        [Fact]
        public void OverviewHistoryMarkReadAndCacheReset()
        {
            using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
            {
                PhoneStandIn.Phone phone;
                ConcurrentQueue<KeyValuePair<OpCodeValue, string>> requests;
                IMessagingModel model = StartModels(stack, out phone, out requests);

                // Overview on ready: one thread per conversation, keyed by contact id or, without one, by number.
                IMessagingThread alice = ThreadOf(model, "1001r1");
                Assert.Equal("Alice Archer", alice.ContactName);
                Assert.Equal("Good night", alice.OverviewMessage);
                Assert.Equal(AndroidDateConverter.Convert(TimeSpan.FromMilliseconds(1796002500000).TotalSeconds), alice.OverviewTimestamp);
                Assert.Equal(1, alice.UnreadCount);
                Assert.Equal(2, ThreadOf(model, "1002r2").UnreadCount);
                Assert.Equal("Parcel delivered", ThreadOf(model, "+15550199999").OverviewMessage);
                Assert.Equal("+15550199999", ThreadOf(model, "+15550199999").PhoneNumber);

                // History in chunks of 20 until a short one: 20 + 5, oldest first.
                alice.UpdateHistory();
                DeviceStack.WaitUntil(() => alice.Items.Count() == 25 && Count(requests, OpCodeValue.RequestConversationThread) == 2);
                Thread.Sleep(200);
                Assert.Equal(2, Count(requests, OpCodeValue.RequestConversationThread));
                List<IMessagingThreadItem> items = alice.Items.ToList();
                Assert.Equal("Hi Alice here", items.First().Message);
                Assert.Equal(ThreadItemType.Received, items.First().ItemType);
                Assert.Equal(ThreadItemType.Sent, items[1].ItemType);
                Assert.Equal("Good night", items.Last().Message);
                Assert.True(items.All(i => i.IsFromPhoneHistory));

                // Mark read reaches the phone: the overview it is asked for again after a cache reset says no unread message
                // (without it, 2).
                IMessagingThread bob = ThreadOf(model, "1002r2");
                bob.MarkAllRead();
                Assert.Equal(0, bob.UnreadCount);
                int overviews = Count(requests, OpCodeValue.RequestConversationOverview);
                int overviewChanges = 0;
                bob.OnOverviewChanged += () => Interlocked.Increment(ref overviewChanges);
                phone.Execute("refresh");
                DeviceStack.WaitUntil(() => overviewChanges > 0);
                Assert.Equal(overviews + 1, Count(requests, OpCodeValue.RequestConversationOverview));
                Assert.Contains(requests, r => r.Key == OpCodeValue.MarkConversationThreadRead && r.Value.Contains("1002r2"));
                Assert.Equal(0, bob.UnreadCount);

                // The reset made the loaded thread stale: it now fetches only what is newer than its newest message.
                alice.UpdateHistory();
                DeviceStack.WaitUntil(() => Count(requests, OpCodeValue.RequestConversationThread) == 3);
                Assert.Contains("\"MessagesAfter\":1796002500000", requests.Last(r => r.Key == OpCodeValue.RequestConversationThread).Value);
                Assert.Equal(25, alice.Items.Count());
            }
        }

        [Fact]
        public void ReplyStatusesAndIncomingMessages()
        {
            using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
            {
                PhoneStandIn.Phone phone;
                ConcurrentQueue<KeyValuePair<OpCodeValue, string>> requests;
                IMessagingModel model = StartModels(stack, out phone, out requests);
                IMessagingThread bob = ThreadOf(model, "1002r2");
                var statusChanges = new ConcurrentQueue<IMessagingThreadItem>();
                bob.OnThreadItemSendStatusChanged += statusChanges.Enqueue;

                // A reply is shown at once and gets its status from the phone.
                uint sentId = model.SendSms(bob, "Call you at five");
                IMessagingThreadItem sent = bob.Items.Single(i => i.RequestId == sentId);
                Assert.Equal(ThreadItemType.Sent, sent.ItemType);
                Assert.Equal("Call you at five", bob.OverviewMessage);
                DeviceStack.WaitUntil(() => sent.SendingStatus == SendingStatus.Sent);
                Assert.Contains(requests, r => r.Key == OpCodeValue.NotifySmsMessage && r.Value.Contains("+15550100102") && r.Value.Contains("Call you at five"));

                // One the phone refuses (too long) is marked failed.
                uint failedId = model.SendSms(bob, new string('x', 1531));
                IMessagingThreadItem failed = bob.Items.Single(i => i.RequestId == failedId);
                DeviceStack.WaitUntil(() => failed.SendingStatus == SendingStatus.FailedToSend);
                Assert.Equal(SendingStatus.Sent, sent.SendingStatus);
                Assert.Contains(failed, statusChanges);

                // An incoming SMS goes into its thread and raises the unread count; a reader part way through the items
                // meanwhile reads on undisturbed.
                IEnumerator<IMessagingThreadItem> reading = bob.Items.GetEnumerator();
                Assert.True(reading.MoveNext());
                phone.Execute("sms +15550100102 Are you there?");
                DeviceStack.WaitUntil(() => bob.Items.Any(i => i.Message == "Are you there?"));
                while (reading.MoveNext())
                {
                }

                Assert.Equal(ThreadItemType.Received, bob.Items.Last().ItemType);
                Assert.Equal(3, bob.UnreadCount);
                Assert.Equal("Are you there?", bob.OverviewMessage);

                // One from a number without a conversation starts a thread.
                IMessagingThread added = null;
                model.OnThreadAdded += t => added = t;
                phone.Execute("sms +15550177777 Hello from a new number");
                DeviceStack.WaitUntil(() => added != null && added.Items.Any());
                Assert.Equal("+15550177777", added.PhoneNumber);
                Assert.Equal(1, added.UnreadCount);
                Assert.Equal(5, model.Threads.Count());
            }
        }

        [Fact]
        public void SearchAndSendSmsWindows()
        {
            using (DeviceStack stack = DeviceStack.Start(connectPhone: false))
            using (QueueDispatcher dispatcher = new QueueDispatcher())
            {
                PhoneStandIn.Phone phone;
                ConcurrentQueue<KeyValuePair<OpCodeValue, string>> requests;
                IMessagingModel model = StartModels(stack, out phone, out requests);

                // Search: the text goes to the phone, the matching messages come back as results.
                SearchWindowViewModel search = new SearchWindowViewModel(model, dispatcher);
                search.SearchText = "parcel";
                dispatcher.Run(() => search.ButtonClick("SearchButton"));
                DeviceStack.WaitUntil(() => search.SearchResults.Count == 2);
                Assert.Contains(requests, r => r.Key == OpCodeValue.RequestConversationSearch && r.Value.Contains("parcel"));
                Assert.Equal("Parcel delivered", search.SearchResults[0].Message);
                Assert.Equal("+15550199999", search.SearchResults[0].DisplayName);

                // Send-SMS window, recipient picked from the contacts by typing a name.
                IContactsModel contacts = IoCContainer.Resolve<IContactsModel>();
                DeviceStack.WaitUntil(() => contacts.GetContactDetailsByDevice("standin-phone-0001") != null);
                SendSmsViewModel toContact = new SendSmsViewModel(dispatcher);
                bool contactClosed = false;
                toContact.OnClose += () => contactClosed = true;
                toContact.SendAddress = "bob";
                dispatcher.Run(() => toContact.TextChange("SendToAddress"));
                DeviceStack.WaitUntil(() => toContact.ContactNumbers.Count == 2);
                ContactComboItem mobile = toContact.ContactNumbers.Single(c => c.Number == "+15550100102");
                dispatcher.Run(() => mobile.ButtonClick(mobile.Number));
                Assert.Equal("1002r2", toContact.Addresses.Single().ContactId);
                // A number typed after the pick is a recipient of its own.
                toContact.SendAddress = "+15550166666";
                toContact.SmsMessage = "Meeting moved";
                dispatcher.Run(() => toContact.ButtonClick("Send"));
                DeviceStack.WaitUntil(() => contactClosed);
                Assert.Equal(new[] { "1002r2", string.Empty }, toContact.Addresses.Select(a => a.ContactId));
                Assert.Equal(SendingStatus.Sent, toContact.MessageSendStatus);
                Assert.Contains(requests, r => r.Key == OpCodeValue.NotifySmsMessage && r.Value.Contains("\"TargetId\":\"1002r2\"") && r.Value.Contains("Meeting moved"));
                // The window closes on the first send status, which can come before the send to a typed number (sent once its
                // contact query is answered): that send is waited for.
                DeviceStack.WaitUntil(() => requests.Any(r => r.Key == OpCodeValue.NotifySmsMessage && r.Value.Contains("\"TargetAddress\":\"+15550166666\"") && r.Value.Contains("Meeting moved")));

                // Typed numbers: resolved through a contact query, then one send each.
                SendSmsViewModel toNumbers = new SendSmsViewModel(dispatcher);
                bool numbersClosed = false;
                toNumbers.OnClose += () => numbersClosed = true;
                toNumbers.SendAddress = "+15550100103";
                dispatcher.Run(() => toNumbers.ButtonClick("SearchItemAdded"));
                toNumbers.SendAddress = "+15550166666";
                dispatcher.Run(() => toNumbers.ButtonClick("SearchItemAdded"));
                toNumbers.SmsMessage = "See you";
                dispatcher.Run(() => toNumbers.ButtonClick("Send"));
                DeviceStack.WaitUntil(() => numbersClosed);
                Assert.Equal(SendingStatus.Sent, toNumbers.MessageSendStatus);
                Assert.Contains(requests, r => r.Key == OpCodeValue.QueryContactId && r.Value.Contains("+15550166666"));
                Assert.Contains(requests, r => r.Key == OpCodeValue.NotifySmsMessage && r.Value.Contains("\"TargetId\":\"1003r3\"") && r.Value.Contains("See you"));
                DeviceStack.WaitUntil(() => requests.Any(r => r.Key == OpCodeValue.NotifySmsMessage && r.Value.Contains("\"TargetAddress\":\"+15550166666\"") && r.Value.Contains("See you")));
            }
        }
    }
}
