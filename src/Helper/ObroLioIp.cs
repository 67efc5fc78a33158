using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// The address sent as "ip" with download requests.
    /// </summary>
    public static class ObroLioIp
    {
        /// <summary>
        /// The first IPv4 address of a network interface that is up, loopback excluded; empty when
        /// there is none.
        /// </summary>
        public static string IpInfo => NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(x => x.GetIPProperties().UnicastAddresses)
            .FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? string.Empty;
    }
}
