/*
 * Names the device properties that can be queried, and each alias shares its original's value, so
 * Name equals ProductName and ToString may return either name.
 */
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

		// the same properties under the names the device model (AttachedDevice) reads them by
		Name = ProductName,
		/// <summary>
		/// An alias takes its original's number, so SerialNumber and SerialNumberGenes are both 4.
		/// </summary>
		SerialNumber = SerialNumberGenes,
		TattooSerialNumber = SerialNumberTattoo,
		DevicePlatformVersion = VersionNumber,
		BladerunnerDeviceAddress = BladeRunnerAddress,
		CompactFirmwareComponentsVersions = FirmwareComponentsVersions,
		Category = DeviceType,
	}
}
