namespace PhoneExtender.Views
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for AwaitingConnectionView.xaml.cs
    /// </summary>
    public partial class AwaitingConnectionView : UserControl        
    {
        /// <summary>
        /// Initializes a new instance of the AwaitingConnectionView class.
        /// </summary>
        public AwaitingConnectionView()
        {
            this.InitializeComponent();
        }
    }
}
