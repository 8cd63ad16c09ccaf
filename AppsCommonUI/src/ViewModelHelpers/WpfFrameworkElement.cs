/*
 * Wraps a FrameworkElement as an IFrameworkElement, forwarding BringIntoView and SetFocus to it.
 * Both calls do nothing when it is built with null.
 */
using System.Windows;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class WpfFrameworkElement : IFrameworkElement
	{
		public WpfFrameworkElement(FrameworkElement elem)
		{
			frameworkElem = elem;
		}

		public void BringIntoView()
		{
			if (frameworkElem != null)
			{
				frameworkElem.BringIntoView();
			}
		}

		public void SetFocus()
		{
			if (frameworkElem != null)
			{
				frameworkElem.Focus();
			}
		}

		private readonly FrameworkElement frameworkElem;
	}
}
