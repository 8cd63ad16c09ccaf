/*
 * Lets a view model post work to the UI thread without holding the WPF Dispatcher itself.
 */
using System;

namespace AppsCommon.UI.ViewModels
{
	public interface IDispatcherViewModel
	{
		/// <summary>
		/// Queues method to run on the UI thread and returns at once
		/// </summary>
		void BeginInvoke(Delegate method);
	}
}
