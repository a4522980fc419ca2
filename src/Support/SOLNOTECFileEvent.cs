namespace SOLNOTEC.Support
{
	/// <summary>
	/// A lightweight snapshot of a file system change event.
	/// This type contains no platform specific state, making it safe to inspect from any thread.
	/// </summary>
	public class SOLNOTECFileEvent
	{
		/// <summary>
		/// Sets or gets the kind of change that occurred.
		/// </summary>
		public SOLNOTECFileChange change { get; set; }

		/// <summary>
		/// Sets or gets the full path of the file or directory in question.  For a <see cref="SOLNOTECFileChange.Renamed"/>
		/// event this is the <b>new</b> path.
		/// </summary>
		public string fullPath { get; set; }

		/// <summary>
		/// Sets or gets the path of the file or directory relative to the watched top directory.  For a
		/// <see cref="SOLNOTECFileChange.Renamed"/> event this is the <b>new</b> path.
		/// </summary>
		public string relativePath { get; set; }

		/// <summary>
		/// Sets or gets the full folder (directory) containing the file or directory.
		/// </summary>
		public string folder { get; set; }

		/// <summary>
		/// Sets or gets the name of the file or directory.  For a <see cref="SOLNOTECFileChange.Renamed"/> event this is the
		/// <b>new</b> name.
		/// </summary>
		public string name { get; set; }

		/// <summary>
		/// Sets or gets whether the entry is a directory (as opposed to a file).
		/// </summary>
		public bool isDirectory { get; set; }

		/// <summary>
		/// Sets or gets the previous full path.  Only meaningful for <see cref="SOLNOTECFileChange.Renamed"/> events, otherwise null.
		/// </summary>
		public string oldFullPath { get; set; }

		/// <summary>
		/// Sets or gets the previous path relative to the watched top directory.  Only meaningful for
		/// <see cref="SOLNOTECFileChange.Renamed"/> events, otherwise null.
		/// </summary>
		public string oldRelativePath { get; set; }

		/// <summary>
		/// Sets or gets the previous file or directory name.  Only meaningful for <see cref="SOLNOTECFileChange.Renamed"/>
		/// events, otherwise null.
		/// </summary>
		public string oldName { get; set; }

		/// <summary>
		/// Returns a short diagnostic string for this event.
		/// </summary>
		/// <returns>Returns a short diagnostic string for this event.</returns>
		public override string ToString()
		{
			// Only renames carry an old path, so other kinds show the relative path alone.
			if (change != SOLNOTECFileChange.Renamed)
			{
				return change + " " + relativePath;
			}

			return change + " " + oldRelativePath + " -> " + relativePath;
		}
	}
}
