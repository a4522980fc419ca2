namespace SOLNOTEC.Support
{
	using System;
	using System.Threading;

	/// <summary>
	/// Runs a method after a number of seconds, once or repeatedly, on a timer thread.
	/// </summary>
	public class SOLNOTECTimer : IDisposable
	{
		private readonly Action elapsed;

		private readonly Timer timer;

		private volatile bool disposed;

		/// <summary>
		/// Starts the timer at once.
		/// </summary>
		/// <param name="elapsed">The method to run.</param>
		/// <param name="seconds">The wait before each run.</param>
		/// <param name="repeat">True to run every <paramref name="seconds"/>, false to run once.</param>
		/// <param name="runNow">True to also run once straight away.</param>
		public SOLNOTECTimer(Action elapsed, int seconds, bool repeat, bool runNow)
		{
			this.elapsed = elapsed;

			TimeSpan period = TimeSpan.FromSeconds(Math.Max(seconds, 0));

			timer = new Timer(
				onElapsed,
				null,
				runNow ? TimeSpan.Zero : period,
				repeat ? period : Timeout.InfiniteTimeSpan);
		}

		/// <summary>
		/// Stops the timer; <see cref="elapsed"/> doesn't start again after this.
		/// </summary>
		public void Dispose()
		{
			disposed = true;
			timer.Dispose();
		}

		private void onElapsed(object state)
		{
			if (disposed)
			{
				return;
			}

			elapsed?.Invoke();
		}
	}
}
