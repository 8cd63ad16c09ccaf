/*
 * Code-behind for a reply control that loads its XAML layout and, on request, moves keyboard focus
 * to its reply text box through a delayed dispatcher call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace PhoneExtender.Views
{
    /// <summary>
    /// Interaction logic for ReplyView.xaml
    /// </summary>
    public partial class ReplyView : UserControl
    {
        public ReplyView()
        {
            InitializeComponent();
        }

        public void SetKeyboardFocus()
        {
            // The thread-pool hop posts focusing back to the UI thread, so it runs after the
            // caller's current work.
            ThreadPool.QueueUserWorkItem((x) => {
                this.Dispatcher.BeginInvoke( (ThreadStart)delegate()
                {
                    // Blocks the UI thread for 100 ms.
                    Thread.Sleep(100);
                    this.ReplyTextBox.Focusable = true;
                    this.ReplyTextBox.Focus();
                });
            });
        }
    }
}
