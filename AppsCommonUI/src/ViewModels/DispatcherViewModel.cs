/*
 * An IDispatcherViewModel over a WPF Dispatcher: BeginInvoke queues the delegate on it at normal
 * priority.
 */
using System;
using System.Windows.Threading;

namespace AppsCommon.UI.ViewModels
{
	public class DispatcherViewModel : IDispatcherViewModel
	{
		public DispatcherViewModel(Dispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		public void BeginInvoke(Delegate method)
		{
			this.dispatcher.BeginInvoke(method);
		}

		private readonly Dispatcher dispatcher;
	}
}
