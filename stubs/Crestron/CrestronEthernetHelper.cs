// Stand-in for the Crestron host's Crestron.SimplSharp.CrestronEthernetHelper: reads the MAC address of this
// machine's network adapter instead of the control system's.
namespace Crestron.SimplSharp
{
    using System;
    using System.Linq;
    using System.Net.NetworkInformation;

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>
        /// The MAC address of the adapter-th network adapter of this machine that has one, as "aa:bb:cc:dd:ee:ff".
        /// Throws when the machine has no such adapter.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6)
                .ElementAt(adapter);

            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}
