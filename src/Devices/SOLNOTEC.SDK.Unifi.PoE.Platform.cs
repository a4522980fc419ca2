/*
 * Models UniFi network objects as SOLNOTEC devices: network clients, a per-client access switch,
 * managed network devices and their PoE outlets, plus JSON helpers. Client and device models keep
 * a Raw JObject that incoming payloads are merged into. They read their properties back out of Raw
 * and return whether anything they track changed, so the owning SOLNOTECUnifiNetwork can decide
 * whether to notify. Clients and devices each take two payload shapes: stat payloads with
 * snake_case keys and integration payloads with camelCase keys. Blocking, reconnecting,
 * restarting, locating and outlet power are not carried out here but forwarded to the owner
 * network.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
    /// <summary>
    /// A network client keyed by its normalized MAC, whose inherited isOn flag means connected; it
    /// drops to off when the away timer expires while still on, or when the owner calls
    /// setConnected.
    /// </summary>
    public class UnifiClient : SOLNOTECRelayDevice {
        private SOLNOTECUnifiNetwork owner;
        public SOLNOTECUnifiNetwork Owner {
            get {
                return owner;
            }
        }
        private void setOwner(SOLNOTECUnifiNetwork value) {
            owner = value;
        }

        private string hostname = String.Empty;
        public string Hostname {
            get {
                return hostname;
            }
        }
        private void setHostname(string value) {
            hostname = value;
        }

        private string ip = String.Empty;
        public string Ip {
            get {
                return ip;
            }
        }
        private void setIp(string value) {
            ip = value;
        }

        private bool wired;
        public bool isWired {
            get {
                return wired;
            }
        }
        private void setWired(bool value) {
            wired = value;
        }

        private bool guest;
        public bool isGuest {
            get {
                return guest;
            }
        }
        private void setGuest(bool value) {
            guest = value;
        }

        private bool blocked;
        public bool isBlocked {
            get {
                return blocked;
            }
        }
        private void setBlocked(bool value) {
            blocked = value;
        }

        private string essid = String.Empty;
        public string Essid {
            get {
                return essid;
            }
        }
        private void setEssid(string value) {
            essid = value;
        }

        private string uplinkMac = String.Empty;
        public string UplinkMac {
            get {
                return uplinkMac;
            }
        }
        private void setUplinkMac(string value) {
            uplinkMac = value;
        }

        private int switchPort;
        public int SwitchPort {
            get {
                return switchPort;
            }
        }
        private void setSwitchPort(int value) {
            switchPort = value;
        }

        private DateTime lastSeen = DateTime.MinValue;
        public DateTime LastSeen {
            get {
                return lastSeen;
            }
        }
        private void setLastSeen(DateTime value) {
            lastSeen = value;
        }

        /// <summary>
        /// Accumulates every merged payload, so a key missing from a later update keeps its earlier
        /// value rather than being cleared.
        /// </summary>
        private JObject raw = new JObject();
        public JObject Raw {
            get {
                return raw;
            }
        }
        private void setRaw(JObject value) {
            raw = value;
        }

        /// <summary>
        /// Mirrors the inherited isOn flag, which only setConnected writes in this class.
        /// </summary>
        public bool isConnected {
            get {
                return isOn;
            }
        }

        public override string ToString() {
            return MAC + "|" + Name + "|" + (isOn ? "on" : "off") + (isBlocked ? "|blocked" : String.Empty) + "|" + Ip;
        }
        /// <summary>
        /// Replaced on each connect or away signal and null when no grace period is pending.
        /// </summary>
        private SOLNOTECTimer awayTimer;
        /// <summary>
        /// Guards the Raw merge plus identity read-out, and every replacement or disposal of
        /// awayTimer.
        /// </summary>
        private readonly Object sync = new Object();
        /// <summary>
        /// MAC is normalized before it becomes the ID, so differently formatted MAC strings for the
        /// same client yield the same ID; an empty name falls back to the MAC, and the client
        /// starts disconnected.
        /// </summary>
        internal UnifiClient(SOLNOTECUnifiNetwork network, string mac, string name) {
            setOwner(network);
            MAC = UnifiJson.mac(mac);
            ID = MAC;
            Name = String.IsNullOrEmpty(name) ? MAC : name;
            Address = network.Address;
            Manufacturer = "Ubiquiti";
            Model = "UniFi client";
            hasTransition = false;
            isInitialized = true;
            setConnected(false);
        }
        /// <summary>
        /// Merges a stat payload into Raw, then recomputes identity and uplink fields from the
        /// merged Raw. Only identity changes and a blocked change count toward the result;
        /// hostname, essid, uplink and port updates are applied silently.
        /// </summary>
        internal Boolean updateFromStat(JObject update) {
            lock (sync) {
                UnifiJson.merge(Raw, update);
                // A configured name wins; if it is missing or empty, the hostname is used, and if
                // both are empty applyIdentity keeps the current Name.
                String name = UnifiJson.getString(Raw, "name", String.Empty);
                if (name == String.Empty) name = UnifiJson.getString(Raw, "hostname", String.Empty);
                Boolean changed = applyIdentity(name, UnifiJson.getString(Raw, "ip", String.Empty), UnifiJson.getBool(Raw, "is_wired", false), UnifiJson.getBool(Raw, "is_guest", false));
                setHostname(UnifiJson.getString(Raw, "hostname", String.Empty));
                setEssid(UnifiJson.getString(Raw, "essid", String.Empty));
                // Prefers uplink_mac and falls back to sw_mac only when uplink_mac is absent or
                // JSON null.
                setUplinkMac(UnifiJson.getString(Raw, UnifiJson.has(Raw, "uplink_mac") ? "uplink_mac" : "sw_mac", String.Empty));
                setSwitchPort(UnifiJson.getInt(Raw, "sw_port", 0));
                // Blocked is read from the update rather than Raw, so a payload without the key
                // leaves the blocked flag and the change result untouched.
                if (UnifiJson.has(update, "blocked")) changed |= updateBlocked(UnifiJson.getBool(update, "blocked", false));
                return changed;
            }
        }
        /// <summary>
        /// Same merge-then-read pattern for integration payloads. Wired and guest are derived from
        /// string types, so any type other than exactly "wired" or "guest" counts as false.
        /// </summary>
        internal Boolean updateFromIntegration(JObject update) {
            lock (sync) {
                UnifiJson.merge(Raw, update);
                String connection = UnifiJson.getString(Raw, "type", String.Empty);
                // If access is missing or not an object, getObject yields null and getString
                // returns the empty default, making the client non-guest.
                String access = UnifiJson.getString(UnifiJson.getObject(Raw, "access"), "type", String.Empty);
                setUplinkMac(UnifiJson.getString(Raw, "uplinkDeviceId", String.Empty));
                return applyIdentity(UnifiJson.getString(Raw, "name", String.Empty), UnifiJson.getString(Raw, "ipAddress", String.Empty), connection == "wired", access == "guest");
            }
        }
        /// <summary>
        /// Reports a change, logs it, then stores all four values. An empty name is ignored for
        /// both the comparison and the assignment.
        /// </summary>
        private Boolean applyIdentity(String name, String address, Boolean isWiredClient, Boolean isGuestClient) {
            // Since && binds tighter than ||, this is true when a non-empty name differs, or when
            // the address, wired flag or guest flag differs.
            Boolean changed = name != String.Empty && name != Name || (address != Ip || isWiredClient != isWired) || isGuestClient != isGuest;
            if (changed) onConsole?.Invoke(String.Format("[UnifiClient] {0} changed (name='{1}' ip='{2}' wired={3} guest={4})", MAC, name, address, isWiredClient, isGuestClient));
            if (name != String.Empty) Name = name;
            setIp(address);
            setWired(isWiredClient);
            setGuest(isGuestClient);
            return changed;
        }

        internal Boolean updateBlocked(Boolean value) {
            onConsole?.Invoke(String.Format("[UnifiClient] {0} blocked={1}", MAC, value));
            Boolean changed = isBlocked != value;
            setBlocked(value);
            return changed;
        }

        /// <summary>
        /// Returns true only on the off-to-on transition; repeated calls still refresh LastSeen and
        /// restart the grace period.
        /// </summary>
        internal Boolean markConnected() {
            onConsole?.Invoke("[UnifiClient] connect " + MAC);
            setLastSeen(DateTime.UtcNow);
            // Restarting the timer here means a client stays connected until awaySeconds pass
            // without another markConnected or markAway.
            startAwayTimer();
            Boolean changed = !isOn;
            setConnected(true);
            return changed;
        }

        /// <summary>
        /// Starts a fresh grace period but leaves the connected state alone; the client only goes
        /// off when that timer expires.
        /// </summary>
        internal void markAway() {
            onConsole?.Invoke("[UnifiClient] away " + MAC);
            startAwayTimer();
        }
        /// <summary>
        /// Replaces any pending timer, so only the most recent signal's grace period can expire.
        /// </summary>
        private void startAwayTimer() {
            onConsole?.Invoke(String.Format("[UnifiClient] {0} away grace {1}s", MAC, Owner.awaySeconds));
            lock (sync) {
                awayTimer?.Dispose();
                // Clamps the interval, so an awaySeconds of 0 or a negative value gives a 1 second
                // grace period.
                awayTimer = new SOLNOTECTimer(onAwayElapsed, Owner.awaySeconds < 1 ? 1 : Owner.awaySeconds, false, false);
            }
        }
        /// <summary>
        /// Runs when the grace period ends: clears its own timer under the lock, then turns the
        /// client off and tells the owner, unless it is already off.
        /// </summary>
        private void onAwayElapsed() {
            onConsole?.Invoke("[UnifiClient] " + MAC + " away expired");
            lock (sync) {
                awayTimer?.Dispose();
                awayTimer = null;
            }
            // Skipping an already-off client avoids a duplicate notification to the owner.
            if (!isOn)
                return;
            setConnected(false);
            Owner.notifyUpdate(this);
        }
        /// <summary>
        /// Keeps isOn and the move state in step: connected maps to Opened and disconnected to
        /// Closed. Only an actual change is logged.
        /// </summary>
        internal void setConnected(Boolean value) {
            if (value != isOn) onConsole?.Invoke(String.Format("[UnifiClient] {0} on={1}", MAC, value));
            isOn = value;
            state = value ? SOLNOTECMoveState.Opened : SOLNOTECMoveState.Closed;
        }

        /// <summary>
        /// Drops any pending grace period, so the client keeps its current connected state until
        /// another signal arrives.
        /// </summary>
        internal void cancelAwayTimer() {
            onConsole?.Invoke("[UnifiClient] cancel away timer " + MAC);
            lock (sync) {
                awayTimer?.Dispose();
                awayTimer = null;
            }
        }
        /// <summary>
        /// Clients cannot be switched, so open and close only log; the state changes solely through
        /// the update methods and the timer.
        /// </summary>
        public override void setClose() {
            onConsole?.Invoke("[UnifiClient] setClose " + MAC + " (read-only)");
        }
        public override void setOpen() {
            onConsole?.Invoke("[UnifiClient] setOpen " + MAC + " (read-only)");
        }
        /// <summary>
        /// Returns whatever the owner network reports for the reconnect request on this MAC.
        /// </summary>
        public Boolean reconnect() {
            onConsole?.Invoke("[UnifiClient] reconnect " + MAC);
            return Owner.reconnectClient(MAC);
        }
    }
    /// <summary>
    /// Exposes a client's blocked flag as a relay: on means access allowed and off means blocked.
    /// Commands go to the owner's blockClient.
    /// </summary>
    public class UnifiClientAccess : SOLNOTECRelayDevice {
        private UnifiClient client;
        public UnifiClient Client {
            get {
                return client;
            }
        }
        private void setClient(UnifiClient value) {
            client = value;
        }

        /// <summary>
        /// Writable only when the owner network runs in login mode.
        /// </summary>
        public override Boolean isReadOnly {
            get {
                return Client.Owner.Mode != UnifiNetworkMode.login;
            }
        }

        public override string ToString() {
            return MAC + "|" + Name + "|" + (isOn ? "on" : "blocked");
        }
        /// <summary>
        /// The ":access" suffix keeps the ID distinct from the UnifiClient, which uses the bare
        /// MAC. refresh seeds the initial state from the client.
        /// </summary>
        internal UnifiClientAccess(UnifiClient source) {
            setClient(source);
            ID = source.MAC + ":access";
            MAC = source.MAC;
            Name = source.Name;
            Address = source.Address;
            Manufacturer = "Ubiquiti";
            Model = "UniFi client access";
            hasTransition = false;
            isInitialized = true;
            refresh();
        }
        /// <summary>
        /// Pulls the current blocked flag and name from the wrapped client. It returns true if
        /// either the allowed state or the name differs from before.
        /// </summary>
        internal Boolean refresh() {
            onConsole?.Invoke(String.Format("[UnifiClientAccess] {0} isBlocked={1}", MAC, Client.isBlocked));
            Boolean allowed = !Client.isBlocked;
            Boolean changed = allowed != isOn || Name != Client.Name;
            Name = Client.Name;
            isOn = allowed;
            state = allowed ? SOLNOTECMoveState.Opened : SOLNOTECMoveState.Closed;
            return changed;
        }
        /// <summary>
        /// Close asks the owner to unblock (false) and open asks it to block (true). Local state is
        /// not changed here; it follows the next refresh.
        /// </summary>
        public override void setClose() {
            onConsole?.Invoke("[UnifiClientAccess] setClose " + MAC);
            Client.Owner.blockClient(MAC, false);
        }
        public override void setOpen() {
            onConsole?.Invoke("[UnifiClientAccess] setOpen " + MAC);
            Client.Owner.blockClient(MAC, true);
        }

        /// <summary>
        /// When access is currently allowed this issues the block request, otherwise the unblock
        /// request.
        /// </summary>
        public void setToggle() {
            onConsole?.Invoke("[UnifiClientAccess] setToggle " + MAC);
            if (isOn)
                setOpen();
            else
                setClose();
        }
    }
    /// <summary>
    /// A managed UniFi network device. Its press action restarts it, and its port list is built by
    /// the owner through addPort.
    /// </summary>
    public class UnifiDevice : SOLNOTECButtonDevice {
        private SOLNOTECUnifiNetwork owner;
        public SOLNOTECUnifiNetwork Owner {
            get {
                return owner;
            }
        }
        private void setOwner(SOLNOTECUnifiNetwork value) {
            owner = value;
        }

        private String deviceId = String.Empty;
        public String DeviceId {
            get {
                return deviceId;
            }
        }
        private void setDeviceId(String value) {
            deviceId = value;
        }

        private String deviceType = String.Empty;
        public String Type {
            get {
                return deviceType;
            }
        }
        private void setType(String value) {
            deviceType = value;
        }

        private String deviceState = String.Empty;
        public String State {
            get {
                return deviceState;
            }
        }
        private void setDeviceState(String value) {
            deviceState = value;
        }

        private Boolean upgradable;
        public Boolean isUpgradable {
            get {
                return upgradable;
            }
        }
        private void setUpgradable(Boolean value) {
            upgradable = value;
        }

        private Boolean locateSupported;
        public Boolean hasLocate {
            get {
                return locateSupported;
            }
        }
        private void setHasLocate(Boolean value) {
            locateSupported = value;
        }

        private Boolean locating;
        public Boolean isLocating {
            get {
                return locating;
            }
        }
        private void setLocating(Boolean value) {
            locating = value;
        }

        private Int64 uptime;
        public Int64 Uptime {
            get {
                return uptime;
            }
        }
        private void setUptime(Int64 value) {
            uptime = value;
        }

        private Int32 portCount;
        public Int32 PortCount {
            get {
                return portCount;
            }
        }
        private void setPortCount(Int32 value) {
            portCount = value;
        }

        private Int32 poePortCount;
        public Int32 PoePortCount {
            get {
                return poePortCount;
            }
        }
        private void setPoePortCount(Int32 value) {
            poePortCount = value;
        }

        /// <summary>
        /// Locked on itself for both adding and reading, so enumeration never overlaps an add.
        /// </summary>
        private readonly List<UnifiPort> ports = new List<UnifiPort>();
        /// <summary>
        /// Returns a new list sorted by port Index; changes to the returned list do not affect the
        /// device.
        /// </summary>
        public List<UnifiPort> Ports {
            get {
                lock (ports) {
                    return ports.OrderBy(i => i.Index).ToList();
                }
            }
        }

        private JObject raw = new JObject();
        public JObject Raw {
            get {
                return raw;
            }
        }
        private void setRaw(JObject value) {
            raw = value;
        }

        public override string ToString() {
            return MAC + "|" + Name + "|" + Model + "|" + Type + "|" + State + "|" + Address + "|" + FirmwareVersion;
        }
        /// <summary>
        /// Indexed by the numeric stat state code; code 1 ("connected") is the only one treated as
        /// available.
        /// </summary>
        private static readonly String[] StateNames = new[] { "disconnected", "connected", "pending", "firmware-mismatch", "upgrading", "provisioning", "heartbeat-missed", "adopting", "deleting",
            "inform-error", "adopt-failed", "isolated" };
        internal UnifiDevice(SOLNOTECUnifiNetwork network, string mac) {
            setOwner(network);
            MAC = UnifiJson.mac(mac);
            ID = MAC;
            Name = MAC;
            Manufacturer = "Ubiquiti";
            isInitialized = true;
        }
        /// <summary>
        /// Merges a stat payload and re-reads all fields from Raw. The result is true only when the
        /// text of ToString or the availability differs afterwards.
        /// </summary>
        internal Boolean updateFromStat(JObject update) {
            UnifiJson.merge(Raw, update);
            // The snapshot covers MAC, name, model, type, state, address, firmware and
            // availability only, so changes to upgradable, locating or uptime are applied without
            // being reported.
            String before = ToString() + isAvailable.ToString();
            Int32 stateCode = UnifiJson.getInt(Raw, "state", -1);
            // Prefers device_id and falls back to _id when device_id is absent or null.
            setDeviceId(UnifiJson.getString(Raw, UnifiJson.has(Raw, "device_id") ? "device_id" : "_id", String.Empty));
            Name = UnifiJson.getString(Raw, "name", MAC);
            Model = UnifiJson.getString(Raw, "model", String.Empty);
            setType(UnifiJson.getString(Raw, "type", String.Empty));
            Address = UnifiJson.getString(Raw, "ip", String.Empty);
            SerialNumber = UnifiJson.getString(Raw, "serial", String.Empty);
            FirmwareVersion = UnifiJson.getString(Raw, "version", String.Empty);
            // Out-of-range codes keep a readable state; a missing state reads as -1 and becomes
            // "state -1".
            setDeviceState(stateCode >= 0 && stateCode < StateNames.Length ? StateNames[stateCode] : "state " + stateCode.ToString());
            isAvailable = stateCode == 1;
            setUpgradable(UnifiJson.getBool(Raw, "upgradable", false));
            // Locate support is inferred from the key being present with a non-null value,
            // independent of its boolean value.
            setHasLocate(UnifiJson.has(Raw, "locating"));
            setLocating(UnifiJson.getBool(Raw, "locating", false));
            setUptime(UnifiJson.getLong(Raw, "uptime", 0));
            return hasChanged(before);
        }
        /// <summary>
        /// Integration variant: the state arrives as a string, and type, serial, locate and uptime
        /// are not touched.
        /// </summary>
        internal Boolean updateFromIntegration(JObject update) {
            UnifiJson.merge(Raw, update);
            String before = ToString() + isAvailable.ToString();
            setDeviceId(UnifiJson.getString(Raw, "deviceId", String.Empty));
            Name = UnifiJson.getString(Raw, "name", MAC);
            Model = UnifiJson.getString(Raw, "model", String.Empty);
            Address = UnifiJson.getString(Raw, "ipAddress", String.Empty);
            FirmwareVersion = UnifiJson.getString(Raw, "firmwareVersion", String.Empty);
            setDeviceState(UnifiJson.getString(Raw, "state", String.Empty));
            // Only the exact, case-sensitive value "READY" marks the device available.
            isAvailable = State == "READY";
            setUpgradable(UnifiJson.getBool(Raw, "firmwareUpdatable", false));
            return hasChanged(before);
        }
        /// <summary>
        /// Compares the pre-update snapshot with the current values and logs the device when they
        /// differ.
        /// </summary>
        private Boolean hasChanged(string before) {
            if (before == ToString() + isAvailable.ToString())
                return false;
            onConsole?.Invoke(String.Format("[UnifiDevice] changed {0}", this));
            return true;
        }

        /// <summary>
        /// Stores both counts only when at least one differs, so an unchanged report produces no
        /// log line.
        /// </summary>
        internal void setPortCounts(Int32 count, Int32 poeCount) {
            if (count == PortCount && poeCount == PoePortCount)
                return;
            onConsole?.Invoke(String.Format("[UnifiDevice] {0} portCount={1} poeCount={2}", MAC, count, poeCount));
            setPortCount(count);
            setPoePortCount(poeCount);
        }

        /// <summary>
        /// Duplicates, judged by List.Contains (Equals), are ignored, so re-adding the same port
        /// object is harmless.
        /// </summary>
        internal void addPort(UnifiPort port) {
            onConsole?.Invoke(String.Format("[UnifiDevice] {0} port added {1}", MAC, port.Index));
            lock (ports) {
                if (!ports.Contains(port))
                    ports.Add(port);
            }
        }

        public override void setPress() {
            onConsole?.Invoke("[UnifiDevice] setPress " + MAC);
            restart(false);
        }

        /// <summary>
        /// Forwards to the owner with the negation of hard, so a plain press passes true as the
        /// second argument.
        /// </summary>
        public Boolean restart(Boolean hard = false) {
            onConsole?.Invoke(String.Format("[UnifiDevice] restart {0} hard={1}", MAC, hard));
            return Owner.restartDevice(this, !hard);
        }

        public Boolean locate(Boolean on) {
            onConsole?.Invoke(String.Format("[UnifiDevice] locate {0} on={1}", MAC, on));
            return Owner.locateDevice(this, on);
        }
    }
    /// <summary>
    /// Null-tolerant readers over Newtonsoft JObjects. Missing keys, JSON nulls, null objects and
    /// empty keys all resolve to the caller's default.
    /// </summary>
    public static class UnifiJson {
        /// <summary>
        /// Returns null for a null object, an empty key, a missing key or an explicit JSON null, so
        /// every getter treats these cases the same way.
        /// </summary>
        public static JToken token(JObject o, string key) {
            if (o == null || String.IsNullOrEmpty(key))
                return null;
            JToken t;
            if (!o.TryGetValue(key, out t))
                return null;
            if (t == null || (t.Type == JTokenType.Null))
                return null;
            return t;
        }
        /// <summary>
        /// Non-string tokens are rendered with ToString; for example, a number 5 gives "5".
        /// </summary>
        public static String getString(JObject o, string key, String def = "") {
            JToken t = token(o, key);
            if (t == null) return def;
            if (t.Type == JTokenType.String) return (String)t;
            return t.ToString();
        }
        /// <summary>
        /// Integers map to true when non-zero; other tokens are parsed as text, where "True" or
        /// "false" work case-insensitively and anything else returns def.
        /// </summary>
        public static Boolean getBool(JObject o, string key, Boolean def = false) {
            JToken t = token(o, key);
            if (t == null) return def;
            if (t.Type == JTokenType.Boolean)
                return (Boolean)t;
            if (t.Type == JTokenType.Integer)
                return (Int64)t != 0;
            Boolean b;
            return Boolean.TryParse(t.ToString(), out b) ? b : def;
        }
        /// <summary>
        /// Floats are truncated toward zero, so 3.9 gives 3. Strings are parsed, and unparsable
        /// text returns def.
        /// </summary>
        public static Int64 getLong(JObject o, string key, Int64 def = 0) {
            JToken t = token(o, key);
            if (t == null)
                return def;
            if (t.Type == JTokenType.Integer)
                return (Int64)t;
            if (t.Type == JTokenType.Float)
                return (Int64)((double)t);
            Int64 n;
            return Int64.TryParse(t.ToString(), out n) ? n : def;
        }
        public static Int32 getInt(JObject o, string key, Int32 def = 0) {
            return (Int32)getLong(o, key, def);
        }
        public static Boolean has(JObject o, string key) {
            return token(o, key) != null;
        }
        public static JObject getObject(JObject o, string key) {
            return token(o, key) as JObject;
        }
        /// <summary>
        /// Never returns null, so callers can iterate a missing or non-array value as an empty
        /// array.
        /// </summary>
        public static JArray getArray(JObject o, string key) {
            JArray a = token(o, key) as JArray;
            return a ?? new JArray();
        }
        /// <summary>
        /// Reads Unix epoch seconds, so 60 gives one minute past the epoch in UTC. Zero, negative
        /// or missing values give DateTime.MinValue.
        /// </summary>
        public static DateTime getTime(JObject o, string key) {
            Int64 v = getLong(o, key, 0);
            return v > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(v) : DateTime.MinValue;
        }

        /// <summary>
        /// Shallow merge: each top-level property of update replaces the one in raw, and nested
        /// objects are replaced whole rather than merged. Deep cloning keeps raw from sharing
        /// tokens with the update.
        /// </summary>
        public static void merge(JObject raw, JObject update) {
            if (raw == null || update == null)
                return;
            foreach (JProperty p in update.Properties()) {
                raw[p.Name] = p.Value.DeepClone();
            }
        }
        /// <summary>
        /// Trims, lowercases and turns dashes into colons. A bare 12-character string is split into
        /// pairs, so "AABBCCDDEEFF" becomes "aa:bb:cc:dd:ee:ff"; any other form passes through as
        /// is.
        /// </summary>
        public static String mac(String value) {
            if (String.IsNullOrEmpty(value)) return String.Empty;
            String m = value.Trim().ToLowerInvariant().Replace('-', ':');
            if (m.Length == 12 && m.IndexOf(':') < 0) {
                String x = String.Empty;
                for (Int32 i = 0; i < 12; i += 2)
                    x += (i == 0 ? String.Empty : ":") + m.Substring(i, 2);
                m = x;
            }
            return m;
        }
    }
    /// <summary>
    /// One switchable port of a UnifiDevice. Its on flag mirrors the port's poe_enable value, and
    /// switching is delegated to the owner network.
    /// </summary>
    public class UnifiOutlet : SOLNOTECRelayDevice {
        private UnifiDevice device;
        public UnifiDevice Device {
            get {
                return device;
            }
        }
        private void setDevice(UnifiDevice value) {
            device = value;
        }

        private String outletName = String.Empty;
        public String OutletName {
            get {
                return outletName;
            }
        }
        private void setOutletName(String value) {
            outletName = value;
        }

        private Boolean metering;
        public Boolean hasMetering {
            get {
                return metering;
            }
        }
        private void setMetering(Boolean value) {
            metering = value;
        }

        private String power = String.Empty;
        public String Power {
            get {
                return power;
            }
        }
        private void setPower(String value) {
            power = value;
        }

        private Boolean cycleEnabled;
        public Boolean isCycleEnabled {
            get {
                return cycleEnabled;
            }
        }
        private void setCycleEnabled(Boolean value) {
            cycleEnabled = value;
        }

        private JObject raw = new JObject();
        public JObject Raw {
            get {
                return raw;
            }
        }
        private void setRaw(JObject value) {
            raw = value;
        }

        public override string ToString() {
            return String.Format("{0}:{1}|{2}|{3}|{4}{5}", Device.MAC, Index, Name, isOn ? "on" : "off", Power, isAvailable ? String.Empty : "|offline");
        }
        /// <summary>
        /// The ID combines the device MAC with the port index, so outlets stay unique per device.
        /// </summary>
        internal UnifiOutlet(UnifiDevice owner, Int32 index) {
            setDevice(owner);
            Index = index;
            ID = String.Format("{0}:port:{1}", owner.MAC, index);
            Manufacturer = "Ubiquiti";
            hasTransition = false;
            isInitialized = true;
        }
        /// <summary>
        /// Replaces Raw with the given port object rather than merging into it. It returns true
        /// when ToString differs afterwards, which covers the name, power, on state and the
        /// device's availability.
        /// </summary>
        internal Boolean update(JObject port) {
            onConsole?.Invoke(String.Format("[UnifiOutlet] {0}:{1} update", Device.MAC, Index));
            String before = ToString();
            Int32 poeMode = UnifiJson.getInt(port, "poe_mode", 0);
            setRaw(port);
            setOutletName(UnifiJson.getString(port, "name", String.Format("port {0}", Index)));
            // An explicit has_metering wins; otherwise metering is taken from bit 2 of poe_mode,
            // so a poe_mode of 3 gives true and 1 gives false.
            setMetering(UnifiJson.has(port, "has_metering") ? UnifiJson.getBool(port, "has_metering", false) : (poeMode & 2) != 0);
            setPower(UnifiJson.getString(port, "poe_power", String.Empty));
            setCycleEnabled(UnifiJson.getBool(port, "poe_cycle", false));
            // Built from the device's current name, so the device must be updated before its
            // outlets for the outlet names to be current.
            Name = Device.Name + "|" + OutletName;
            Model = Device.Model;
            Address = Device.Address;
            isAvailable = Device.isAvailable;
            // Power state here comes only from poe_enable. A missing key reads as off.
            setPowerState(UnifiJson.getBool(port, "poe_enable", false));
            return before != ToString();
        }
        /// <summary>
        /// Reads output_power_enable when it is present and non-null; otherwise uses bit 1 of
        /// poe_mode, so 3 gives true and 2 gives false.
        /// </summary>
        internal static Boolean readPowerEnabled(JObject port) {
            if (UnifiJson.has(port, "output_power_enable")) return UnifiJson.getBool(port, "output_power_enable", false);
            return (UnifiJson.getInt(port, "poe_mode", 0) & 1) != 0;
        }
        /// <summary>
        /// Sets the on flag and the move state together, with on mapping to Opened.
        /// </summary>
        internal void setPowerState(Boolean value) {
            onConsole?.Invoke(String.Format("[UnifiOutlet] {0}:{1} state={2}", Device.MAC, Index, value));
            isOn = value;
            state = value ? SOLNOTECMoveState.Opened : SOLNOTECMoveState.Closed;
        }
        /// <summary>
        /// Close requests power on (true) and open requests power off (false) from the owner. The
        /// local state is not changed here.
        /// </summary>
        public override void setClose() {
            onConsole?.Invoke(String.Format("[UnifiOutlet] setClose {0}:{1}", Device.MAC, Index));
            Device.Owner.setOutletPower(this, true);
        }
        public override void setOpen() {
            onConsole?.Invoke(String.Format("[UnifiOutlet] setOpen {0}:{1}", Device.MAC, Index));
            Device.Owner.setOutletPower(this, false);
        }
        /// <summary>
        /// When the outlet is on this issues the power-off request, otherwise the power-on request.
        /// </summary>
        public void setToggle() {
            onConsole?.Invoke(String.Format("[UnifiOutlet] setToggle {0}:{1}", Device.MAC, Index));
            if (isOn)
                setOpen();
            else
                setClose();
        }
    }
}
