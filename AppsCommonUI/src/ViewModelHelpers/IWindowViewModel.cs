/*
 * Implemented by view models of windows whose Tag is a WindowOpenCloseHandler.WindowOCTag:
 * WindowOpen when the window is initialized, WindowClose when it closes with its normal-state
 * bounds and its bounds as shown.
 */
using System.Windows;

namespace AppsCommon.UI.ViewModelHelpers
{
	public interface IWindowViewModel
	{
		void WindowOpen();

		void WindowClose(Rect restore, Rect actual);
	}
}
