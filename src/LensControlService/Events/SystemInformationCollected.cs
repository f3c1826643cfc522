namespace LensControlService.Events;

public record SystemInformationCollected : IEvent
{
    /// <summary>
    /// Defaults to a new data object whose fields are all empty strings, never null.
    /// </summary>
    public SystemInformationData SystemInformation { get; init; } = new();
}

/// <summary>
/// Properties have public setters, so a collector can fill the object field by field. Because the
/// record is a reference type, changing it after publishing also changes what subscribers hold.
/// </summary>
public record SystemInformationData
{
    public string DeviceName { get; set; } = string.Empty;
    public string SystemName { get; set; } = string.Empty;
    public string InstalledOn { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public string UsableRam { get; set; } = string.Empty;
    public string SystemType { get; set; } = string.Empty;
    public string InstalledRam { get; set; } = string.Empty;
    public string Processor { get; set; } = string.Empty;
    public string ProcessorType { get; set; } = string.Empty;
    public string OsBuild { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string BiosSerialNumber { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string SystemManufacturer { get; set; } = string.Empty;
    public string SystemModel { get; set; } = string.Empty;
    public string TimeZoneUtcOffset { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string SoftwareVersion { get; set; } = string.Empty;
    public string SoftwareBuild { get; set; } = string.Empty;
    public string BaseBoardManufacturer { get; set; } = string.Empty;
    public string BaseBoardProduct { get; set; } = string.Empty;
    public string PenAndTouch { get; set; } = string.Empty;
    public string HostHardware { get; set; } = string.Empty;
    public string HardwareRevision { get; set; } = string.Empty;
    public string PublicIp { get; set; } = string.Empty;
}
