namespace SOLNOTEC.BaseClass
{
	using System;

	/// <summary>
	/// The identity and state every SOLNOTEC device shares.
	/// </summary>
	public class SOLNOTECBaseDevice
	{
		/// <summary>
		/// The method to invoke when this device is about to do something.
		/// </summary>
		public Action<string> onConsole;

		/// <summary>
		/// The method to invoke when this device encounters an exception.
		/// </summary>
		public Action<string, Exception> onException;

		public string Name { get; set; } = string.Empty;

		public string URL { get; set; } = string.Empty;

		public string ID { get; set; } = string.Empty;

		public string MAC { get; set; } = string.Empty;

		public string Address { get; set; } = string.Empty;

		public string Manufacturer { get; set; } = string.Empty;

		public string Model { get; set; } = string.Empty;

		public string SerialNumber { get; set; } = string.Empty;

		public string FirmwareVersion { get; set; } = string.Empty;

		public bool isAvailable { get; set; }

		public bool isInitialized { get; set; }

		public bool hasTransition { get; set; }

		/// <summary>
		/// The position of this device within its parent, such as a port number.
		/// </summary>
		public int Index { get; set; }
	}
}
