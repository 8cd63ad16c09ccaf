/*
 * Modal dialog that reports one StartupError chosen by App.HandleStartupError. It binds to itself
 * so its XAML can read ErrorType.
 */
using System.Windows;
using PhoneExtender.ViewModels;
using AppsCommon.UI.ViewModels;
using AppsCommon.IoC;
using AppsCommon.UI.App;

namespace PhoneExtender.Views
{
    /// <summary>
    /// Interaction logic for StartupErrorWindow.xaml
    /// </summary>
    public partial class StartupErrorWindow : Window
    {
        private StartupError error;

        /// <summary>
        /// Initializes a new instance of the StartupErrorWindow.
        /// </summary>
        public StartupErrorWindow(StartupError err)
        {
            this.error = err;
            // The window is its own DataContext, so bindings reach ErrorType. The value is set
            // before InitializeComponent and never changes afterwards.
            this.DataContext = this;
            
            this.InitializeComponent();
        }

        public StartupError ErrorType
        {
            get { return error; }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing returns control from ShowDialog in HandleStartupError, after which startup
            // shuts down.
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
