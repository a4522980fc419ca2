namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device with an on/off relay state.
	/// </summary>
	public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public bool isOn { get; set; }

		public SOLNOTECMoveState state { get; set; }

		/// <summary>
		/// True when the relay can't be commanded.
		/// </summary>
		public virtual bool isReadOnly
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Turns the relay off.
		/// </summary>
		public abstract void setOpen();

		/// <summary>
		/// Turns the relay on.
		/// </summary>
		public abstract void setClose();
	}
}
