/*
 * Wraps a FileSystemWatcher so that each created, changed, deleted or renamed entry under a folder
 * reaches onEvent as one SOLNOTECFileEvent once Start enables it. report builds the event and uses
 * folderForm and relative to turn paths into '/'-separated forms relative to the watched folder. A
 * failure while building or handling the event goes to onException. Watcher errors go to
 * onException and then to onLost.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.IO;

	/// <summary>
	/// Watches a folder and reports each change as a <see cref="SOLNOTECFileEvent"/>. Folders are reported in the
	/// form of <see cref="SOLNOTECFile.getSOLNOTECDirectory"/>, with '/' separators and a trailing '/'.
	/// </summary>
	public class SOLNOTECFileWatcher : IDisposable
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		public Action<SOLNOTECFileEvent> onEvent;

		/// <summary>
		/// The method to invoke when the watcher errs, so events may have been lost.
		/// </summary>
		public Action onLost;

		private readonly string top;

		private readonly FileSystemWatcher watcher;

		public SOLNOTECFileWatcher(string folder, string filter, bool includeSubdirectories)
		{
			// Normalised once so that relative can strip it by a plain prefix match, e.g.
			// "C:\Data" becomes "C:/Data/".
			top = folderForm(folder);

			watcher = new FileSystemWatcher(folder, filter)
			{
				IncludeSubdirectories = includeSubdirectories,
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
			};

			watcher.Created += (sender, e) => report(SOLNOTECFileChange.Created, e.FullPath, null);
			watcher.Changed += (sender, e) => report(SOLNOTECFileChange.Changed, e.FullPath, null);
			watcher.Deleted += (sender, e) => report(SOLNOTECFileChange.Deleted, e.FullPath, null);
			watcher.Renamed += (sender, e) => report(SOLNOTECFileChange.Renamed, e.FullPath, e.OldFullPath);
			watcher.Error += (sender, e) =>
			{
				onException?.Invoke(@"SOLNOTECFileWatcher.Error", e.GetException());
				onLost?.Invoke();
			};
		}

		public void Start()
		{
			onConsole?.Invoke(@"SOLNOTECFileWatcher.Start(" + top);

			watcher.EnableRaisingEvents = true;
		}

		public void Dispose()
		{
			watcher.EnableRaisingEvents = false;
			watcher.Dispose();
		}

		private static string folderForm(string path)
		{
			string form = path.Replace('\\', '/');

			// Appends '/' only when it is missing, so "a/b" and "a/b/" both give "a/b/".
			return form.EndsWith(@"/") ? form : form + @"/";
		}

		private void report(SOLNOTECFileChange change, string fullPath, string oldFullPath)
		{
			try
			{
				// isDirectory looks at the disk when this runs, so a deleted folder, or one
				// already gone again, is reported as false.
				SOLNOTECFileEvent e = new SOLNOTECFileEvent
				{
					change = change,
					fullPath = fullPath,
					relativePath = relative(fullPath),
					folder = folderForm(Path.GetDirectoryName(fullPath)),
					name = Path.GetFileName(fullPath),
					isDirectory = Directory.Exists(fullPath),
					oldFullPath = oldFullPath,
					oldRelativePath = oldFullPath == null ? null : relative(oldFullPath),
					oldName = oldFullPath == null ? null : Path.GetFileName(oldFullPath)
				};

				onConsole?.Invoke(@"SOLNOTECFileWatcher " + e);
				onEvent?.Invoke(e);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECFileWatcher.report()", e);
			}
		}

		private string relative(string fullPath)
		{
			string form = fullPath.Replace('\\', '/');

			// With top "C:/Data/", "C:\Data\x\y.txt" gives "x/y.txt". A path that is not under
			// top, compared case-sensitively, comes back whole in '/' form.
			return form.StartsWith(top) ? form.Substring(top.Length) : form;
		}
	}
}
