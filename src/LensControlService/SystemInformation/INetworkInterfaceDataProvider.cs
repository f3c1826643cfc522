using System.Collections.Generic;
using System.Net.NetworkInformation;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.SystemInformation
{
    /// <summary>
    /// WindowsSystemInformation returns these results to its own callers unchanged, so any empty
    /// set or empty address here reaches them as is.
    /// </summary>
    public interface INetworkInterfaceDataProvider
    {
        /// <summary>
        /// Returns detailed network interface data received by IP address on the system.
        /// </summary>
        /// <returns>Loaded network interface data or empty set if no interfaces are found</returns>
        IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData();

        /// <summary>
        /// Returns the first IPv4 address assigned to the machine by the router that directly controls access (this is typically the layer 3 device and not a modem or bridge).
        /// </summary>
        string GetPrivateIPv4Address();
    }
}
