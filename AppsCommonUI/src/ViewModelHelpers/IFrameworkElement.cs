/*
 * A UI element as a view model sees it, so that it can scroll it into view or focus it without
 * holding the control itself. WpfFrameworkElement wraps a FrameworkElement this way.
 */
namespace AppsCommon.UI.ViewModelHelpers
{
	public interface IFrameworkElement
	{
		void BringIntoView();

		void SetFocus();
	}
}
