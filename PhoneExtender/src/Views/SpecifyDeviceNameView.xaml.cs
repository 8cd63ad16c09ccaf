/*
 * Code-behind for a control that loads its XAML layout and, on request, gives keyboard focus to
 * its name field after a short delay on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace PhoneExtender.Views 
{
    /// <summary>
    /// Interaction logic for SpecifyDeviceNameView.xaml
    /// </summary>
    public partial class SpecifyDeviceNameView : UserControl
    {
        public SpecifyDeviceNameView()
        {
            InitializeComponent();
        }

        public void SetKeyboardFocus()
        {
            ThreadPool.QueueUserWorkItem((x) =>
            {
                this.Dispatcher.BeginInvoke((ThreadStart)delegate()
                {
                    Thread.Sleep(100);
                    // The field is made focusable first, since WPF's Focus has no effect on an
                    // element that cannot take focus.
                    this.NameField.Focusable = true;
                    this.NameField.Focus();
                });
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
