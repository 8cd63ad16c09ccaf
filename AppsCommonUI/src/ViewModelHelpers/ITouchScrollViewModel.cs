/*
 * Implemented by view models whose scrollable elements hold a TouchScrollTag: the link to the
 * element (null when it unloads) arrives with the tag's property name, and the mouse down, move
 * and up events arrive with the element and the raw event arguments.
 */
using System.Windows;
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public interface ITouchScrollViewModel
	{
		void Link(string propertyName, IFrameworkElement frameworkElem);

		void MouseMove(FrameworkElement elem, MouseEventArgs e);

		void MouseUp(FrameworkElement elem, MouseEventArgs e);

		void MouseDown(FrameworkElement elem, MouseEventArgs e);
	}
}
