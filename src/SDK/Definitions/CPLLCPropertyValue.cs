namespace SOLNOTEC.SDK.Definitions
{
	/// <summary>
	/// A configuration value applied by the host.
	/// </summary>
	public class CPLLCPropertyValue
	{
		public string Value { get; set; } = string.Empty;

		/// <summary>
		/// True when the last apply changed this value.
		/// </summary>
		public bool Changed { get; set; }
	}
}
