/*
 * Software update dialog that builds its own view model from the update model resolved through
 * IoC. It closes itself when the view model raises OnClose.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PhoneExtender.ViewModels;
using AppsCommon.IoC;
using PhoneExtender.Interfaces;
using AppsCommon.UI.ViewModels;

namespace PhoneExtender.Views
{
    /// <summary>
    /// Interaction logic for SWUpdateView.xaml
    /// </summary>
    public partial class SWUpdateView : Window
    {
        private SWUpdateViewModel viewModel;

        public SWUpdateView()
        {
            this.viewModel = new SWUpdateViewModel(IoC.Resolve<IUpdateModel>(), new DispatcherViewModel(this.Dispatcher));
            this.DataContext = viewModel;
            viewModel.OnClose += this.CloseWindow;
            InitializeComponent();
        }

        /// <summary>
        /// Unsubscribing here also covers a close the user starts. Removing the handler a second
        /// time after CloseWindow has no effect.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            viewModel.OnClose -= this.CloseWindow;
        }

        private void CloseWindow()
        {
            // Close raises Window_Closing, which removes the same handler again harmlessly.
            viewModel.OnClose -= CloseWindow;
            this.Close();
        }
    }
}
