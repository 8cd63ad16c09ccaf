/*
 * An attached boolean property, registered as TouchScrollViewer, that routes mouse down, move and
 * up events on any FrameworkElement to a TouchScrollTag held in its Tag. Setting it true
 * subscribes static handlers for Initialized, Unloaded and the three mouse events, and setting it
 * false removes them. Initialized links the view model to the element through a
 * WpfFrameworkElement wrapper, and Unloaded passes null to unlink it. The mouse handlers hand the
 * element itself and the raw event arguments to the tag.
 */
using System.Windows;
using System.Windows.Input;
using System;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class TouchScrollViewHandler
	{
		public static readonly DependencyProperty ScrollHandlerProperty =
			DependencyProperty.RegisterAttached("TouchScrollViewer",
												typeof(bool),
												typeof(TouchScrollViewHandler),
												new UIPropertyMetadata(false, TouchScrollViewHandler.Callback));

		public static PropertyChangedCallback Callback
		{
			get
			{
				return new PropertyChangedCallback(Handler);
			}
		}



		public static void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FrameworkElement elem = d as FrameworkElement;

			if (elem != null)
			{
				if ((bool)e.NewValue)
				{
					// Initialized is raised once per element, so the link is made only if the
					// property is set before the element finishes initializing.
					elem.Initialized += CtrlInitialized;
					elem.Unloaded += CtrlUnloaded;
					// These mouse events bubble, so presses on child elements also arrive here.
					// The sender is always the element that holds the property.
					elem.MouseDown += CtrlMouseDown;
					elem.MouseUp += CtrlMouseUp;
					elem.MouseMove += CtrlMouseMove;
				}
				else
				{
					elem.Unloaded -= CtrlUnloaded;
					elem.Initialized -= CtrlInitialized;
					elem.MouseDown -= CtrlMouseDown;
					elem.MouseUp -= CtrlMouseUp;
					elem.MouseMove -= CtrlMouseMove;
				}
			}
		}


		private static void CtrlMouseMove(object sender, MouseEventArgs e)
		{
			FrameworkElement elem = sender as FrameworkElement;

			if (elem != null)
			{
				TouchScrollTag tsTag = elem.Tag as TouchScrollTag;
				if (tsTag != null)
				{
					tsTag.MouseMove(elem, e);
				}
			}
		}


		private static void CtrlMouseUp(object sender, MouseEventArgs e)
		{
			FrameworkElement elem = sender as FrameworkElement;

			if (elem != null)
			{
				TouchScrollTag tsTag = elem.Tag as TouchScrollTag;
				if (tsTag != null)
				{
					tsTag.MouseUp(elem, e);
				}
			}
		}


		private static void CtrlMouseDown(object sender, MouseEventArgs e)
		{
			FrameworkElement elem = sender as FrameworkElement;

			if (elem != null)
			{
				TouchScrollTag tsTag = elem.Tag as TouchScrollTag;
				if (tsTag != null)
				{
					tsTag.MouseDown(elem, e);
				}
			}
		}


		private static void CtrlInitialized(object sender, EventArgs e)
		{
			FrameworkElement elem = sender as FrameworkElement;

			if (elem != null)
			{
				TouchScrollTag tsTag = elem.Tag as TouchScrollTag;
				if (tsTag != null)
				{
					tsTag.Link(new WpfFrameworkElement(elem));
				}
			}
		}


		private static void CtrlUnloaded(object sender, RoutedEventArgs e)
		{
			FrameworkElement elem = sender as FrameworkElement;

			if (elem != null)
			{
				TouchScrollTag tsTag = elem.Tag as TouchScrollTag;
				if (tsTag != null)
				{
					tsTag.Link(null);
				}
			}
		}
	}
}
