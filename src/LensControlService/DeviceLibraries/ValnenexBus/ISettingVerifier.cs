/*
 * Verification takes a callback that reads the current setting, the requested change and a token.
 */
using LensControlService.BraroRa;

namespace LensControlService.DeviceLibraries.ValnenexBus
{
	public interface ISettingVerifier
	{
		Task<Setting> VerifySettingHasBeenSetAsync(Func<CancellationToken, Task<Setting>> getCurrentSettingAsync, DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken);
	}
}
