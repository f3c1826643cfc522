/*
 * Answers IInfoHelper queries on Windows by reading WMI classes through System.Management, and
 * uses the runtime for architecture and processor count. Most getters go through GetMoStringValue,
 * which runs a one-property WQL query and returns the first non-null value, or null. Each caller
 * then supplies its own default: "unknown", an empty string, or "0" before numeric conversion.
 * Unit conversions happen here too: bytes to megabytes, megahertz to gigahertz, and raw totals
 * handed to Units for gibibyte text.
 */
using System.Management;
using System.Runtime.InteropServices;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemInformation;

public class WindowsInfoHelper : IInfoHelper
{
    private readonly ILogger<WindowsInfoHelper> logger;
    /// <summary>
    /// These class and property names are placed verbatim into WQL queries, so they must match the
    /// WMI names exactly.
    /// </summary>
    private const string BaseBoardClass = "Win32_BaseBoard";
    private const string BiosClass = "Win32_BIOS";
    private const string ComputerSystemClass = "Win32_ComputerSystem";
    private const string ComputerSystemProduct = "Win32_ComputerSystemProduct";
    private const string OperatingSystemClass = "Win32_OperatingSystem";
    private const string PhysicalMemoryClass = "Win32_PhysicalMemory";
    private const string ProcessorClass = "Win32_Processor";
    private const string AddressWidth = "AddressWidth";
    private const string Capacity = "Capacity";
    private const string Caption = "Caption";
    private const string InstallDate = "InstallDate";
    private const string Manufacturer = "Manufacturer";
    private const string MaxClockSpeed = "MaxClockSpeed";
    private const string Model = "Model";
    private const string Name = "Name";
    private const string OSArchitecture = "OSArchitecture";
    private const string Product = "Product";
    private const string SerialNumber = "SerialNumber";
    private const string TotalPhysicalMemory = "TotalPhysicalMemory";
    private const string TotalVisibleMemorySize = "TotalVisibleMemorySize";
    private const string UUID = "UUID";
    private const string Version = "Version";
    private const string UNKNOWN = "unknown";
    private const string ZERO = "0";

    public WindowsInfoHelper(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<WindowsInfoHelper>();
    }

    public string GetInformationUUID()
    {
        // There is no fallback here, so null can reach the device id resolver, which treats it as
        // a missing id.
        return GetMoStringValue(ComputerSystemProduct, UUID);
    }

    public string GetOSArchitecture()
    {
        return RuntimeInformation.OSArchitecture.ToString();
    }

    public string GetHardwareRevision()
    {
        return GetMoStringValue(OperatingSystemClass, Version) ?? UNKNOWN;
    }

    public string GetHostManufacturer()
    {
        return GetMoStringValue(ComputerSystemClass, Manufacturer) ?? UNKNOWN;
    }

    public int GetTotalMemoryMb()
    {
        double totalPhysicalMemoryBytes = Convert.ToDouble(GetMoStringValue(ComputerSystemClass, TotalPhysicalMemory) ?? ZERO);
        // Convert.ToInt32 rounds to the nearest integer instead of truncating. For example,
        // 17179869184 bytes divided by 1,048,576 gives 16384.
        return Convert.ToInt32(totalPhysicalMemoryBytes / 1_048_576);
    }

    public string GetInstalledRamGb()
    {
        double physicalMemoryCapacityBytes = 0;
        try
        {
            // Sums Capacity across every memory module, so two 8 GiB modules give 17179869184
            // bytes in total.
            using var searcher = new ManagementObjectSearcher($"select {Capacity} from {PhysicalMemoryClass}");
            foreach (var mo in searcher.Get())
            {
                if (mo[Capacity] != null)
                {
                    physicalMemoryCapacityBytes += Convert.ToDouble(mo[Capacity]);
                }
            }
        }
        catch (Exception ex)
        {
            // After a failure, the modules summed so far are still reported, or 0 if the query
            // failed at once.
            logger.LogWarning(ex, "Failed to get {Value} from {Moclass}", Capacity, PhysicalMemoryClass);
        }

        return Units.BytesToHumanReadableGibibytes(physicalMemoryCapacityBytes);
    }

    public string GetUsableRamGb()
    {
        // WMI gives TotalVisibleMemorySize in kilobytes, which is why the kibibyte converter is
        // used rather than the byte one.
        double totalVisibleMemoryKilobytes = Convert.ToDouble(GetMoStringValue(OperatingSystemClass, TotalVisibleMemorySize) ?? ZERO);
        return Units.KibibytesToHumanReadableGibibytes(totalVisibleMemoryKilobytes);
    }

    public string GetCPUType()
    {
        // AddressWidth is a bit width such as "64", not a processor name.
        return GetMoStringValue(ProcessorClass, AddressWidth) ?? string.Empty;
    }

    public int GetCPUCount()
    {
        // Counts the logical processors available to the process, unlike the physical count sysctl
        // gives on macOS.
        return Environment.ProcessorCount;
    }

    public string GetCPUClass()
    {
        return GetMoStringValue(ProcessorClass, Name) ?? UNKNOWN;
    }

    public double GetCPUSpeedGHz()
    {
        double maxClockSpeedMhz = Convert.ToInt32(GetMoStringValue(ProcessorClass, MaxClockSpeed) ?? ZERO);
        // MaxClockSpeed is in MHz. For example, 2904 / 1000 = 2.904, which rounds to 2.9 GHz.
        return Math.Round(maxClockSpeedMhz / 1000, 1);
    }

    public string GetInstallationDate()
    {
        // The value is returned exactly as WMI supplies it, without parsing or time-zone
        // conversion.
        return GetMoStringValue(OperatingSystemClass, InstallDate) ?? string.Empty;
    }

    public string GetProductId()
    {
        return GetMoStringValue(OperatingSystemClass, SerialNumber) ?? string.Empty;
    }

    public string GetEdition()
    {
        return GetMoStringValue(OperatingSystemClass, Caption) ?? string.Empty;
    }

    public string GetBiosSerialNumber()
    {
        return GetMoStringValue(BiosClass, SerialNumber) ?? string.Empty;
    }

    public string GetSystemModel()
    {
        return GetMoStringValue(ComputerSystemClass, Model) ?? string.Empty;
    }

    public string GetBaseBoardManufacturer()
    {
        return GetMoStringValue(BaseBoardClass, Manufacturer) ?? string.Empty;
    }

    public string GetBaseBoardProduct()
    {
        return GetMoStringValue(BaseBoardClass, Product) ?? string.Empty;
    }

    /// <summary>
    /// Returns the property's text from the first instance where it is non-null, or null when no
    /// instance has it or the query throws. Callers rely on that null to apply their defaults.
    /// </summary>
    protected virtual string? GetMoStringValue(string moClass, string value)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"select {value} from {moClass}");
            var searchResult = searcher.Get();
            // Only the first instance with a value counts, so on a machine with several processors
            // or modules the others are ignored.
            foreach (var os in searchResult)
            {
                if (os[value] != null)
                {
                    return os[value]?.ToString() ?? string.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged at warning level and then reported as null, not thrown.
            logger.LogWarning(ex, "Failed to get {Value} from {Moclass}", value, moClass);
        }

        return null;
    }
}
