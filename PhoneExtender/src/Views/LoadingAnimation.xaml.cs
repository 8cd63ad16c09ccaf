namespace PhoneExtender.Views
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LoadingAnimation.xaml.cs
    /// </summary>
    public partial class LoadingAnimation : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the LoadingAnimation class.
        /// </summary>
        public LoadingAnimation()
        {
            this.InitializeComponent();
        }
    }
}
