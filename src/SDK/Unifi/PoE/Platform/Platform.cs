namespace SOLNOTEC.SDK.Unifi.PoE.Platform
{
	using SOLNOTEC.Support;
	using Crestron.DeviceDrivers.EntityModel;
	using Crestron.DeviceDrivers.EntityModel.Data;
	using Crestron.DeviceDrivers.SDK;
	using Crestron.DeviceDrivers.SDK.EntityModel;
	using SOLNOTEC.SDK.Definitions;
	using SOLNOTEC.SDK.Platform;
	using SOLNOTEC.Devices;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using SOLNOTEC.BaseClass;

	/// <summary>
	/// SOLNOTEC.SDK.Unifi.PoE.Platform - An SDK wrapper for the SOLNOTEC.Devices.SOLNOTECUnifiNetwork switch port collection.
	/// </summary>
	public class Platform : CPLLCSDKPlatform
	{
		private const string sdkName = @"Unifi.PoE.SDK.Platform";

		private readonly object lockObject = new object();

		private readonly SOLNOTECUnifiNetwork mySite = new SOLNOTECUnifiNetwork();

		private readonly Dictionary<string, CPLLCSDKPairedListRelays> pairedListRelays = new Dictionary<string, CPLLCSDKPairedListRelays>();

		private readonly Dictionary<string, HashSet<int>> poweredPortsPerSwitch = new Dictionary<string, HashSet<int>>();
		private readonly HashSet<string> poweredPortsListIsDirty = new HashSet<string>();

		private bool firstStart;

		private bool linked;

		private static SOLNOTECBaseDevice device = new SOLNOTECBaseDevice()
			{
				Name = @"SDK.Unifi.PoE.Platform",
				URL = @"https://docs.example/sdk/unifi-poe/Platform.cs"
			};

		/// <summary>
		/// Initializes a new instance of the <see cref="Platform"/> class.
		/// </summary>
		public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
			: base(
				args,
				resources,
				Platform.device,
				sdkName,
				@"UnifiPoESDKPlatform")
		{
			// Construction failures are reported through onException instead of thrown, so the
			// driver object still exists even if setup was partial.
			try
			{
				initializeClient();

				initializeCollection();
			}
			catch (Exception e)
			{
				onException(@"Platform()", e);
			}
		}

		/// <summary>
		/// Releases resources used by this class.
		/// </summary>
		public override void Dispose()
		{
			onConsole?.Invoke(@"Platform.Dispose()");

			// The site collection is disposed before the base so its callbacks stop before base
			// resources go away.
			mySite.Dispose();

			base.Dispose();
		}

		/// <summary>
		/// Called anytime our property participation with the system changes.
		/// </summary>
		protected override void handleDebug()
		{
			onConsole?.Invoke(@"Platform.handleDebug()");

			base.handleDebug();

			mySite.setConsole(
				onConsole);
		}

		/// <summary>
		/// Allows the base Client object to handle join submissions, manage configurations, and store initial values if needed.
		/// </summary>
		private void initializeClient()
		{
			onConsole?.Invoke(@"Platform.initializeClient()");

			// For configuration and variable storage - Be sure to give our collection of joins
			IO = new CPLLCIO(
				propertyValues,
				portParameters);

			// Useful feature that passes platform console logging to the wrapper class.
			if (sdkMode)
			{
				IO.onConsole = toConsole;
			}

			IO.onException = onException;

			// This creates steps that will actually process/assign the inputs/outputs.
			IO.establishIP(@"", 443);

			// This establishes our data that, when assigned, we'll use to connect the rest of the framework.
			IO.addStep(@"SDK.Unifi.PoE.Platform");

			IO.addLM(
				Platform.device.URL);

			IO.addString(
				@"SDK.Unifi.PoE.Platform",
				@"SOLNOTEC",
				@"---",
				@"SDK.Unifi.PoE.Platform",
				false);

			CPLLCIO.fillIn(
				IO.Args.Definition.Items);

			// This is the Driver SDK's mechanism to capture property parameters as they're being assigned and notify
			// the device of the pending values. Once these values are applied to our Address parameters our Client
			// can begin transmitting commands to the device.
			ConfigurationController = new DelegateDataDrivenConfigurationController(
				IO.Args,
				this.ApplyConfigurationItems);

			IO.ConfigurationController = ConfigurationController;
		}

		/// <summary>
		/// Initializes the SOLNOTECUnifiNetwork object.
		/// </summary>
		private void initializeCollection()
		{
			onConsole?.Invoke(@"Platform.initializeCollection()");

			mySite.setConsole(
				onConsole);

			// Set before Link so the first connection reports changes only, not the whole catalog.
			mySite.addNewClients = false; // For each time we connect only report changes not the entire catalog.

			mySite.onException = onException;
			mySite.onError = onError;
			mySite.onInvalidIP = invalidIPAddress;
			mySite.onInvalidLogin = invalidUsernamePassword;

			mySite.onAdd = collectionAddItem;
			mySite.onUpdate = collectionUpdateItem;
			mySite.onConnected = collectionOnConnected;
		}

		/// <summary>
		/// Loads and allows the use of property participation items defined by the selected Platform.DeviceType
		///
		/// This method supersedes gatherPropertyValue & submitProperties and will invoke our Client shared defaults.
		/// </summary>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values)
		{
			onConsole?.Invoke($"Platform.ApplyConfigurationItems({sdkName}, {action}, {stepId})");

			try
			{
				// The documentation step carries no connection values and is skipped before the
				// base sees it.
				if (stepId == @"documentation")
				{
					return null;
				}

				// Our client class will process common aspects of the received configuration items.
				_ = base.ApplyConfigurationItems(action, stepId, values);

				// Linking starts only while no paired devices exist, so a configuration pass after
				// pairing never relinks.
				if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.ValidateMinimum ||
					(action == DataDrivenConfigurationController.ApplyConfigurationAction.ValidateStartup &&
						(stepId == @"SDK.Unifi.PoE.Platform" ||                 // we only want to process the main join controls once on startup.
						stepId == @"Platform"))) &&                             // We'll process the entire PropertyValue collection only once on startup.
					pairedDevices.Count == 0)                                   // In case we already have paired devices.
				{
					// The first qualifying pass always links; later passes link again only when a
					// connection value changed.
					if (firstStart == false ||                                  // Only want to allow this fresh start once
						isValidationUnique())                                   // unless a connection value changed
					{
						firstStart = true;
						// Linking runs on the thread pool so the configuration callback returns
						// without waiting on the network.
						ThreadPool.QueueUserWorkItem(this.collectionLink);     // Connect to our device
					}
				}
			}
			catch (Exception e)
			{
				onException(@"ApplyConfigurationItems()", e);
			}

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// Validates if we have changes to our connection-related join values to determine if we need a full restart.
		/// </summary>
		/// <returns>True if one of our known essential join values have changed.</returns>
		private bool isValidationUnique()
		{
			onConsole?.Invoke($"Platform.isValidationUnique()");

			string[] joins =
			{
				@"address",
				@"port",
				@"username",
				@"password",
				@"SDK.Unifi.PoE.Platform"
			};

			return joins.Any(join =>
				propertyValues.ContainsKey(join) &&
				propertyValues[join].Changed);
		}

		/// <summary>
		/// Thread pool entry point for <see cref="collectionLink()"/>.
		/// </summary>
		/// <param name="state">Unused.</param>
		private void collectionLink(object state)
		{
			collectionLink();
		}

		/// <summary>
		/// Prepares to link to a collection from the platform.
		/// </summary>
		private void collectionLink()
		{
			onConsole?.Invoke(@"Platform.collectionLink()");

			try
			{
				// An empty domain falls back to the platform's own step name when linking.
				string domain = IO.getString(@"SDK.Unifi.PoE.Platform").Trim();

				lock (lockObject)
				{
					// Cleared while the link runs so collectionAddItem skips onEnd until linking
					// has finished.
					linked = false;

					// Gain access to the collection object and their internal settings.
					mySite.Link(
						IO.getString(@"address").Trim(),
						IO.getString(@"username"),
						IO.getString(@"password"),
						string.Empty,
						domain == string.Empty ? @"SDK.Unifi.PoE.Platform" : domain,
						(int)IO.getLong(@"port"));

					linked = true;
				}

				// Called outside the lock so other link attempts are not held while it runs.
				onEnd();
			}
			catch (Exception e)
			{
				onException(@"Platform.collectionLink()", e);
			}
		}

		/// <summary>
		/// Invoked when the collection object signals an item has been added.
		/// </summary>
		/// <param name="device">The SOLNOTECUnifiDevice object that was added.</param>
		private void collectionAddItem(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(@"Platform.collectionAddItem(" + device.ID + @" = " + device.Name);

			try
			{
				// Only ports become relays; any other added device is ignored here.
				if (device is not UnifiPort info)
				{
					return;
				}

				UnifiDevice switchDevice = info.Device;

				CPLLCSDKPairedListRelays relays;
				bool isNewSwitch;

				lock (pairedListRelays)
				{
					// One relay list per switch, keyed by the switch ID; the first port seen for a
					// switch creates it.
					isNewSwitch = pairedListRelays.TryGetValue(
						switchDevice.ID,
						out relays) == false;

					// A filtered switch is never stored, so each of its ports repeats this check
					// and is dropped.
					if (isNewSwitch &&
						filterPairedDevice(
							switchDevice))
					{
						return;
					}

					if (isNewSwitch)
					{
						relays = new CPLLCSDKPairedListRelays(
							this,
							switchDevice,
							@"Switch",
							Math.Max(1, switchDevice.PoePortCount),
							sdkMode,
							_ => { },
							true)
							{
								// When saved settings are applied, the stored powered-port list is
								// reloaded for this switch.
								onApplied = applied => storePowerSwitchPortName(applied, switchDevice)
							};

						relays.Settings.eventItem = true;

						pairedListRelays[switchDevice.ID] = relays;
					}
				}

				// A known switch only needs this one port updated; relay slots are zero based
				// while port indexes start at 1, so port 1 is slot 0.
				if (isNewSwitch == false)
				{
					relays.setRelay(
						info.Index - 1,
						info);

					if (relays.setDeviceName(
						info.Index - 1,
						clearPortName(
							relays,
							info)))
					{
						relays.refreshNames();
					}

					return;
				}

				// A new switch fills every port before pairing so the paired device starts
				// complete.
				foreach (UnifiPort port in switchDevice.Ports)
				{
					relays.setRelay(
						port.Index - 1,
						port);

					relays.setDeviceName(
						port.Index - 1,
						clearPortName(
							relays,
							port));
				}

				establishPairedDevice(
					relays,
					switchDevice,
					DeviceUxCategory.PowerController);

				// Only after collectionLink has finished; during linking collectionLink itself
				// calls onEnd.
				if (linked)
				{
					onEnd(); // stabilize the first update.
				}
			}
			catch (Exception e)
			{
				onException(@"collectionAddItem()", e);
			}
		}

		/// <summary>
		/// Invoked when the collection object signals an item has been updated.
		/// </summary>
		/// <param name="device">The SOLNOTECUnifiDevice object that was updated.</param>
		private void collectionUpdateItem(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(@"Platform.collectionUpdateItem(" + device.ID);

			try
			{
				if (device is not UnifiPort info)
				{
					// Non-port updates, such as the switch itself, go straight through.
					onUpdate(device);

					return;
				}

				CPLLCSDKPairedListRelays relays;

				lock (pairedListRelays)
				{
					_ = pairedListRelays.TryGetValue(
						info.Device.ID,
						out relays);
				}

				// Ports whose switch was filtered or not yet added have no relay list and only
				// refresh their switch.
				if (relays != null &&
					relays.setDeviceName(
					info.Index - 1,
						clearPortName(
							relays,
							info)))
				{
					relays.refreshNames();
				}

				onUpdate(info.Device);
			}
			catch (Exception e)
			{
				onException(@"collectionUpdateItem()", e);
			}
		}

		/// <summary>
		/// Restores the saved powered port list of a switch and refreshes its port names.
		/// </summary>
		/// <param name="relays">Our relay port paired device.</param>
		/// <param name="device">The UnifiDevice object the ports are associated with.</param>
		private void storePowerSwitchPortName(CPLLCSDKPairedListRelays relays, UnifiDevice device)
		{
			onConsole?.Invoke(@"Platform.storePowerSwitchPortName(" + device.MAC);

			try
			{
				// The saved value is a comma-separated list of powered port numbers, e.g. "1,3,8".
				string store = relays.SavedSettings.getSaved<string>(@"PortName", string.Empty) ?? string.Empty;

				lock (poweredPortsPerSwitch)
				{
					HashSet<int> powered = createHashSet(
						device.ID);

					string[] ports = store.Split(
						new char[]
						{
							','
						},
						StringSplitOptions.RemoveEmptyEntries);

					foreach (string port in ports)
					{
						// Blank, non-numeric, zero and negative entries are dropped.
						if (int.TryParse(
							port.Trim(),
							out int value) &&
							value > 0)
						{
							_ = powered.Add(
								value);
						}
					}

					// Marked dirty so the merged set is written back, including ports added before
					// the saved list loaded.
					_ = poweredPortsListIsDirty.Add(
						device.ID);
				}

				storePowerSwitchPortName(
					relays,
					device.ID);

				bool changed = false;

				foreach (UnifiPort port in device.Ports)
				{
					// Names are recomputed because a restored port can now be assignable; |= keeps
					// checking every port after the first change.
					changed |= relays.setDeviceName(
						port.Index - 1,
						clearPortName(
							relays,
							port));
				}

				if (changed)
				{
					relays.refreshNames();
				}
			}
			catch (Exception e)
			{
				onException(@"storePowerSwitchPortName()", e);
			}
		}

		/// <summary>
		/// Calculates if we're the Power Source Switch to a powered device.
		/// </summary>
		/// <param name="relays">Our relay port paired device.</param>
		/// <param name="port">The UnifiPort object.</param>
		/// <returns>An empty string for an error or a populated unique name string.</returns>
		private string clearPortName(CPLLCSDKPairedListRelays relays, UnifiPort port)
		{
			onConsole?.Invoke($"Platform.clearPortName({sdkName}, {port.Device.MAC}, {port.Index}, {port.isPowered})");

			string defaultName;

			HashSet<int> powered;
			bool storePowerSwitch, assignable;

			lock (poweredPortsPerSwitch)
			{
				powered = createHashSet(
					port.Device.ID);

				// A port powered now is remembered in the set, and only its first addition
				// triggers a save.
				storePowerSwitch = port.isPowered &&
				    powered.Add(
						port.Index);

				// A port stays assignable once it has ever been powered, even if it is unpowered
				// now.
				assignable = powered.Contains(
					port.Index);
			}

			if (storePowerSwitch)
			{
				// The save happens outside the lock because storing settings does not touch the
				// set.
				storePowerSwitchPortName(
					relays,
					port.Device.ID);
			}

			if (assignable == false)
			{
				// An empty name marks a port that has never supplied power.
				return string.Empty;
			}

			defaultName = portName(
				port);

			if (defaultName == string.Empty)
			{
				// A powered port with no usable name falls back to "Port N", e.g. "Port 5".
				return $@"Port {port.Index}";
			}

			return defaultName;
		}

		/// <summary>
		/// Pulls from our cache or establishes a new HashSet.
		/// </summary>
		/// <param name="device">The unique device ID.</param>
		/// <returns>Our HashSet object.</returns>
		private HashSet<int> createHashSet(string device)
		{
			// Callers must hold the poweredPortsPerSwitch lock; this adds to the dictionary
			// unguarded.
			if (poweredPortsPerSwitch.TryGetValue(device, out var powered) == false)
			{
				poweredPortsPerSwitch[device] = powered = new HashSet<int>();
			}

			return powered;
		}

		/// <summary>
		/// Stores the powered port list of a switch for devices that no longer receive updates.
		/// </summary>
		/// <param name="relays">Our relay port paired device.</param>
		/// <param name="id">The unique ID for our site collection device.</param>
		private void storePowerSwitchPortName(CPLLCSDKPairedListRelays relays, string id)
		{
			onConsole?.Invoke(@"Platform.storePowerSwitchPortName(" + id);

			string store;

			lock (poweredPortsPerSwitch)
			{
				// The dirty mark is never cleared here, so once set every later call writes again.
				if (poweredPortsListIsDirty.Contains(id) == false)
				{
					return; // no changes to store, save disk writes.
				}

				// Sorted so the same set always produces the same stored string, e.g. {8,1,3}
				// becomes "1,3,8".
				var checkOrder = from port in createHashSet(id) // create an accurate storage array
								 orderby port
								 select port;

				store = string.Join(",", checkOrder);
			}

			relays.SavedSettings.storeSaved(
				@"PortName",
				store);
		}

		/// <summary>
		/// Returns the user defined port name or the Catalog connected value.
		/// </summary>
		/// <param name="port">The UnifiPort object to review.</param>
		/// <returns>An empty string, a valid port name, or a valid empty port name.</returns>
		private string portName(UnifiPort port)
		{
			onConsole?.Invoke($"Platform.portName({sdkName}, {port.Device.MAC}, {port.Index}, {port.PortName}, {port.Connected})");

			string rtn = port.PortName?.Trim() ?? string.Empty;

			// A name equal to the generic "Port N" (any case) counts as unset so the connected
			// value can be used instead.
			if (string.Equals(rtn,
				$"Port {port.Index}",
				StringComparison.OrdinalIgnoreCase))
			{
				rtn = string.Empty;
			}

			return rtn == string.Empty
				? port.Connected?.Trim() ?? string.Empty
				: rtn;
		}

		/// <summary>
		/// Invoked when the collection object signals connectivity.
		/// </summary>
		/// <param name="connected">True if the collection object establishes good connectivity.</param>
		private void collectionOnConnected(bool connected)
		{
			onConsole?.Invoke($@"{sdkName}.collectionOnConnected({connected})");

			try
			{
				foreach (UnifiDevice device in mySite.Devices)
				{
					onUpdate(device);
				}
			}
			catch (Exception e)
			{
				onException(@"collectionOnConnected()", e);
			}
		}
	}
}
