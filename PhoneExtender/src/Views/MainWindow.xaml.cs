namespace PhoneExtender.Views
{
    using System.ComponentModel;
    using System.Windows;
    using PhoneExtender.ViewModels;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel viewModel;

        /// <summary>
        /// Initializes a new instance of the MainWindow class.
        /// </summary>
        /// <param name="vm">View model</param>
        public MainWindow(MainWindowViewModel vm)
        {
            this.viewModel = vm;
            this.DataContext = this.viewModel;
            this.InitializeComponent();

            this.Closing += this.OnClosing;
        }

        /// <summary>
        /// Closing the window only hides it; the application keeps running in the notification area.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
            this.viewModel.WindowHiding();
        }
    }
}
