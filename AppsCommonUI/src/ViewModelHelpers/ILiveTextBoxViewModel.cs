/*
 * Implemented by view models whose text boxes hold a LiveTextBoxTag: every text change, every key
 * press, and the link to the control (null when it unloads) arrive with the tag's property name.
 */
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public interface ILiveTextBoxViewModel
	{
		void TextChange(string propertyName);

		void KeyPress(string propertyName, Key e);

		void Link(string propertyName, IFrameworkElement elem);
	}
}
