/*
 * Reports whether one file exists in a folder. Start reads the current state, enables the watcher
 * and passes that state to onChanged. After that, each create, delete, rename or watcher error
 * runs check, which reads the disk again and calls onChanged only when the answer differs from the
 * last one. The lock keeps exists consistent between Start and the watcher's threads. onChanged
 * runs outside the lock.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.IO;

	/// <summary>
	/// Follows whether a flag file exists: onChanged at <see cref="Start"/> and whenever the file comes or goes.
	/// </summary>
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		public Action<bool> onChanged;

		private readonly object lockObject = new object();

		private readonly string folder;

		private readonly string fileName;

		private readonly FileSystemWatcher watcher;

		private bool exists;

		public SOLNOTECFileFlag(string folder, string fileName)
		{
			this.folder = folder;
			this.fileName = fileName;

			SOLNOTECFile.EnsureDirectory(folder);

			watcher = new FileSystemWatcher(folder, fileName)
			{
				NotifyFilter = NotifyFilters.FileName
			};

			watcher.Created += (sender, e) => check();
			watcher.Deleted += (sender, e) => check();
			watcher.Renamed += (sender, e) => check();
			// An error can mean events were dropped, so it reads the disk again instead of
			// trusting earlier events.
			watcher.Error += (sender, e) => check();
		}

		public void Start()
		{
			onConsole?.Invoke(@"SOLNOTECFileFlag.Start(" + folder + fileName);

			lock (lockObject)
			{
				exists = SOLNOTECFile.Exists(folder, fileName);
				watcher.EnableRaisingEvents = true;
			}

			onChanged?.Invoke(exists);
		}

		public void Dispose()
		{
			watcher.EnableRaisingEvents = false;
			watcher.Dispose();
		}

		private void check()
		{
			try
			{
				bool now;

				lock (lockObject)
				{
					now = SOLNOTECFile.Exists(folder, fileName);

					// Several events for one change collapse here, so listeners hear each
					// transition once.
					if (now == exists)
					{
						return;
					}

					exists = now;
				}

				onConsole?.Invoke(@"SOLNOTECFileFlag " + fileName + @" exists=" + now);
				onChanged?.Invoke(now);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECFileFlag.check()", e);
			}
		}
	}
}
