namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The owner of SDK devices and lists.
	/// </summary>
	public interface ICPLLCOwner
	{
		string Name { get; }
	}
}
