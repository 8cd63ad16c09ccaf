/*
 * Hosts an SMS compose window whose SendSmsViewModel is created here with an initial recipient and
 * bound as the DataContext. Up and Down keys in the send-to box move the view model's
 * SelectedIndex through the address suggestions and scroll the chosen item into view, while
 * hovering a suggestion button selects it. A flag stops the mouse-enter that follows a keyboard
 * scroll from overriding the keyboard choice. Focus is placed asynchronously on the message or
 * recipient box, and when the view model raises OnClose the handlers are detached and the window
 * closes on its dispatcher.
 */
namespace PhoneExtender.Views
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using AppsCommon.UI.ViewModels;
    using AppsCommon.UI.ViewModelHelpers;

    using PhoneExtender.ViewModels;

    /// <summary>
    /// Interaction logic for SendSmsView.xaml
    /// </summary>
    public partial class SendSmsView : Window
    {
        /// <summary>
        /// Property name of the last hovered suggestion button; entering that same button again
        /// leaves the selection alone.
        /// </summary>
        private string mouseOverButtonTag = string.Empty;
        private SendSmsViewModel viewModel;

        /// <summary>
        /// Set by ScrollIntoView and cleared by the next mouse-enter, which does not change the
        /// selection while the flag is set.
        /// </summary>
        private bool keyboardScroll = false;

        public SendSmsView(string contactId, string address)
        {
            this.viewModel = new SendSmsViewModel(new DispatcherViewModel(this.Dispatcher));                        
            this.viewModel.AddInitialTarget(contactId, address);

            this.viewModel.OnClose += this.OnCloseHandler;
            this.viewModel.OnAddressesChanged += this.OnAddressesChanged;
            this.DataContext = this.viewModel;

            this.InitializeComponent();

            // A given contact or address means the recipient is already known, so focus goes to
            // the message text instead of the send-to box.
            bool focusMessage = false;
            if( !string.IsNullOrEmpty(contactId) || !string.IsNullOrEmpty(address))
            {
                focusMessage = true;
            }

            // WindowFocus may get lost when the windows is shown
            this.Dispatcher.BeginInvoke(
                (ThreadStart)delegate
                {
                    this.SetKeyboardFocus(focusMessage);
                });

            this.SendToTextBox.PreviewKeyDown += this.TextBoxPreviewKeyDown;            
        }

        private void OnMouseEntered(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if( btn == null)
            {
                return;
            }

            ButtonTag btag = btn.Tag as ButtonTag;
            if( btag == null )
            {
                return;
            }

            if (!btag.PropertyName.Equals(this.mouseOverButtonTag) && !keyboardScroll)
            {
                this.mouseOverButtonTag = btag.PropertyName;
                viewModel.SetIndex(btag.PropertyName);
            }

            keyboardScroll = false;
        }

        private void OnMouseEnteredExtraButton(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
            {
                return;
            }

            ButtonTag btag = btn.Tag as ButtonTag;
            if (btag == null)
            {
                return;
            }

            if (!btag.PropertyName.Equals(this.mouseOverButtonTag) && !keyboardScroll)
            {
                this.mouseOverButtonTag = btag.PropertyName;                
                // The extra button maps to the last item: with five items that is index 4, and
                // with none it is -1.
                this.viewModel.SelectedIndex = this.AddressSearchItemsControl.Items.Count - 1;
            }

            keyboardScroll = false;
        }

        private void SetKeyboardFocus(bool focusMessage)
        {
            // Going through the thread pool and back to the dispatcher queues the focus change
            // behind work already pending on the UI thread; the 100 ms sleep then runs on the UI
            // thread itself before focus is set.
            System.Threading.ThreadPool.QueueUserWorkItem(            
               delegate(object x)
               {
                   // have to do it again in a second to get the cursor into the right position
                   // when opened, see closed adorner when it opens via search window
                   this.Dispatcher.BeginInvoke(
                                new ThreadStart(delegate
                                {
                                    Thread.Sleep(100);

                                    if (focusMessage)
                                    {
                                        this.SmsMessageText.Focusable = true;
                                        this.SmsMessageText.Focus();                
                                    }
                                    else
                                    {
                                        this.SendToTextBox.Focusable = true;
                                        this.SendToTextBox.Focus();
                                    }
                                }));                        
               });
        }

        private void TextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {            
            if (e.Key == Key.Down)
            {
                this.OnDropDownScrollDown();
            }
            else if(e.Key == Key.Up)
            {
                this.OnDropDownScrollUp();
            }
        }

        private void OnDropDownScrollDown()
        {            
            int count = this.AddressSearchItemsControl.Items.Count;
            // Stops at the last item: with 5 items an index of 4 is left unchanged and nothing is
            // scrolled.
            if (count > 0 && (this.viewModel.SelectedIndex < count - 1))
            {
                this.viewModel.SelectedIndex += 1;
                this.ScrollIntoView(this.viewModel.SelectedIndex);                
            }
        }

        private void OnDropDownScrollUp()
        {            
            int count = this.AddressSearchItemsControl.Items.Count;
            if (count > 0)
            {
                if (this.viewModel.SelectedIndex > 0)
                {
                    this.viewModel.SelectedIndex -= 1;
                }
                else
                {
                    // Clamps any index at or below zero, such as -1, to the first item.
                    this.viewModel.SelectedIndex = 0;
                }

                this.ScrollIntoView(this.viewModel.SelectedIndex);                
            }
        }

        private void ScrollIntoView(int index)
        {
            FrameworkElement container = this.AddressSearchItemsControl.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;

            container.BringIntoView();
            // Makes the next mouse-enter keep the keyboard selection.
            this.keyboardScroll = true;
        }

        private void OnAddressesChanged()
        {
            // The recipients changed, so focus moves to the message text.
            this.SetKeyboardFocus(true);            
        }

        private void OnCloseHandler()
        {
            // All three subscriptions made in the constructor are removed before closing; Close
            // itself is deferred through the dispatcher so it runs after the view model's OnClose
            // call has returned.
            this.viewModel.OnClose -= this.OnCloseHandler;
            this.viewModel.OnAddressesChanged -= this.OnAddressesChanged;
            this.SendToTextBox.PreviewKeyDown -= this.TextBoxPreviewKeyDown;

            this.Dispatcher.BeginInvoke(        
            new ThreadStart(        
                delegate
                {                    
                    this.Close();
                }));
        }
    }
}
