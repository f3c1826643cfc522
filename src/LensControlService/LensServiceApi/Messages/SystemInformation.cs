namespace LensControlService.LensServiceApi.Messages;

/// <summary>Information about the host system, pushed to the clients.</summary>
public record SystemInformation : LensClientApiMessage
{
	/// <summary>
	/// Every field is preformatted text and defaults to empty. A value that was never filled in is
	/// sent as an empty string, not null.
	/// </summary>
	public string DeviceName { get; init; } = string.Empty;
	public string SystemName { get; init; } = string.Empty;
	public string Edition { get; init; } = string.Empty;
	public string Version { get; init; } = string.Empty;
	public string InstalledOn { get; init; } = string.Empty;
	public string OsBuild { get; init; } = string.Empty;
	public string Processor { get; init; } = string.Empty;
	public string ProcessorType { get; init; } = string.Empty;
	public string InstalledRam { get; init; } = string.Empty;
	public string UsableRam { get; init; } = string.Empty;
	public string SystemType { get; init; } = string.Empty;
	public string ProductId { get; init; } = string.Empty;
	public string BiosSerialNumber { get; init; } = string.Empty;
	public string OperatingSystemSerialNumber { get; init; } = string.Empty;
	public string PenAndTouch { get; init; } = string.Empty;
	public string SystemManufacturer { get; init; } = string.Empty;
	public string SystemModel { get; init; } = string.Empty;
	/// <summary>
	/// Kept as text, so nothing here checks or parses the offset.
	/// </summary>
	public string TimeZoneUtcOffset { get; init; } = string.Empty;
	public string MacAddress { get; init; } = string.Empty;
	public string SoftwareVersion { get; init; } = string.Empty;
	public string SoftwareBuild { get; init; } = string.Empty;
	public string BaseBoardManufacturer { get; init; } = string.Empty;
	public string BaseBoardProduct { get; init; } = string.Empty;
	public string PublicIp { get; init; } = string.Empty;
	public string HostHardware { get; init; } = string.Empty;
	public string HardwareRevision { get; init; } = string.Empty;
}
