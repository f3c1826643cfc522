using System.Collections.Generic;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;

namespace LensControlService.SystemInformation
{
    public interface ISystemInformation
    {
        /// <summary>
        /// The Windows implementation returns an empty string when neither registry value exists or
        /// the read fails.
        /// </summary>
        string GetDisplayVersion();

        string GetInstalledRam();

        /// <summary>
        /// Get the interface MAC if it has a known dhcp ip address
        /// </summary>
        /// <returns>MAC address in format 00:25:86:59:9e:fa or empty string if not found</returns>
        string GetMacAddress();

        string GetOSBuild();

        SystemInformationData GetSystemInformation();

        /// <summary>
        /// The Windows implementation returns -1 when the query fails; GetSystemInformation reports
        /// touch support only for values above zero.
        /// </summary>
        int GetTouchPoints();

        string GetUsableRam();

        /// <summary>
        /// Returns detailed network interface data received by IP address on the system.
        /// </summary>
        /// <returns>Loaded network interface data or empty set if no interfaces are found</returns>
        IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData();

        /// <summary>
        /// Returns the first IPv4 address assigned to the machine by the router that directly controls access (this is typically the layer 3 device and not a modem or bridge).
        /// </summary>
        string GetPrivateIPv4Address();

        /// <summary>
        /// True only when the power status query succeeds and AC power is reported offline.
        /// </summary>
        bool GetOnBattery();
    }
}
