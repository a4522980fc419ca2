namespace SOLNOTEC.SDK.Platform
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Crestron.DeviceDrivers.EntityModel;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.SDK.Definitions;

	/// <summary>
	/// The base of an SDK driver created by the Crestron driver host: it keeps the configuration values the host
	/// applies, reports errors and changes to the host, and holds the paired devices by device ID.
	/// </summary>
	public class CPLLCSDKPlatform : ICPLLCOwner, IDisposable
	{
		/// <summary>
		/// The method to invoke when the platform is about to do something; set while <see cref="sdkMode"/> is on.
		/// </summary>
		public Action<string> onConsole;

		/// <summary>
		/// The paired devices by device ID, as handed to the host. Lock it while reading.
		/// </summary>
		public readonly Dictionary<string, CPLLCSDKPairedListRelays> pairedDevices = new Dictionary<string, CPLLCSDKPairedListRelays>();

		/// <summary>
		/// The values the host applied, by item key.
		/// </summary>
		protected readonly Dictionary<string, CPLLCPropertyValue> propertyValues = new Dictionary<string, CPLLCPropertyValue>();

		/// <summary>
		/// The configuration items declared through <see cref="IO"/>, by item key.
		/// </summary>
		protected readonly Dictionary<string, ConfigurationItem> portParameters = new Dictionary<string, ConfigurationItem>();

		private readonly DriverImplementationResources resources;

		private readonly SOLNOTECBaseDevice device;

		private readonly ConfigurationItemErrors errors = new ConfigurationItemErrors();

		private bool debug;

		/// <summary>
		/// Initializes a new instance of the <see cref="CPLLCSDKPlatform"/> class.
		/// </summary>
		/// <param name="args">The host's creation arguments.</param>
		/// <param name="resources">The host's side, which hears what the platform reports.</param>
		/// <param name="device">The platform's own description, whose name heads its console lines.</param>
		/// <param name="sdkName">The SDK's name, which names the folder of its saved settings.</param>
		/// <param name="name">The platform's name.</param>
		public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string sdkName, string name)
		{
			this.resources = resources;
			this.device = device;
			SdkName = sdkName;
			Name = name;
		}

		public string Name { get; }

		/// <summary>
		/// The SDK's name.
		/// </summary>
		public string SdkName { get; }

		/// <summary>
		/// Console logging on; <see cref="handleDebug"/> runs when it changes.
		/// </summary>
		public bool sdkMode
		{
			get
			{
				return debug;
			}
			set
			{
				if (debug == value)
				{
					return;
				}

				debug = value;
				handleDebug();
			}
		}

		public CPLLCIO IO { get; protected set; }

		/// <summary>
		/// The controller through which the host applies configuration values.
		/// </summary>
		public DataDrivenConfigurationController ConfigurationController { get; protected set; }

		/// <summary>
		/// Reports an exception to the host.
		/// </summary>
		public void onException(string where, Exception ex)
		{
			onConsole?.Invoke(where + @" " + ex);
			resources?.onError?.Invoke(string.Empty, where + @": " + ex.Message);
		}

		/// <summary>
		/// Reports an error to the host.
		/// </summary>
		public void onError(string text)
		{
			onConsole?.Invoke(@"onError(" + text);
			resources?.onError?.Invoke(string.Empty, text);
		}

		public void invalidIPAddress()
		{
			configurationError(@"address", @"Invalid IP address");
		}

		public void invalidUsernamePassword()
		{
			configurationError(@"password", @"Invalid username or password");
		}

		/// <summary>
		/// Writes a line to the console, headed by the platform's name.
		/// </summary>
		public void toConsole(string line)
		{
			Console.WriteLine(@"[" + device.Name + @"] " + line);
		}

		public virtual void Dispose()
		{
		}

		/// <summary>
		/// Points <see cref="onConsole"/> at <see cref="toConsole"/> while <see cref="sdkMode"/> is on.
		/// </summary>
		protected virtual void handleDebug()
		{
			onConsole = sdkMode ? toConsole : null;
		}

		/// <summary>
		/// Stores the values of a step, marking those this apply changed. The errors are handed back by
		/// <see cref="handleApplyConfigurationItemsReturn"/>, so this returns null.
		/// </summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			lock (propertyValues)
			{
				foreach (CPLLCPropertyValue value in propertyValues.Values)
				{
					value.Changed = false;
				}

				foreach (KeyValuePair<string, DriverEntityValue?> pair in values ?? new Dictionary<string, DriverEntityValue?>())
				{
					string text = Convert.ToString(pair.Value?.Value, CultureInfo.InvariantCulture) ?? string.Empty;

					if (!propertyValues.TryGetValue(pair.Key, out CPLLCPropertyValue value))
					{
						propertyValues[pair.Key] = value = new CPLLCPropertyValue { Changed = true };
					}
					else
					{
						value.Changed = value.Value != text;
					}

					value.Value = text;
				}
			}

			return null;
		}

		/// <summary>
		/// Hands back the configuration errors collected since the last call, or null when there are none.
		/// </summary>
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			lock (errors)
			{
				if (errors.Count == 0)
				{
					return null;
				}

				ConfigurationItemErrors rtn = new ConfigurationItemErrors();

				foreach (KeyValuePair<string, string> error in errors)
				{
					rtn[error.Key] = error.Value;
				}

				errors.Clear();

				return rtn;
			}
		}

		/// <summary>
		/// Tells the host a pass has ended, so what it shows may have changed.
		/// </summary>
		protected void onEnd()
		{
			resources?.onChanged?.Invoke(this);
		}

		/// <summary>
		/// Tells the host the paired device of <paramref name="device"/> has changed.
		/// </summary>
		public void onUpdate(SOLNOTECBaseDevice device)
		{
			CPLLCSDKPairedListRelays paired;

			lock (pairedDevices)
			{
				pairedDevices.TryGetValue(device.ID, out paired);
			}

			if (paired != null)
			{
				resources?.onChanged?.Invoke(paired);
			}
		}

		/// <summary>
		/// True for a device that must not be paired: one with no ID, or one already paired.
		/// </summary>
		protected bool filterPairedDevice(SOLNOTECBaseDevice device)
		{
			lock (pairedDevices)
			{
				return string.IsNullOrEmpty(device.ID) || pairedDevices.ContainsKey(device.ID);
			}
		}

		/// <summary>
		/// Registers <paramref name="paired"/> for <paramref name="device"/>, hands it to the host, loads its saved
		/// settings and raises its onApplied.
		/// </summary>
		protected void establishPairedDevice(CPLLCSDKPairedListRelays paired, SOLNOTECBaseDevice device, DeviceUxCategory category)
		{
			onConsole?.Invoke(@"establishPairedDevice(" + device.ID);

			lock (pairedDevices)
			{
				pairedDevices[device.ID] = paired;
			}

			resources?.onPaired?.Invoke(paired, category);

			paired.SavedSettings.load();
			paired.onApplied?.Invoke(paired);
		}

		private void configurationError(string key, string text)
		{
			onConsole?.Invoke(@"configurationError(" + key + @", " + text);

			lock (errors)
			{
				errors[key] = text;
			}

			resources?.onError?.Invoke(key, text);
		}
	}
}
