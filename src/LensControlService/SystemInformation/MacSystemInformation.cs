using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemInformation;

/// <summary>
/// Assembles the macOS system snapshot returned as SystemInformationData. GetSystemInformation
/// takes most fields from IInfoHelper, which on macOS is MacInfoHelper and starts a system tool for
/// most of its queries, so one snapshot launches several processes and repeats some of them. The
/// application id is read straight from the key-value database under "DeviceId". Network details
/// come from INetwork and INetworkInterfaceDataProvider, and names come from Environment and DNS.
/// Fields with no macOS counterpart are left as empty strings.
/// </summary>
public class MacSystemInformation : ISystemInformation
{
    /// <summary>
    /// Reported as the machine name when Environment.MachineName throws.
    /// </summary>
    private const string UnknownDevice = "UnknownDevice";
    private readonly ILogger<MacSystemInformation> logger;
    private readonly INetwork network;
    private readonly IKeyValueDatabase database;
    private readonly IInfoHelper infoHelper;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IMacOSCoreFoundationInterop macOSCoreFoundationInterop;
    private readonly INetworkInterfaceDataProvider networkInterfaceDataProvider;
    private readonly ILensControlServiceVersion version;

    public MacSystemInformation(ILogger<MacSystemInformation> logger,
        INetwork network,
        IKeyValueDatabase database,
        IInfoHelper infoHelper,
        IEnvironmentProvider environmentProvider,
        IMacOSCoreFoundationInterop macOSCoreFoundationInterop,
        INetworkInterfaceDataProvider networkInterfaceDataProvider,
        ILensControlServiceVersion version)
    {
        this.logger = logger;
        this.network = network;
        this.database = database;
        this.infoHelper = infoHelper;
        this.environmentProvider = environmentProvider;
        this.macOSCoreFoundationInterop = macOSCoreFoundationInterop;
        this.networkInterfaceDataProvider = networkInterfaceDataProvider;
        this.version = version;
    }

    public string GetDisplayVersion()
    {
        // We do not support this kind of information on a Mac
        return string.Empty;
    }

    public string GetInstalledRam()
    {
        return string.Empty;
    }

    public string GetOSBuild()
    {
        // We do not support this kind of information on a Mac
        return string.Empty;
    }

    /// <inheritdoc />
    public string GetMacAddress()
    {
        try
        {
            var interfaces = network.GetActivePhysicalInterfaces();

            // With no active physical interface, the result is an empty string rather than an
            // exception.
            if (!interfaces.Any())
            {
                return string.Empty;
            }

            // The first interface with a non-empty address wins. A failure on one interface is
            // logged and the loop moves on; this includes an address shorter than six bytes, whose
            // indexing throws.
            foreach (var @interface in interfaces)
            {
                try
                {
                    var physicalAddress = @interface.GetPhysicalAddress();
                    if (physicalAddress != null && !string.IsNullOrEmpty(physicalAddress.ToString()))
                    {
                        var currentBytes = physicalAddress.GetAddressBytes();
                        // Only the first six bytes are formatted, as lowercase hex joined by
                        // colons. Bytes 00 1A 2B 3C 4D 5E give "00:1a:2b:3c:4d:5e".
                        return $"{currentBytes[0]:x2}:{currentBytes[1]:x2}:{currentBytes[2]:x2}:{currentBytes[3]:x2}:{currentBytes[4]:x2}:{currentBytes[5]:x2}";
                    }
                }
                catch (PlatformNotSupportedException e)
                {
                    logger.LogError(e, "Platform not supported for {NetworkInterfaceName}: {Message}", @interface.Name, e.Message);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Error retrieving MAC address for {NetworkInterfaceName}: {Message}", @interface.Name, e.Message);
                }
            }
        }
        catch (Exception e)
        {
            // The outer catch covers failures while enumerating interfaces and falls through to
            // the empty-string result.
            logger.LogWarning(e, "Failed to get MAC address");
        }

        return string.Empty;
    }

    private string GetAppInstallDate()
    {
        return this.infoHelper.GetInstallationDate();
    }

    public SystemInformationData GetSystemInformation()
    {
        // Computed first because Processor, SystemManufacturer and HostHardware come from it.
        // Total memory and the hardware revision are still queried again for other fields.
        var hwInfoData = GetHardwareInfoData(this.infoHelper);
        // ApplicationId is read raw from the database, so it stays empty until a device id
        // resolver has saved one. TimeZoneUtcOffset uses BaseUtcOffset, which ignores daylight
        // saving: a UTC+1 zone gives "01:00:00" in summer too. InstalledRam holds a megabyte count
        // such as "16384".
        return new SystemInformationData
        {
            DeviceName = GetHostName(),
            SystemName = GetMachineName(),
            InstalledOn = GetAppInstallDate(),
            ProductId = this.infoHelper.GetProductId(),
            Edition = string.Empty, // caption var not present in mac
            UsableRam = string.Empty, // totalvisiblememorysize var not present in mac
            SystemType = string.Empty, // addresswidth var not present in mac
            InstalledRam = this.infoHelper.GetTotalMemoryMb().ToString(),
            Processor = hwInfoData.CpuClass,
            ProcessorType = string.Empty, // addresswidth var not present in mac
            OsBuild = string.Empty, // buildnumber var not present in mac
            Version = this.infoHelper.GetHardwareRevision(),
            BiosSerialNumber = string.Empty, // serialnumber var not present in mac
            ApplicationId = this.database.Read("DeviceId"),
            SystemManufacturer = hwInfoData.Manufacturer,
            SystemModel = this.infoHelper.GetSystemModel(),
            TimeZoneUtcOffset = TimeZoneInfo.Local.BaseUtcOffset.ToString(),
            MacAddress = GetMacAddress(),
            SoftwareVersion = version.Version,
            SoftwareBuild = version.Build,
            BaseBoardManufacturer = string.Empty, // manufacturer var not present in mac
            BaseBoardProduct = string.Empty, // product var not present in mac
            PenAndTouch = "No pen or touch input is available for this display",
            HostHardware = GetHostHardware(hwInfoData),
            HardwareRevision = this.infoHelper.GetHardwareRevision()
        };
    }

    public bool GetOnBattery()
    {
        // The battery state is not read on a Mac
        throw new NotImplementedException();
    }

    public int GetTouchPoints()
    {
        return 0;
    }

    public string GetUsableRam()
    {
        return string.Empty;
    }

    /// <summary>
    /// Produces "KEY: value" pairs joined by ", ", for example "MANUFACTURER: Apple Inc.,
    /// ARCHITECTURE: Arm64, MEMORY_MB: 16384, …".
    /// </summary>
    public string GetHostHardware(HwInfoData osInfoData)
    {
        var jsonKeyValues = new Dictionary<string, string>
        {
            { "MANUFACTURER", osInfoData.Manufacturer },
            { "ARCHITECTURE", osInfoData.Architecture },
            { "MEMORY_MB", osInfoData.TotalMemoryMb },
            { "CPU_COUNT", osInfoData.CpuCount },
            { "CPU_SPEED_GHZ", osInfoData.CpuSpeedGhz },
            { "CPU_CLASS", osInfoData.CpuClass }
        };
        return string.Join(", ", jsonKeyValues.Select(kv => kv.Key + ": " + kv.Value));
    }

    private HwInfoData GetHardwareInfoData(IInfoHelper infoHelper)
    {
        var cpuCount = infoHelper.GetCPUCount();
        var cpuSpeedGhz = infoHelper.GetCPUSpeedGHz();
        // Multiplies the CPU count by the per-core clock. For example, 8 × 3.2 gives "25.6". A
        // zero from either factor, such as a missing Processor Speed line, becomes "Dynamic".
        var formattedTotalCpuSpeedGhz = cpuCount * cpuSpeedGhz;
        var cpuSpeedGhzString = formattedTotalCpuSpeedGhz == 0 ? "Dynamic" : formattedTotalCpuSpeedGhz.ToString();
        return new HwInfoData
        {
            Manufacturer = infoHelper.GetHostManufacturer(),
            Architecture = infoHelper.GetOSArchitecture(),
            TotalMemoryMb = infoHelper.GetTotalMemoryMb().ToString(),
            CpuCount = cpuCount.ToString(),
            CpuSpeedGhz = cpuSpeedGhzString,
            CpuClass = infoHelper.GetCPUClass()
        };
    }

    public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
    {
        return networkInterfaceDataProvider.GetNetworkInterfaceData();
    }

    public string GetPrivateIPv4Address()
    {
        return networkInterfaceDataProvider.GetPrivateIPv4Address();
    }

    /// <summary>
    /// Resolves the machine name through DNS to get the host name DNS reports for it. Only
    /// SocketException falls back to the plain machine name, and other exceptions propagate.
    /// </summary>
    private string GetHostName()
    {
        var machineName = GetMachineName();

        try
        {
            var hostEntry = Dns.GetHostEntry(machineName);
            return hostEntry.HostName;
        }
        catch (SocketException e)
        {
            logger.LogError(e, "DeviceName DNS resolution failed for {Machinename}", machineName);
            return machineName;
        }
    }

    private string GetMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException e)
        {
            // Environment.MachineName throws InvalidOperationException when the name cannot be
            // read, and UnknownDevice stands in for it.
            logger.LogError(e, "Unable to determine machine name");
            return UnknownDevice;
        }
    }
}
