using LensControlService.DeviceLibraries.ValnenexBus.Dll;

namespace LensControlService.DeviceLibraries
{
	public enum DeviceProperty
	{
		ProductId,
		VendorId,
		ProductName,
		ManufacturerName,
		SerialNumberGenes,
		SerialNumberTattoo,
		BuildCode,
		VersionNumber,
		BladeRunnerAddress,
		ParentId,
		FirmwareVersion,
		FirmwareComponentsVersions,
		DeviceState,
		DeviceType,
	}
}
