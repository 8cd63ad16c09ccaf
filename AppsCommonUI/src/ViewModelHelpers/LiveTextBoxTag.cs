/*
 * Held in a text box's Tag. It forwards text changes and key presses, with its property name, to
 * the view model, and skips them when the view model is null. Link hands the view model the
 * wrapped control, or null when the control unloads.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace AppsCommon.UI.ViewModelHelpers
{
	public class LiveTextBoxTag
	{
		public LiveTextBoxTag(string propName, ILiveTextBoxViewModel vm)
		{
			this.PropertyName = propName;
			this.ViewModel = vm;
		}

		public ILiveTextBoxViewModel ViewModel { get; private set; }
		public string PropertyName { get; private set; }

		public void TextChange()
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.TextChange(this.PropertyName);
			}
		}

		public void KeyDown(Key e)
		{
			if (this.ViewModel != null)
			{
				this.ViewModel.KeyPress(this.PropertyName, e);
			}
		}

		public void Link(IFrameworkElement elem)
		{
			this.ViewModel.Link(this.PropertyName, elem);
		}
	}
}
