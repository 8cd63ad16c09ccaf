/*
 * Moves keyboard focus into the PC name text box: SetKeyboardFocus returns at once, and a
 * thread-pool work item posts the focus change to the control's dispatcher.
 */
using System.Threading;
using System.Windows.Controls;

namespace PhoneExtender.Views
{
    /// <summary> SpecifyPcNameView class </summary>
    public partial class SpecifyPcNameView : UserControl
    {
        /// <summary> SpecifyPcNameView ctor </summary>
        public SpecifyPcNameView()
            : base()
        {
            InitializeComponent();
        }

        /// <summary> SetKeyboardFocus method </summary>
        public void SetKeyboardFocus()
        {
            // due to threading, include a sleep so that the focus can be set
            ThreadPool.QueueUserWorkItem((x) =>
            {
                // BeginInvoke queues this delegate on the UI thread, the only thread allowed to
                // touch NameField.
                this.Dispatcher.BeginInvoke((ThreadStart)(() =>
                {
                    System.Threading.Thread.Sleep(100);
                    // Focus has no effect on an element that is not focusable.
                    NameField.Focusable = true;
                    this.NameField.Focus();
                }));
            });
        }
    }
}
