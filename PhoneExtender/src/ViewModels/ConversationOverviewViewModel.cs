namespace PhoneExtender.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Windows.Input;

    using AppsCommon.Debug;
    using AppsCommon.UI.Util;
    using AppsCommon.UI.ViewModelHelpers;
    using AppsCommon.UI.ViewModels;

    using PhoneExtender.Interfaces;

    /// <summary>
    /// View model of the conversations tab: the list of conversations (newest first), the selected
    /// conversation, the refresh button and the search box that filters the list.
    /// </summary>
    public class ConversationOverviewViewModel : ViewModelBase<ConversationOverviewViewModel>, IButtonViewModel, ILiveTextBoxViewModel
    {
        private const string RefreshButtonKey = "Refresh";
        private const string SearchButtonKey = "Search";
        private const string SearchBoxKey = "SearchText";
        private readonly IMessagingModel messagingModel;
        private readonly IDispatcherViewModel dispatcher;
        private ConversationViewModel selectedConversation;
        private string searchText = string.Empty;

        public ConversationOverviewViewModel(IDispatcherViewModel dispatcher, IMessagingModel messagingModel)
        {
            Contract.Assert(dispatcher != null, "dispatcher must not be null");
            Contract.Assert(messagingModel != null, "messagingModel must not be null");

            this.dispatcher = dispatcher;
            this.messagingModel = messagingModel;
            this.Conversations = new SortableObservableCollection<ConversationViewModel>();
            this.RefreshButtonTag = new ButtonTag(RefreshButtonKey, this);
            this.SearchButtonTag = new ButtonTag(SearchButtonKey, this);
            this.SearchBoxTag = new LiveTextBoxTag(SearchBoxKey, this);

            this.messagingModel.OnThreadAdded += this.OnThreadAdded;
            this.messagingModel.OnThreadsCleared += this.OnThreadsCleared;
            foreach (IMessagingThread thread in this.messagingModel.Threads)
            {
                this.OnThreadAdded(thread);
            }
        }

        /// <summary>
        /// Asks the view to put the keyboard focus into the reply box
        /// </summary>
        public event Action OnFocusReplyText = () => { };

        /// <summary>
        /// Asks the view to put the keyboard focus into the search box
        /// </summary>
        public event Action OnFocusSearchText = () => { };

        /// <summary>
        /// Asks the view to scroll the selected conversation into view after the list was re-sorted
        /// </summary>
        public event Action OnScrollOverviewToTop = () => { };

        /// <summary>
        /// The conversations, newest first
        /// </summary>
        public SortableObservableCollection<ConversationViewModel> Conversations { get; private set; }

        public ConversationViewModel SelectedConversation
        {
            get { return this.selectedConversation; }
            set
            {
                if (value == this.selectedConversation)
                {
                    return;
                }

                if (this.selectedConversation != null)
                {
                    this.selectedConversation.IsSelected = false;
                }

                this.selectedConversation = value;
                if (this.selectedConversation != null)
                {
                    this.selectedConversation.IsSelected = true;
                    this.OnFocusReplyText();
                }

                this.NotifyPropertyChanged(p => p.SelectedConversation);
            }
        }

        public ButtonTag RefreshButtonTag { get; private set; }

        public ButtonTag SearchButtonTag { get; private set; }

        public LiveTextBoxTag SearchBoxTag { get; private set; }

        public string SearchText
        {
            get { return this.searchText; }
            set
            {
                this.searchText = value;
                this.NotifyPropertyChanged(p => p.SearchText);
            }
        }

        /// <summary>
        /// Shows the conversation with a contact or number (e.g. from a message notification)
        /// </summary>
        /// <param name="contactId">Contact id, may be empty</param>
        /// <param name="address">Phone number</param>
        public void SelectConversation(string contactId, string address)
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                ConversationViewModel conversation =
                    this.Conversations.FirstOrDefault(c => !string.IsNullOrEmpty(contactId) && c.Thread.ContactId == contactId)
                    ?? this.Conversations.FirstOrDefault(c => c.Thread.PhoneNumber == address || c.Thread.ContactId == address);
                if (conversation != null)
                {
                    this.SearchText = string.Empty;
                    this.FilterConversations();
                    this.SelectedConversation = conversation;
                    this.OnScrollOverviewToTop();
                }
            }));
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case RefreshButtonKey:
                    this.messagingModel.RequestFullRefresh();
                    break;

                case SearchButtonKey:
                    this.OnFocusSearchText();
                    break;
            }
        }

        public void TextChange(string propertyName)
        {
            if (propertyName == SearchBoxKey)
            {
                this.dispatcher.BeginInvoke(new ThreadStart(this.FilterConversations));
            }
        }

        public void KeyPress(string propertyName, Key e)
        {
        }

        public void Link(string propertyName, IFrameworkElement elem)
        {
        }

        private void OnThreadAdded(IMessagingThread thread)
        {
            ConversationViewModel conversation = new ConversationViewModel(thread, this.messagingModel, this.dispatcher);
            conversation.OnOverviewUpdated += this.OnOverviewUpdated;

            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                this.Conversations.Add(conversation);
                this.FilterConversations();
                this.SortConversations();
            }));
        }

        private void OnThreadsCleared()
        {
            this.dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                this.SelectedConversation = null;
                foreach (ConversationViewModel conversation in this.Conversations)
                {
                    conversation.OnOverviewUpdated -= this.OnOverviewUpdated;
                }

                this.Conversations.Clear();
            }));
        }

        private void OnOverviewUpdated()
        {
            this.dispatcher.BeginInvoke(new ThreadStart(this.SortConversations));
        }

        private void SortConversations()
        {
            this.Conversations.Sort(c => c.OverviewTimestamp, ListSortDirection.Descending);
            this.OnScrollOverviewToTop();
        }

        /// <summary>
        /// Hides the conversations whose name or number does not hold the search text
        /// </summary>
        private void FilterConversations()
        {
            string filter = (this.SearchText ?? string.Empty).Trim().ToLower();
            foreach (ConversationViewModel conversation in this.Conversations)
            {
                conversation.Visible = filter.Length == 0
                    || (conversation.ContactName ?? string.Empty).ToLower().Contains(filter)
                    || (conversation.Thread.PhoneNumber ?? string.Empty).Contains(filter);
            }

            if (this.SelectedConversation != null && !this.SelectedConversation.Visible)
            {
                this.SelectedConversation = null;
            }
        }
    }
}
