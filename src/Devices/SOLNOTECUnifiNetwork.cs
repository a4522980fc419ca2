/*
 * Connects to one controller site in one of two modes, chosen in Link from the credentials given.
 * Account login uses a cookie and CSRF session, site-scoped REST calls and an events websocket. An
 * API key uses paged integration endpoints polled on a timer. Both modes feed JSON into shared
 * apply methods, which create or update the cached devices, PoE ports, outlets and clients under
 * mStoreLock and then raise onAdd or onUpdate. Each HTTP exchange and the status read that follows
 * it run under mLoginLock, because mhttp keeps only its latest response. Wired stations and device
 * uplinks are kept as ranked port associations that decide which name each port reports as
 * connected; unconfirmed associations decay after awaySeconds.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// SOLNOTECUnifiNetwork owns one UniFi Network site (classic controller or
    /// UniFi OS console) and surfaces its devices, switch ports, PoE outlets
    /// and clients as Device Central devices.
    /// </summary>
    public class SOLNOTECUnifiNetwork : SOLNOTECBaseActions
    {
        /// <summary>
        /// onConnected - raised when the site link goes up or down.
        /// </summary>
        public Action<bool> onConnected;

        /// <summary>
        /// onMessage - raw passthrough of every socket message (class, data).
        /// </summary>
        public Action<string, JObject> onMessage;

        #region Settings

        /// <summary>
        /// Port.
        /// </summary>
        public int Port { get; private set; } = 443;

        /// <summary>
        /// Site.
        /// </summary>
        public string Site { get; private set; } = "default";

        /// <summary>
        /// Mode.
        /// </summary>
        public UnifiNetworkMode Mode { get; private set; } = UnifiNetworkMode.none;

        /// <summary>
        /// isUnifiOS. True when the console answers as a UniFi OS Application
        /// Platform (UDM / Cloud Gateway) - API under /proxy/network/.
        /// </summary>
        public bool isUnifiOS { get; private set; } = true;

        /// <summary>
        /// ApplicationVersion.
        /// </summary>
        public string ApplicationVersion { get; private set; } = string.Empty;

        /// <summary>
        /// Account credentials are kept after Link so login() can run again when the session
        /// expires and before each socket reconnect; only login mode reads them.
        /// </summary>
        private string mUsername = string.Empty;
        private string mPassword = string.Empty;
        /// <summary>
        /// Sent as the X-API-KEY default header by connectKey; only API-key mode uses it.
        /// </summary>
        private string mApiKey = string.Empty;
        /// <summary>
        /// Site id resolved from the integration site list, not the configured site text.
        /// connectKey fills it, unlink clears it, and every /v1/sites/... path is built from it.
        /// </summary>
        private string mApiSite = string.Empty;

        #endregion

        #region Settings - operator configurable

        /// <summary>
        /// Default 300 seconds; decayAssociations reads it and applies the 60-second floor there.
        /// </summary>
        private int mAwaySeconds = 300;
        /// <summary>
        /// Read only by connectKey when API-key polling starts, with a 30-second floor; login mode
        /// does not read it.
        /// </summary>
        private int mPollingSeconds = 60;
        /// <summary>
        /// Read on every sta:sync item, connect event and API poll. Clients that already exist are
        /// still updated when it is false, and the public addClient creates a client regardless.
        /// </summary>
        private bool mAddNewClients = true;
        /// <summary>
        /// Set only by Dispose. Once true, connectSocket and onReconnectElapsed return at once and
        /// onSocketClosed schedules no retry; it is volatile because socket and timer callbacks
        /// read it.
        /// </summary>
        private volatile bool mStopped;

        /// <summary>
        /// awaySeconds. How long a client's switch-port association survives
        /// without being re-verified (never less than 60 seconds).
        /// </summary>
        public int awaySeconds
        {
            get
            {
                return mAwaySeconds;
            }
            set
            {
                // Stored as given; a value below 60 is raised to 60 only where decayAssociations
                // computes its threshold.
                mAwaySeconds = value;
            }
        }

        /// <summary>
        /// pollingSeconds.
        /// </summary>
        public override int pollingSeconds
        {
            get
            {
                return mPollingSeconds;
            }
            set
            {
                // connectKey passes this value to the poller once, when polling starts, so a later
                // change is picked up on the next Link.
                mPollingSeconds = value;
            }
        }

        /// <summary>
        /// addNewClients. When true, clients seen on the site are created
        /// automatically.
        /// </summary>
        public bool addNewClients
        {
            get
            {
                return mAddNewClients;
            }
            set
            {
                mAddNewClients = value;
            }
        }

        #endregion

        /// <summary>
        /// ToString.
        /// </summary>
        public override string ToString()
        {
            // The UniFi OS marker appears only while isUnifiOS is set. Version stays empty unless
            // connectKey has read it from the info endpoint.
            return string.Format(
                "SOLNOTECUnifiNetwork(Address:{0}, Port:{1}, Site:{2}, Mode:{3}{4}, Version:{5}, {6})",
                Address,
                Port,
                Site,
                Mode,
                isUnifiOS ? ", UniFi OS" : string.Empty,
                ApplicationVersion,
                isOnline ? "Online" : "Offline");
        }

        #region Devices

        /// <summary>
        /// Serializes login and each HTTP request together with the status read that follows it.
        /// statusCode and responseHeader inspect mhttp.Response, which the next request replaces.
        /// </summary>
        private readonly object mLoginLock = new object();
        /// <summary>
        /// Guards every dictionary and set below. Lookups and snapshots take it briefly, and onAdd
        /// and onUpdate are raised after it is released.
        /// </summary>
        private readonly object mStoreLock = new object();

        // Keyed by normalised MAC. mClients holds the generic client devices;
        // mClientAccess holds the paired access devices created on request.
        private readonly Dictionary<string, UnifiDevice> mDevices =
            new Dictionary<string, UnifiDevice>();

        private readonly Dictionary<string, UnifiClient> mClients =
            new Dictionary<string, UnifiClient>();

        private readonly Dictionary<string, UnifiClientAccess> mClientAccess =
            new Dictionary<string, UnifiClientAccess>();

        /// <summary>
        /// Keyed by '{device MAC}/{port index}', the same key registerAssociation builds, so an
        /// association's PortKey finds its port directly.
        /// </summary>
        private readonly Dictionary<string, UnifiPort> mPorts =
            new Dictionary<string, UnifiPort>();

        /// <summary>
        /// Keyed like mPorts, as '{device MAC}/{outlet index}'.
        /// </summary>
        private readonly Dictionary<string, UnifiOutlet> mOutlets =
            new Dictionary<string, UnifiOutlet>();

        /// <summary>
        /// Live station->switch-port associations, keyed by the station's
        /// normalised MAC. Fed by station events, the sta poll and device
        /// uplinks; consumed by UnifiPort to know which client it powers.
        /// </summary>
        private readonly Dictionary<string, PortAssociation> mAssociations =
            new Dictionary<string, PortAssociation>();

        /// <summary>
        /// Devices whose details were already fetched in API-key mode.
        /// </summary>
        private readonly HashSet<string> mDetailsFetched =
            new HashSet<string>();

        /// <summary>
        /// Devices with PoE ports, whose details are fetched on every poll.
        /// </summary>
        private readonly HashSet<string> mPoeDevices =
            new HashSet<string>();

        /// <summary>
        /// Compared against the 'key' field of socket 'events' items. Roam keys count as connects,
        /// so a roaming station is marked connected again.
        /// </summary>
        private static readonly HashSet<string> ConnectEvents = new HashSet<string>()
        {
            "EVT_WU_Connected",
            "EVT_WG_Connected",
            "EVT_LU_Connected",
            "EVT_LG_Connected",
            "EVT_WU_Roam",
            "EVT_WG_Roam",
            "EVT_WU_RoamRadio",
            "EVT_WG_RoamRadio"
        };

        /// <summary>
        /// Each of these marks the station away; only the two wired keys, LU and LG, also clear its
        /// port association.
        /// </summary>
        private static readonly HashSet<string> DisconnectEvents = new HashSet<string>()
        {
            "EVT_WU_Disconnected",
            "EVT_LU_Disconnected",
            "EVT_WG_Disconnected",
            "EVT_LG_Disconnected"
        };

        /// <summary>
        /// A key in this set calls updateBlocked(true), and an UnblockEvents key calls
        /// updateBlocked(false).
        /// </summary>
        private static readonly HashSet<string> BlockEvents = new HashSet<string>()
        {
            "EVT_WC_Blocked",
            "EVT_LC_Blocked"
        };

        private static readonly HashSet<string> UnblockEvents = new HashSet<string>()
        {
            "EVT_WC_Unblocked",
            "EVT_LC_Unblocked"
        };

        /// <summary>
        /// Devices - devices currently known (switches, lights, etc.).
        /// </summary>
        public List<UnifiDevice> Devices
        {
            get
            {
                lock (mStoreLock)
                {
                    // Returns a new list copied under the lock, so callers can enumerate it while
                    // polls or socket messages change the dictionary.
                    return mDevices.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Clients - clients currently known.
        /// </summary>
        public List<UnifiClient> Clients
        {
            get
            {
                lock (mStoreLock)
                {
                    return mClients.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Ports - switch ports currently known.
        /// </summary>
        public List<UnifiPort> Ports
        {
            get
            {
                lock (mStoreLock)
                {
                    return mPorts.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Outlets - PoE outlets currently known (PDUs / power strips).
        /// </summary>
        public List<UnifiOutlet> Outlets
        {
            get
            {
                lock (mStoreLock)
                {
                    return mOutlets.Values.ToList();
                }
            }
        }

        /// <summary>
        /// getDevice - returns the cached device by MAC, or null.
        /// </summary>
        public UnifiDevice getDevice(string mac)
        {
            // Lookup only; it never creates. The MAC is normalised with UnifiJson.mac first so it
            // matches the cached key.
            onConsole?.Invoke("getDevice mac:" + mac);
            lock (mStoreLock)
            {
                UnifiDevice d;
                return mDevices.TryGetValue(UnifiJson.mac(mac), out d) ? d : null;
            }
        }

        /// <summary>
        /// getClient - returns the cached generic client by MAC, or null.
        /// </summary>
        public UnifiClient getClient(string mac)
        {
            onConsole?.Invoke("getClient mac:" + mac);
            lock (mStoreLock)
            {
                UnifiClient c;
                return mClients.TryGetValue(UnifiJson.mac(mac), out c) ? c : null;
            }
        }

        #endregion

        #region Connection

        // Login-mode transport / polling state
        private SOLNOTECHttp mhttp;
        /// <summary>
        /// Socket that carries the events stream in login mode. connectSocket creates it once and
        /// reuses it for reconnects until unlink disposes it.
        /// </summary>
        private CPLLCWS mWS;
        /// <summary>
        /// Poller used only in API-key mode; connectKey starts it with onPoll as its callback.
        /// </summary>
        private SOLNOTECPolling mPolling;
        /// <summary>
        /// Timer that calls onReconnectElapsed after the socket closes in login mode; it is
        /// replaced on each close.
        /// </summary>
        private SOLNOTECTimer mReconnectTimer;
        /// <summary>
        /// Current reconnect backoff in seconds; 0 means the next close waits 5 seconds.
        /// onSocketOpened and unlink reset it.
        /// </summary>
        private int mReconnectWait;

        /// <summary>
        /// Link.
        /// </summary>
        public bool Link(
            string host,
            string username,
            string password,
            string apiKey = "",
            string site   = "default",
            int    port   = 0)
        {
            onConsole?.Invoke(
                $"Link(host:{host}, port:{port}, userName:{username}, apiKey:{(string.IsNullOrEmpty(apiKey) ? string.Empty : "****")}, site:{site})");

            this.onBegin?.Invoke();
            bool bRet = false;

            try
            {
                // Tears down any earlier socket, poller and reconnect timer before the new
                // settings apply, so linking twice leaves one transport running. Cached devices
                // survive this.
                unlink();

                Address = (host ?? string.Empty).Trim();
                // A port of 0 or less falls back to 443, and an empty or null site falls back to
                // 'default'.
                Port    = port > 0 ? port : 443;
                Site    = string.IsNullOrEmpty(site) ? "default" : site.Trim();

                mUsername = username ?? string.Empty;
                mPassword = password ?? string.Empty;
                mApiKey   = (apiKey  ?? string.Empty).Trim();

                // A username takes precedence over an API key. Example: username 'admin' with key
                // 'k' gives login and the key goes unused; empty username with key 'k' gives
                // apiKey; both empty gives none.
                Mode = mUsername != string.Empty ? UnifiNetworkMode.login :
                       mApiKey   != string.Empty ? UnifiNetworkMode.apiKey : UnifiNetworkMode.none;

                if (Address == string.Empty)
                {
                    this.onInvalidIP?.Invoke();
                    return false;
                }

                if (Mode == UnifiNetworkMode.none)
                {
                    this.onError?.Invoke("No valid credentials provided.");
                    this.onInvalidLogin?.Invoke();
                    return false;
                }

                // Each Link gets a fresh HTTP client, so cookies and default headers from an
                // earlier session are not carried over.
                mhttp?.Dispose();
                mhttp = new SOLNOTECHttp(Mode == UnifiNetworkMode.login);
                mhttp.onConsole     = this.onConsole;
                mhttp.onException   = this.onException;

                // The base URL is always https on the chosen port; if it cannot be set up, this is
                // reported as an invalid address.
                if (!mhttp.Link($"https://{Address}:{Port}", 15, "application/json"))
                {
                    this.onInvalidIP?.Invoke();
                    return false;
                }

                // The whole connect sequence runs synchronously here, so Link returns only after
                // the first device load succeeds or a step fails.
                bRet = (Mode == UnifiNetworkMode.login) ? connectLogin() : connectKey();

                return bRet;
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("Link", ex);
                return false;
            }
            finally
            {
                // Runs on every exit from the try, early returns included, so onBegin is always
                // paired with onEnd.
                this.onConsole?.Invoke($"Link({(bRet ? "Complete" : "Failed")})->{this}");
                this.onEnd?.Invoke();
            }
        }

        /// <summary>
        /// Refresh.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke($"Refresh()... Mode:{Mode}");

            // Login mode polls devices and then clients on the caller's thread. API-key mode asks
            // the poller to run now. With no mode, nothing happens.
            if (Mode == UnifiNetworkMode.login)
            {
                pollDevices();
                pollClients();
            }
            else if (Mode == UnifiNetworkMode.apiKey)
            {
                mPolling?.PollNow();
            }
        }

        /// <summary>
        /// setConsole - apply console handler to all devices.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            // The HTTP client and socket got the old handler when they were created, so they are
            // updated here as well as the site.
            onConsole = console;
            if (mhttp != null)
            {
                mhttp.onConsole = console;
            }
            if (mWS != null)
            {
                mWS.onConsole = console;
            }

            // Iterates a snapshot, so the store lock is not held while handlers are assigned.
            foreach (SOLNOTECBaseDevice device in snapshotChildren())
            {
                device.onConsole = console;
            }

            onConsole?.Invoke($"setConsole()->{this}");
        }

        /// <summary>
        /// Dispose (and unlink).
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"Dispose()");
            // Set before unlink so a close notification that arrives while the socket is disposed
            // finds the link stopped and schedules no reconnect.
            mStopped = true;
            unlink();
            // Unlike unlink, Dispose also releases the HTTP client.
            mhttp?.Dispose();
            mhttp = null;
        }

        /// <summary>
        /// unlink.
        /// </summary>
        private void unlink()
        {
            onConsole?.Invoke("unlink()");

            mPolling?.Dispose();
            mReconnectTimer?.Dispose();
            mWS?.Dispose();

            mPolling = null;
            mReconnectTimer = null;
            mWS = null;
            mApiSite   = string.Empty;
            mReconnectWait = 0;
            // Assigned directly rather than through SetConnected, so unlinking does not raise
            // onConnected.
            isOnline = false;

            // Cached devices are kept across unlink; only each client's state is reset with cancelAwayTimer,
            // and the API-key fetch tracking is cleared.
            lock (mStoreLock)
            {
                foreach (UnifiClient client in mClients.Values)
                {
                    client.cancelAwayTimer();
                }

                mDetailsFetched.Clear();
                mPoeDevices.Clear();
            }
        }

        #region Create

        /// <summary>
        /// snapshotChildren - copies every cached child device under the
        /// store lock so callers can iterate it from any thread.
        /// </summary>
        private List<SOLNOTECBaseDevice> snapshotChildren()
        {
            // Order is devices, ports, outlets, clients, then access devices; the returned list is
            // new, so later store changes do not affect it.
            lock (mStoreLock)
            {
                List<SOLNOTECBaseDevice> children =
                    new List<SOLNOTECBaseDevice>();

                children.AddRange(mDevices.Values);
                children.AddRange(mPorts.Values);
                children.AddRange(mOutlets.Values);
                children.AddRange(mClients.Values);
                children.AddRange(mClientAccess.Values);

                return children;
            }
        }

        /// <summary>notifyUpdate - reports a changed child device.</summary>
        internal void notifyUpdate(SOLNOTECBaseDevice child)
        {
            // Internal, so other types in the assembly can report a child change through this
            // site's onUpdate; refreshAssociation uses it for ports.
            this.onConsole?.Invoke($"notifyUpdate({child})");
            this.onUpdate?.Invoke(child);
        }

        /// <summary>SetConnected - the site's online status.</summary>
        private void SetConnected(bool bConnected)
        {
            this.onConsole?.Invoke($"SetConnected({bConnected})");

            // Only a real change raises onConnected; the repeated true from every successful API
            // poll stays silent.
            if (isOnline == bConnected)
            {
                return;
            }

            isOnline = bConnected;
            this.onConnected?.Invoke(bConnected);
        }

        /// <summary>addClient.</summary>
        public UnifiClient addClient(string mac, string name = "")
        {
            // Creates the client even when addNewClients is false, because the private getClient
            // is called with bCreate true. onAdd fires only on first creation, and a MAC that
            // normalises to empty returns null.
            this.onConsole?.Invoke("addClient(mac:" + mac + ", name:" + name);

            bool isNew;
            UnifiClient client = getClient(mac, name, true, out isNew);

            if (isNew && (client != null))
            {
                this.onAdd?.Invoke(client);
            }

            return client;
        }

        /// <summary>addClientAccess.</summary>
        public UnifiClientAccess addClientAccess(string mac, string name = "")
        {
            this.onConsole?.Invoke("addClientAccess(mac:" + mac + ")");

            // The generic client is made first, so each access device wraps a cached client under
            // the same normalised MAC.
            UnifiClient client = addClient(mac, name);

            if (client == null)
            {
                return null;
            }

            UnifiClientAccess access;

            lock (mStoreLock)
            {
                // Asking again for the same MAC returns the existing access device without a
                // second onAdd.
                if (mClientAccess.TryGetValue(client.MAC, out access))
                {
                    return access;
                }

                access = new UnifiClientAccess(client);
                access.onConsole    = this.onConsole;
                access.onException  = this.onException;
                mClientAccess[client.MAC] = access;
            }

            // Raised after the lock is released, so handlers can call getters that take the store
            // lock.
            this.onAdd?.Invoke(access);
            return access;
        }

        /// <summary>getClient.</summary>
        private UnifiClient getClient(
            string mac,
            string name,
            bool   bCreate,
            out bool bNew)
        {
            // Lookup and creation happen under one lock, so two threads reporting the same new MAC
            // create only one client.
            bNew = false;

            string normal = UnifiJson.mac(mac);
            if (normal == string.Empty)
            {
                return null;
            }

            lock (mStoreLock)
            {
                UnifiClient existing;
                if (mClients.TryGetValue(normal, out existing))
                {
                    return existing;
                }

                // With bCreate false an unknown MAC gives null and bNew stays false; callers then
                // skip the update.
                if (!bCreate)
                {
                    return null;
                }

                this.onConsole?.Invoke(
                    "[Client] creating new client " + normal + ", " + name + ")");

                existing = new UnifiClient(this, normal, name);
                existing.onConsole    = this.onConsole;
                existing.onException  = this.onException;

                mClients[normal] = existing;
                bNew = true;

                return existing;
            }
        }

        /// <summary>
        /// applyClient - shared MAC/name discovery + update; a wired station
        /// also registers its switch-port association.
        /// </summary>
        private void applyClient(JObject c, bool bCreate)
        {
            // Only live station data (bCreate true) for a wired station that reports sw_mac
            // records an association. Its rank follows the best name available: 2 for a configured
            // name, 1 for a hostname, 0 when only the MAC remains. Example: empty name with
            // hostname 'printer' gives name 'printer' at rank 1.
            if (bCreate &&
                UnifiJson.getBool(c, "is_wired", false) &&
                UnifiJson.has(c, "sw_mac"))
            {
                string stationName = UnifiJson.getString(c, "name", string.Empty);
                string hostName    = UnifiJson.getString(c, "hostname", string.Empty);
                string stationMac  = UnifiJson.getString(c, "mac", string.Empty);

                registerAssociation(
                    stationMac,
                    UnifiJson.getString(c, "sw_mac", string.Empty),
                    UnifiJson.getInt(c, "sw_port", 0),
                    stationName != string.Empty ? stationName :
                    (hostName != string.Empty
                        ? hostName : UnifiJson.mac(stationMac)),
                    stationName != string.Empty ? 2 : (hostName != string.Empty ? 1 : 0));
            }

            UnifiClient client;
            bool isNew;

            // The name is name, else hostname. Creation needs both live data and addNewClients, so
            // user:sync (bCreate false) only updates clients that already exist.
            client = getClient(
                UnifiJson.getString(c, "mac", string.Empty),
                UnifiJson.getString(
                    c, "name", UnifiJson.getString(c, "hostname", string.Empty)),
                bCreate && addNewClients,
                out isNew);

            if (client == null)
            {
                return;
            }

            // updateFromStat runs first and its result is ORed with markConnected below, so a
            // change from either one raises a single onUpdate.
            bool updated = client.updateFromStat(c);

            // markConnected() is applied only on live station data; user:sync entries do not trigger it.
            if (bCreate)
            {
                updated |= client.markConnected();
            }

            applyClient(client, isNew, updated);
        }

        /// <summary>applyClient.</summary>
        private void applyClient(UnifiClient client, bool isNew, bool updated)
        {
            // Raises at most one event for the client: onAdd when it was just created, otherwise
            // onUpdate when something changed. A new client never gets both.
            if (isNew || updated)
            {
                this.onConsole?.Invoke(
                    $"applyClient({client}, isNew:{isNew}, updated:{updated})");
            }

            if (isNew)
            {
                this.onAdd?.Invoke(client);
            }
            else if (updated)
            {
                this.onUpdate?.Invoke(client);
            }

            UnifiClientAccess access;

            // The paired access device follows its client; look it up under
            // the store lock since the poll thread touches it too.
            lock (mStoreLock)
            {
                if (!mClientAccess.TryGetValue(client.MAC, out access))
                {
                    return;
                }
            }

            // refresh runs outside the lock, and its own result decides whether the access device
            // is reported, whether or not the client changed.
            if (access.refresh())
            {
                this.onUpdate?.Invoke(access);
            }
        }

        /// <summary>
        /// blockClient - UniFi "Block Client". Network blocks ALL
        /// connections, not just PoE.
        /// </summary>
        public bool blockClient(string mac, bool block)
        {
            this.onConsole?.Invoke($"blockClient({mac}, block:{block})");

            // Blocking is a login-only command. In API-key mode this reports an error and returns
            // false without touching the cache.
            if (!requireLogin("block client"))
            {
                return false;
            }

            // Block and unblock share the stamgr endpoint and differ only in cmd; the MAC is
            // normalised into the body.
            string relPath = "/cmd/stamgr";
            JObject body = new JObject();
            body.Add("cmd", block ? "block-sta" : "unblock-sta");
            body.Add("mac", UnifiJson.mac(mac));

            bool ok = command(relPath, body);

            // Keep the client device's own state honest.
            UnifiClient client = getClient(mac);
            // The cached client is changed only after the controller accepts the command. updateBlocked
            // returns true only when the state actually changes.
            if (ok && (client != null) && client.updateBlocked(block))
            {
                // Passing updated true with isNew false sends the change through onUpdate and the
                // access-device refresh.
                applyClient(client, false, true);
            }

            return ok;
        }

        /// <summary>reconnectClient - drops its Wi-Fi link so it reassociates.</summary>
        public bool reconnectClient(string mac)
        {
            this.onConsole?.Invoke("reconnectClient mac:" + mac);

            if (!requireLogin("reconnect client"))
            {
                return false;
            }

            // Sends kick-sta through stamgr; the cached client is not changed here.
            string relPath = "/cmd/stamgr";
            JObject body = new JObject();
            body.Add("cmd", "kick-sta");
            body.Add("mac", UnifiJson.mac(mac));

            return command(relPath, body);
        }

        /// <summary>applyDevice - shared MAC discovery + update (login mode).</summary>
        private void applyDevice(JObject d)
        {
            UnifiDevice device;
            bool isNew;

            // Devices are created whenever they are seen, with no gate like addNewClients; a MAC
            // that normalises to empty skips the entry.
            device = getDevice(
                UnifiJson.getString(d, "mac", string.Empty), out isNew);

            if (device == null)
            {
                return;
            }

            bool updated = device.updateFromStat(d);

            if (isNew)
            {
                this.onAdd?.Invoke(device);
            }
            else if (updated)
            {
                this.onUpdate?.Invoke(device);
            }

            // A wired device is itself a station on its uplink switch port.
            JObject uplink = UnifiJson.getObject(device.Raw, "uplink");

            // A wired uplink registers the device itself on its parent's port at rank 3, the
            // highest, so it outranks any client station on that port. A wireless or missing
            // uplink registers nothing.
            if (UnifiJson.getString(uplink, "type", string.Empty) == "wire")
            {
                registerAssociation(
                    device.MAC,
                    UnifiJson.getString(uplink, "uplink_mac", string.Empty),
                    UnifiJson.getInt(uplink, "uplink_remote_port", 0),
                    device.Name,
                    3);
            }

            List<JObject> ports = UnifiJson.getArray(device.Raw, "port_table")
                .OfType<JObject>().ToList();

            // Only ports that report port_poe become port devices. setPortCounts receives the highest port
            // index and the highest PoE port index, with 0 when there are none.
            List<JObject> poePorts = ports
                .Where(p => UnifiJson.getBool(p, "port_poe", false)).ToList();

            // Example: a port_table with port_idx 1 to 8, where ports 1 to 4 report port_poe,
            // gives setPortCounts(8, 4).
            device.setPortCounts(
                ports.Select(p => UnifiJson.getInt(p, "port_idx", 0))
                    .DefaultIfEmpty(0).Max(),
                poePorts.Select(p => UnifiJson.getInt(p, "port_idx", 0))
                    .DefaultIfEmpty(0).Max());

            foreach (JObject p in poePorts)
            {
                int index = UnifiJson.getInt(p, "port_idx", 0);

                // Entries without a positive port_idx are skipped, since they cannot form a
                // '{MAC}/{index}' key.
                if (index > 0)
                {
                    applyPort(device, index, p, false);
                }
            }

            foreach (JObject o in UnifiJson.getArray(device.Raw, "outlet_table")
                .OfType<JObject>())
            {
                int index = UnifiJson.getInt(o, "index", 0);

                // Outlets are created only for entries that readPowerEnabled accepts and that have a positive
                // index.
                if ((index > 0) && UnifiOutlet.readPowerEnabled(o))
                {
                    applyOutlet(device, index, o);
                }
            }
        }

        /// <summary>getDevice - cached device by MAC, created when missing.</summary>
        private UnifiDevice getDevice(string mac, out bool bNew)
        {
            bNew = false;

            string normal = UnifiJson.mac(mac);
            if (normal == string.Empty)
            {
                return null;
            }

            // Creation under the store lock keeps one device per normalised MAC when the socket
            // and a poll report it at the same time.
            lock (mStoreLock)
            {
                UnifiDevice existing;
                if (mDevices.TryGetValue(normal, out existing))
                {
                    return existing;
                }

                this.onConsole?.Invoke(
                    "[Device] creating new device " + normal + ")");

                existing = new UnifiDevice(this, normal);
                existing.onConsole    = this.onConsole;
                existing.onException  = this.onException;

                mDevices[normal] = existing;
                bNew = true;

                return existing;
            }
        }

        #endregion

        /// <summary>applyPort.</summary>
        private void applyPort(
            UnifiDevice parent,
            int index,
            JObject p,
            bool fromApiKey)
        {
            UnifiPort port;

            bool isNew = false;
            // Example: a parent whose normalised MAC is m, with index 5, gives key 'm/5', the same
            // key registerAssociation builds for a station on switch m, port 5.
            string key = string.Format(
                CultureInfo.InvariantCulture,
                "{0}/{1}", parent.MAC, index);

            lock (mStoreLock)
            {
                if (!mPorts.TryGetValue(key, out port))
                {
                    this.onConsole?.Invoke(string.Format(
                        "[Port] creating new {0}:{1}, fromApiKey:{2}", parent.MAC, index, fromApiKey));

                    port = new UnifiPort(parent, index);
                    port.onConsole    = this.onConsole;
                    port.onException  = this.onException;

                    mPorts[key] = port;
                    isNew = true;
                }
            }

            // addPort runs outside the store lock, once, only for a port created by this call.
            if (isNew)
            {
                parent.addPort(port);
            }

            // A new port starts with the current association winner, which covers stations
            // registered before the port existed; later changes arrive through refreshAssociation.
            if (isNew)
            {
                port.setConnected(associationWinner(key));
            }

            // API-key data comes from the integration interfaces list and login data from
            // port_table, so each has its own parser.
            bool updated = fromApiKey ? port.updateFromUplink(p) : port.updateFromPortTable(p);

            if (isNew)
            {
                this.onAdd?.Invoke(port);
            }
            else if (updated)
            {
                this.onUpdate?.Invoke(port);
            }
        }

        /// <summary>applyOutlet.</summary>
        private void applyOutlet(
            UnifiDevice parent,
            int index,
            JObject p)
        {
            this.onConsole?.Invoke(
                $"[applyOutlet] parent:{parent.MAC} - index:{index}");

            UnifiOutlet outlet;

            bool isNew = false;
            string key = string.Format(
                CultureInfo.InvariantCulture,
                "{0}/{1}", parent.MAC, index);

            lock (mStoreLock)
            {
                if (!mOutlets.TryGetValue(key, out outlet))
                {
                    outlet = new UnifiOutlet(parent, index);
                    outlet.onConsole    = this.onConsole;
                    outlet.onException  = this.onException;

                    mOutlets[key] = outlet;
                    isNew = true;
                }
            }

            // update also runs for new outlets; its result matters only for existing ones, since a
            // new outlet raises onAdd instead.
            bool updated = outlet.update(p);

            if (isNew)
            {
                this.onAdd?.Invoke(outlet);
            }
            else if (updated)
            {
                this.onUpdate?.Invoke(outlet);
            }
        }

        #endregion

        #region Actions

        /// <summary>restartDevice.</summary>
        internal bool restartDevice(
            UnifiDevice device,
            bool soft)
        {
            this.onConsole?.Invoke(
                $"[restartDevice] device:{device.MAC}, soft:{soft}");

            // API-key mode posts a RESTART action built from the integration site id and the
            // device's DeviceId, and soft plays no part in that request. Otherwise the devmgr
            // command carries reboot_type, and command() still requires login mode, so with no
            // mode it reports an error.
            if (Mode == UnifiNetworkMode.apiKey)
            {
                string path = "/v1/sites/" + mApiSite + "/devices/" + device.DeviceId + "/actions";
                JObject body = new JObject();
                body.Add("action", "RESTART");

                return postApi(path, body);
            }

            string relPath = "/cmd/devmgr";
            JObject bodyLegacy = new JObject();
            bodyLegacy.Add("cmd",      "restart");
            bodyLegacy.Add("mac",      device.MAC);
            bodyLegacy.Add("reboot_type", soft ? "soft" : "hard");

            return command(relPath, bodyLegacy);
        }

        /// <summary>locateDevice.</summary>
        internal bool locateDevice(
            UnifiDevice device,
            bool on)
        {
            this.onConsole?.Invoke(
                $"[locateDevice] device:{device.MAC}, on:{on}");

            // Locate has no API-key branch; only login mode can toggle it.
            if (!requireLogin("locate device"))
            {
                return false;
            }

            string relPath = "/cmd/devmgr";
            JObject body = new JObject();
            
            body.Add("cmd", on ? "set-locate" : "unset-locate");
            body.Add("mac", device.MAC);

            return command(relPath, body);
        }

        /// <summary>
        /// powerCyclePort - API-key mode: port action. Account mode: devmgr
        /// command.
        /// </summary>
        internal bool powerCyclePort(UnifiPort port)
        {
            this.onConsole?.Invoke(
                $"[powerCyclePort] port:{port.Device.MAC}/{port.Index}");

            if (Mode == UnifiNetworkMode.apiKey)
            {
                // Example: site id s, DeviceId d and port 3 give
                // '/v1/sites/s/devices/d/interfaces/ports/3/actions', which postApi places under
                // the integration prefix.
                string path = string.Format(
                    "/v1/sites/{0}/devices/{1}/interfaces/ports/{2}/actions",
                    mApiSite, port.Device.DeviceId, port.Index);
                JObject body = new JObject();
                body.Add("action", "POWER_CYCLE");

                return postApi(path, body);
            }

            string relPath = "/cmd/devmgr";
            JObject legacy = new JObject();
            legacy.Add("cmd",      "power-cycle");
            legacy.Add("mac",      port.Device.MAC);
            legacy.Add("port_idx", port.Index);

            return command(relPath, legacy);
        }

        /// <summary>setPortPower - PoE on (port's mode) or off via the device's port overrides.</summary>
        internal bool setPortPower(
            UnifiPort port,
            bool on)
        {
            this.onConsole?.Invoke(
                $"[setPortPower] port:{port.Device.MAC}/{port.Index} on:{on}");

            if (!requireLogin("port power"))
            {
                return false;
            }

            UnifiDevice device = port.Device;
            // Turning power on restores the port's own mode from poeOnMode() rather than a fixed value.
            string proposedState = on ? port.poeOnMode() : "off";

            // Locking the device serializes the read-modify-write of its overrides, so two port
            // changes on one switch cannot both start from the same array and drop each other's
            // entry.
            lock (device)
            {
                // A deep clone is edited, so Raw keeps the last accepted overrides if the PUT
                // fails.
                JArray ports = (JArray)UnifiJson.getArray(device.Raw, "port_overrides").DeepClone();

                JObject existing = ports
                    .OfType<JObject>()
                    .FirstOrDefault(p => UnifiJson.getInt(p, "port_idx", 0) == port.Index);

                // A port with no override entry yet gets a new one, which copies portconf_id from
                // the port's data when present.
                if (existing == null)
                {
                    existing = new JObject
                    {
                        { "port_idx", port.Index }
                    };

                    string existingConf = UnifiJson.getString(port.Raw, "portconf_id", string.Empty);

                    if (existingConf != string.Empty)
                    {
                        existing["portconf_id"] = existingConf;
                    }

                    ports.Add(existing);
                }

                existing["poe_mode"] = proposedState;

                // The body carries the whole overrides array, so entries for other ports on the
                // device go out unchanged alongside this one.
                string relPath = "/rest/device/" + device.DeviceId;

                JObject body = new JObject
                {
                    { "port_overrides", ports }
                };

                JObject response = request("PUT", relPath, body);

                // request returns null on any failure, including wrong mode or an error reply;
                // then neither Raw nor the port state changes.
                if (response == null)
                {
                    return false;
                }

                device.Raw["port_overrides"] = ports;
            }

            // The port's state is set and reported right away instead of waiting for the next
            // device sync.
            port.setPoweredOn(on);
            this.onUpdate?.Invoke(port);

            return true;
        }

        /// <summary>
        /// setOutletPower - pushes the relay state through the device's
        /// outlet overrides.
        /// </summary>
        internal bool setOutletPower(
            UnifiOutlet outlet,
            bool        on)
        {
            this.onConsole?.Invoke(
                $"[setOutletPower] outlet:{outlet.Device.MAC}/{outlet.Index}, on:{on}");

            if (!requireLogin("outlet"))
            {
                return false;
            }

            UnifiDevice device = outlet.Device;

            // Same pattern as setPortPower: clone, edit, PUT, then commit to Raw, under the same
            // per-device lock.
            lock (device)
            {
                JArray outlets = (JArray)UnifiJson.getArray(
                    device.Raw, "outlet_overrides").DeepClone();

                JObject existing = outlets
                    .OfType<JObject>().FirstOrDefault(
                        o => UnifiJson.getInt(o, "index", 0) == outlet.Index);

                // A new override entry takes its name from the outlet's data alongside the index.
                if (existing == null)
                {
                    existing = new JObject();

                    existing.Add("index", outlet.Index);
                    existing.Add("name",  UnifiJson.getString(outlet.Raw, "name", string.Empty));

                    outlets.Add(existing);
                }

                existing["relay_state"] = on;

                string relPath = "/rest/device/" + device.DeviceId;

                JObject body = new JObject();
                body.Add("outlet_overrides", outlets);

                JObject response = request("PUT", relPath, body);

                if (response == null)
                {
                    return false;
                }

                device.Raw["outlet_overrides"] = outlets;
            }

            outlet.setPowerState(on);
            this.onUpdate?.Invoke(outlet);

            return true;
        }

        /// <summary>requireLogin - true only in account (login) mode.</summary>
        private bool requireLogin(string action)
        {
            this.onConsole?.Invoke(
                $"[requireLogin] action:{action}, Mode:{Mode}");

            // Every request() call passes through here, so all site-relative REST calls fail fast
            // outside login mode.
            if (Mode == UnifiNetworkMode.login)
            {
                return true;
            }

            this.onError?.Invoke(
                action + " requires account credentials (UniFi controller login); this setting has no equivalent in the UniFi Network API.");

            return false;
        }

        #endregion

        #region Login

        /// <summary>connectLogin.</summary>
        private bool connectLogin()
        {
            this.onConsole?.Invoke("[connectLogin]...");

            // Order matters: login sets cookies and CSRF, loadSite needs them and resolves Site,
            // and the polls build their paths from that Site. Only login, site resolution and the
            // first device poll can fail the link; a failed client poll is tolerated.
            if (!login())
            {
                return false;
            }

            if (!loadSite())
            {
                return false;
            }

            if (!pollDevices())
            {
                return false;
            }

            pollClients();
            // The socket opens last; in login mode onConnected comes only from the socket opening,
            // so it follows the initial load.
            connectSocket();

            return true;
        }

        /// <summary>login - UniFi OS login first, classic controller as fallback.</summary>
        private bool login()
        {
            this.onConsole?.Invoke("[login] " + mUsername);

            int status;

            // The whole login holds mLoginLock, so no other request can run against a half-reset
            // session.
            lock (mLoginLock)
            {
                // Cookies and the CSRF header are cleared first, so the login request carries
                // nothing from the previous session.
                mhttp.ClearCookies();
                mhttp.AddDefaultHeader("X-CSRF-Token", string.Empty);

                JObject body = new JObject();
                body.Add("username", mUsername);
                body.Add("password", mPassword);
                body.Add("remember", true);

                string data = body.ToString(Formatting.None);
                // The UniFi OS login path is tried first.
                string text = mhttp.postString("/api/auth/login", data, null, "application/json");
                status = statusCode();

                isUnifiOS = true;

                // A 404, or a 200 whose body is not a JSON object, means a classic controller. The
                // same body is then posted to the classic path and isUnifiOS is cleared, which
                // drops the /proxy/network prefix from every later path.
                if ((status == 404) || ((status == 200) && (parseJson(text) == null)))
                {
                    isUnifiOS = false;
                    text = mhttp.postString("/api/login", data, null, "application/json");
                    status = statusCode();
                }

                // Status 0 (no response at all), 408 and 502 count as unreachable rather than as a
                // credential problem.
                if ((status == 0) || (status == 408) || (status == 502))
                {
                    this.onError?.Invoke(
                        string.Format("Couldn't reach {0}:{1}", Address, Port));
                    this.onInvalidIP?.Invoke();
                    return false;
                }

                // The controller's error text sits at meta.msg; a missing meta gives an empty
                // string, which the checks below treat as no error.
                string sError = UnifiJson.getString(
                    UnifiJson.getObject(parseJson(text), "meta"), "msg", string.Empty);

                // Checks run in order: 2FA, bad credentials, rate limit, then any remaining status
                // of 400 or more or api.err.* text. Example: a 400 with meta.msg 'api.err.Invalid'
                // is reported as invalid credentials, not as the generic failure.
                if ((status == 499) || (sError == "api.err.Ubic2faTokenRequired"))
                {
                    this.onError?.Invoke("[login] Two-factor authentication is enabled for this account; use a local account without 2FA.");
                    this.onInvalidLogin?.Invoke();
                    return false;
                }

                if ((status == 401) || (status == 403) || (sError == "api.err.Invalid"))
                {
                    this.onError?.Invoke("[login] Invalid username or password.");
                    this.onInvalidLogin?.Invoke();
                    return false;
                }

                if (status == 429)
                {
                    this.onError?.Invoke("[login] Too many login attempts; try again later.");
                    this.onInvalidLogin?.Invoke();
                    return false;
                }

                // Only this generic case returns without onInvalidLogin, so callers see an error
                // but not a credential failure.
                if ((status >= 400) || sError.StartsWith("api.err."))
                {
                    this.onError?.Invoke(
                        string.Format("[login] failed ({0}: {1})", status, sError));
                    return false;
                }

                // The login response's CSRF token becomes a default header for later requests; it
                // is set to empty when none came back.
                string csrf = responseHeader("X-CSRF-Token");
                mhttp.AddDefaultHeader("X-CSRF-Token", csrf);
                // The login response's Set-Cookie values are added to mhttp explicitly.
                copyCookies();

                this.onConsole?.Invoke(string.Format(
                    "[login] isUnifiOS:{0}, csrf:{1}",
                    isUnifiOS,
                    string.IsNullOrEmpty(csrf) ? "none" : "set"));
            }

            // This runs outside mLoginLock so that a re-login triggered from send() also refreshes
            // the cookie and CSRF headers on an existing socket.
            updateSocketHeaders();
            return true;
        }

        /// <summary>copyCookies - keeps the login response's cookies.</summary>
        private void copyCookies()
        {
            this.onConsole?.Invoke("[copyCookies]...");

            IEnumerable<string> values;
            HttpResponseMessage response = mhttp?.Response;

            if ((response == null) ||
                !response.Headers.TryGetValues("Set-Cookie", out values))
            {
                return;
            }

            foreach (string value in values)
            {
                KeyValuePair<string, string> cookie = SOLNOTECHttp.SplitCookie(value);

                // Entries whose name or value splits out empty are skipped.
                if (!string.IsNullOrEmpty(cookie.Key) && !string.IsNullOrEmpty(cookie.Value))
                {
                    mhttp.AddCookie(cookie.Key, cookie.Value);
                }
            }
        }

        /// <summary>loadSite - resolves the configured site by name or description.</summary>
        private bool loadSite()
        {
            this.onConsole?.Invoke("[loadSite] '" + Site + "'");

            // Calls send directly rather than request, because this path is not under
            // /api/s/{site}; the auth retry still applies.
            JObject result = send(
                "GET",
                (isUnifiOS ? "/proxy/network" : string.Empty) + "/api/self/sites",
                null,
                true);

            if (result == null)
            {
                return false;
            }

            List<JObject> sites = UnifiJson.getArray(result, "data")
                .OfType<JObject>().ToList();

            // Match order is name (case-insensitive), then internalReference, then the only site
            // when exactly one exists. Example: Site 'Default' matches a site named 'default'.
            JObject site = sites.FirstOrDefault(isSiteName)
                ?? sites.FirstOrDefault(isSiteReference);

            if ((site == null) && (sites.Count == 1))
            {
                site = sites[0];
                this.onConsole?.Invoke("[loadSite] '" + Site + "' not found, using the only site.");
            }

            if (site == null)
            {
                string have = string.Join(", ",
                    sites.Select(s => UnifiJson.getString(s, "name", string.Empty)));

                this.onError?.Invoke("No site named '" + Site + "'. Sites available: " + have);
                return false;
            }

            // Site is overwritten with the controller's own name, so request paths and the socket
            // URL use its exact value.
            Site = UnifiJson.getString(site, "name", string.Empty);

            this.onConsole?.Invoke(
                "[loadSite] site:" + Site + " (" + UnifiJson.getString(site, "internalReference", string.Empty) + ")");

            return true;
        }

        /// <summary>pollDevices.</summary>
        private bool pollDevices()
        {
            this.onConsole?.Invoke("[pollDevices]...");

            // Site-relative. On UniFi OS with Site 'default' this becomes
            // '/proxy/network/api/s/default/stat/device'.
            JObject result = request("GET", "/stat/device", null);

            if (result == null)
            {
                return false;
            }

            foreach (JObject d in UnifiJson.getArray(result, "data").OfType<JObject>())
            {
                applyDevice(d);
            }

            return true;
        }

        /// <summary>pollClients.</summary>
        private bool pollClients()
        {
            this.onConsole?.Invoke("[pollClients]...");

            JObject result = request("GET", "/stat/sta", null);

            if (result == null)
            {
                return false;
            }

            foreach (JObject c in UnifiJson.getArray(result, "data").OfType<JObject>())
            {
                // A live station list, so wired associations are re-verified and listed clients
                // are marked connected.
                applyClient(c, true);
            }

            // Decay runs after the whole list is applied, so every wired station still present has
            // just renewed its timestamp before stale entries are dropped.
            decayAssociations();

            return true;
        }

        /// <summary>command - POST to a site-relative path.</summary>
        private bool command(string path, JObject body)
        {
            this.onConsole?.Invoke("[command] " + path);

            // Any non-null reply counts as success; the body is not checked beyond what send
            // already checks.
            return request("POST", path, body) != null;
        }

        #endregion

        /// <summary>request - site-relative call in account (login) mode.</summary>
        public JObject request(
            string method,
            string path,
            JObject body = null)
        {
            onConsole?.Invoke($"[request] {method}, {path}");

            if (!requireLogin("request"))
            {
                return null;
            }

            // The method is upper-cased so submit's switch matches. Example on UniFi OS with Site
            // 'default': '/stat/sta' becomes '/proxy/network/api/s/default/stat/sta'; a classic
            // controller drops the prefix.
            return send(
                method.ToUpperInvariant(),
                $"{(isUnifiOS ? "/proxy/network" : string.Empty)}/api/s/{Site}{path}",
                body,
                true);
        }

        private JObject send(
            string method,
            string path,
            JObject body,
            bool bRetryAuth)
        {
            onConsole?.Invoke($"[send] {method}, {path}, retryAuth:{bRetryAuth}");

            int status;
            JObject result;
            string sError;
            string text;

            // Only the HTTP exchange and the status read are done under mLoginLock. mhttp.Response
            // is shared, so another thread's request in between would make statusCode() describe
            // the wrong call.
            lock (mLoginLock)
            {
                text = submit(method, path, body);
                status = statusCode();
            }

            // Parsing happens outside the lock; text and status are this call's own copies.
            result = parseJson(text);
            sError = UnifiJson.getString(
                UnifiJson.getObject(result, "meta"), "msg", string.Empty);

            // Retry once after re-login on auth expiry.
            if (((status == 401) || (sError == "api.err.LoginRequired")) && bRetryAuth)
            {
                // bRetryAuth is false on the retried call, so a second 401 ends there instead of
                // looping; a failed re-login returns null.
                this.onConsole?.Invoke(
                    "LoginRequired - Attempting re-login...");

                if (!login())
                {
                    return null;
                }

                return send(method, path, body, false);
            }

            switch (status)
            {
            case 0:
            case 408:
            case 502:
                this.onError?.Invoke(
                    "[send] Couldn't reach " + method + ", " + path);
                return null;
            }

            // Fails when the status is 400 or more, meta.rc is 'error', or the body is not a JSON
            // object. Example: a 200 with an empty body fails because result is null.
            if ((status >= 400) || (UnifiJson.getString(
                UnifiJson.getObject(result, "meta"), "rc", string.Empty) == "error") || (result == null))
            {
                this.onError?.Invoke(string.Format(
                    "[send] {0} {1} failed ({2}: {3})", method, path, status, sError));
                return null;
            }

            return result;
        }

        /// <summary>submit.</summary>
        private string submit(
            string method,
            string path,
            JObject body)
        {
            this.onConsole?.Invoke(
                "[submit] " + method + ", " + path);

            // A null body is serialised as '{}'; the GET branch does not use it.
            string data =
                    (body ?? new JObject())
                    .ToString(Formatting.None);

            switch (method)
            {
            case "GET":
                return mhttp.getString(path, 1);

            case "PUT":
                mhttp.putNoResponseContent(path, data, 1);
                return mhttp.getContentString();
            }

            // Any method other than GET and PUT, POST included, is posted as JSON.
            return mhttp.postString(path, data, null, "application/json");
        }

        /// <summary>statusCode.</summary>
        private int statusCode()
        {
            // Reads the response mhttp kept from its last exchange; no response gives 0, which
            // callers treat as unreachable.
            HttpResponseMessage response = mhttp?.Response;

            if (response != null)
            {
                return (int)response.StatusCode;
            }

            return 0;
        }

        /// <summary>responseHeader.</summary>
        private string responseHeader(string name)
        {
            IEnumerable<string> values;

            HttpResponseMessage response = mhttp?.Response;

            // A missing response or header gives an empty string; when there are several values,
            // only the first is used.
            if (response == null ||
                !response.Headers.TryGetValues(name, out values))
            {
                return string.Empty;
            }

            return values.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>parseJson.</summary>
        private JObject parseJson(
            string content)
        {
            // Bodies that do not start with '{', such as a JSON array or an HTML page, return null
            // without a parse attempt.
            if (string.IsNullOrEmpty(content) ||
                !content.TrimStart().StartsWith("{"))
            {
                return null;
            }

            try
            {
                return JObject.Parse(content);
            }
            catch (Exception ex)
            {
                // The logged excerpt is capped at 200 characters.
                this.onConsole?.Invoke(
                    $"[parseJson] {ex.Message}, {content.Length}, {(content.Length > 200 ? content.Substring(0, 200) : content)}");
                return null;
            }
        }

        #region Connect

        /// <summary>connectSocket.</summary>
        private void connectSocket()
        {
            this.onConsole?.Invoke("[connectSocket]...");

            if (mStopped)
            {
                return;
            }

            if (mWS == null)
            {
                mWS = new CPLLCWS();
                mWS.onConsole   = this.onConsole;
                mWS.onException = this.onException;

                mWS.onOpened  = onSocketOpened;
                mWS.onClosed  = onSocketClosed;
                mWS.onError = onSocketError;
                mWS.onMessageReceived  = onSocketMessage;

                mWS.UseOwnClient = true;
                mWS.Link(string.Format(
                    "wss://{0}:{1}{2}/wss/s/{3}/events",
                    Address, Port, isUnifiOS ? "/proxy/network" : string.Empty, Site));
            }

            // Headers are set before every Open, so a reconnect after re-login sends the new
            // cookie and token.
            updateSocketHeaders();
            mWS.Open();
        }

        /// <summary>updateSocketHeaders.</summary>
        private void updateSocketHeaders()
        {
            this.onConsole?.Invoke("[updateSocketHeaders]...");

            if ((mWS == null) || (mhttp == null))
            {
                return;
            }

            // All mhttp cookies are joined into one header value, for example 'a=1; b=2'.
            string cookie = string.Join("; ",
                mhttp.GetCookies().Cast<System.Net.Cookie>()
                    .Select(c => $"{c.Name}={c.Value}"));

            mWS.SetRequestHeader("Cookie",    cookie);
            // The token is read from the response mhttp currently holds.
            mWS.SetRequestHeader("X-CSRF-Token",  responseHeader("X-CSRF-Token"));
        }

        private void onSocketOpened()
        {
            this.onConsole?.Invoke("[onSocketOpened]...");
            // A successful open resets the backoff, so the next drop waits 5 seconds again.
            mReconnectWait = 0;
            SetConnected(true);
        }

        private void onSocketClosed()
        {
            this.onConsole?.Invoke($"[onSocketClosed], mStopped:{mStopped}");
            SetConnected(false);

            // API-key mode is poll-only - no socket, no reconnect timer.
            if (mStopped || (Mode != UnifiNetworkMode.login))
            {
                return;
            }

            // 5 -> 10 -> 20 -> 40 -> 60 seconds, capped at 60.
            mReconnectWait =
                Math.Min(Math.Max(mReconnectWait * 2, 5), 60);

            // Any pending timer is replaced, so back-to-back closes leave a single scheduled
            // reconnect.
            mReconnectTimer?.Dispose();
            mReconnectTimer = new SOLNOTECTimer(onReconnectElapsed,
                mReconnectWait,
                false, false);
        }

        private void onReconnectElapsed()
        {
            this.onConsole?.Invoke("[onReconnectElapsed]...");

            if (mStopped)
            {
                return;
            }

            // Re-login before reconnecting the socket.
            if (login() && pollDevices())
            {
                pollClients();
                connectSocket();
            }
            else
            {
                onSocketClosed();
            }
        }

        private void onSocketError(string message)
        {
            this.onConsole?.Invoke("websocket.error: " + message);

            // An auth failure during the connect upgrade means the session is
            // stale - close so the reconnect path fires immediately.
            if ((mWS != null) && !mWS.Connected &&
                (message != null) &&
                message.Contains("401"))
            {
                mWS.Close(false);
            }
        }

        private void onSocketMessage(string payload)
        {
            this.onConsole?.Invoke($"[onSocketMessage] payload:{payload?.Length ?? 0}");

            // A payload that is not a JSON object is dropped.
            JObject message = parseJson(payload);

            if (message == null)
            {
                return;
            }

            // The class comes from meta.message and applies to every item in data.
            string klass =
                UnifiJson.getString(UnifiJson.getObject(message, "meta"), "message", string.Empty);

            this.onConsole?.Invoke(
                $"[parseSocket] class:{klass}, {UnifiJson.getArray(message, "data").Count}");

            foreach (JObject data in UnifiJson.getArray(message, "data").OfType<JObject>())
            {
                // Each item has its own try, so one bad entry does not stop the rest of the batch.
                try
                {
                    switch (klass)
                    {
                    // sta:sync is live station data and may create clients; user:sync only updates
                    // clients already known.
                    case "sta:sync":
                        applyClient(data, true);
                        break;

                    case "user:sync":
                        applyClient(data, false);
                        break;

                    case "device:sync":
                        applyDevice(data);
                        break;

                    case "events":
                        applyEvent(data);
                        break;
                    }

                    // Raw passthrough for unmodelled classes too.
                    this.onMessage?.Invoke(klass, data);
                }
                catch (Exception ex)
                {
                    this.onException?.Invoke(
                        "[parseSocket] " + klass, ex);
                }
            }

            // Decay runs once per sta:sync batch, after all its stations have renewed their
            // associations.
            if (klass == "sta:sync")
            {
                decayAssociations();
            }
        }

        private void applyEvent(JObject data)
        {
            string mac;
            string key = UnifiJson.getString(data, "key", string.Empty);

            this.onConsole?.Invoke("[applyEvent] key:" + key);

            // The station MAC is taken from user, then guest, then station; an event with none of
            // them is ignored.
            mac = UnifiJson.getString(data, "user", string.Empty);

            if (mac == string.Empty)
            {
                mac = UnifiJson.getString(data, "guest", string.Empty);
            }

            if (mac == string.Empty)
            {
                mac = UnifiJson.getString(data, "station", string.Empty);
            }

            if (mac == string.Empty)
            {
                return;
            }

            // Creation here follows addNewClients, and a new client is named from the event's
            // hostname.
            if (ConnectEvents.Contains(key))
            {
                bool isNew;
                UnifiClient client = getClient(
                    mac,
                    UnifiJson.getString(data, "hostname", string.Empty),
                    addNewClients,
                    out isNew);

                if (client != null)
                {
                    applyClient(client, isNew, client.markConnected());
                    return;
                }
            }
            else if (DisconnectEvents.Contains(key))
            {
                // markAway applies only to a cached client; an unknown MAC is not created.
                getClient(mac)?.markAway();

                // A wired station leaving drops its port association.
                if ((key == "EVT_LU_Disconnected") || (key == "EVT_LG_Disconnected"))
                {
                    // An empty device MAC makes registerAssociation remove the station's
                    // association and refresh the port it had.
                    registerAssociation(mac, string.Empty, 0, string.Empty, 0);
                    return;
                }
            }
            else if (BlockEvents.Contains(key) || UnblockEvents.Contains(key))
            {
                UnifiClient client = getClient(mac);
                if ((client != null) && client.updateBlocked(BlockEvents.Contains(key)))
                {
                    applyClient(client, false, true);
                }
            }
        }

        /// <summary>registerAssociation - records (or clears) the switch port a station sits on.</summary>
        private void registerAssociation(
            string stationMac,
            string deviceMac,
            int portIndex,
            string name,
            int precedence)
        {
            string normalMac  = UnifiJson.mac(stationMac);
            string normalDevice = UnifiJson.mac(deviceMac);

            if (normalMac == string.Empty)
            {
                return;
            }

            // Example: device MAC m and port 7 give 'm/7'. An empty device MAC, or a port of 0 or
            // less, gives an empty key, which means clear.
            string port = (normalDevice != string.Empty) && (portIndex > 0)
                ? string.Format(CultureInfo.InvariantCulture, "{0}/{1}", normalDevice, portIndex)
                : string.Empty;

            PortAssociation existing;
            string removed = null;

            lock (mStoreLock)
            {
                if (mAssociations.TryGetValue(normalMac, out existing))
                {
                    // An unchanged report only renews LastVerified. This keeps the entry from
                    // decaying and triggers no port refresh.
                    if ((existing.PortKey == port) &&
                        (existing.Name == name) &&
                        (existing.Rank == precedence))
                    {
                        existing.LastVerified = DateTime.UtcNow;
                        return;
                    }

                    removed = existing.PortKey;
                }
                else if (port == string.Empty)
                {
                    // Clearing a station that has no association is a no-op.
                    return;
                }

                if (port == string.Empty)
                {
                    mAssociations.Remove(normalMac);
                }
                else
                {
                    mAssociations[normalMac] = new PortAssociation
                    {
                        PortKey       = port,
                        Name          = name,
                        Rank          = precedence,
                        LastVerified  = DateTime.UtcNow
                    };
                }
            }

            this.onConsole?.Invoke(
                "[Association] " + normalMac + ", " + name + ", " +
                (port == string.Empty ? "Removed" : port));

            // Both the old and the new port are re-evaluated because the station may have moved,
            // for example from 'm/3' to 'm/5'. refreshAssociation ignores a null or empty key, and
            // the second call is skipped when the key is unchanged.
            refreshAssociation(removed);

            if (port != removed)
            {
                refreshAssociation(port);
            }
        }

        /// <summary>
        /// Drops associations not re-verified within awaySeconds (at least 60).
        /// Catches the "station missed a disconnect event" edge case.
        /// </summary>
        private void decayAssociations()
        {
            List<string> stale = new List<string>();

            // Example: awaySeconds 300 drops entries last verified more than 300 seconds ago;
            // awaySeconds 30 still waits 60.
            DateTime threshold = DateTime.UtcNow.AddSeconds(-Math.Max(60, awaySeconds));

            lock (mStoreLock)
            {
                // ToList copies the matches first, because the dictionary cannot be changed while
                // it is being enumerated.
                foreach (KeyValuePair<string, PortAssociation> kv in
                         mAssociations.Where(a => a.Value.LastVerified < threshold)
                             .ToList())
                {
                    stale.Add(kv.Value.PortKey);
                    mAssociations.Remove(kv.Key);
                }
            }

            if (stale.Count > 0)
            {
                this.onConsole?.Invoke("[decayAssociations] " + stale.Count);
            }

            // Ports are refreshed outside the lock, each once, even when several stations on the
            // same port went stale.
            foreach (string port in stale.Distinct())
            {
                refreshAssociation(port);
            }
        }

        /// <summary>Highest-ranked station on the port, ties broken by MAC.</summary>
        private string associationWinner(string portKey)
        {
            lock (mStoreLock)
            {
                // Example: a device uplink (rank 3) and a named station (rank 2) on 'm/1' give the
                // device's name; two rank-2 stations give the one whose MAC sorts first ordinally.
                // A port with no association gives an empty string.
                return mAssociations
                    .Where(a => a.Value.PortKey == portKey)
                    .OrderByDescending(a => a.Value.Rank)
                    .ThenBy(a => a.Key, StringComparer.Ordinal)
                    .Select(a => a.Value.Name)
                    .FirstOrDefault() ?? string.Empty;
            }
        }

        private void refreshAssociation(string portKey)
        {
            if (string.IsNullOrEmpty(portKey))
            {
                return;
            }

            UnifiPort port;

            // Ports not yet created are skipped; applyPort reads the winner when it creates them.
            lock (mStoreLock)
            {
                if (!mPorts.TryGetValue(portKey, out port))
                {
                    return;
                }
            }

            // notifyUpdate fires only when setConnected reports a change.
            if (port.setConnected(associationWinner(portKey)))
            {
                notifyUpdate(port);
            }
        }

        #endregion

        #region API Key

        /// <summary>connectKey.</summary>
        private bool connectKey()
        {
            this.onConsole?.Invoke("[connectKey]...");

            // API-key access always goes through the console's integration prefix, so isUnifiOS is
            // forced true.
            isUnifiOS = true;
            mhttp.AddDefaultHeader("X-API-KEY",  mApiKey);

            // The info call also checks the key: a 401 or 403 ends the link through parseApi's
            // invalid-login path.
            JObject appInfo = requestApi("/v1/info");

            if (appInfo == null)
            {
                return false;
            }

            ApplicationVersion =
                UnifiJson.getString(appInfo, "applicationVersion", string.Empty);

            List<JObject> sites = requestApiPaged("/v1/sites");

            if (sites == null)
            {
                return false;
            }

            // Matching is exact and case-sensitive, on id or siteId first and then name. Unlike
            // loadSite, there is no single-site fallback.
            JObject site = sites.FirstOrDefault(isSiteId)
                ?? sites.FirstOrDefault(isSiteNameExact);

            if (site == null)
            {
                this.onError?.Invoke("No site named '" + Site + "'");
                return false;
            }

            // From here on, site paths use this id rather than the configured Site text.
            mApiSite = UnifiJson.getString(site, "id", string.Empty);

            // The first poll runs synchronously, so Link returns false when devices or clients
            // cannot be read.
            if (!pollOnce())
            {
                return false;
            }

            mPolling = new SOLNOTECPolling();
            mPolling.onTimedout = this.onPoll;
            // Example: pollingSeconds 10 starts the poller at 30, while 60 stays 60.
            mPolling.Start(Math.Max(30, pollingSeconds));

            return true;
        }

        /// <summary>onPoll.</summary>
        private void onPoll()
        {
            this.onConsole?.Invoke("[onPoll]...");

            // The result of each round is reported back to the poller.
            if (pollOnce())
            {
                mPolling?.Succeeded();
            }
            else
            {
                mPolling?.Failed();
            }
        }

        /// <summary>pollOnce.</summary>
        private bool pollOnce()
        {
            this.onConsole?.Invoke("[pollOnce]...");

            List<JObject> devices =
                requestApiPaged("/v1/sites/" + mApiSite + "/devices");

            // Clients are requested only when devices succeeded. Either failure leaves clients
            // null, marks the site offline and applies nothing from this round.
            List<JObject> clients =
                devices == null ? null :
                requestApiPaged("/v1/sites/" + mApiSite + "/clients");

            if (clients == null)
            {
                SetConnected(false);
                return false;
            }

            foreach (JObject d in devices)
            {
                applyDeviceV1(d);
            }

            foreach (JObject c in clients)
            {
                bool isNew;
                UnifiClient client = getClient(
                    UnifiJson.getString(c, "macAddress", string.Empty),
                    UnifiJson.getString(c, "name", string.Empty),
                    addNewClients,
                    out isNew);

                if (client != null)
                {
                    // Integration client data always counts as live, so every listed client is
                    // marked connected.
                    bool updated = client.updateFromIntegration(c);
                    updated |= client.markConnected();
                    applyClient(client, isNew, updated);
                }
            }

            // API-key mode has no socket, so the online state follows poll success.
            SetConnected(true);

            return true;
        }

        /// <summary>applyDeviceV1 - device from the UniFi Network API; fetches its PoE ports.</summary>
        private void applyDeviceV1(JObject d)
        {
            this.onConsole?.Invoke("[applyDeviceV1]...");

            bool isNew;
            UnifiDevice device = getDevice(
                UnifiJson.getString(d, "macAddress", string.Empty), out isNew);

            if (device == null)
            {
                return;
            }

            bool updated = device.updateFromIntegration(d);

            if (isNew)
            {
                this.onAdd?.Invoke(device);
            }
            else if (updated)
            {
                this.onUpdate?.Invoke(device);
            }

            bool needDetails;

            lock (mStoreLock)
            {
                // Details are fetched for a device never fetched before and, on every poll, for
                // devices already known to have PoE ports. Example: a switch without PoE is
                // fetched once; a PoE switch is fetched every round.
                needDetails = !mDetailsFetched.Contains(device.MAC) || mPoeDevices.Contains(device.MAC);
            }

            if (!needDetails)
            {
                return;
            }

            JObject details = requestApi("/v1/sites/" + mApiSite + "/devices/" + device.DeviceId);

            // A failed fetch is not recorded, so the device is tried again on the next poll.
            if (details == null)
            {
                return;
            }

            lock (mStoreLock)
            {
                mDetailsFetched.Add(device.MAC);
            }

            List<JObject> ports = UnifiJson.getArray(
                UnifiJson.getObject(details, "interfaces"), "ports")
                .OfType<JObject>().ToList();

            // Here a port counts as PoE when it has a poe member at all; idx is its index.
            List<JObject> poePorts = ports
                .Where(p => UnifiJson.has(p, "poe")).ToList();

            device.setPortCounts(
                ports.Select(p => UnifiJson.getInt(p, "idx", 0))
                    .DefaultIfEmpty(0).Max(),
                poePorts.Select(p => UnifiJson.getInt(p, "idx", 0))
                    .DefaultIfEmpty(0).Max());

            // Once added, a device stays in mPoeDevices until unlink clears the set.
            if (poePorts.Count > 0)
            {
                lock (mStoreLock)
                {
                    mPoeDevices.Add(device.MAC);
                }
            }

            foreach (JObject p in poePorts)
            {
                applyPort(device, UnifiJson.getInt(p, "idx", 0), p, true);
            }
        }

        /// <summary>requestApi.</summary>
        private JObject requestApi(string path)
        {
            this.onConsole?.Invoke("[requestApi] " + path);

            int status;
            string text;

            lock (mLoginLock)
            {
                // Every integration path goes under '/proxy/network/integration'; for example
                // '/v1/info' becomes '/proxy/network/integration/v1/info'.
                text = mhttp.getString("/proxy/network/integration" + path, 1);

                status = statusCode();
            }

            return parseApi(path, status, text);
        }

        /// <summary>requestApiPaged.</summary>
        private List<JObject> requestApiPaged(string path)
        {
            this.onConsole?.Invoke(
                "[requestApiPaged] " + path);

            List<JObject> all = new List<JObject>();
            int offset = 0;
            JObject page;
            List<JObject> data;

            do
            {
                // Paging uses only offset. Example: totalCount 250 with pages of 100 requests
                // offsets 0, 100 and 200, then stops at 250.
                page = requestApi(string.Format("{0}?offset={1}", path, offset));

                // A failed page discards everything gathered so far.
                if (page == null)
                {
                    return null;
                }

                data =
                    UnifiJson.getArray(page, "data")
                        .OfType<JObject>().ToList();

                all.AddRange(data);
                offset += data.Count;
            }
            // An empty page also ends the loop, so a totalCount larger than the data returned
            // cannot loop forever. A missing totalCount reads as 0 and stops after the first page.
            while ((data.Count != 0) &&
                   (offset < UnifiJson.getLong(page, "totalCount", 0L)));

            return all;
        }

        /// <summary>postApi.</summary>
        private bool postApi(
            string path,
            JObject body)
        {
            this.onConsole?.Invoke(
                "[postApi] " + path);

            int code;
            string text;

            lock (mLoginLock)
            {
                text = mhttp.postString(
                    "/proxy/network/integration" + path,
                    (body ?? new JObject())
                        .ToString(Formatting.None),
                    null,
                    "application/json");

                code = statusCode();
            }

            // Any 2xx counts as success, even with an empty body. Other codes go through parseApi,
            // which reports the error and returns null for a status of 400 or more or a non-JSON
            // body.
            return ((code >= 200) && (code < 300)) ||
                (parseApi(path, code, text) != null);
        }

        private JObject parseApi(
            string       path,
            int          status,
            string       text)
        {
            this.onConsole?.Invoke(
                $"[parseApi] path:{path}, statusCode:{status}");

            // The same unreachable codes as login and send.
            switch (status)
            {
            case 0:
            case 408:
            case 502:
                this.onError?.Invoke(
                    string.Format("Couldn't reach {0}:{1}", Address, Port));
                this.onInvalidIP?.Invoke();
                return null;
            }

            JObject json = parseJson(text);

            // A 401 or 403 is treated as a bad key and raises onInvalidLogin, ahead of the generic
            // failure check.
            if ((status == 401) || (status == 403))
            {
                this.onError?.Invoke(
                    $"[parseApi] HTTP {status} - check API key");

                this.onInvalidLogin?.Invoke();
                return null;
            }

            // The error text comes from the reply's message field, empty when absent.
            if ((status >= 400) || (json == null))
            {
                this.onError?.Invoke(
                    $"[parseApi] {path} => {status} : {UnifiJson.getString(json, "message", string.Empty)}");
                return null;
            }

            return json;
        }

        #endregion

        #region Helpers

        /// <summary>isSiteName.</summary>
        private bool isSiteName(
            JObject s)
        {
            // Case-insensitive; loadSite tries this first.
            return string.Equals(
                UnifiJson.getString(s, "name", string.Empty),
                Site,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>isSiteReference.</summary>
        private bool isSiteReference(
            JObject s)
        {
            // Case-insensitive; loadSite's second match, used when no site name matches.
            return string.Equals(
                UnifiJson.getString(s, "internalReference", string.Empty),
                Site,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>isSiteId.</summary>
        private bool isSiteId(
            JObject s)
        {
            // Ordinal, case-sensitive compare against id or siteId, so Site may hold the site id
            // directly.
            return (UnifiJson.getString(s, "id", string.Empty) == Site) ||
                (UnifiJson.getString(s, "siteId", string.Empty) == Site);
        }

        /// <summary>isSiteNameExact.</summary>
        private bool isSiteNameExact(
            JObject s)
        {
            // Case-sensitive name match, connectKey's fallback after id.
            return UnifiJson.getString(s, "name", string.Empty) == Site;
        }

        #endregion

        /// <summary>
        /// PortAssociation - one station's switch port, with its rank and
        /// the time it was last confirmed.
        /// </summary>
        private sealed class PortAssociation
        {
            /// <summary>
            /// Key '{device MAC}/{port}' of the port the station sits on.
            /// </summary>
            public string PortKey;
            /// <summary>
            /// Name the port reports when this entry wins.
            /// </summary>
            public string Name;
            /// <summary>
            /// 3 for a device uplink, 2 for a station name, 1 for a hostname, 0 for MAC only;
            /// higher wins.
            /// </summary>
            public int Rank;
            /// <summary>
            /// UTC time of the last identical report; decayAssociations compares it against the
            /// awaySeconds threshold.
            /// </summary>
            public DateTime LastVerified;
        }
    }
}
