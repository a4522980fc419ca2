namespace SOLNOTEC.BaseClass
{
	using System;

	/// <summary>
	/// A device collection that links to a controller and reports its devices.
	/// </summary>
	public class SOLNOTECBaseActions : SOLNOTECBaseDevice, IDisposable
	{
		public Action onBegin;

		public Action onEnd;

		public Action onInvalidIP;

		public Action onInvalidLogin;

		public Action<string> onError;

		public Action<SOLNOTECBaseDevice> onAdd;

		public Action<SOLNOTECBaseDevice> onUpdate;

		public bool isOnline { get; set; }

		public virtual int pollingSeconds { get; set; }

		public virtual void Dispose()
		{
		}
	}
}
