/*
 * Code-behind for the device selection view. A menu button opens a context popup anchored to this
 * control, and a general item handler closes it. Each menu entry passes its action to a service
 * resolved from the IoC container at click time, so the view keeps no service references.
 */
namespace PhoneExtender.Views
{
    using System.Diagnostics.Contracts;
    using System.Windows;
    using System.Windows.Controls;
    using AppsCommon.IoC;
    using PhoneExtender.Interfaces;

    /// <summary>
    /// Interaction logic for DeviceSelectionView.xaml
    /// </summary>
    public partial class DeviceSelectionView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the DeviceSelectionView class.
        /// </summary>
        public DeviceSelectionView()
        {
            this.InitializeComponent();
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // PlacementTarget is set before IsOpen so the popup is positioned relative to this
            // view when it opens.
            this.ContextPopup.PlacementTarget = this;
            this.ContextPopup.IsOpen = true;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Only closes the popup; it starts no action itself.
            this.ContextPopup.IsOpen = false;
        }

        private void PrefMenu_Click(object sender, RoutedEventArgs e)
        {
            // The service is resolved on each click rather than cached, so each click uses
            // whatever the container returns at that moment.
            IoC.Resolve<IWindowManager>().LaunchSettings();
        }

        private void SWUpdate_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<IUpdateModel>().LaunchUpdater();
        }

        private void ExitMenu_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<IExitManager>().ExitApplication();
        }

        private void SearchMenu_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<IWindowManager>().LaunchSearch();
        }

        private void HelpMenu_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help page through the shell's default handler for web addresses.
            System.Diagnostics.Process.Start("http://www.vendor.example/support/go/ccf/teleport-help.htm");
        }
    }
}
