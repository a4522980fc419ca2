/*
 * Represents one port of a UnifiDevice as a relay device, where "on" means the port supplies PoE
 * power. The device's code feeds the port JSON through updateFromPortTable or updateFromUplink.
 * Each update takes a ToString snapshot first, rewrites the fields, copies name, model, address
 * and availability from the device, and compares the snapshot again to report whether anything
 * visible changed. Power commands are not applied here: setClose, setOpen and setCycle pass the
 * request to Device.Owner, and the new state comes back through a later update or setPoweredOn.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
  public class UnifiPort : SOLNOTECRelayDevice
  {
    private UnifiDevice device;
    private int poeCaps = 0;
    private bool poeGood = false;
    private bool up = false;
    private string portName = string.Empty;
    private string poeMode = string.Empty;
    private string poePower = string.Empty;
    private string poeClass = string.Empty;
    private string connected = string.Empty;
    private JObject raw = new JObject();

    public UnifiDevice Device { get { return device; }}
    public string PortName { get { return portName; }}
    public string PoeMode { get { return poeMode; }}
    public int PoeCaps { get { return poeCaps; }}
    public string PoePower { get { return poePower; }}
    public bool PoeGood { get { return poeGood; }}
    public string PoeClass { get { return poeClass; }}
    public bool isUp { get { return up; }}
    public string Connected { get { return connected; }}
    /// <summary>
    /// Commands are accepted only when the owning network is in login mode; every other mode makes
    /// the port read-only.
    /// </summary>
    public override bool isReadOnly { get { return Device.Owner.Mode != UnifiNetworkMode.login; } }
    public JObject Raw { get { return raw; }}
    /// <summary>
    /// A port counts as powered when poe_good was set, or when PoePower parses as an
    /// invariant-culture number above zero. For example, "4.20" gives 4.2 and true, while "" fails
    /// to parse and gives false unless PoeGood is set.
    /// </summary>
    public bool isPowered
    {
      get
      {
        double watts;
        return PoeGood || (double.TryParse(PoePower, NumberStyles.Float, CultureInfo.InvariantCulture, out watts) && watts > 0);
      }
    }

    /// <summary>
    /// ID joins the owner's MAC and the port index with a dash, so index 3 yields "&lt;MAC&gt;-3".
    /// isInitialized is set last, after every other field has been assigned.
    /// </summary>
    internal UnifiPort(UnifiDevice owner, int index)
    {
      setDevice(owner);
      Index = index;
      ID = string.Format("{0}-{1}", owner.MAC, index);
      Manufacturer = "Ubiquiti";
      hasTransition = false;

      isInitialized = true;
    }

    private void setDevice(UnifiDevice value)
    {
      device = value;
    }

    private void setPortName(string value)
    {
      portName = value;
    }

    private void setPoeMode(string value)
    {
      poeMode = value;
    }

    private void setPoeCaps(int value)
    {
      poeCaps = value;
    }

    private void setPoePower(string value)
    {
      poePower = value;
    }

    private void setPoeGood(bool value)
    {
      poeGood = value;
    }

    private void setPoeClass(string value)
    {
      poeClass = value;
    }

    private void setUp(bool value)
    {
      up = value;
    }

    private void setConnectedValue(string value)
    {
      connected = value;
    }

    private void setRaw(JObject value)
    {
      raw = value;
    }

    public override string ToString()
    {
      return string.Format("({0}:{1}) [{2}, Port={3}, PoeMode={4}, PoePower={5}{6}{7}]",
        Device.MAC, Index, Name,
        isOn ? "on" : "off",
        PoeMode, PoePower, isPowered ? ", isPowered=True" : string.Empty,
        isAvailable ? string.Empty : ", NotAvailable");
    }

    /// <summary>
    /// Reads one port_table entry. A missing or empty name falls back to "#&lt;index&gt;". Returns
    /// true only when the ToString text differs from the snapshot taken at entry.
    /// </summary>
    internal bool updateFromPortTable(JObject port)
    {
      string value = ToString();
      setRaw(port);
      setPortName(UnifiJson.getString(port, "name", string.Empty));
      if (PortName == string.Empty)
      {
        setPortName(string.Format("#{0}", Index));
      }
      setPoeMode(UnifiJson.getString(port, "poe_mode", string.Empty));
      setPoeCaps(UnifiJson.getInt(port, "poe_caps", 0));
      setPoePower(UnifiJson.getString(port, "poe_power", string.Empty));
      setPoeGood(UnifiJson.getBool(port, "poe_good", false));
      setPoeClass(UnifiJson.getString(port, "poe_class", string.Empty));
      setUp(UnifiJson.getBool(port, "up", false));
      // This must run after setPortName, because Name is built as "<device name>, <PortName>".
      syncFromDevice();
      // A non-empty poe_mode decides the power state, and any value other than "off" counts as on.
      // When poe_mode is empty, the port_poe flag is used instead.
      setPoweredOn(PoeMode != string.Empty
        ? PoeMode != "off"
        : UnifiJson.getBool(port, "port_poe", false));
      return reportChange(value);
    }

    /// <summary>
    /// Uplink data has no port table, so lldp_table's poe_good drives both PoeMode ("auto" or
    /// "off") and the power state. The port is up only when state is exactly "forwarding".
    /// </summary>
    internal bool updateFromUplink(JObject uplink)
    {
      string value = ToString();
      JObject lldp = UnifiJson.getObject(uplink, "lldp_table");
      setRaw(uplink);
      setPortName(string.Format("#{0}", Index));
      setPoeMode(UnifiJson.getBool(lldp, "poe_good", false) ? "auto" : "off");
      setUp(UnifiJson.getString(uplink, "state", string.Empty)
        == "forwarding");
      syncFromDevice();
      setPoweredOn(UnifiJson.getBool(lldp, "poe_good", false));
      return reportChange(value);
    }

    /// <summary>
    /// Only the fields shown by ToString count as a change: MAC, index, name, on/off, mode, power,
    /// isPowered and availability. A change to PoeClass, PoeCaps, isUp or Raw alone returns false.
    /// </summary>
    private bool reportChange(string value)
    {
      if (value == ToString()) return false;
      onConsole?.Invoke(string.Format("Port: {0}", this));
      return true;
    }

    private void syncFromDevice()
    {
      Name = Device.Name + ", " + PortName;
      Model = Device.Model;
      Address = Device.Address;
      isAvailable = Device.isAvailable;
    }

    /// <summary>
    /// The message is logged only on a transition, but isOn and state are always assigned. On maps
    /// to opening and off maps to closing.
    /// </summary>
    internal void setPoweredOn(bool on)
    {
      if (on != isOn)
      {
        onConsole?.Invoke(string.Format("Port: {0}.{1} (isPoweredOn = {2}).",
          Device.MAC, Index, on));
      }
      isOn = on;
      state = on ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;
    }

    /// <summary>
    /// Null is treated as an empty string. Returns false, with no log, when the value is unchanged.
    /// </summary>
    internal bool setConnected(string name)
    {
      name = name ?? string.Empty;
      if (name == Connected) return false;
      onConsole?.Invoke(string.Format("SetConnected to {0}:{1} [{2}]", Device.MAC, Index, name));
      setConnectedValue(name);
      return true;
    }

    /// <summary>
    /// A PoeCaps value of 8 selects "pasv". Every other value, including 0, selects "auto".
    /// </summary>
    internal string poeOnMode()
    {
      if (PoeCaps != 8)
      {
        return "auto";
      }
      return "pasv";
    }

    /// <summary>
    /// Closing the relay means powering the port on, and setOpen below means powering it off.
    /// </summary>
    public override void setClose()
    {
      onConsole?.Invoke(string.Format("Client.setClose {0}.{1} poweringOn ...", Device.MAC, Index));
      Device.Owner.setPortPower(this, true);
    }

    public override void setOpen()
    {
      onConsole?.Invoke(string.Format("Client.setOpen {0}.{1} poweringOff ...", Device.MAC, Index));
      Device.Owner.setPortPower(this, false);
    }

    /// <summary>
    /// Uses the cached isOn and does not read the port again, so it acts on the state from the last
    /// update.
    /// </summary>
    public void setToggle()
    {
      onConsole?.Invoke(string.Format("Client.setToggle {0}.{1} togglingPower ...", Device.MAC, Index));
      if (isOn)
      {
        setOpen();
      }
      else
      {
        setClose();
      }
    }

    /// <summary>
    /// Returns whatever the owner's power-cycle call reports.
    /// </summary>
    public bool setCycle()
    {
      onConsole?.Invoke(string.Format("Client.setCycle {0}.{1} cyclingPower ...", Device.MAC, Index));
      return Device.Owner.powerCyclePort(this);
    }
  }
}
