// The start: plays the Crestron driver host's part for SOLNOTEC.SDK.Unifi.PoE.Platform. It creates the platform,
// applies the configuration from its arguments, lists each paired switch with its ports, then takes commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Unifi.PoE.Platform;

if (args.Length < 4)
{
	Console.WriteLine("usage: Host <address> <port> <username> <password> [site]");
	return 1;
}

ManualResetEventSlim ended = new ManualResetEventSlim();
DriverImplementationResources resources = new DriverImplementationResources
{
	onError = (item, text) => Console.WriteLine(item == string.Empty ? $"error: {text}" : $"error ({item}): {text}"),
	onChanged = changed =>
	{
		// Only a change reported for the platform itself releases the wait; changes reported for
		// paired switches are ignored.
		if (changed is Platform)
		{
			ended.Set();
		}
	}
};

using Platform platform = new Platform(new DriverControllerCreationArgs(), resources);

// The fifth argument is optional and goes in as an empty string when absent.
Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>
{
	["address"] = new DriverEntityValue(args[0]),
	["port"] = new DriverEntityValue(args[1]),
	["username"] = new DriverEntityValue(args[2]),
	["password"] = new DriverEntityValue(args[3]),
	["SDK.Unifi.PoE.Platform"] = new DriverEntityValue(args.Length > 4 ? args[4] : string.Empty)
};

platform.ConfigurationController.ApplyConfigurationItems(
	DataDrivenConfigurationController.ApplyConfigurationAction.ValidateStartup,
	"Platform",
	values);

// Waits at most 30 seconds and ignores the result, so on timeout the list shows whatever has been
// paired so far, possibly nothing.
ended.Wait(TimeSpan.FromSeconds(30));
list();

Console.WriteLine("commands: on <switch> <port>, off <switch> <port>, list, quit");

string line;

while ((line = Console.ReadLine()) != null)
{
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

	if (words.Length == 0)
	{
		continue;
	}

	if (words[0] == "quit")
	{
		break;
	}

	if (words[0] == "list")
	{
		list();
	}
	else if ((words[0] == "on" || words[0] == "off") && words.Length == 3 &&
		int.TryParse(words[1], out int number) && int.TryParse(words[2], out int port) &&
		number >= 1 && number <= switches().Count)
	{
		CPLLCSDKPairedListRelays relays = switches()[number - 1];
		// For example, "on 2 3" commands slot 2 of the second switch; false comes back, shown as
		// "refused", when the list takes no item commands or the slot is empty or read-only.
		bool ok = relays.command(port - 1, words[0] == "on");
		SOLNOTECRelayDevice relay = relays.getRelay(port - 1);

		Console.WriteLine(ok
			? $"{relays.Device.Name} port {port}: {(relay.isOn ? "on" : "off")}"
			: $"{relays.Device.Name} port {port}: refused");
	}
	else
	{
		Console.WriteLine("commands: on <switch> <port>, off <switch> <port>, list, quit");
	}
}

return 0;

List<CPLLCSDKPairedListRelays> switches()
{
	// The dictionary is locked as the platform requires, and the copy lets callers index and loop
	// without holding the lock.
	lock (platform.pairedDevices)
	{
		return platform.pairedDevices.Values.ToList();
	}
}

void list()
{
	List<CPLLCSDKPairedListRelays> all = switches();

	if (all.Count == 0)
	{
		Console.WriteLine("no paired switches");
	}

	for (int i = 0; i < all.Count; i++)
	{
		Console.WriteLine($"{i + 1}. {all[i].Item} {all[i].Device.Name}");

		for (int slot = 0; slot < all[i].Count; slot++)
		{
			SOLNOTECRelayDevice relay = all[i].getRelay(slot);

			// An empty slot shows "-".
			Console.WriteLine($"   port {slot + 1}: {all[i].getDeviceName(slot),-20} {(relay == null ? "-" : relay.isOn ? "on" : "off")}");
		}
	}
}
