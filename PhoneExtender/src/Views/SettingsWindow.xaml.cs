/*
 * Settings dialog bound to a new SettingsWindowViewModel; it closes itself when the view model
 * raises OnClose, and opens a license file from the application folder when its hyperlink is
 * clicked.
 */
namespace PhoneExtender.Views
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows;

    using AppsCommon.Logging;

    using PhoneExtender.ViewModels;

    /// <summary>
    /// Interaction logic for SettingsWindow.xaml.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        #region Fields

        private SettingsWindowViewModel viewModel;

        #endregion

        #region Constructors and Destructors

        public SettingsWindow()
        {
            this.viewModel = new SettingsWindowViewModel();
            this.viewModel.OnClose += this.OnClose;

            this.DataContext = this.viewModel;
            this.InitializeComponent();
        }

        #endregion

        #region Methods

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Also covers closes not started by the view model; if OnClose already ran, removing
            // the handler again does nothing.
            this.viewModel.OnClose -= this.OnClose;
        }

        #endregion

        private void OnClose()
        {
            this.viewModel.OnClose -= this.OnClose;

            // Close is queued on the dispatcher so it runs after the view model's event call has
            // returned.
            this.Dispatcher.BeginInvoke(
                new ThreadStart(
                    delegate
                    {                        
                        this.Close();                    
                    }));
        }

        /// <summary>
        /// Shows the license file.
        /// </summary>
        /// <param name="sender">Sending object</param>
        /// <param name="e">Event parameters</param>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string licenseName = "License-Release";

                // Folder of the executing assembly's first module, with a trailing backslash that
                // Path.Combine keeps as the separator.
                string file = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName)
                + @"\";

                string licenseFile = Path.Combine(file, licenseName + ".rtf");
                // License-Release.rtf is preferred, and License.rtf is tried only when it is
                // missing; if neither exists nothing is opened.
                if (File.Exists(licenseFile))
                {
                    // Process.Start with a file path hands it to the shell, which opens it in the
                    // program associated with .rtf.
                    Process.Start(licenseFile);
                }
                else
                {
                    licenseName = "License";

                    licenseFile = Path.Combine(file, licenseName + ".rtf");
                    if (File.Exists(licenseFile))
                    {
                        Process.Start(licenseFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the click never throws out of the
                // handler.
                Log.LogError(ex);
            }
        }
    }
}
