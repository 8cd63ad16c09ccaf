namespace PhoneExtender.Views
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Media;

    using AppsCommon.Logging;

    using PhoneExtender.ViewModels;

    using Microsoft.Win32;

    using System.Threading;

    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        private Rectangle lastWorkingArea = new Rectangle();
        private NotificationWindowViewModel viewModel;
        private bool forceClosing = false;

        #region Create / Close
        /// <summary>
        /// Initializes a new instance of the NotificationWindow class.
        /// </summary>
        /// <param name="vm">View Model</param>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "using .net 3.5 sp1")]
        public NotificationWindow(NotificationWindowViewModel vm)
        {
            this.viewModel = vm;
            this.DataContext = this.viewModel;

            this.viewModel.OnVisibleUpdate += this.OnVisibleUpdate;
            this.InitializeComponent();

            this.SourceInitialized += this.OnSourceInitialized;
            this.Loaded += this.OnLoaded;             
            this.Closed += this.OnClosed;

            this.Closing += new CancelEventHandler(this.OnClosing);            
        }

        /// <summary>
        /// Called to force a close of window
        /// </summary>
        public void ForceClose()
        {
            this.forceClosing = true;
            this.Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!this.forceClosing)
            {
                this.Visibility = Visibility.Collapsed;       
                e.Cancel = true;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.ResetPositionImmediate();

            this.Height = 1;
            this.Width = 1;

            this.lastWorkingArea = System.Windows.Forms.SystemInformation.WorkingArea;
        }

        private void ResetPositionImmediate()
        {
            try
            {
                // this is the fastest way I could figure out how to get the correct
                // size to set the window to
                this.Height = 701;
                System.Threading.Thread.Sleep(10);
                Rectangle rect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;

                double dpiX = 96.0 * PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
                double dpiY = 96.0 * PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M22;
                this.Height = 700;
                this.Width = 350; // these dimensions map to the xaml
                Log.LogInformation("DPIX = " + dpiX);
                Log.LogInformation("DPIY = " + dpiY);
                Log.LogInformation("Working area Right: " + rect.Right + " bottom: " + rect.Bottom);

                this.Left = rect.Right * (96.0 / dpiX) - this.Width;
                this.Top = rect.Bottom * (96.0 / dpiY) - this.Height;

                // The end of the window matches the end of the working area.
                // so if we have the entire working area, then the length of working area
                // is same as length of our window, then the top is zero.

                if (this.Top < 0)
                {
                    Log.LogInformation("Not enough working area, setting top to 0");
                    this.Top = 0;    

                        // less work area than desired
                    this.Height = rect.Bottom * (96.0 / dpiY);
                }

                Log.LogInformation("Top: " + Top);
                Log.LogInformation("Left: " + Left);
                Log.LogInformation("Right: " + (this.Left + this.Width).ToString(System.Globalization.CultureInfo.InvariantCulture));
                Log.LogInformation("Bottom: " + (this.Top + this.Height).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception resetting window position");
            }
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            SystemEvents.DisplaySettingsChanged -= new EventHandler(this.SystemEvents_DisplaySettingsChanged);
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            Log.LogInformation("Display settings changed called");

            // If the screen resolution changes, I only need to adjust position
            // however, I don't know how to tell win form work area WorkingArea to be the new
            // value.
            Thread resetThread = new Thread(new ThreadStart(
                () =>
                {
                    Thread.Sleep(1000);
                    this.Dispatcher.BeginInvoke(
                        new ThreadStart(
                            () =>
                            {
                                if (this.viewModel.Visible == Visibility.Visible)
                                {
                                    // trick for resetting position                    
                                    // seems like
                                    // Screen.PrimaryScreen.WorkingArea
                                    // is cached and doesn't always reflect latest value
                                    this.Height = this.Height + 1;
                                    this.ResetPositionImmediate();
                                }
                            }));
                }));          
            resetThread.Start();
        }
        #endregion

        #region Show / Hide

        private void DisplayWindow()
        {
            // trick to get this to displahy on top.
            // weird that if we make the window too high it shows up on top of every other win8
            // not but the window that had focus.
            if (this.Height == 1)
            {
                this.Visibility = Visibility.Collapsed;
                Thread.Sleep(100);
                this.Visibility = Visibility.Visible;
            }

            this.ResetPositionImmediate();            

            // could have happen if something triggers and we are closing
            // only thread that updates is dispatch, so this is somewhat safe
            try
            {
                this.Visibility = Visibility.Visible;

                // trick to get this to displahy on top.
                this.Topmost = false;
                Thread.Sleep(100);
                this.Topmost = true;
            }
            catch (Exception e)
            {
                Log.LogError(e, "Eating an exception here as if this is set after the window is closed by another thread bad things happen");
            }            
        }

        private void HideWindow()
        {
            // could have happen if something triggers and we are closing
            // only thread that updates is dispatch, so this is somewhat safe
            try
            {
                this.Height = 1;
                this.Width = 1;
            }
            catch (Exception e)
            {
                Log.LogError(e, "Eating an exception here as if this is set after the window is closed by another thread bad things happen");
            }
        }

        private void OnVisibleUpdate()
        {
            if (this.viewModel.Visible == Visibility.Visible)
            {
                if (this.Dispatcher.Thread != Thread.CurrentThread)
                {
                    this.Dispatcher.BeginInvoke(
                        (ThreadStart)delegate()
                            {
                                this.DisplayWindow();
                            });
                }
                else
                {
                    this.DisplayWindow();
                }
            }
            else
            {
                if (this.Dispatcher.Thread != Thread.CurrentThread)
                {
                    this.Dispatcher.BeginInvoke(
                        (ThreadStart)delegate()
                            {
                                this.HideWindow();
                            });
                }
                else
                {
                    this.HideWindow();
                }
            }
        }
        #endregion
    }
}
