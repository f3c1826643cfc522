using LensControlService.Database;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemInformation;

/// <summary>
/// Resolves the device id on a Mac
/// </summary>
public class MacDeviceIdResolver : IDeviceIdResolver
{
    private readonly ILogger<MacDeviceIdResolver> logger;
    private readonly IKeyValueDatabase database;
    private readonly IMacLegacyRepository macLegacyRepository;
    private readonly IInfoHelper infoHelper;
    private string deviceId = string.Empty;

    public MacDeviceIdResolver(ILogger<MacDeviceIdResolver> logger, IKeyValueDatabase database, IMacLegacyRepository macLegacyRepository, IInfoHelper infoHelper)
    {
        this.logger = logger;
        this.database = database;
        this.infoHelper = infoHelper;
        this.macLegacyRepository = macLegacyRepository;
    }

    /// <summary>
    /// Gets the device id. Takes the legacy DeviceId from the winform app if present, else use the hardware UUID
    /// </summary>
    public string DeviceId
    {
        get
        {
            // The cached id is reused. The database is read only while the in-memory id is
            // invalid, and a valid cached id is returned without saving again.
            if (!IsValidDeviceId(deviceId))
            {
                deviceId = database.Read("DeviceId");
            }

            if (IsValidDeviceId(deviceId))
            {
                return deviceId;
            }

            // The fallback order is the stored id, then the legacy id, then the hardware UUID.
            deviceId = macLegacyRepository.LegacyDeviceId;

            if (!IsValidDeviceId(deviceId))
            {
                deviceId = infoHelper.GetInformationUUID();
                logger.LogInformation("Generated DeviceId [{Deviceid}] client application", deviceId);
            }

            // Remove possible quotes if migrating the deviceid from the winform app
            deviceId = deviceId.Trim('"');
            // This save also happens when the hardware lookup returned empty. That value fails
            // IsValidDeviceId, so the next read runs the fallback chain again.
            database.Save("DeviceId", deviceId);

            return deviceId;
        }
        set
        {
            // The setter skips validation and saving, so an invalid value set here is replaced on
            // the next get.
            deviceId = value;
        }
    }

    private bool IsValidDeviceId(string deviceId)
    {
        // "undefined" counts as no id, the same as null or whitespace.
        return !string.IsNullOrWhiteSpace(deviceId) && deviceId != "undefined";
    }


    /// <inheritdoc />
    public Task<string> ResolveDeviceIdAsync()
    {
        return Task.FromResult(DeviceId);
    }
}
