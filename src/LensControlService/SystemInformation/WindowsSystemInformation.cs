/*
 * Builds a description of the Windows host and returns it as one SystemInformationData.
 * GetSystemInformation draws on the injected info helper, the network interfaces, the device id
 * stored in the key-value database, the service version, the registry and two native Win32 calls.
 * The MAC, registry and touch getters catch and log their own failures and return an empty string
 * or -1, so a missing value becomes blank text. Non-socket DNS errors while resolving the host
 * name, and a malformed install date, still escape GetSystemInformation. Network interface queries
 * go straight through to the interface data provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace LensControlService.SystemInformation
{
    public class WindowsSystemInformation : ISystemInformation
    {
        /// <summary>
        /// Public P/Invoke; GetTouchPoints passes MaxTouchesIndex and uses the returned int as the
        /// touch point count.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// The native GetSystemPowerStatus is bound under a different managed name; PowerState
        /// below must keep the native field layout for this call.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "GetSystemPowerStatus")]
        private static extern bool GetSystemPowerStatusRef(PowerState sps);

        /// <summary>
        /// Metric index handed to GetSystemMetrics to get the touch count.
        /// </summary>
        private const int MaxTouchesIndex = 95;
        /// <summary>
        /// Fallback name used when Environment.MachineName throws InvalidOperationException; it
        /// then also becomes the input of the DNS host name lookup.
        /// </summary>
        private const string UnknownDevice = "UnknownDevice";

        private readonly ILogger<WindowsSystemInformation> logger;
        private readonly INetwork network;
        private readonly IKeyValueDatabase database;
        private readonly IInfoHelper infoHelper;
        private readonly INetworkInterfaceDataProvider networkInterfaceDataProvider;
        private readonly ILensControlServiceVersion version;

        /// <summary>
        /// All collaborators are only stored here; nothing is queried until a getter runs.
        /// </summary>
        public WindowsSystemInformation(
            ILogger<WindowsSystemInformation> logger,
            INetwork network,
            IKeyValueDatabase database,
            IInfoHelper infoHelper,
            INetworkInterfaceDataProvider networkInterfaceDataProvider,
            ILensControlServiceVersion version)
        {
            this.logger = logger;
            this.network = network;
            this.database = database;
            this.infoHelper = infoHelper;
            this.networkInterfaceDataProvider = networkInterfaceDataProvider;
            this.version = version;
        }

        public SystemInformationData GetSystemInformation()
        {
            // Usable RAM and processor type are read once because each feeds two fields below;
            // touch points are read once for PenAndTouch.
            var usableRam = GetUsableRam();
            var processorType = infoHelper.GetCPUType();
            var touchPoints = GetTouchPoints();

            logger.LogInformation("Gathering system information...");

            // DeviceName runs a DNS lookup of the machine name and may throw on non-socket errors,
            // aborting the whole report; SystemName is the raw machine name.
            var data = new SystemInformationData
            {
                DeviceName = GetHostName(),
                SystemName = GetMachineName()
            };

            // The helper's install date is parsed as a DMTF string into local time, shifted to UTC
            // and then formatted with the current culture; a malformed string throws out of this
            // method.
            var dateFormat = ManagementDateTimeConverter.ToDateTime(infoHelper.GetInstallationDate());
            dateFormat = dateFormat.ToUniversalTime();
            data.InstalledOn = dateFormat.ToString();

            data.ProductId = infoHelper.GetProductId();
            data.Edition = infoHelper.GetEdition();
            data.UsableRam = usableRam;
            // Example: architecture "64-bit" and processor type "64" give "64-bit operating
            // system, x64-based processor"; a blank processor type drops the suffix.
            data.SystemType = $"{infoHelper.GetOSArchitecture()} operating system" + (string.IsNullOrWhiteSpace(processorType) ? "" : $", x{processorType}-based processor");
            // Combines both RAM figures, so installed "16" and usable "15.8" give "16 (15.8
            // usable)".
            data.InstalledRam = $"{GetInstalledRam()} ({usableRam} usable)";
            data.Processor = infoHelper.GetCPUClass();
            data.ProcessorType = processorType;
            data.OsBuild = GetOSBuild();
            data.Version = GetDisplayVersion();
            data.BiosSerialNumber = infoHelper.GetBiosSerialNumber();
            // ApplicationId is whatever is stored under the DeviceId key; no resolver is called
            // here.
            data.ApplicationId = database.Read("DeviceId");
            data.SystemManufacturer = infoHelper.GetHostManufacturer();
            data.SystemModel = infoHelper.GetSystemModel();
            // BaseUtcOffset is the zone's standard offset, so daylight saving is not reflected.
            data.TimeZoneUtcOffset = TimeZoneInfo.Local.BaseUtcOffset.ToString();
            data.MacAddress = GetMacAddress();
            data.SoftwareVersion = version.Version;
            data.SoftwareBuild = version.Build;

            data.BaseBoardManufacturer = infoHelper.GetBaseBoardManufacturer();
            data.BaseBoardProduct = infoHelper.GetBaseBoardProduct();

            // Any count at or below zero, including the -1 failure value from GetTouchPoints,
            // yields the no-input text.
            data.PenAndTouch = touchPoints > 0 ? $"Touch support with {touchPoints} touch points" : "No pen or touch input is available for this display";
            data.HostHardware = GetHostHardware();
            data.HardwareRevision = infoHelper.GetHardwareRevision();

            logger.LogInformation("System information gathered successfully.");

            return data;
        }

        /// <summary>
        /// Get the interface MAC if it has a known dhcp ip address
        /// </summary>
        /// <returns>MAC address in format 00:25:86:59:9e:fa or empty string if not found</returns>
        public string GetMacAddress()
        {
            try
            {
                // A null result makes Any throw, and the catch below turns that into an empty
                // string.
                var interfaces = network.GetActivePhysicalInterfaces();
                if (!interfaces.Any())
                {
                    return string.Empty;
                }

                foreach (var networkInterface in interfaces!)
                {
                    // Only interfaces that report a DHCP server qualify, and the first one with a
                    // six-byte address in enumeration order wins.
                    if (networkInterface.GetIPProperties().DhcpServerAddresses.Any())
                    {
                        var macBytes = networkInterface.GetPhysicalAddress().GetAddressBytes();
                        // Addresses of any other length are skipped and the loop moves on to the
                        // next interface.
                        if (macBytes.Length == 6)
                        {
                            // Each byte prints as two lower-case hex digits, so bytes 0A and FF
                            // become "0a:ff".
                            return $"{macBytes[0]:x2}:{macBytes[1]:x2}:{macBytes[2]:x2}:{macBytes[3]:x2}:{macBytes[4]:x2}:{macBytes[5]:x2}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get MAC address");
            }

            return string.Empty;
        }

        public string GetUsableRam()
        {
            return infoHelper.GetUsableRamGb();
        }

        public string GetInstalledRam()
        {
            return infoHelper.GetInstalledRamGb();
        }

        public string GetDisplayVersion()
        {
            try
            {
                // Both values come from the same CurrentVersion key; if the key is missing, the
                // null-conditional chain yields null.
                var windowsInformationService = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var releaseId = windowsInformationService?.GetValue("DisplayVersion")?.ToString();

                // When DisplayVersion is absent or blank, ReleaseId is tried next; if both are
                // blank, the result is an empty string.
                if (string.IsNullOrWhiteSpace(releaseId))
                {
                    releaseId = windowsInformationService?.GetValue("ReleaseId")?.ToString();
                }

                return string.IsNullOrWhiteSpace(releaseId) ? "" : releaseId;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get Windows version");
            }

            return string.Empty;
        }

        /// <summary>
        /// Get OS build number as {BuildNumber}.{UBR} (e.g. 19045.3803)
        /// </summary>
        public string GetOSBuild()
        {
            try
            {
                // If the key or the UBR value is missing, only the build number is returned, e.g.
                // "22631".
                var ubr = Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")
                    ?.GetValue("UBR")?.ToString();

                // The build number comes from Environment.OSVersion, not from the registry.
                var build = Environment.OSVersion.Version.Build;
                return build + (string.IsNullOrWhiteSpace(ubr) ? "" : "." + ubr);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get Windows build number");
            }

            return string.Empty;
        }

        public int GetTouchPoints()
        {
            try
            {
                // If the native call throws, for example because user32 cannot be loaded, the
                // catch logs it and -1 is returned.
                return GetSystemMetrics(MaxTouchesIndex);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get touch points");
            }

            return -1;
        }

        public string GetHostHardware()
        {
            // CPU_SPEED_GHZ reports CPU count times per-CPU speed, e.g. 4 CPUs at 2.5 GHz give 10;
            // the double is formatted with the current culture.
            int cpuCount = infoHelper.GetCPUCount();
            double cpuSpeedGhz = infoHelper.GetCPUSpeedGHz();
            double totalGhz = cpuCount * cpuSpeedGhz;

            var info = new Dictionary<string, string>
            {
                { "MANUFACTURER", infoHelper.GetHostManufacturer() },
                { "ARCHITECTURE", infoHelper.GetOSArchitecture() },
                { "MEMORY_MB", infoHelper.GetTotalMemoryMb().ToString() },
                { "CPU_COUNT", cpuCount.ToString() },
                { "CPU_SPEED_GHZ", totalGhz.ToString() },
                { "CPU_CLASS", infoHelper.GetCPUClass() }
            };

            // Produces "KEY: value" pairs joined by a comma and a space, such as "MANUFACTURER: X,
            // ARCHITECTURE: Y".
            return string.Join(", ", info.Select(kv => $"{kv.Key}: {kv.Value}"));
        }

        /// <summary>
        /// Returns detailed network interface data received by IP address on the system.
        /// </summary>
        /// <returns>Loaded network interface data or empty set if no interfaces are found</returns>
        public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
        {
            // Pure delegation; the provider decides the contents.
            return networkInterfaceDataProvider.GetNetworkInterfaceData();
        }

        /// <summary>
        /// Returns the first IPv4 address assigned to the machine by the router that directly controls access (this is typically the layer 3 device and not a modem or bridge).
        /// </summary>
        public string GetPrivateIPv4Address()
        {
            return networkInterfaceDataProvider.GetPrivateIPv4Address();
        }

        private string GetHostName()
        {
            var machineName = GetMachineName();

            try
            {
                // Resolves the machine name through DNS and returns the host name the resolver
                // reports, which may differ from the machine name.
                return Dns.GetHostEntry(machineName).HostName;
            }
            catch (SocketException ex)
            {
                // Ignore and remediate below
                logger.LogError(ex, "HostName DNS resolution failed for {MachineName}", machineName);
                // Socket failures fall back to the machine name, so the report still gets a device
                // name.
                return machineName;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error occurred while resolving HostName for MachineName: {MachineName}", machineName);
                // Any other failure is logged and rethrown, which aborts GetSystemInformation.
                throw;
            }
        }

        private string GetMachineName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch (InvalidOperationException ex)
            {
                logger.LogError(ex, "Unable to determine machine name");
                return UnknownDevice;
            }
        }

        #region AOT DLLImports

        /// <summary>
        /// Returns on battery
        /// </summary>
        /// <returns>On battery</returns>
        public bool GetOnBattery()
        {
            // Returns true only when the native call reports success and the AC line status field
            // reads Offline; Online and Unknown both give false.
            var status = new PowerState();
            // Query the power status
            return GetSystemPowerStatusRef(status) && status.acLineStatus == ACLineStatus.Offline;
        }

        // https://learn.microsoft.com/en-us/windows/win32/api/winbase/ns-winbase-system_power_status
        [StructLayout(LayoutKind.Sequential)]
        private class PowerState
        {
            /// <summary>
            /// Field order and sizes follow the native SYSTEM_POWER_STATUS layout under sequential
            /// layout; only acLineStatus is read.
            /// </summary>
            public ACLineStatus acLineStatus;
            public byte batteryFlag;
            public byte batteryLifePercent;
            public byte reserved1;
            public Int32 batteryLifeTime;
            public Int32 batteryFullLifeTime;
        }

        // https://learn.microsoft.com/en-us/windows/win32/api/winbase/ns-winbase-system_power_status
        private enum ACLineStatus : byte
        {
            /// <summary>
            /// The enum is one byte wide to match the native field; Unknown (255) counts as not on
            /// battery.
            /// </summary>
            Offline = 0,
            Online = 1,
            Unknown = 255
        }
        #endregion
    }
}
