namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device that acts on a press.
	/// </summary>
	public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
	{
		public virtual void setPress()
		{
		}
	}
}
