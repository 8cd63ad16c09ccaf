namespace PhoneExtender.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using AppsCommon.IoC;
    using PhoneExtender.Interfaces;
    using PhoneExtender.ViewModels;

    /// <summary>
    /// Interaction logic for CallLogView.xaml.cs
    /// </summary>
    public partial class CallLogView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the CallLogView class.
        /// </summary>
        public CallLogView()
        {
            this.InitializeComponent();
        }
    }
}
