/*
 * Windows shell calls. AcceptsNotifications asks the shell for the user's notification state
 * (SHQueryUserNotificationState, Windows Vista and later) and is true only when the call succeeds
 * and the state is "accepts notifications": not while a full-screen application, a presentation or
 * the screen saver is running, nor while the user is away.
 */
using System.Runtime.InteropServices;

namespace AppsCommon.Interop
{
	public static class NativeMethods
	{
		public static bool AcceptsNotifications()
		{
			QueryUserNotificationState state;
			int hr = SHQueryUserNotificationState(out state);

			return hr == 0 && state == QueryUserNotificationState.AcceptsNotifications;
		}

		private enum QueryUserNotificationState
		{
			NotPresent = 1,
			Busy = 2,
			RunningDirect3DFullScreen = 3,
			PresentationMode = 4,
			AcceptsNotifications = 5,
			QuietTime = 6,
			App = 7
		}

		[DllImport("shell32.dll")]
		private static extern int SHQueryUserNotificationState(out QueryUserNotificationState state);
	}
}
