namespace PhoneExtender.Views
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for CallNotification.xaml.cs
    /// </summary>
    public partial class CallNotificationView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the CallNotificationView class.
        /// </summary>
        public CallNotificationView()
        {
            this.InitializeComponent();
        }
    }
}
