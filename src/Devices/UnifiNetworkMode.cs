namespace SOLNOTEC.Devices
{
	/// <summary>
	/// How SOLNOTECUnifiNetwork signs in to the controller.
	/// </summary>
	public enum UnifiNetworkMode
	{
		none,
		login,
		apiKey
	}
}
