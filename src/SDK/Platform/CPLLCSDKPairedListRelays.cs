namespace SOLNOTEC.SDK.Platform
{
	using System;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.Support;

	/// <summary>
	/// A paired device of relay slots, each bound to a relay device: slot i is port i + 1. The host commands a slot
	/// on or off, and each slot carries the name the host shows.
	/// </summary>
	public class CPLLCSDKPairedListRelays
	{
		/// <summary>
		/// The method to invoke once the saved settings are loaded.
		/// </summary>
		public Action<CPLLCSDKPairedListRelays> onApplied;

		private readonly CPLLCSDKPlatform owner;

		private readonly SOLNOTECRelayDevice[] relays;

		private readonly string[] names;

		private readonly bool sdkMode;

		private readonly Action<string> console;

		/// <summary>
		/// Initializes a new instance of the <see cref="CPLLCSDKPairedListRelays"/> class.
		/// </summary>
		/// <param name="owner">The platform that pairs it.</param>
		/// <param name="device">The device it stands for.</param>
		/// <param name="item">What the device is, e.g. "Switch", shown before its name.</param>
		/// <param name="number">The number of relay slots.</param>
		/// <param name="sdkMode">True to write console lines to <paramref name="console"/>.</param>
		/// <param name="console">Where console lines go.</param>
		/// <param name="persist">True to keep the saved settings in a file, so a restart reads them back.</param>
		public CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, string item, int number, bool sdkMode, Action<string> console, bool persist)
		{
			this.owner = owner;
			this.sdkMode = sdkMode;
			this.console = console;
			Device = device;
			Item = item;
			relays = new SOLNOTECRelayDevice[number];
			names = new string[number];
			SavedSettings = new CPLLCSDKSavedSettings(owner.SdkName, device.ID, persist);
		}

		public SOLNOTECBaseDevice Device { get; }

		public string Item { get; }

		public int Count
		{
			get
			{
				return relays.Length;
			}
		}

		public CPLLCSDKPairedListSettings Settings { get; } = new CPLLCSDKPairedListSettings();

		/// <summary>
		/// The device's saved settings.
		/// </summary>
		public CPLLCSDKSavedSettings SavedSettings { get; }

		public void setRelay(int slot, SOLNOTECRelayDevice relay)
		{
			if (slot >= 0 && slot < relays.Length)
			{
				relays[slot] = relay;
			}
		}

		public SOLNOTECRelayDevice getRelay(int slot)
		{
			return slot >= 0 && slot < relays.Length ? relays[slot] : null;
		}

		/// <summary>
		/// Sets the name of a slot.
		/// </summary>
		/// <returns>True when the name changed.</returns>
		public bool setDeviceName(int slot, string name)
		{
			if (slot < 0 || slot >= names.Length || names[slot] == name)
			{
				return false;
			}

			toConsole(@"setDeviceName(" + slot + @", " + name);
			names[slot] = name;

			return true;
		}

		public string getDeviceName(int slot)
		{
			return slot >= 0 && slot < names.Length ? names[slot] ?? string.Empty : string.Empty;
		}

		/// <summary>
		/// Tells the host the slot names have changed.
		/// </summary>
		public void refreshNames()
		{
			toConsole(@"refreshNames(" + Device.ID);
			owner.onUpdate(Device);
		}

		/// <summary>
		/// The host's command on a slot: on calls the relay's setClose, off its setOpen.
		/// </summary>
		/// <returns>False when the list takes no item commands, or the slot is empty or read-only.</returns>
		public bool command(int slot, bool on)
		{
			toConsole(@"command(" + slot + @", " + on);

			SOLNOTECRelayDevice relay = getRelay(slot);

			if (!Settings.eventItem || relay == null || relay.isReadOnly)
			{
				return false;
			}

			if (on)
			{
				relay.setClose();
			}
			else
			{
				relay.setOpen();
			}

			return true;
		}

		private void toConsole(string line)
		{
			if (sdkMode)
			{
				console?.Invoke(@"CPLLCSDKPairedListRelays." + line);
			}
		}
	}

	/// <summary>
	/// How a paired list works with the host.
	/// </summary>
	public class CPLLCSDKPairedListSettings
	{
		/// <summary>
		/// True when the host may command the list's items one by one.
		/// </summary>
		public bool eventItem;
	}

	/// <summary>
	/// A paired device's saved settings, kept as JSON in a file under the SOLNOTEC data folder.
	/// </summary>
	public class CPLLCSDKSavedSettings
	{
		private readonly string folder;

		private readonly string fileName;

		private readonly bool persist;

		private readonly object lockObject = new object();

		private JObject saved = new JObject();

		public CPLLCSDKSavedSettings(string sdkName, string id, bool persist)
		{
			folder = SOLNOTECFile.getSOLNOTECDirectory + sdkName + @"/";
			fileName = id + @".json";
			this.persist = persist;
		}

		/// <summary>
		/// Reads the saved settings back from the file.
		/// </summary>
		public void load()
		{
			if (!persist || !SOLNOTECFile.Exists(folder, fileName))
			{
				return;
			}

			lock (lockObject)
			{
				saved = JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(folder, fileName)));
			}
		}

		public T getSaved<T>(string key, T defaultValue)
		{
			lock (lockObject)
			{
				JToken token = saved[key];

				return token == null ? defaultValue : token.ToObject<T>();
			}
		}

		public void storeSaved<T>(string key, T value)
		{
			lock (lockObject)
			{
				saved[key] = JToken.FromObject(value);

				if (persist)
				{
					SOLNOTECFile.WriteAtomic(folder, fileName, saved.ToString(Formatting.Indented));
				}
			}
		}
	}
}
