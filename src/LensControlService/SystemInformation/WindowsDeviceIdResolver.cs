/*
 * Resolves the Windows device id once and keeps it in a field, also persisting it to the key-value
 * database under "DeviceId". Sources are tried in order: the saved value, the system database's
 * device id (Lens Desktop clients only), then the hardware UUID from IInfoHelper. A UUID found in
 * InoperativeIds falls back to the machine GUID. A lock keeps concurrent first reads from
 * resolving or saving twice.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemInformation;

/// <summary>
/// Resolves the device id on a Windows
/// </summary>
public class WindowsDeviceIdResolver : IDeviceIdResolver
{
    private readonly ILogger<WindowsDeviceIdResolver> logger;
    private readonly ISystemDatabase systemDatabase;
    private readonly IKeyValueDatabase database;
    private readonly IInfoHelper infoHelper;
    /// <summary>
    /// Read once at construction, so the client kind cannot change for this singleton's lifetime.
    /// </summary>
    private readonly bool isLensDesktop;
    private string deviceId;
    private readonly object deviceIdLock;
    /// <summary>
    /// UUID values rejected as device ids; a match switches to the machine GUID. The list is
    /// public, static and mutable, so any change affects every instance.
    /// </summary>
    public static readonly List<string> InoperativeIds =
    [
        "FEFEFEFE-FEFE-FEFE-FEFE-FEFEFEFEFEFE",
        "03000200-0400-0500-0006-000700080009"
    ];

    public WindowsDeviceIdResolver(ILogger<WindowsDeviceIdResolver> logger,
        ISystemDatabase systemDatabase,
        IKeyValueDatabase database,
        IInfoHelper infoHelper,
        IClientContextProvider clientContextProvider)
    {
        this.logger = logger;
        this.systemDatabase = systemDatabase;
        this.database = database;
        this.infoHelper = infoHelper;
        this.isLensDesktop = clientContextProvider.IsLensDesktop;
        deviceId = string.Empty;
        this.deviceIdLock = new();
    }

    public string DeviceId
    {
        get
        {
            // Double-checked locking: the unlocked test skips the lock once an id is cached, and
            // the test inside the lock stops a second thread from resolving again.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                lock (deviceIdLock)
                {
                    // Logged each time a thread enters the lock while the id is still unset.
                    logger.LogInformation("DeviceId not initialized and will now be resolved");

                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        deviceId = database.Read("DeviceId");
                    }

                    // A value already in the database is returned without being saved again.
                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        return deviceId;
                    }

                    if (isLensDesktop)
                    {
                        deviceId = systemDatabase.GetDeviceId();
                    }

                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        // The helper can return null or empty here. IsNullOrWhiteSpace treated
                        // that as unset above, and the Contains check simply does not match it.
                        deviceId = infoHelper.GetInformationUUID();

                        if (InoperativeIds.Contains(deviceId))
                        {
                            logger.LogWarning("Inoperative generated DeviceId [{Deviceid}], so fallback to MachineGUID", deviceId);
                            deviceId = systemDatabase.GetMachineGuid();
                        }

                        logger.LogInformation("Generated DeviceId [{DeviceId}] client application", deviceId);
                    }

                    // Whatever was resolved is saved, even an empty value. In that case later
                    // reads find nothing and repeat the whole resolution.
                    database.Save("DeviceId", deviceId);
                }
            }

            return deviceId;
        }
        set
        {
            // Bypasses the lock and the database. Assigning an empty value forces resolution on
            // the next read.
            deviceId = value;
        }
    }

    /// <inheritdoc />
    public Task<string> ResolveDeviceIdAsync()
    {
        return Task.FromResult(DeviceId);
    }
}
