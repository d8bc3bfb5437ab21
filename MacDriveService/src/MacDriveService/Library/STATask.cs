/*
 * Runs an action on a new single-threaded-apartment thread and returns a task that completes when
 * the action ends, faulted with any exception it threw.
 */
using System;
using System.Threading.Tasks;

namespace MacDriveService.Library
{
	static class STATask
	{
		public static Task Run(Action func)
		{
			var tcs = new TaskCompletionSource<object>();
			var thread = new System.Threading.Thread(() =>
			{
				try
				{
					func.Invoke();
					tcs.SetResult(null);
				}
				catch (Exception x)
				{
					tcs.SetException(x);
				}
			});

			thread.SetApartmentState(System.Threading.ApartmentState.STA);
			thread.Start();

			return tcs.Task;
		}
	}
}
