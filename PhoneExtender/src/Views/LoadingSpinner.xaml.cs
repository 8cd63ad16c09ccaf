namespace PhoneExtender.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LoadingSpinner.xaml
    /// </summary>
    public partial class LoadingSpinner : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the LoadingSpinner class.
        /// </summary>
        public LoadingSpinner()
        {
            this.InitializeComponent();
        }
    }
}
