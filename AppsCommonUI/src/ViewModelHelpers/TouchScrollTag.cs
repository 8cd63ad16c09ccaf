/*
 * Held in an element's Tag by TouchScrollViewHandler. It forwards Link, with its property name,
 * and the mouse down, move and up calls, with the element and event arguments, straight to the
 * view model.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class TouchScrollTag
	{
		public TouchScrollTag(string propName, ITouchScrollViewModel vm)
		{
			this.ViewModel = vm;
			this.PropertyName = propName;
		}

		public ITouchScrollViewModel ViewModel { get; private set; }
		public string PropertyName { get; private set; }

		public void Link(IFrameworkElement elem)
		{
			this.ViewModel.Link(this.PropertyName, elem);
		}

		public void MouseMove(FrameworkElement elem, MouseEventArgs e)
		{
			this.ViewModel.MouseMove(elem, e);
		}

		public void MouseUp(FrameworkElement elem, MouseEventArgs e)
		{
			this.ViewModel.MouseUp(elem, e);
		}

		public void MouseDown(FrameworkElement elem, MouseEventArgs e)
		{
			this.ViewModel.MouseDown(elem, e);
		}
	}
}
