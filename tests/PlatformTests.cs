using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Unifi.PoE.Platform;
using SOLNOTEC.Support;
using UnifiNetwork;
using Xunit;
using static TestController;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

[Collection("SOLNOTEC folder")]
public class PlatformTests
{
    private const string Office = "f4:92:bf:00:00:01";
    private const string Lobby = "f4:92:bf:00:00:02";
    private static readonly string Saved = SOLNOTECFile.getSOLNOTECDirectory + "Unifi.PoE.SDK.Platform/";

    public PlatformTests()
    {
        if (Directory.Exists(Saved))
        {
            Directory.Delete(Saved, true);
        }
    }

    /// <summary>
    /// Plays the driver host: creates the platform and hears what it reports.
    /// </summary>
    private sealed class Host : IDisposable
    {
        /// <summary>
        /// onError may run on another thread, so the list is locked; each entry reads "item: text".
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Set only when the changed object is the Platform itself, which the tests treat as the
        /// end of a link attempt.
        /// </summary>
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
        public readonly Platform Platform;

        public Host()
        {
            DriverImplementationResources resources = new DriverImplementationResources
            {
                onError = (item, text) => { lock (Errors) { Errors.Add(item + ": " + text); } },
                onChanged = changed => { if (changed is Platform) { Ended.Set(); } }
            };
            Platform = new Platform(new DriverControllerCreationArgs(), resources);
        }

        public ConfigurationItemErrors Apply(Action action, string step, int port, string password = "password", string address = "127.0.0.1")
        {
            // Resetting first means a following Wait only sees a change caused by this call.
            Ended.Reset();
            // Validation errors come back synchronously, with null when there are none. The SDK
            // key carries the site name "default".
            return Platform.ConfigurationController.ApplyConfigurationItems(action, step, new Dictionary<string, DriverEntityValue?>
            {
                ["address"] = new DriverEntityValue(address),
                ["port"] = new DriverEntityValue(port),
                ["username"] = new DriverEntityValue("admin"),
                ["password"] = new DriverEntityValue(password),
                ["SDK.Unifi.PoE.Platform"] = new DriverEntityValue("default")
            });
        }

        public CPLLCSDKPairedListRelays Linked(UnifiController controller, string mac)
        {
            // A startup validation with valid settings must return no errors; the link then
            // completes asynchronously, within 20 seconds.
            Assert.Null(Apply(Action.ValidateStartup, "Platform", controller.Port));
            Assert.True(Ended.Wait(TimeSpan.FromSeconds(20)));
            // One link pairs every switch on the site; the indexer throws if the MAC was not
            // paired.
            return Platform.pairedDevices[mac];
        }

        public void Dispose()
        {
            Platform.Dispose();
        }
    }

    [Fact]
    public void Platform_PairsEachPoeSwitchWithItsPortNames()
    {
        using UnifiController controller = Start();
        using Host host = new Host();
        CPLLCSDKPairedListRelays office = host.Linked(controller, Office);
        // Lobby is read without another link because the Office link already paired all switches.
        CPLLCSDKPairedListRelays lobby = host.Platform.pairedDevices[Lobby];

        Assert.Equal(2, host.Platform.pairedDevices.Count);
        Assert.Equal(4, office.Count);
        Assert.Equal(new[] { "Desk Phone", "printer", "", "" }, Enumerable.Range(0, 4).Select(office.getDeviceName));
        Assert.Equal(new[] { "Camera", "" }, Enumerable.Range(0, 2).Select(lobby.getDeviceName));
        // Slot 2 of the list holds the port whose Index is 3.
        Assert.Equal(3, ((UnifiPort)office.getRelay(2)).Index);
        // The saved file for the switch records "1,2" under PortName.
        Assert.Equal("1,2", (string)JObject.Parse(File.ReadAllText(Saved + Office + ".json"))["PortName"]);
    }

    [Fact]
    public void Platform_SwitchesAPortFromTheHost()
    {
        using UnifiController controller = Start();
        using Host host = new Host();
        CPLLCSDKPairedListRelays office = host.Linked(controller, Office);

        Assert.True(office.command(1, false));
        Assert.False(office.getRelay(1).isOn);
        Assert.Equal("off", (string)Find(controller, "devices", Office)["port_table"][1]["poe_mode"]);

        Assert.True(office.command(1, true));
        Assert.Equal("auto", (string)Find(controller, "devices", Office)["port_table"][1]["poe_mode"]);
    }

    [Fact]
    public void Platform_ReportsAnInvalidLoginAndAddress()
    {
        using UnifiController controller = Start();
        using Host host = new Host();

        // A wrong password is reported asynchronously through onError against the password item.
        host.Apply(Action.ValidateStartup, "Platform", controller.Port, password: "wrong");
        Assert.True(host.Ended.Wait(TimeSpan.FromSeconds(20)));
        Assert.Contains("password: Invalid username or password", host.Errors);

        host.Apply(Action.ValidateMinimum, "connection", controller.Port, address: "not a host");
        Assert.True(host.Ended.Wait(TimeSpan.FromSeconds(20)));
        Assert.Contains("address: Invalid IP address", host.Errors);

        // The same invalid address also comes back synchronously in the returned errors, keyed by
        // item, and nothing gets paired.
        ConfigurationItemErrors errors = host.Apply(Action.ValidateMinimum, "connection", controller.Port, address: "not a host");
        Assert.Equal("Invalid IP address", errors["address"]);
        Assert.Empty(host.Platform.pairedDevices);
    }

    [Fact]
    public void Platform_RelinksOnlyWhenAConnectionValueChanged()
    {
        using UnifiController controller = Start();
        using Host host = new Host();

        host.Apply(Action.ValidateStartup, "Platform", controller.Port, password: "wrong");
        Assert.True(host.Ended.Wait(TimeSpan.FromSeconds(20)));

        // A step that changes no connection value must not start a link, so Ended stays unset for
        // the whole second.
        Assert.Null(host.Apply(Action.ValidateMinimum, "documentation", controller.Port));
        Assert.False(host.Ended.Wait(TimeSpan.FromSeconds(1)));

        host.Apply(Action.ValidateMinimum, "connection", controller.Port, password: "wrong");
        Assert.False(host.Ended.Wait(TimeSpan.FromSeconds(1)));
        Assert.Equal(1, Count(controller, "POST /proxy/network/api/auth/login") + Count(controller, "POST /api/auth/login"));

        // The correct password is a changed value, so the platform links again and pairs both
        // switches.
        host.Apply(Action.ValidateMinimum, "connection", controller.Port);
        Assert.True(host.Ended.Wait(TimeSpan.FromSeconds(20)));
        Assert.Equal(2, host.Platform.pairedDevices.Count);
    }

    [Fact]
    public void Platform_KeepsTheSavedPoweredPortsAcrossARestart()
    {
        using UnifiController controller = Start();
        using (Host first = new Host())
        {
            first.Linked(controller, Office);
        }

        lock (controller.State)
        {
            JToken port = Find(controller, "devices", Office)["port_table"][0];
            port["poe_mode"] = "off";
            port["poe_good"] = false;
            port["poe_power"] = "0.00";
        }

        using Host second = new Host();
        CPLLCSDKPairedListRelays office = second.Linked(controller, Office);

        // After the restart the relay shows the live off state, while the port name and the saved
        // PortName survive.
        Assert.False(office.getRelay(0).isOn);
        Assert.Equal("Desk Phone", office.getDeviceName(0));
        Assert.Equal("1,2", (string)JObject.Parse(File.ReadAllText(Saved + Office + ".json"))["PortName"]);
    }

    [Fact]
    public void PairedList_RefusesAReadOnlyRelay()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = ApiKey(controller);
        using Host host = new Host();
        UnifiDevice office = site.getDevice(Office);
        // The paired list is built by hand so its settings can be changed before any command.
        CPLLCSDKPairedListRelays relays = new CPLLCSDKPairedListRelays(host.Platform, office, "Switch", 4, false, _ => { }, false);
        relays.Settings.eventItem = true;
        relays.setRelay(0, office.Ports[0]);

        Assert.False(relays.command(0, false));
        Assert.Equal("auto", (string)Find(controller, "devices", Office)["port_table"][0]["poe_mode"]);
    }
}
