/*
 * Stores device records as one JSON file per device, named with the "device_" prefix plus the id,
 * together with a separate list of device ids, all under the configured service program data
 * directory. Saves go through IObjectDatabase. Device files are read straight from IFileSystem, so
 * both a single-object layout and an older array layout can be accepted. When the id list is
 * missing or empty, loading falls back to migration. It first looks for a list file holding full
 * device objects and splits it into per-device files, and otherwise scans existing device_* files.
 * Either path rewrites the id list. Most failures are logged and turned into skipped devices or
 * empty results; historical loading is the exception and rethrows.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Security;

namespace LensControlService.Devices;

internal sealed class DevicesDatabase : IDevicesDatabase
{
    /// <summary>
    /// Each device file name is this prefix plus the device id, so id "cam01" maps to
    /// "device_cam01". The legacy scan relies on the same prefix in its "device_*" pattern.
    /// </summary>
    private const string DevicePropertiesFileNamePrefix = "device_";
    /// <summary>
    /// Holds the id list. It is also the second candidate path in legacy migration, where a file of
    /// this name is treated as legacy only if it holds full device objects.
    /// </summary>
    private const string DevicesFileName = "devicesList";

    private readonly ILogger<DevicesDatabase> logger;
    private readonly IObjectDatabase database;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// Root directory for every file used here. It is passed to each IObjectDatabase call and
    /// combined into each path read directly, so saving and loading only line up while both use
    /// this same value.
    /// </summary>
    private readonly string serviceProgramDataPath;

    public DevicesDatabase(
        ILogger<DevicesDatabase> logger,
        IObjectDatabase database,
        IFileSystem fileSystem,
        IOptions<ConstantsOptions> constantsOptions)
    {
        this.logger = logger;
        this.database = database;
        this.fileSystem = fileSystem;
        // Read once at construction and cached for the lifetime of this instance.
        this.serviceProgramDataPath = constantsOptions.Value.ServiceProgramDataPath;
    }

    /// <summary>
    /// Loads devices one after another and returns them in input order. Null or empty ids, ids that
    /// fail the safe-path check, missing files and unreadable or unparseable files are left out
    /// rather than reported, so the result can be shorter than the input.
    /// </summary>
    public async Task<List<DeviceData>> LoadDevicePropertiesAsync(List<string> deviceIds,
        CancellationToken cancellationToken)
    {
        // A null or empty input returns a fresh empty list without touching the file system.
        if (deviceIds == null || !deviceIds.Any())
        {
            return [];
        }

        var result = new List<DeviceData>();

        foreach (string deviceId in deviceIds)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                continue;
            }

            try
            {
                // This catch covers exceptions that escape LoadSingleDeviceAsync, such as those
                // from the path check or the existence check, which sit outside that method's own
                // try.
                DeviceData? device = await LoadSingleDeviceAsync(deviceId, cancellationToken);
                if (device != null)
                {
                    result.Add(device);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading device file for ID {DeviceId}", deviceId);
            }
        }

        return result;
    }

    /// <summary>
    /// Writes the full id list first and then every device file. The id list is saved directly, not
    /// through SaveDeviceIdsListAsync, so a failure there reaches the outer catch and no device
    /// files are written. Files of devices absent from the new list are left on disk. Errors are
    /// logged, never thrown to the caller.
    /// </summary>
    public async Task SaveDevicesToDatabaseAsync(IImmutableList<DeviceData> deviceProperties,
        CancellationToken cancellationToken)
    {
        using var _ = new PerformanceLogger(logger, nameof(SaveDevicesToDatabaseAsync));
        try
        {
            logger.LogDebug("Saving devices to database \"{DevicesFileName}\"", DevicesFileName);

            // Save the device ids list separately
            var deviceIds = deviceProperties.Select(x => x.DeviceId).ToList();
            await database.SaveAsync(deviceIds, DevicesFileName, cancellationToken, serviceProgramDataPath);

            // The logged count is the number of devices, written before any device file has been
            // saved.
            logger.LogDebug("Saved {DevicesCount} devices to database \"{DevicesFileName}\"", deviceProperties.Count,
                DevicesFileName);

            // Save individual device files in parallel
            await Task.WhenAll(deviceProperties.Select(oneDeviceProperties =>
                database.SaveAsync(oneDeviceProperties, DevicePropertiesFileNamePrefix + oneDeviceProperties.DeviceId,
                    cancellationToken, serviceProgramDataPath)));
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to save devices to database: \"{DevicesFileName}\"", DevicesFileName);
        }
    }

    /// <summary>
    /// Rewrites the whole id list from deviceProperties, so the caller must pass the complete
    /// current set, not just the changed device. Only the device matching deviceId gets its file
    /// written.
    /// </summary>
    public async Task SaveDeviceToDatabaseAsync(IImmutableList<DeviceData> deviceProperties,
        string deviceId, CancellationToken cancellationToken)
    {
        using var _ = new PerformanceLogger(logger, "SaveDeviceToDatabase");

        // Get all existing device IDs to maintain the complete list
        List<string> allDeviceIds = deviceProperties.Select(p => p.DeviceId).ToList();
        try
        {
            logger.LogDebug("Saving one device to database \"{DevicesFileName}\"", DevicesFileName);

            // The id list is serialized only when trace logging is enabled, so the cost is skipped
            // otherwise.
            if (logger.IsEnabled(LogLevel.Trace))
            {
                string serializedDeviceIds =
                    JsonSerializer.Serialize(allDeviceIds, DefaultJsonOptions.SerializeForLogs);
                logger.LogTrace("Saving device ids to file \"{DevicesFileName}\": {SerializedDeviceIds}",
                    DevicesFileName, serializedDeviceIds);
            }

            // Save the complete device ids list
            await SaveDeviceIdsListAsync(allDeviceIds, cancellationToken);

            logger.LogDebug("Saved {DevicesCount} device ids to file \"{DevicesFileName}\"", allDeviceIds.Count,
                DevicesFileName);

            // Save the specific device's properties
            var targetDevice = deviceProperties.FirstOrDefault(d => d.DeviceId == deviceId);
            if (targetDevice != null)
            {
                await database.SaveAsync(targetDevice, DevicePropertiesFileNamePrefix + deviceId, cancellationToken,
                    serviceProgramDataPath);
                logger.LogDebug("Saved device properties for {DeviceId}", deviceId);
            }
            else
            {
                logger.LogWarning("Device data not found for {DeviceId} in provided device properties", deviceId);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to save device {DeviceId} to database", deviceId);
        }
    }

    /// <summary>
    /// Reads the id list and falls back to legacy scanning and migration if it is null or empty. It
    /// then drops empty ids and loads each remaining device file. Unlike the other public methods,
    /// unexpected errors are rethrown after logging.
    /// </summary>
    public async Task<List<DeviceData>> LoadHistoricalDevicesAsync(CancellationToken cancellationToken)
    {
        using var _ = new PerformanceLogger(logger, nameof(LoadHistoricalDevicesAsync));

        try
        {
            logger.LogDebug("Reading historical devices from database \"{DevicesFileName}\"", DevicesFileName);

            // Load the device ids list
            List<string>? deviceIds = await LoadDeviceIdsListAsync(cancellationToken);

            // Null arrives when reading the list failed, because LoadDeviceIdsListAsync converts
            // exceptions to null. An empty list is treated the same way and also triggers
            // migration.
            if (deviceIds == null || !deviceIds.Any())
            {
                logger.LogInformation(
                    "No device IDs found in database \"{DevicesFileName}\", scanning for individual device files (backward compatibility)",
                    DevicesFileName);

                // Migration writes a new id list when it finds devices, so later calls can take
                // the direct path above.
                deviceIds = await ScanAndMigrateLegacyDevicesAsync(cancellationToken);
                if (deviceIds.Count > 0)
                {
                    logger.LogInformation("Found {Count} device files using legacy format scanning",
                        deviceIds.Count);
                }
            }

            if (deviceIds == null || !deviceIds.Any())
            {
                logger.LogWarning("No device IDs found in database \"{DevicesFileName}\" or legacy files",
                    DevicesFileName);

                return [];
            }

            // Debug: log the raw deviceIds before processing
            if (logger.IsEnabled(LogLevel.Debug))
            {
                // Each id is quoted so empty or whitespace ids stay visible in the log.
                var rawIdsDebug = string.Join(", ", deviceIds.Select(id => $"\"{id}\""));
                logger.LogDebug("Raw device IDs list: [{RawDeviceIdsList}]", rawIdsDebug);
            }

            // Filter out any null or empty device IDs
            List<string> validDeviceIds = deviceIds.Where(id => !string.IsNullOrEmpty(id)).ToList();

            logger.LogDebug("Found {TotalCount} device IDs, {ValidCount} valid IDs after filtering",
                deviceIds.Count, validDeviceIds.Count);

            if (validDeviceIds.Count == 0)
            {
                logger.LogWarning("No valid device IDs found in database \"{DevicesFileName}\"", DevicesFileName);
                return [];
            }

            // Load device properties for all valid device IDs
            List<DeviceData> deviceProperties = await LoadDevicePropertiesAsync(validDeviceIds, cancellationToken);

            logger.LogDebug("Loaded {Count} device properties from {ValidCount} valid device IDs",
                deviceProperties.Count, validDeviceIds.Count);

            return deviceProperties;
        }
        catch (Exception loadException)
        {
            logger.LogError(loadException, "An error occurred while loading historical devices");
            throw;
        }
    }

    // Helper methods for the single-file device data management

    private async Task<List<string>?> LoadDeviceIdsListAsync(CancellationToken cancellationToken)
    {
        // Any read or deserialization error becomes null. The caller handles that the same as an
        // empty list and starts legacy migration.
        try
        {
            List<string>? result = await database.ReadAsync<List<string>>(DevicesFileName, cancellationToken, serviceProgramDataPath);
            return result;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load device IDs list from {FileName}", DevicesFileName);
            return null;
        }
    }

    /// <summary>
    /// Failures are logged as a warning and not rethrown, so both the single-device save and
    /// migration carry on after a failed list write. ToList materializes the sequence before it is
    /// handed to the database.
    /// </summary>
    private async Task SaveDeviceIdsListAsync(IEnumerable<string> deviceIds, CancellationToken cancellationToken)
    {
        try
        {
            await database.SaveAsync(deviceIds.ToList(), DevicesFileName, cancellationToken, serviceProgramDataPath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to save device IDs list to {FileName}", DevicesFileName);
        }
    }

    private async Task<DeviceData?> LoadSingleDeviceAsync(string deviceId, CancellationToken cancellationToken)
    {
        // Ids rejected by SecurePath.IsSafePathComponent are never joined into a file path.
        if (!SecurePath.IsSafePathComponent(deviceId))
        {
            logger.LogWarning("Skipping loading device because id contains invalid characters: {DeviceId}", deviceId);
            return null;
        }

        string fileName = DevicePropertiesFileNamePrefix + deviceId;
        // The name has no extension and matches the key given to SaveAsync. Direct reads here
        // therefore find saved devices only if the object database stores them under exactly that
        // name in this directory.
        string filePath = Path.Combine(serviceProgramDataPath, fileName);

        if (!fileSystem.FileExists(filePath))
        {
            logger.LogWarning("Device file does not exist: {FilePath}", filePath);
            return null;
        }

        try
        {
            string fileContent = await ReadAllTextFromFileAsync(filePath, cancellationToken);
            return DeserializeDeviceData(fileContent, deviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading device file for ID {DeviceId}", deviceId);
            return null;
        }
    }

    /// <summary>
    /// Returns null for an absent or unreadable file and logs errors only at debug level. It is
    /// used during migration, where missing candidate files are expected.
    /// </summary>
    private async Task<string?> ReadFileContentAsync(string filePath, CancellationToken cancellationToken)
    {
        if (!fileSystem.FileExists(filePath))
        {
            return null;
        }

        try
        {
            return await ReadAllTextFromFileAsync(filePath, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Error reading file {FilePath}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Writes a single migrated device file. If the target already exists, it returns early, so
    /// earlier migrations and newer saves are never replaced. It serializes to a temporary file and
    /// then copies it into place with overwrite turned off.
    /// </summary>
    private async Task SaveDeviceFileAtomicallyAsync(DeviceData device, CancellationToken cancellationToken)
    {
        if (!SecurePath.IsSafePathComponent(device.DeviceId))
        {
            logger.LogWarning("Skipping migration for device with invalid id characters: {DeviceId}", device.DeviceId);
            return;
        }

        string targetFilePath = Path.Combine(serviceProgramDataPath, DevicePropertiesFileNamePrefix + device.DeviceId);

        if (fileSystem.FileExists(targetFilePath))
        {
            // Device already migrated
            return;
        }

        // A fresh GUID gives each call its own temp file. The ".tmp_" prefix keeps these files out
        // of the "device_*" scan.
        string tempFilePath =
            Path.Combine(serviceProgramDataPath, $".tmp_{Guid.NewGuid():N}.json");

        try
        {
            // Serialized with default JsonSerializer options, the same options used by every read
            // in this class.
            string jsonContent = System.Text.Json.JsonSerializer.Serialize(device);
            await fileSystem.WriteAllTextAsync(tempFilePath, jsonContent, cancellationToken);

            // Copy to final location without overwriting
            fileSystem.CopyFile(tempFilePath, targetFilePath, overwrite: false);

            logger.LogInformation("Migrated legacy device {DeviceId} to new format", device.DeviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed migrating legacy device file for {DeviceId:l}", device.DeviceId);
            // Rethrown so the caller's per-candidate catch stops processing that legacy file.
            throw;
        }
        finally
        {
            // Runs on success too, because copying leaves the temp file behind. Delete errors are
            // logged at debug only, so they cannot replace an exception already being thrown.
            try
            {
                if (fileSystem.FileExists(tempFilePath))
                {
                    fileSystem.DeleteFile(tempFilePath);
                }
            }
            catch (Exception deleteEx)
            {
                logger.LogDebug(deleteEx, "Failed to delete temporary file during migration: {TempFile}",
                    tempFilePath);
            }
        }
    }

    private async Task<string> ReadAllTextFromFileAsync(string filePath, CancellationToken cancellationToken)
    {
        return await fileSystem.ReadAllTextAsync(filePath, cancellationToken);
    }

    /// <summary>
    /// Order matters. A JSON array fails object deserialization with a JsonException, and only then
    /// is the array layout tried. Content that yields null as an object also falls through to the
    /// array attempt.
    /// </summary>
    private DeviceData? DeserializeDeviceData(string jsonContent, string deviceId)
    {
        // First try to deserialize as a single object (new format)
        DeviceData? singleDevice = TryDeserializeSingleObject(jsonContent, deviceId);
        if (singleDevice != null)
        {
            return singleDevice;
        }
        
        // If that fails, try to deserialize as an array (legacy format)
        return TryDeserializeFromArray(jsonContent, deviceId);
    }

    private DeviceData? TryDeserializeSingleObject(string jsonContent, string deviceId)
    {
        try
        {
            // For the literal JSON "null" this returns null without throwing, so the array attempt
            // runs and also yields null.
            var device = JsonSerializer.Deserialize<DeviceData>(jsonContent);
            if (device != null)
            {
                logger.LogDebug("Successfully loaded device {DeviceId} using single object format", deviceId);
                return device;
            }
        }
        catch (JsonException)
        {
            logger.LogDebug("Failed to deserialize as single object, trying array format for {DeviceId}", deviceId);
        }
        return null;
    }

    private DeviceData? TryDeserializeFromArray(string jsonContent, string deviceId)
    {
        try
        {
            var deviceArray = JsonSerializer.Deserialize<List<DeviceData>>(jsonContent);
            // An empty array or null content gives no device.
            if (deviceArray == null || deviceArray.Count == 0)
            {
                return null;
            }

            logger.LogDebug("Successfully loaded device {DeviceId} using legacy array format with {Count} devices",
                deviceId, deviceArray.Count);

            // Find the device with the matching ID, or return the first one if no match found
            DeviceData? matchingDevice = deviceArray.FirstOrDefault(d => d.DeviceId == deviceId);
            if (matchingDevice != null)
            {
                logger.LogDebug("Found matching device {DeviceId} in legacy array format", deviceId);
                return matchingDevice;
            }

            logger.LogWarning(
                "No exact device ID match found in legacy array format for {DeviceId}, using first device from array",
                deviceId);
            return deviceArray[0];
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "Failed to deserialize device data for {DeviceId} in any format", deviceId);
            return null;
        }
    }

    /// <summary>
    /// Accepts a non-empty array of device objects, even if their ids are empty, or a single object
    /// with a non-empty DeviceId. A list of plain id strings fails both attempts with a
    /// JsonException and is rejected.
    /// </summary>
    private bool IsValidDeviceData(string jsonContent)
    {
        // Check if content is a valid device data file (not a list of device IDs)
        try
        {
            // Try to deserialize as a list of device data first
            var deviceArray = JsonSerializer.Deserialize<List<DeviceData>>(jsonContent);
            if (deviceArray != null && deviceArray.Count > 0)
            {
                return true;
            }
        }
        catch (JsonException)
        {
        }

        // Try to deserialize as a single device data object (newer format)
        try
        {
            var device = JsonSerializer.Deserialize<DeviceData>(jsonContent);
            return device != null && !string.IsNullOrEmpty(device.DeviceId);
        }
        catch (JsonException)
        {
        }

        // If both deserialization attempts failed or resulted in empty/invalid data
        return false;
    }

    /// <summary>
    /// Tries migrating a list file first and scans individual device files only if that yields no
    /// ids. A missing data directory or any unexpected error gives an empty list.
    /// </summary>
    private async Task<List<string>> ScanAndMigrateLegacyDevicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!fileSystem.DirectoryExists(serviceProgramDataPath))
            {
                logger.LogDebug("Service program data path does not exist: {Path}", serviceProgramDataPath);
                return [];
            }

            // First, check for and migrate legacy device list file
            List<string> deviceIds = await TryMigrateLegacyDeviceListFileAsync(cancellationToken);
            if (deviceIds.Count > 0)
            {
                return deviceIds;
            }

            // If no device list file, scan for individual device files
            return await ScanForIndividualDeviceFilesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error scanning for legacy device files in {Path}", serviceProgramDataPath);
            return [];
        }
    }

    /// <summary>
    /// Candidates are checked in order, and the first one that yields at least one id wins. Content
    /// must be an array of full device objects. A current-format list of id strings throws a
    /// JsonException and is skipped with a warning.
    /// </summary>
    private async Task<List<string>> TryMigrateLegacyDeviceListFileAsync(CancellationToken cancellationToken)
    {
        // Try both modern and legacy locations/filenames for the device list
        string[] candidatePaths =
        {
            Path.Combine(serviceProgramDataPath, "devices"), // legacy name
            Path.Combine(serviceProgramDataPath, DevicesFileName) // current name
        };
        
        var deviceIds = new List<string>();
        foreach (string legacyFilePath in candidatePaths)
        {
            string? content = await ReadFileContentAsync(legacyFilePath, cancellationToken);
            if (string.IsNullOrEmpty(content))
            {
                continue;
            }
            
            try
            {
                var devices = System.Text.Json.JsonSerializer.Deserialize<List<DeviceData>>(content);
                if (devices == null || devices.Count == 0)
                {
                    continue;
                }
            
                logger.LogInformation("Found legacy device list file with {Count} devices", devices.Count);
            
                // Extract device IDs and save individual device files in new format
                foreach (DeviceData device in devices)
                {
                    // Entries with empty or unsafe ids are dropped. They are neither listed nor
                    // migrated.
                    if (!string.IsNullOrEmpty(device.DeviceId) && SecurePath.IsSafePathComponent(device.DeviceId))
                    {
                        deviceIds.Add(device.DeviceId);
                        // A failure writing one device jumps to the catch below and ends this
                        // candidate. Ids added before the failure remain in deviceIds for the next
                        // candidate.
                        await SaveDeviceFileAtomicallyAsync(device, cancellationToken);
                    }
                }
            
                if (deviceIds.Count > 0)
                {
                    // Rewrites the id list in the current format, replacing the legacy content
                    // when the candidate was DevicesFileName itself.
                    await SaveDeviceIdsListToNewFormatAsync(deviceIds, cancellationToken);
                    return deviceIds;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error processing potential legacy file: {FilePath}", legacyFilePath);
            }
        }
        
        return deviceIds;
    }

    /// <summary>
    /// Derives ids from file names, so "device_cam01" gives "cam01". Files are only read to
    /// validate them, not rewritten. The id list file "devicesList" does not match the "device_*"
    /// pattern.
    /// </summary>
    private async Task<List<string>> ScanForIndividualDeviceFilesAsync(CancellationToken cancellationToken)
    {
        var deviceIds = new List<string>();

        // Scan for device_* files
        IEnumerable<string> deviceFiles =
            fileSystem.EnumerateFiles(serviceProgramDataPath, DevicePropertiesFileNamePrefix + "*");
        foreach (string filePath in deviceFiles)
        {
            string fileName = fileSystem.GetFileName(filePath);
            // Rechecks the prefix case-insensitively, because the pattern match is left to the
            // file system abstraction.
            if (fileName.StartsWith(DevicePropertiesFileNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                string deviceId = fileName.Substring(DevicePropertiesFileNamePrefix.Length);
                if (!string.IsNullOrEmpty(deviceId) && SecurePath.IsSafePathComponent(deviceId))
                {
                    // Files whose content is not recognizable device data are skipped without a
                    // log entry.
                    if (await IsValidDeviceFileAsync(filePath, cancellationToken))
                    {
                        deviceIds.Add(deviceId);
                        logger.LogDebug("Found legacy device file: {FileName} -> Device ID: {DeviceId}",
                            fileName, deviceId);
                    }
                }
                else if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Ignoring legacy device file with unsafe id component: {FileName}", fileName);
                }
            }
        }

        // If we found devices, save the list in the new format
        if (deviceIds.Count > 0)
        {
            // Saving the found ids means the next historical load reads the list directly instead
            // of scanning again.
            await SaveDeviceIdsListToNewFormatAsync(deviceIds, cancellationToken);
        }

        return deviceIds;
    }

    /// <summary>
    /// The count check is repeated here, so an empty list never overwrites an existing id list
    /// file.
    /// </summary>
    private async Task SaveDeviceIdsListToNewFormatAsync(List<string> deviceIds, CancellationToken cancellationToken)
    {
        try
        {
            if (deviceIds.Count > 0)
            {
                await SaveDeviceIdsListAsync(deviceIds, cancellationToken);
                logger.LogInformation("Migrated device IDs list to new format with {Count} devices",
                    deviceIds.Count);
            }
        }
        catch (Exception saveException)
        {
            logger.LogWarning(saveException, "Failed to migrate device IDs list to new format");
        }
    }

    /// <summary>
    /// Returns false for a missing, empty or unreadable file and for content that IsValidDeviceData
    /// rejects. Exceptions are logged at debug level only.
    /// </summary>
    private async Task<bool> IsValidDeviceFileAsync(string filePath, CancellationToken cancellationToken)
    {
        try
        {
            string? content = await ReadFileContentAsync(filePath, cancellationToken);
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }
            
            return IsValidDeviceData(content);
        }
        catch (Exception jsonEx)
        {
            logger.LogDebug(jsonEx, "Could not validate device file: {FilePath}", filePath);
        }
        
        return false;
    }
}
