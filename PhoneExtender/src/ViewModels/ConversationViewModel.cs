namespace PhoneExtender.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;

    using AppsCommon.Debug;
    using AppsCommon.UI.ViewModelHelpers;
    using AppsCommon.UI.ViewModels;

    using PhoneExtender.Interfaces;

    /// <summary>
    /// View model of one conversation: its line in the conversation list, and, while it is selected, its
    /// messages (ConversationView) and the reply box (ReplyView).
    /// </summary>
    public class ConversationViewModel : ViewModelBase<ConversationViewModel>, IButtonViewModel
    {
        private const string SendButtonKey = "Send";
        private readonly IMessagingThread thread;
        private readonly IMessagingModel messagingModel;
        private readonly IDispatcherViewModel dispatcher;
        private bool selected;
        private bool visible = true;
        private string replyText = string.Empty;

        public ConversationViewModel(IMessagingThread thread, IMessagingModel messagingModel, IDispatcherViewModel dispatcher)
        {
            Contract.Assert(thread != null, "thread must not be null");
            Contract.Assert(messagingModel != null, "messagingModel must not be null");
            Contract.Assert(dispatcher != null, "dispatcher must not be null");

            this.thread = thread;
            this.messagingModel = messagingModel;
            this.dispatcher = dispatcher;
            this.Messages = new ObservableCollection<ConversationItem>();
            this.SendButtonTag = new ButtonTag(SendButtonKey, this);

            this.thread.OnUpdateRequired += this.OnOverviewChanged;
            this.thread.OnOverviewChanged += this.OnOverviewChanged;
            this.thread.OnNewThreadItemAvailable += this.OnNewThreadItemAvailable;
            this.thread.OnThreadItemSendStatusChanged += this.OnThreadItemSendStatusChanged;
            this.thread.OnThreadItemsRemoved += this.OnThreadItemsChanged;
            this.thread.OnNewThreadHistoryItemsAvailable += this.OnThreadItemsChanged;
        }

        /// <summary>
        /// Raised when the overview line changed (new last message or time), so the list can re-sort
        /// </summary>
        public event Action OnOverviewUpdated = () => { };

        public IMessagingThread Thread
        {
            get { return this.thread; }
        }

        public string ContactName
        {
            get { return string.IsNullOrEmpty(this.thread.ContactName) ? this.thread.PhoneNumber : this.thread.ContactName; }
        }

        public byte[] ThumbnailData
        {
            get { return this.thread.ThumbnailData; }
        }

        public string OverviewMessage
        {
            get { return this.thread.OverviewMessage; }
        }

        public DateTime OverviewTimestamp
        {
            get { return this.thread.OverviewTimestamp; }
        }

        public int UnreadCount
        {
            get { return this.thread.UnreadCount; }
        }

        /// <summary>
        /// False while the conversation list's search text does not match this conversation
        /// </summary>
        public bool Visible
        {
            get { return this.visible; }
            set
            {
                this.visible = value;
                this.NotifyPropertyChanged(p => p.Visible);
            }
        }

        /// <summary>
        /// The messages, oldest first
        /// </summary>
        public ObservableCollection<ConversationItem> Messages { get; private set; }

        public string ReplyText
        {
            get { return this.replyText; }
            set
            {
                this.replyText = value;
                this.NotifyPropertyChanged(p => p.ReplyText);
            }
        }

        public ButtonTag SendButtonTag { get; private set; }

        /// <summary>
        /// Shows or leaves the conversation: showing it loads its history from the phone and marks it read
        /// </summary>
        public bool IsSelected
        {
            get { return this.selected; }
            set
            {
                this.selected = value;
                if (this.selected)
                {
                    this.RebuildMessages();
                    this.thread.ResumeUpdating();
                    this.thread.UpdateHistory();
                    this.thread.MarkAllRead();
                    this.NotifyPropertyChanged(p => p.UnreadCount);
                }
                else
                {
                    this.thread.PauseUpdating();
                }

                this.NotifyPropertyChanged(p => p.IsSelected);
            }
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case SendButtonKey:
                    string text = this.ReplyText ?? string.Empty;
                    if (!string.IsNullOrEmpty(text.Trim()))
                    {
                        this.ReplyText = string.Empty;
                        this.messagingModel.SendSms(this.thread, text);
                    }

                    break;
            }
        }

        private void OnOverviewChanged()
        {
            this.NotifyPropertyChanged(p => p.ContactName);
            this.NotifyPropertyChanged(p => p.ThumbnailData);
            this.NotifyPropertyChanged(p => p.OverviewMessage);
            this.NotifyPropertyChanged(p => p.OverviewTimestamp);
            this.NotifyPropertyChanged(p => p.UnreadCount);

            // A shown conversation that went stale (cache reset, reconnect) fetches what is new.
            if (this.selected)
            {
                this.thread.UpdateHistory();
            }

            this.OnOverviewUpdated();
        }

        private void OnNewThreadItemAvailable(IMessagingThreadItem item)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                // A rebuild queued before may have brought it in already.
                if (!this.Messages.Any(m => m.ThreadItemModel == item))
                {
                    this.Messages.Add(new ConversationItem(item, this));
                }
            }));

            this.NotifyPropertyChanged(p => p.OverviewMessage);
            this.NotifyPropertyChanged(p => p.OverviewTimestamp);
        }

        private void OnThreadItemSendStatusChanged(IMessagingThreadItem item)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                foreach (ConversationItem conversationItem in this.Messages.Where(m => m.ThreadItemModel == item))
                {
                    conversationItem.UpdateSendingStatus();
                }
            }));
        }

        private void OnThreadItemsChanged(IEnumerable<IMessagingThreadItem> items)
        {
            this.RebuildMessages();
            this.NotifyPropertyChanged(p => p.OverviewMessage);
            this.NotifyPropertyChanged(p => p.OverviewTimestamp);
        }

        /// <summary>
        /// Fills the messages again from the thread, which keeps them in time order
        /// </summary>
        private void RebuildMessages()
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                List<IMessagingThreadItem> items = this.thread.Items.ToList();
                this.Messages.Clear();
                foreach (IMessagingThreadItem item in items)
                {
                    this.Messages.Add(new ConversationItem(item, this));
                }
            }));
        }
    }
}
