/*
 * Integration tests link SOLNOTECUnifiNetwork to the UnifiController test server that
 * TestController starts. They cover session and API-key linking, login failures, PoE port and
 * outlet power, client blocking, device restart and locate, and socket pushes. A test typically
 * starts a controller and links a site with Login or ApiKey. It then edits the controller's JSON
 * state under its lock or pushes a socket message, and asserts on the site's model and on the
 * controller's state or request counts. Effects that arrive asynchronously are awaited with
 * WaitFor.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using UnifiNetwork;
using Xunit;
using static TestController;

public class ClientTests
{
    /// <summary>
    /// MACs of records in the controller's state: a switch with four PoE ports, a PDU with outlets,
    /// and a client.
    /// </summary>
    private const string Office = "f4:92:bf:00:00:01";
    private const string Pdu = "f4:92:bf:00:00:03";
    private const string Phone = "aa:bb:cc:00:00:01";

    /// <summary>
    /// Single throws unless exactly one port matches, so a missing or duplicated port fails the
    /// test.
    /// </summary>
    private static UnifiPort port(SOLNOTECUnifiNetwork site, string mac, int index)
    {
        return site.Ports.Single(p => p.Device.MAC == mac && p.Index == index);
    }

    /// <summary>
    /// Always reads from the Office switch's port_table, matching on port_idx rather than on list
    /// position.
    /// </summary>
    private static JToken portState(UnifiController controller, int index, string key)
    {
        return Read(controller, s => s["devices"].First(d => (string)d["mac"] == Office)["port_table"].First(p => (int)p["port_idx"] == index)[key]);
    }

    [Fact]
    public void Login_LinksTheSiteAndRefreshes()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller);

        Assert.True(site.isUnifiOS);
        Assert.Equal(3, site.Devices.Count);
        Assert.Equal(6, site.Ports.Count);
        Assert.Equal(2, site.Outlets.Count);
        Assert.Equal(4, site.Clients.Count);
        Assert.Equal(4, site.getDevice(Office).PoePortCount);
        Assert.True(port(site, Office, 1).isPowered);
        Assert.False(port(site, Office, 3).isPowered);

        // Edits to the shared state are made under its lock, as everywhere in these tests; Refresh
        // must then pick them up.
        lock (controller.State)
        {
            Find(controller, "devices", Office)["name"] = "Renamed";
        }

        site.Refresh();

        Assert.Equal("Renamed", site.getDevice(Office).Name);
        // Port names are built from the device name plus the port number.
        Assert.Equal("Renamed, Port 1", port(site, Office, 1).Name);
    }

    [Fact]
    public void Login_FallsBackToTheClassicController()
    {
        using UnifiController controller = Start();
        lock (controller.State)
        {
            // With unifiOS off the site must fall back to the classic login path, which the single
            // POST /api/login confirms.
            controller.State["unifiOS"] = false;
        }

        using SOLNOTECUnifiNetwork site = Login(controller);

        Assert.False(site.isUnifiOS);
        Assert.Equal(3, site.Devices.Count);
        Assert.Equal(1, Count(controller, "POST /api/login"));
    }

    [Fact]
    public void Login_LogsInAgainAfterA401()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller);

        // After sessions expire, Refresh meets a 401. The second auth login and the renamed client
        // show that the site logged in again and then completed the refresh.
        controller.ExpireSessions();
        lock (controller.State)
        {
            Find(controller, "clients", Phone)["name"] = "Renamed Phone";
        }

        site.Refresh();

        Assert.Equal(2, Count(controller, "POST /api/auth/login"));
        Assert.Equal("Renamed Phone", site.getClient(Phone).Name);
    }

    [Theory]
    [InlineData("password", false, true, "Invalid username or password")]
    [InlineData("twoFactor", false, true, "Two-factor")]
    [InlineData("tooMany", false, true, "Too many login attempts")]
    [InlineData("unreachable", true, false, "Couldn't reach")]
    [InlineData("noAddress", true, false, null)]
    [InlineData("noCredentials", false, true, "No valid credentials")]
    public void Login_ReportsEachFailure(string failure, bool invalidIP, bool invalidLogin, string error)
    {
        using UnifiController controller = Start();
        // A whitespace-only address triggers onInvalidIP with no expected message, hence the null
        // in that row. An empty user triggers the missing-credentials failure.
        string address = failure == "noAddress" ? " " : "127.0.0.1";
        string user = failure == "noCredentials" ? "" : "admin";
        string password = failure == "password" || failure == "tooMany" ? "wrong" : "password";
        int port = controller.Port;

        lock (controller.State)
        {
            controller.State["twoFactor"] = failure == "twoFactor";
        }

        if (failure == "unreachable")
        {
            // The port was read beforehand, so the link still targets the same port after the
            // controller is disposed and no longer reachable.
            controller.Dispose();
        }

        // For tooMany, five failed links with the wrong password come before the real attempt, to
        // trip the lockout.
        for (int i = failure == "tooMany" ? 5 : 0; i > 0; i--)
        {
            new SOLNOTECUnifiNetwork().Link(address, user, password, "", "default", port);
        }

        List<string> errors = new List<string>();
        bool ip = false, login = false;
        using SOLNOTECUnifiNetwork site = new SOLNOTECUnifiNetwork
        {
            onError = errors.Add,
            onInvalidIP = () => ip = true,
            onInvalidLogin = () => login = true
        };

        Assert.False(site.Link(address, user, password, "", "default", port));
        Assert.Equal(invalidIP, ip);
        Assert.Equal(invalidLogin, login);
        // The joined errors become the assertion message when no expected substring is found.
        Assert.True(error == null || errors.Any(e => e.Contains(error)), string.Join("; ", errors));
    }

    [Fact]
    public void ApiKey_LinksPagedListsAndPolls()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = ApiKey(controller);

        Assert.Equal(UnifiNetworkMode.apiKey, site.Mode);
        Assert.Equal("9.0.114", site.ApplicationVersion);
        Assert.Equal(3, site.Devices.Count);
        Assert.Equal(4, site.Clients.Count);
        // The three devices arrive in pages; exactly one request with offset=2 shows that the site
        // fetched the later page once.
        Assert.Equal(1, Count(controller, "GET /proxy/network/integration/v1/sites/" + SiteId + "/devices?offset=2"));
        Assert.Equal(6, site.Ports.Count);
        Assert.True(port(site, Office, 1).isOn);
        Assert.False(port(site, Office, 3).isOn);

        lock (controller.State)
        {
            Find(controller, "clients", Phone)["name"] = "Polled Phone";
        }

        // In key mode the update lands asynchronously through polling, so the new name is awaited.
        site.Refresh();

        Assert.True(WaitFor(() => site.getClient(Phone).Name == "Polled Phone"));
    }

    [Fact]
    public void ApiKey_RefusesAWrongKey()
    {
        using UnifiController controller = Start();
        bool login = false;
        using SOLNOTECUnifiNetwork site = new SOLNOTECUnifiNetwork { onInvalidLogin = () => login = true };

        // An empty user and password with a key selects key mode, and a wrong key must report an
        // invalid login.
        Assert.False(site.Link("127.0.0.1", "", "", "wrong-key", SiteId, controller.Port));
        Assert.True(login);
    }

    [Fact]
    public void ApiKey_ActsThroughTheIntegrationApiAndCannotSwitchPower()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = ApiKey(controller);
        UnifiPort first = port(site, Office, 1);

        // Key-mode ports are read-only. Cycling and restarting still go through the integration
        // API, recorded as one power cycle and an api reboot, but setOpen leaves poe_mode at auto.
        Assert.True(first.isReadOnly);
        Assert.True(first.setCycle());
        Assert.True(site.getDevice(Office).restart(true));

        first.setOpen();

        Assert.Equal(1, (int)portState(controller, 1, "power_cycles"));
        Assert.Equal("api", (string)Find(controller, "devices", Office)["last_reboot_type"]);
        Assert.Equal("auto", (string)portState(controller, 1, "poe_mode"));
    }

    [Fact]
    public void Power_SwitchesPortsAndOutlets()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller);
        UnifiPort first = port(site, Office, 1);
        // Outlet Index 2 is checked against outlet_table[1], so outlet indexes count from one
        // while the table counts from zero.
        UnifiOutlet nas = site.Outlets.Single(o => o.Index == 2);

        // Opening a port sets poe_mode to off and drops poe_good, toggling restores auto, and
        // cycling counts one power cycle.
        first.setOpen();
        Assert.False(first.isOn);
        Assert.Equal("off", (string)portState(controller, 1, "poe_mode"));
        Assert.False((bool)portState(controller, 1, "poe_good"));

        first.setToggle();
        Assert.True(first.isOn);
        Assert.Equal("auto", (string)portState(controller, 1, "poe_mode"));

        Assert.True(first.setCycle());
        Assert.Equal(1, (int)portState(controller, 1, "power_cycles"));

        nas.setOpen();
        Assert.False(nas.isOn);
        Assert.False((bool)Read(controller, s => s["devices"].First(d => (string)d["mac"] == Pdu)["outlet_table"][1]["poe_enable"]));

        nas.setToggle();
        Assert.True(nas.isOn);
        Assert.True((bool)Read(controller, s => s["devices"].First(d => (string)d["mac"] == Pdu)["outlet_table"][1]["poe_enable"]));
    }

    [Fact]
    public void ClientAccess_BlocksUnblocksAndReconnects()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller);
        // A client that is not blocked starts out on.
        UnifiClientAccess access = site.addClientAccess(Phone);

        Assert.True(access.isOn);

        access.setOpen();
        Assert.False(access.isOn);
        Assert.True((bool)Find(controller, "clients", Phone)["blocked"]);
        // A refresh must not revert the blocked state.
        site.Refresh();
        Assert.False(access.isOn);

        access.setToggle();
        Assert.True(access.isOn);
        Assert.False((bool)Find(controller, "clients", Phone)["blocked"]);

        Assert.True(WaitFor(() => site.isOnline));
        // A sync carrying only mac and ip updates the client's address without changing its access
        // state, which stays on.
        controller.Push("sta:sync", new JArray(new JObject { ["mac"] = Phone, ["ip"] = "192.168.1.60" }));
        Assert.True(WaitFor(() => access.Client.Ip == "192.168.1.60"));
        Assert.True(access.isOn);

        Assert.True(access.Client.reconnect());
        // reconnect kicks the client once on the controller.
        Assert.Equal(1, (int)Find(controller, "clients", Phone)["kicks"]);
    }

    [Fact]
    public void Client_GoesAwayAfterItsGraceAndComesBackOnAConnectEvent()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller, awaySeconds: 1);
        UnifiClient phone = site.getClient(Phone);
        List<string> updated = new List<string>();
        site.onUpdate = d => { lock (updated) { updated.Add(d.ID); } };

        Assert.True(phone.isConnected);
        Assert.True(WaitFor(() => !phone.isConnected, 5));
        Assert.Contains(Phone, updated);
        Assert.True(WaitFor(() => site.isOnline));

        // A connect event for the phone must mark it connected again.
        controller.Push("events", new JArray(new JObject { ["key"] = "EVT_WU_Connected", ["user"] = Phone }));

        Assert.True(WaitFor(() => phone.isConnected));
    }

    [Fact]
    public void Device_RestartsAndLocates()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller);
        UnifiDevice office = site.getDevice(Office);

        // setPress performs a soft restart while restart(true) performs a hard one, as
        // last_reboot_type shows.
        office.setPress();
        Assert.Equal("soft", (string)Find(controller, "devices", Office)["last_reboot_type"]);

        Assert.True(office.restart(true));
        Assert.Equal("hard", (string)Find(controller, "devices", Office)["last_reboot_type"]);

        Assert.True(WaitFor(() => site.isOnline));
        Assert.True(office.locate(true));
        Assert.True((bool)Find(controller, "devices", Office)["locating"]);
        // isLocating follows from the controller asynchronously, so it is awaited.
        Assert.True(WaitFor(() => office.isLocating));
    }

    [Fact]
    public void Socket_AppliesPushedSyncs()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller);
        Assert.True(WaitFor(() => site.isOnline));

        // The device is deep-cloned so the rename changes only the pushed copy, not the
        // controller's state. The sta:sync for an unknown MAC must create a new client.
        JObject office = (JObject)Find(controller, "devices", Office).DeepClone();
        office["name"] = "Pushed Switch";
        controller.Push("device:sync", new JArray(office));
        controller.Push("sta:sync", new JArray(new JObject { ["mac"] = "aa:bb:cc:00:00:09", ["name"] = "New Station" }));
        controller.Push("user:sync", new JArray(new JObject { ["mac"] = Phone, ["name"] = "User Phone" }));

        Assert.True(WaitFor(() => site.getDevice(Office).Name == "Pushed Switch"));
        // getClient returns null until the new client exists, hence the null-conditional.
        Assert.True(WaitFor(() => site.getClient("aa:bb:cc:00:00:09")?.Name == "New Station"));
        Assert.True(WaitFor(() => site.getClient(Phone).Name == "User Phone"));
    }

    [Fact]
    public void Socket_ReconnectsAfterItCloses()
    {
        using UnifiController controller = Start();
        using SOLNOTECUnifiNetwork site = Login(controller);
        List<bool> connected = new List<bool>();
        site.onConnected = c => { lock (connected) { connected.Add(c); } };
        Assert.True(WaitFor(() => site.isOnline));

        // Closing the sockets must report disconnected, then connected again with the site online.
        // The second auth login shows that reconnecting logs in afresh.
        controller.CloseSockets();

        Assert.True(WaitFor(() => connected.Contains(false)));
        Assert.True(WaitFor(() => connected.LastOrDefault() && site.isOnline, 15));
        Assert.Equal(2, Count(controller, "POST /api/auth/login"));
    }

    [Fact]
    public void Associations_ShowWhichStationSitsOnAPort()
    {
        using UnifiController controller = Start();
        lock (controller.State)
        {
            // This is set before linking so that the first load sees the PDU's uplink on switch
            // port 2 and names the PDU on that port.
            Find(controller, "devices", Pdu)["uplink"]["uplink_remote_port"] = 2;
        }

        using SOLNOTECUnifiNetwork site = Login(controller);

        Assert.Equal("Desk Phone", port(site, Office, 1).Connected);
        Assert.Equal("Rack PDU", port(site, Office, 2).Connected);
        Assert.True(WaitFor(() => site.isOnline));

        controller.Push("events", new JArray(new JObject { ["key"] = "EVT_LU_Disconnected", ["user"] = Phone }));

        // A disconnect event for the phone must clear port 1's Connected to an empty string.
        Assert.True(WaitFor(() => port(site, Office, 1).Connected == string.Empty));
    }
}
