namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// Provides support for SOLNOTEC file lists, flag files and atomic file writes.
	/// </summary>
	public class SOLNOTECFile
	{
		/// <summary>
		/// The temporary file extension used while writing an atomic replacement.  Files carrying it are work-in-progress,
		/// so they're never returned by <see cref="List"/>.
		/// </summary>
		public const string tempExtension = ".tmp";

		/// <summary>
		/// The directory path used by the <see cref="SOLNOTECFile"/> class.
		/// </summary>
		public const string getSOLNOTECDirectory = @"/user/Data/ThirdParty/SOLNOTEC/";

		/// <summary>
		/// The logger folder.
		/// </summary>
		public const string getSOLNOTECLogger = @"/user/Data/ThirdParty/SOLNOTEC/logs/";

		/// <summary>
		/// The method to invoke when our library methods are about to do something.
		/// </summary>
		public static Action<string> onConsole;

		/// <summary>
		/// Validates the folder structure for <see cref="SOLNOTECFile"/>, creating the ThirdParty directory and our own
		/// directory within it when missing.
		/// </summary>
		public static void checkDirectory()
		{
			onConsole?.Invoke(@"SOLNOTECFile.checkDirectory()");

			DirectoryInfo tp = new DirectoryInfo(getSOLNOTECDirectory);

			// Only the SOLNOTEC folder is checked; if it exists, its parents are assumed to exist.
			if (tp.Exists)
			{
				return;
			}

			// From here, simply create the needed directories.
			DirectoryInfo dir = new DirectoryInfo(@"/user/Data/ThirdParty/");

			if (!dir.Exists)
			{
				dir.Create();
			}

			if (!tp.Exists)
			{
				tp.Create();
			}
		}

		/// <summary>
		/// Indempotent: ensures that <paramref name="directory"/> exists, creating it (and any missing parents)
		/// if necessary.
		/// </summary>
		/// <param name="directory">The directory path to ensure exists.</param>
		public static void EnsureDirectory(string directory)
		{
			onConsole?.Invoke(@"SOLNOTECFile.EnsureDirectory(" + directory);

			// The shared root is always created even when directory is elsewhere.
			checkDirectory();

			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
		}

		/// <summary>
		/// Writes <paramref name="contents"/> to <paramref name="directory"/>/<paramref name="fileName"/> atomically:
		/// the data is first written to a sibling temporary file and then swapped into place
		/// (<see cref="File.Replace(string, string, string)"/>), so no reader can observe a half-written file.
		/// </summary>
		/// <param name="directory">The directory in which to write the file.</param>
		/// <param name="fileName">The name of the file to write.</param>
		/// <param name="contents">The contents to write.</param>
		public static void WriteAtomic(string directory, string fileName, string contents)
		{
			onConsole?.Invoke(@"SOLNOTECFile.WriteAtomic(" + directory + fileName);

			EnsureDirectory(directory);

			// The temp file sits in the same directory so Replace and Move stay on one volume.
			string temp = Path.Combine(directory, fileName + tempExtension);
			string target = Path.Combine(directory, fileName);

			File.WriteAllText(temp, contents);

			// Use an atomic write so concurrent readers never miss the file. Check for
			// existence first and fall back to Move for the rare cold-start case.
			if (File.Exists(target))
			{
				try
				{
					// A null backup name means no backup copy is kept.
					File.Replace(temp, target, null);
				}
				catch (FileNotFoundException)
				{
					// The original target disappeared between our Exists check
					// and Replace, so install our temp file as a fresh file.
					File.Move(temp, target);
				}
			}
			else
			{
				// Move throws if the target appeared after the Exists check.
				File.Move(temp, target);
			}
		}

		/// <summary>
		/// Delete <paramref name="fileName"/> from <paramref name="directory"/>.  Silently no-op if the file does not exist.
		/// </summary>
		/// <param name="directory">The directory containing the file to delete.</param>
		/// <param name="fileName">The name of the file to delete.</param>
		public static void Delete(string directory, string fileName)
		{
			onConsole?.Invoke(@"SOLNOTECFile.Delete(" + directory + fileName);

			string target = Path.Combine(directory, fileName);

			if (File.Exists(target))
			{
				File.Delete(target);
			}
		}

		/// <summary>
		/// Retrieve the existence of a file at <paramref name="directory"/>/<paramref name="fileName"/>.
		/// </summary>
		/// <param name="directory">The directory containing the file.</param>
		/// <param name="fileName">The name of the file.</param>
		/// <returns>True or false the file exists.</returns>
		public static bool Exists(string directory, string fileName)
		{
			onConsole?.Invoke(@"SOLNOTECFile.Exists(" + directory + fileName);

			return File.Exists(Path.Combine(directory, fileName));
		}

		/// <summary>
		/// Sets or clears a flag file with the name <paramref name="fileName"/> and activation <paramref name="on"/>
		/// under the directory <paramref name="directory"/>.  On an activation <paramref name="on"/> we populate
		/// the file with a written timestamp value.  If <paramref name="on"/>
		/// is set to false, we will try to <see cref="Delete"/> the file, or do nothing if the file doesn't exist.
		/// </summary>
		/// <param name="directory">The directory containing the flag file.</param>
		/// <param name="fileName">The name of the flag file.</param>
		/// <param name="on">True to create the value.</param>
		public static void SetFlag(string directory, string fileName, bool on)
		{
			onConsole?.Invoke(@"SetFlag(" + directory + ", " + fileName + ", " + on + @")");

			if (on)
			{
				// An existing flag keeps its original timestamp.
				if (Exists(directory, fileName))
				{
					return;
				}

				WriteAtomic(
					directory,
					fileName,
					@"Value set ( " + DateTime.Now +  @" )");

				return;
			}

			Delete(directory, fileName);
		}

		/// <summary>
		/// Lists file on the file system directly and without recursion.
		/// </summary>
		/// <param name="directory">The directory to list files.</param>
		/// <param name="filter">(optional) Use a search pattern for the file name.</param>
		/// <returns>File(s) inside a directory matching an expression.</returns>
		public static string[] List(string directory, string filter = @"*")
		{
			onConsole?.Invoke(@"SOLNOTECFile.List(" + directory + filter);

			if (!Directory.Exists(directory))
			{
				return new string[0];
			}

			// Filter out in-progress temporary files written by WriteAtomic.
			string[] all = Directory.GetFiles(directory, filter);

			int count = 0;

			string[] rtn = new string[all.Length];

			foreach (string entry in all)
			{
				// Filtered after the search so a filter such as "*" never returns half-written
				// files.
				if (!entry.EndsWith(tempExtension, StringComparison.OrdinalIgnoreCase))
				{
					rtn[count++] = Path.GetFileName(entry);
				}
			}

			Array.Resize(ref rtn, count);

			// Ordinal sort gives a stable, culture-independent order.
			Array.Sort(rtn, StringComparer.Ordinal);

			return rtn;
		}
	}
}
