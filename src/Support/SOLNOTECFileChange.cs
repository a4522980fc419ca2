namespace SOLNOTEC.Support
{
	/// <summary>
	/// The kind of a file system change.
	/// </summary>
	public enum SOLNOTECFileChange
	{
		Created,
		Changed,
		Deleted,
		Renamed
	}
}
