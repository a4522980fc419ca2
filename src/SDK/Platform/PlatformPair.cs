namespace SOLNOTEC.SDK.Platform
{
	using SOLNOTEC.BaseClass;
	using System;
	using System.Reflection;

	/// <summary>
	/// Captures the relationship between a key on a <see cref="CPLLCSDKPlatform"/> object and the name of a paired object.
	/// </summary>
	public class PlatformPair
	{
		private string _key;

		private string _object;

		/// <summary>
		/// Instantiates the <see cref="PlatformPair"/> object.
		/// </summary>
		/// <param name="key">The unique key on the SDK Platform.</param>
		/// <param name="objectName">The <see cref="SOLNOTECBaseDevice.Name"/> of the paired object.</param>
		public PlatformPair(string key, string objectName)
		{
			Key = key;
			Object = objectName;
		}

		/// <summary>
		/// The unique key on the SDK Platform.
		/// </summary>
		public string Key
		{
			get
			{
				return _key;
			}
			set
			{
				_key = value;
			}
		}

		/// <summary>
		/// The <see cref="SOLNOTECBaseDevice.Name"/> of the paired object.
		/// </summary>
		public string Object
		{
			get
			{
				return _object;
			}
			set
			{
				_object = value;
			}
		}

		/// <summary>
		/// Returns a paired object associated with the specific Driver type.
		/// </summary>
		/// <param name="domain">The type name of the paired object, without its namespace.</param>
		/// <param name="owner">The Platform object.</param>
		/// <param name="device">The device to pair.</param>
		/// <param name="testing">Whether this is a unit test instantiation.</param>
		/// <returns>A new instance for a paired object.</returns>
		public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
		{
			// The name is always built in this fixed namespace, so a paired type living elsewhere
			// is never found.
			string typeName = @"SOLNOTEC.SDK.Platform." + domain;

			// Type.GetType without an assembly name searches only the calling assembly and
			// mscorlib, hence the scan of every loaded assembly below.
			Type type = Type.GetType(typeName);

			if (type != null)
			{
				// The type must have a public constructor taking (owner, device, testing) in that
				// order, or Activator throws MissingMethodException.
				return Activator.CreateInstance(type, owner, device, testing);
			}

			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType(typeName);
				if (type != null)
				{
					break;
				}
			}

			// Returns null rather than throwing when no loaded assembly defines the type, so
			// callers must check the result.
			if (type == null)
			{
				return null;
			}

			return Activator.CreateInstance(type, owner, device, testing);
		}
	}
}
