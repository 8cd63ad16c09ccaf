/*
 * Connects the conversation overview's view model to this control. After construction it
 * subscribes three handlers: focus the reply box, focus the search box, and scroll the list to the
 * selected conversation.
 */
namespace PhoneExtender.Views
{
    using AppsCommon.Logging;
    using PhoneExtender.ViewModels;
    using System;
    using System.Threading;
    
    /// <summary>
    /// Interaction logic for ConversationOverview.xaml
    /// </summary>
    public partial class ConversationOverview : System.Windows.Controls.UserControl
    {
        public ConversationOverview()
        {
            InitializeComponent();

            // Deferred through the dispatcher so the subscription runs after construction, when
            // DataContext may be set. Without a ConversationOverviewViewModel, no handler is
            // attached.
            this.Dispatcher.BeginInvoke ( new ThreadStart ( delegate()
                {
                    SetupKeyboardListener ();
                }
            ) );
        }

        private void SetupKeyboardListener ()
        {
            Object dataContext = this.DataContext;
            if ( dataContext != null )
            {
                ConversationOverviewViewModel viewModel = dataContext as ConversationOverviewViewModel;
                if ( viewModel != null )
                {
                    viewModel.OnFocusReplyText    += new Action(this.OnFocusReplyText);
                    viewModel.OnFocusSearchText   += new Action(this.OnFocusSearchText);
                    viewModel.OnScrollOverviewToTop += new Action ( OnScrollOverviewToTop );
                }
            }
        }

        /// <summary>
        /// Scrolls to the selected conversation rather than the first item, and does nothing when
        /// the list is empty or nothing is selected. A missing list is logged, and any exception is
        /// logged and not rethrown.
        /// </summary>
        private void OnScrollOverviewToTop ()
        {
            if ( this.ConversationList == null )
            {
                Log.LogError ( "Contact list was null" );
                return;
            }
            
            try
            {
                if ( this.ConversationList.Items != null && this.ConversationList.Items.Count > 0 && this.ConversationList.SelectedItem != null ) {
                    this.ConversationList.ScrollIntoView ( this.ConversationList.SelectedItem );
                }
            }
            catch ( Exception ex )
            {
                Log.LogError ( ex );
            }
        }

        /// <summary>
        /// The request goes through the thread pool and comes back to the dispatcher, so focusing
        /// happens in a later dispatcher operation. Focusable is set to true first because WPF's
        /// Focus fails on an element that cannot take focus.
        /// </summary>
        private void OnFocusSearchText()
        {
            ThreadPool.QueueUserWorkItem(x =>
            {
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    Thread.Sleep(100);
                    this.ConversationSearchBox.Focusable = true;
                    this.ConversationSearchBox.Focus();
                })
                );
            });
        }

        /// <summary>
        /// Focusing is handed off to the reply child view's own SetKeyboardFocus.
        /// </summary>
        private void OnFocusReplyText()
        {
            this.ReplyView.SetKeyboardFocus ();
        }
    }
}
