namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device shown as a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		/// <summary>
		/// The cover (icon) type the list shows for its items.
		/// </summary>
		public string coverType { get; set; } = string.Empty;
	}
}
