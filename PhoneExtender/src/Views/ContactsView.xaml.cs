/*
 * Lets the contacts view model scroll the contact list back to its top. It hooks the model's
 * OnScrollToTop event once the control's DataContext is available.
 */
namespace PhoneExtender.Views
{
    using AppsCommon.Logging;
    using PhoneExtender.ViewModels;
    using System;
    using System.Threading;

    /// <summary>
    /// Interaction logic for ContactsView.xaml
    /// </summary>
    public partial class ContactsView : System.Windows.Controls.UserControl
    {
        public ContactsView()
        {
            InitializeComponent();

            // The subscription is queued on the dispatcher so it runs after the constructor
            // returns, when DataContext may have been assigned. With no DataContext, or one that
            // is not a ContactsViewModel, nothing is subscribed and scroll requests are never
            // received.
            this.Dispatcher.BeginInvoke(new ThreadStart(delegate ()
            {
                Object dataContext = this.DataContext;
                if (dataContext != null)
                {
                    ContactsViewModel viewModel = dataContext as ContactsViewModel;
                    if (viewModel != null)
                    {
                        viewModel.OnScrollToTop    += new Action(this.OnScrollToTop);
                    }
                }
            })
            );
        }

        /// <summary>
        /// Brings the first item into view. An empty or null list is skipped, and any exception is
        /// logged rather than rethrown.
        /// </summary>
        private void OnScrollToTop()
        {
            try
            {
                if ( this.ContactList == null )
                {
                    return;
                }

                if ( this.ContactList.Items != null && this.ContactList.Items.Count > 0 && this.ContactList.Items[0] != null )
                {
                    this.ContactList.ScrollIntoView(this.ContactList.Items[0]);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("OnScrollToTop threw an exception: ", ex);
            }
        }
    }
}
