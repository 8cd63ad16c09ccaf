/*
 * Held in a text box's Tag. It forwards key presses and focus changes, with its property name, to
 * the view model, and skips them when the view model is null.
 */
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class TextBoxTag
	{
		public TextBoxTag(string propName, ITextBoxViewModel vm)
		{
			this.PropertyName = propName;
			this.ViewModel = vm;
		}

		public ITextBoxViewModel ViewModel { get; private set; }
		public string PropertyName { get; private set; }

		public void KeyDown(Key e)
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.KeyPress(this.PropertyName, e);
			}
		}

		public void UpdateFocus(bool focused)
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.UpdateFocus(this.PropertyName, focused);
			}
		}
	}
}
