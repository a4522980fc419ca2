namespace SOLNOTEC.Support
{
	using System;
	using System.Threading;

	/// <summary>
	/// Calls <see cref="onTimedout"/> every period on a timer thread, retrying sooner after a failure.
	/// </summary>
	public class SOLNOTECPolling : IDisposable
	{
		/// <summary>
		/// The wait before the next poll after <see cref="Failed"/>, in seconds.
		/// </summary>
		private const int retrySeconds = 5;

		/// <summary>
		/// The method to invoke on every poll.
		/// </summary>
		public Action onTimedout;

		private readonly object lockObject = new object();

		private Timer timer;

		private int period;

		private int next;

		private bool disposed;

		/// <summary>
		/// Starts polling every <paramref name="seconds"/>, the first poll after one period.
		/// </summary>
		public void Start(int seconds)
		{
			lock (lockObject)
			{
				period = next = Math.Max(seconds, 1);
				timer?.Dispose();
				timer = new Timer(poll, null, TimeSpan.FromSeconds(period), Timeout.InfiniteTimeSpan);
			}
		}

		/// <summary>
		/// Polls at once.
		/// </summary>
		public void PollNow()
		{
			lock (lockObject)
			{
				timer?.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
			}
		}

		/// <summary>
		/// Brings the next poll after the retry wait.
		/// </summary>
		public void Failed()
		{
			next = Math.Min(retrySeconds, period);
		}

		/// <summary>
		/// Restores the polling period.
		/// </summary>
		public void Succeeded()
		{
			next = period;
		}

		public void Dispose()
		{
			lock (lockObject)
			{
				disposed = true;
				timer?.Dispose();
				timer = null;
			}
		}

		private void poll(object state)
		{
			lock (lockObject)
			{
				if (disposed)
				{
					return;
				}
			}

			onTimedout?.Invoke();

			lock (lockObject)
			{
				timer?.Change(TimeSpan.FromSeconds(next), Timeout.InfiniteTimeSpan);
			}
		}
	}
}
