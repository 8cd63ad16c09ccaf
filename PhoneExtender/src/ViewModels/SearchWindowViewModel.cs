/*
 * Drives a message search view. The search button or the Return key calls PerformSearch, which
 * marks SearchPerformed, queues Reset on the dispatcher, stops on blank text and otherwise sends
 * the trimmed text to the messaging model and sets IsSearching. Results come back through the
 * messaging model's results event, subscribed in the constructor. Its handler, also run through
 * the dispatcher, clears IsSearching and replaces SearchResults with one SearchResultViewModel per
 * returned thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AppsCommon.UI.ViewModelHelpers;
using AppsCommon.UI.ViewModels;
using DeviceExtenderCore.DataClasses;
using PhoneExtender.Interfaces;

namespace PhoneExtender.ViewModels
{
    public class SearchWindowViewModel : ViewModelBase<SearchWindowViewModel>, IButtonViewModel, ITextBoxViewModel
    {
        /// <summary>
        /// Serves both as the search button tag's key and as the case ButtonClick matches, so the
        /// two stay the same.
        /// </summary>
        private const string SearchButtonKey = "SearchButton";
        private IMessagingModel messagingModel;
        private IDispatcherViewModel dispatcher;
        private bool searching;
        private bool searchPerformed;

        public event Action OnClearSearch = () => {};

        public SearchWindowViewModel(IMessagingModel messaging, IDispatcherViewModel dispatch)
        {
            dispatcher = dispatch;
            messagingModel = messaging;
            // The subscription is never removed here, so the messaging model keeps a reference to
            // this view model.
            messagingModel.OnNotifySearchResultsReceived += OnNotifySearchResultsReceived;
            SearchButtonTag = new ButtonTag(SearchButtonKey, this);
            SearchResults = new ObservableCollection<SearchResultViewModel>();
            SearchTextTag = new TextBoxTag("SearchText", this);
        }

        public ObservableCollection<SearchResultViewModel> SearchResults { get; private set; }
        public ButtonTag SearchButtonTag { get; private set; }
        public string SearchText { get; set; }
        public TextBoxTag SearchTextTag { get; private set; }

        public bool SearchPerformed
        {
            get { return searchPerformed; }
            set
            {
                searchPerformed = value;
                NotifyPropertyChanged(p => p.SearchPerformed);
            }
        }

        public bool IsSearching
        {
            get { return searching; }
            private set
            {
                searching = value;
                NotifyPropertyChanged(p => p.IsSearching);
            }
        }

        /// <summary>
        /// All three steps run inside the delegate passed to dispatcher.BeginInvoke rather than
        /// inline, so the bound text, collection and OnClearSearch listeners change through the
        /// dispatcher.
        /// </summary>
        public void Reset()
        {
            dispatcher.BeginInvoke(
                new ThreadStart(() =>
                                    {
                                        SearchText = string.Empty;
                                        SearchResults.Clear();
                                        OnClearSearch();
                                    }));
        }

        /// <summary>
        /// Only SearchButtonKey triggers a search, and any other key is ignored.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case SearchButtonKey:
                    PerformSearch();
                    break;
            }
        }

        /// <summary>
        /// propertyName is not checked, so Return in any text box bound to this model starts a
        /// search.
        /// </summary>
        public void KeyPress(string propertyName, System.Windows.Input.Key e)
        {
            if (e == System.Windows.Input.Key.Return)
            {
                PerformSearch();
            }
        }

        /// <summary>
        /// Focus changes have no effect on this view model.
        /// </summary>
        public void UpdateFocus(string propertyName, bool focused)
        {
        }

        private void PerformSearch()
        {
            // This is set even when the text turns out to be blank, so the view counts an empty
            // attempt as a performed search.
            SearchPerformed = true;
            Reset();

            // check for empty search string
            if (String.IsNullOrEmpty(SearchText) || String.IsNullOrEmpty(SearchText.Trim()))
                return;

            // For example, "  hello " is sent as "hello", while whitespace-only text has already
            // returned above, leaving IsSearching false.
            messagingModel.PerformSearch(SearchText.Trim());
            // It stays true until a results notification arrives and the handler below clears it.
            IsSearching = true;
        }

        /// <summary>
        /// The list is cleared before the new threads are added, so each response replaces the
        /// previous results rather than adding to them.
        /// </summary>
        private void OnNotifySearchResultsReceived(ConversationThreadList threadList)
        {
            dispatcher.BeginInvoke(
                new ThreadStart(() =>
                                    {
                                        IsSearching = false;
                                        SearchResults.Clear();
                                        foreach (var thread in threadList.Threads)
                                        {
                                            SearchResults.Add(new SearchResultViewModel(thread));
                                        }
                                    }));
        }
    }
}
