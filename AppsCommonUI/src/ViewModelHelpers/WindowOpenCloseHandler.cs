/*
 * An attached boolean property for Window objects: setting it true subscribes static Initialized
 * and Closing handlers, and setting it false removes them. Each handler acts only when the
 * window's Tag is the nested WindowOCTag, which forwards to its IWindowViewModel. Initialized
 * calls WindowOpen. Closing passes two sets of bounds to WindowClose: the normal-state bounds and
 * the bounds as currently shown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace AppsCommon.UI.ViewModelHelpers
{
	public static class WindowOpenCloseHandler
	{
		public static readonly DependencyProperty WindowHandlerProperty =
						DependencyProperty.RegisterAttached("WindowHandler",
															typeof(bool),
															typeof(WindowOpenCloseHandler),
															new PropertyMetadata(false, new PropertyChangedCallback(WindowOpenCloseHandling)));

		public static bool GetWindowHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(WindowHandlerProperty);
		}


		public static void SetWindowHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(WindowHandlerProperty, value);
		}


		public static void WindowOpenCloseHandling(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			Window window = d as Window;

			if (window != null)
			{
				if ((bool)e.NewValue)
				{
					window.Initialized += WindowOpen;
					window.Closing += WindowClose;
				}
				else
				{
					window.Initialized -= WindowOpen;
					window.Closing -= WindowClose;
				}
			}
		}


		private static void WindowOpen(object sender, EventArgs e)
		{
			Window window = sender as Window;

			if (window != null)
			{
				WindowOCTag wTag = window.Tag as WindowOCTag;
				if (wTag != null)
				{
					wTag.WindowOpen();
				}
			}
		}


		private static void WindowClose(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Window window = sender as Window;

			if (window != null)
			{
				WindowOCTag wTag = window.Tag as WindowOCTag;
				if (wTag != null)
				{
					// RestoreBounds is the normal-state position and size even when the window is
					// maximized or minimized. The second Rect is where the window is now. The
					// cancel flag in e is not passed on.
					wTag.WindowClose(window.RestoreBounds, new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight));
				}
			}
		}

		public class WindowOCTag
		{
			public WindowOCTag(IWindowViewModel vm)
			{
				this.ViewModel = vm;
			}

			public IWindowViewModel ViewModel { get; private set; }

			public void WindowOpen()
			{
				this.ViewModel.WindowOpen();
			}

			public void WindowClose(Rect restore, Rect actual)
			{
				this.ViewModel.WindowClose(restore, actual);
			}
		}
	}
}
