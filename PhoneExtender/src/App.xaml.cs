/*
 * Runs the application from the notification area. At startup it allows only one running instance,
 * reads the /q and /s switches, registers models and one device access object in the IoC
 * container, and starts the SDK service and the device listener. It then builds the main window
 * view model, the tray icon and the notification window. A failed startup shows a
 * StartupErrorWindow unless in silent mode, then shuts down. ShowMainWindow creates the main
 * window lazily and brings it forward later. ExitApplication closes device access on a worker
 * thread before it closes the windows.
 */
using System;
using DeviceExtenderService.DeviceAccess;
using System.Security.Principal;
using AppsCommon.Logging;
using System.Windows;
using System.Linq;
using AppsCommon.IoC;
using PhoneExtender.Interfaces;
using PhoneExtender.Models;
using PhoneExtender.ViewModels;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using AppsCommon.UI.App;

using AppsCommon.UI.Settings;
using DalriZoCore;
using System.Threading;
using AppsCommon.UI.ViewModels;
using DeviceExtenderService.Interfaces;
using System.Windows.Forms;
using DeviceExtenderCore.Interfaces;
using DeviceExtenderCore.Helpers;
using PhoneExtender.Views;
using DeviceExtenderCore.DeviceAccess;
using System.Windows.Threading;
using Application = System.Windows.Application;
namespace PhoneExtender
{
	public partial class App : Application, IExitManager
	{
		private object threadSynch = new object();
		/// <summary>
		/// Set by ExitApplication; while true, tray clicks no longer open the window and hiding the
		/// window shows no balloon.
		/// </summary>
		bool shuttingDown = false;
		private AppsCommon.UI.App.SingleInstanceController singleInstance;
		private MainWindow mainWindow;
		private NotifyIcon notifyIcon;
		private MainWindowViewModel mainWindowViewModel;
		private DeviceAccess deviceAccess;
		private ContextMenu notifyMenu;
		/// <summary>
		/// True once the background-running balloon has appeared in this run. It is also set at
		/// setup when the saved count is above 2, which keeps the balloon off for the whole run.
		/// </summary>
		private bool warningDisplayed = false;
		private RunningWarningCountModel warningDisplayedModel;
		/// <summary>
		/// Number of runs that showed the balloon, loaded from RunningWarningCountModel and saved
		/// again after each display.
		/// </summary>
		private int warningDisplayedCount;
		private string currentUser = WindowsIdentity.GetCurrent().Name;
		private NotificationWindow notifyWindow;
		private NotificationWindowViewModel notificationViewModel;

		public App()
		{
			this.InitializeComponent();
		}

		#region IExitManager Members

		/// <summary>
		/// Exits the application
		/// </summary>
		public void ExitApplication()
		{
			Log.LogInformation("Exit application invoked");
			// Set before anything is closed, so windows hidden during teardown do not raise the
			// balloon.
			shuttingDown = true;
			if (notifyIcon != null)
			{
				notifyIcon.Visible = false;
			}
			// Device access is closed on its own thread so the wait can be bounded. If Close has
			// not returned within 10000 ms (10 seconds), the process is killed instead of hanging.
			Thread exitThread = new Thread(() =>
				{
					if (deviceAccess != null)
					{
						deviceAccess.Close();
					}
				});
			exitThread.Start();
			bool exited = exitThread.Join(10000);
			if (!exited)
			{
				Log.LogError("Unable to exit app cleanly, killing it");
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}

			
			// View models and windows are closed before Application.Shutdown. The notification
			// window uses ForceClose rather than Close.
			if (notificationViewModel != null)
			{
				notificationViewModel.Close();
			}
			if (notifyWindow != null)
			{
				notifyWindow.ForceClose();
			}
			if (mainWindow != null)
			{
				mainWindow.Close();
			}
			if (mainWindowViewModel != null)
			{
				mainWindowViewModel.Close();
			}
			if (Application.Current != null)
			{
				Application.Current.Shutdown();
			}
		}

		#endregion

		/// <summary>
		/// Sets up the notification icon
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Not an item we want to dispose")]
		private void SetupNotifyIcon()
		{
			this.notifyIcon = new NotifyIcon();
			// A failed icon load is logged and setup continues. The icon still becomes visible
			// with its text and exit menu, but without an image or the left-click handler, since
			// both are set inside this block.
			try
			{
				System.IO.Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Teleport_Extender.ico")).Stream;
				this.notifyIcon.Icon = new System.Drawing.Icon(iconStream);
				this.notifyIcon.Click += new EventHandler(this.IconClick);
			}
			catch (Exception ex)
			{
				Log.LogError(ex);
			}
			this.notifyIcon.Visible = true;
			this.notifyIcon.Text = AppsCommon.UI.App.AppResourceResolver.GetApplicationResource("NotifyIconText");

			this.notifyMenu = new ContextMenu();
			MenuItem exitMenuItem = new MenuItem(AppsCommon.UI.App.AppResourceResolver.GetApplicationResource("ExitMenuItem"));
			exitMenuItem.Click += new EventHandler(this.ExitClick);
			this.notifyMenu.MenuItems.Add(exitMenuItem);

			this.notifyIcon.ContextMenu = this.notifyMenu;


			// Example: a loaded count of 2 still allows one more balloon, which OnWindowHiding
			// saves as 3. The next run loads 3, which is above 2, so the balloon stays off.
			this.warningDisplayedModel = new RunningWarningCountModel();
			this.warningDisplayedCount = warningDisplayedModel.LoadSettings();
			if (warningDisplayedCount > 2)
			{				
				this.warningDisplayed = true;
			}
		}

        /// <summary>
        /// Maps a failed ServerStartStatus to a StartupError and shows it modally. NoBonjour and
        /// BonjourNotRunning share one error, and any status not listed becomes Unknown.
        /// </summary>
        private void HandleStartupError(ServerStartStatus status)
        {
            switch (status)
            {                    
                case ServerStartStatus.Incompatible:
                    StartupErrorWindow wnd = new StartupErrorWindow(StartupError.IncompatibleCpu);
                    wnd.ShowDialog();
                    break;
                case ServerStartStatus.NoBonjour:
                case ServerStartStatus.BonjourNotRunning:
                    wnd = new StartupErrorWindow(StartupError.BonjourNotRunning);
                    wnd.ShowDialog();
                    break;
                case ServerStartStatus.Disabled:
                    wnd = new StartupErrorWindow(StartupError.Disabled);
                    wnd.ShowDialog();
                    break;
                default:
                    wnd = new StartupErrorWindow(StartupError.Unknown);
                    wnd.ShowDialog();
                    break;
            }
        }

        /// <summary>
        /// Order matters here. Logging is set up before the first log call. The single-instance
        /// check runs before anything is registered, so a second instance exits early. Device
        /// access must succeed before the view models that take it are built.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's complicated")]
		private void Application_Startup ( object sender, StartupEventArgs e )
		{
            DesignerMode.DesignMode = false;
            Log.Initialize("teleport",Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Intel\\Intel TelePort Extender\\Logs\\"));
		    Log.LogInformation("Creating single instance controller");
		    singleInstance = new SingleInstanceController ( e.Args );
            if (!singleInstance.IsFirstInstance)
            {
                Log.LogWarning("An instance of this application already exists - exiting.");
                Shutdown();
                return;
            }
			bool silentMode = false;
			IoC.RegisterInstance<IExitManager>(this);

			Log.LogInformation("Creating settings model");
			IoC.RegisterSingleton<ISettingsModel, SettingsModel>();
			ISettingsModel settings = IoC.Resolve<ISettingsModel>();
			// /q ends this launch right after settings are registered. A running instance reacts
			// to /q in ArgumentsReceived.
			if (e.Args.Contains("/q"))
			{
				Log.LogWarning("Application starting in kill mode - exiting");
				Shutdown();
				return;
			}
			// /s skips the splash screen, the startup error dialogs and the initial main window,
			// so the app starts in the tray only.
			if (e.Args.Contains("/s"))
			{
				silentMode = true;
			}
			SplashScreen splashScreen;
			if (!silentMode)
			{
				// Show(true) lets WPF close the splash screen on its own once the application has
				// loaded.
				splashScreen = new SplashScreen("/Images/TEP_splash.jpg");
				splashScreen.Show(true);
			}
			#region setup core objects
			Log.LogInformation("setting up core objects");
			IoC.RegisterSingleton<IMessagingModel, MessagingModel>();
			Log.LogInformation("Setting up contacts model");
			IoC.RegisterSingleton<IContactsModel, ContactsModel>();
			Log.LogInformation("Setting up call log model");
			IoC.RegisterSingleton<ICallLogModel, CallLogModel>();

			Log.LogInformation("Setting up thumbnail cache");
			IoC.RegisterSingleton<IThumbCache, ThumbCache>();

			Log.LogInformation("Setting up window settings");
			IoC.RegisterInstance<IWindowSettings>(new WindowSettings(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Intel\\Intel TelePort Extender\\window.config")));
			Log.LogInformation("Setting up autostart manager");
			IoC.RegisterType<IAutoStartManager, AutoStartManager>();
			
			Log.LogInformation("Setting up update model");            
				IoC.RegisterSingleton<IUpdateModel, UpdateModel>() ;
			
			
			Log.LogInformation("Creating folder in appdata");
			// The app data folder is created if missing, because the server config path given to
			// the service lies inside it.
			string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Intel\\Intel TelePort Extender");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			Log.LogInformation("Setting up dalrizo service");
			string dalrizoConfig = Path.Combine(path, "server.config");
			var dalrizoService = new DalriZoCore.DalriZoService("teleportext", dalrizoConfig);
            
            Log.LogInformation("Initializing sdk");
            // Any status other than Success ends startup before device access exists. An error
            // window appears only outside silent mode.
            ServerStartStatus startup = dalrizoService.SdkInitialize("IntelTeleportExtender");

            if (startup != ServerStartStatus.Success)
            {
                Log.LogError("Received error initizlizing sdk");
                if (!silentMode)
                {
                    HandleStartupError(startup);
                }
                Shutdown();
                return;
            }
            {
                deviceAccess = new DeviceAccess(dalrizoService);

                // The PC name comes from settings. When it is empty, the machine name is used and
                // saved so later runs reuse it. The listener is started only when the resulting
                // name is not empty.
                string name = settings.GetSetting(SettingKey.PcName, string.Empty);
                if (string.IsNullOrEmpty(name))
                {
                    name = Environment.MachineName;
                    settings.SaveSettings(SettingKey.PcName, name);
                }
                if (!string.IsNullOrEmpty(name))
                {
                    ServerStartStatus res = deviceAccess.Initialize(name);
                    if (res != ServerStartStatus.Success)
                    {
                        Log.LogError("Received startup error initializing listener: " + res);
                        if (!silentMode)
                        {
                            HandleStartupError(res);
                        }
                        Shutdown();
                        return;
                    }
                }
                // A device asking for authorization brings up the main window.
                deviceAccess.OnRequestingAuthorization += OnRequestingAuthorization;
            }
            
                // The same DeviceAccess instance is registered under all six interfaces, so each
                // view model below gets that one object through whichever interface it resolves.
                IoC.RegisterInstance<IReadyDeviceAccess>(deviceAccess);
                IoC.RegisterInstance<IDeviceAccess>(deviceAccess);
                IoC.RegisterInstance<IDeviceCalls>(deviceAccess);
                IoC.RegisterInstance<IDeviceMessaging>(deviceAccess);
                IoC.RegisterInstance<IDeviceServices>(deviceAccess);
                IoC.RegisterInstance<IDeviceContacts>(deviceAccess);
            



			#endregion

			this.mainWindowViewModel = new MainWindowViewModel ( new DispatcherViewModel ( this.Dispatcher ), deviceAccess, deviceAccess, IoC.Resolve<IMessagingModel>(), IoC.Resolve<IDeviceServices>() );
			// Hiding the window leads to the background balloon, and activation requests go
			// through ShowMainWindow.
			this.mainWindowViewModel.OnWindowHiding += ( this.OnWindowHiding );
			this.mainWindowViewModel.OnActivateRequested += ( this.OnActivateRequested );
			
			this.SetupNotifyIcon ();
			
			this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
			// Arguments from later launches are handled only from here on, after the tray icon and
			// main view model exist.
			singleInstance.ArgumentsReceived += new SingleInstanceController.ArgumentsReceivedDelegate(ArgumentsReceived);

			if (!silentMode)
			{
				ShowMainWindow();
			}
	
			// The notification window is created and shown in every mode, silent mode included.
			this.notificationViewModel = new NotificationWindowViewModel ( new DispatcherViewModel ( this.Dispatcher ), IoC.Resolve<IDeviceCalls>(), IoC.Resolve<IDeviceMessaging>(), IoC.Resolve<IReadyDeviceAccess>(), IoC.Resolve<IContactsModel>(), IoC.Resolve<ISettingsModel>() );
			this.notifyWindow = new NotificationWindow ( this.notificationViewModel );
			this.notifyWindow.Show();
		}

		private void OnActivateRequested()
		{
			this.ShowMainWindow();
		}

		/// <summary>
		/// Invoked when the main window is hidden
		/// </summary>
		private void OnWindowHiding()
		{			
			// The balloon appears at most once per run and never during shutdown. Each display
			// raises and saves the count. Example: saved 0 shows and saves 1; saved 1 shows and
			// saves 2; saved 2 shows and saves 3; saved 3 shows nothing.
			if (!warningDisplayed && !shuttingDown)
			{
				this.warningDisplayed = true;
				this.warningDisplayedCount++;
				this.warningDisplayedModel.SaveSettings(this.warningDisplayedCount);

				this.notifyIcon.ShowBalloonTip ( 30, AppsCommon.UI.App.AppResourceResolver.GetApplicationResource("SysTrayRunningInBackground"), AppsCommon.UI.App.AppResourceResolver.GetApplicationResource("SysTrayCloseApp"), ToolTipIcon.None );
			}
		}

		/// <summary>
		/// Invoked when a device requests authorization
		/// </summary>
		/// <param name="deviceId"></param>
		/// <param name="authToken"></param>
		private void OnRequestingAuthorization ( string deviceId, string authToken )
		{
			ShowMainWindow ();			
		}

		/// <summary>
		/// Sent when the icon in the notification area is clicked
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void IconClick ( object sender, EventArgs e )
		{
			// Click is declared with plain EventArgs, so it is tested as MouseEventArgs. Only a
			// left click opens the window, which leaves the right button to the context menu.
			MouseEventArgs me = e as MouseEventArgs;
			if ( me != null && me.Button == MouseButtons.Left && !shuttingDown )
			{
				ShowMainWindow();
			}
		}

		/// <summary>
		/// Sent when the exit menu item is clicked
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ExitClick ( object sender, EventArgs e )
		{
			ExitApplication ();
		}

		/// <summary>
		/// Sent on an unhandled UI exception
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void App_DispatcherUnhandledException ( object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e )
		{
		    // The exception is logged only; e.Handled is not set.
		    Log.LogError("Unhandled dispatcher exception occurred: " + e, new object[0]);
		}

		/// <summary>
		/// Sent when arguments are received for the command line
		/// </summary>
		/// <param name="args"></param>
		[SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Windows.Threading.DispatcherPriority,System.Object[])", Justification = "Using .net 3.5 sp1")]
		private void ArgumentsReceived ( string[] args )
		{
			// Handles the arguments of a later launch. Example: {"/s","/q"} shows no window and
			// exits. Null or no arguments just show the window.
			bool silentMode = false;
			bool kill = false;
			if ( args != null )
			{
				foreach ( string arg in args )
				{
					if ( arg == "/s" )
					{
						silentMode = true;
					}
					if ( arg == "/q" )
					{
						kill = true;
					}
				}
			}
			if ( !silentMode )
			{
				this.ShowMainWindow ();
			}
			if (kill)
			{
				// ExitApplication is queued on the dispatcher at Send priority, so it runs on the
				// UI thread ahead of normal work.
				this.Dispatcher.BeginInvoke(new ThreadStart(() => 
				{
					ExitApplication();
				}), System.Windows.Threading.DispatcherPriority.Send);
			}
		}

		/// <summary>
		/// Displays the teleport extender UI in a new window
		/// </summary>
		[SuppressMessage ( "Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Windows.Threading.DispatcherPriority,System.Object[])", Justification = "Uisng .net 3.5 sp1" )]
		[SuppressMessage ( "Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "using .net 3.5 sp1" )]
		private void ShowMainWindow ()
		{
			// The field is only assigned inside the queued delegate on the dispatcher thread. A
			// second call that still sees null queues another delegate, and its own null check
			// makes it just show the window the first delegate made, instead of building a second
			// one.
			lock ( this )
			{
				if ( this.mainWindow == null )
				{
					this.Dispatcher.BeginInvoke(new ThreadStart(() =>
						{
							if (this.mainWindow == null)
							{
								this.mainWindow = new MainWindow(this.mainWindowViewModel);
							}
							this.mainWindow.Show();
						}), System.Windows.Threading.DispatcherPriority.Send);
				}
				else
				{
					// A visible window is restored if minimized and activated. Setting Topmost to
					// true and then false lifts it above other windows without leaving it pinned
					// there. A hidden window is simply shown again.
					this.Dispatcher.BeginInvoke ( new ThreadStart (() =>
					{
						if (this.mainWindow.IsVisible)
						{
							if (this.mainWindow.WindowState == WindowState.Minimized)
							{
								this.mainWindow.WindowState = WindowState.Normal;
							}
							this.mainWindow.Activate();
							this.mainWindow.Topmost = true;
							this.mainWindow.Topmost = false;
							this.mainWindow.Focus();
						}
						else
						{
							this.mainWindow.Show();
						}
					} ) );
				}
			}
		}

		private void Application_Exit(object sender, ExitEventArgs e)
		{

		}
	}
}
