namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The movement state of a relay device.
	/// </summary>
	public enum SOLNOTECMoveState
	{
		opening,
		closing,
		Opened,
		Closed
	}
}
