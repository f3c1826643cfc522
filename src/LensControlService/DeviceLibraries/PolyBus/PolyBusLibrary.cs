/*
 * Connects a native device bus library to the service's device interfaces. Requests are built as
 * objects, serialized to zero-terminated UTF-8 JSON and passed to the native request call. The
 * reply JSON is checked for success before it is deserialized into the typed response. Per-device
 * SemaphoreSlim locks, keyed by bus device path, serialize exclusive requests to one device; they
 * are created on enumeration or attach and disposed on detach or Dispose. Router notifications are
 * re-raised here after parent, lock and cache bookkeeping, and setting changes pass through a
 * debouncer before SettingChanged fires. Initialize creates the native context, starts the router
 * and runs the first enumeration; Dispose releases the context last.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using LensControlService.Interfaces.ClientContext;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.DeviceStructures;
using LensControlService.DeviceLibraries.PolyBus.Dll;
using LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.ValnenexBus.Dll;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.DeviceLibraries.ValnenexBus.Statistics;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using PolyBusDllResult = LensControlService.DeviceLibraries.ValnenexBus.Dll.ValnenexBusDllResult;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries.PolyBus;

/// <summary>
/// One instance owns one native context plus the per-device maps below, and serves enumeration,
/// property and setting reads and writes, firmware, control and call-control requests, and device
/// events over that context.
/// </summary>
public sealed class PolyBusLibrary : IDeviceLibrary,
    IDeviceEnumeration,
    IDeviceOperations,
    IDeviceEvents,
    IDeviceSettingsMetadataProvider,
    IDisposable
{
    /// <summary>
    /// Native context handle that poly_initialize_context_ex2 fills in during Initialize and that
    /// Dispose passes to poly_cleanup_context; it stays zero until Initialize runs.
    /// </summary>
    private nint context = IntPtr.Zero;

    /// <summary>
    /// Starting size in bytes of the enumeration buffer; EnumerateDevices grows it to the size the
    /// native call reports when this one is too small.
    /// </summary>
    private const int InitialBufferSize = 4096;

    // Configuration key / debounce key for the PolyBus library setting-change debouncer.
    private const string SettingChangeNotificationDebouncerConfigKey = "PolyBusLibrarySettingChangeNotification";

    /// <summary>
    /// Native device handle mapped to the path, vendor id and product id parsed during enumeration;
    /// entries are overwritten on re-enumeration and nothing in this class removes them.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string Path, int Vid, int Pid)>
        deviceHandleToPathVidPid = new();

    /// <summary>
    /// One SemaphoreSlim(1, 1) per device path, so at most one exclusive request per device runs at
    /// a time. Entries are added on enumeration and attach, removed and disposed on detach, and all
    /// disposed in Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> devicePathToSettingsLock = new();
    /// <summary>
    /// State handed to LogTraceOnChange, keyed by "logId_deviceId"; it is owned here and never
    /// cleared.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> responseMessagesHashCache = new();
    /// <summary>
    /// Attach, update or detach data per device path, used to copy a parent's vid, pid, serial
    /// number and connection onto its children. StoreParentInfo only adds, so the first record for
    /// a path stays until OnDeviceDetached removes it.
    /// </summary>
    private readonly Dictionary<string, DeviceNotificationData> mapOfParentChildDeviceEvents = new();
    private readonly PolyBusNotificationsRouter notificationsRouter;
    private readonly ILogger<PolyBusLibrary> logger;
    private readonly IPolyBusDll dll;
    private readonly PolyBusRequestBuilder polyBusRequestBuilder = new();
    private readonly DeviceEnumerationMode deviceEnumerationMode;
    private readonly ILibraryNotificationDebouncer<(string Path, Setting Setting)>
        settingChangeNotificationDebouncer;
    private readonly ISettingsMetadataCache settingsMetadataCache;
    private readonly ISettingVerifier settingVerifier;

    /// <summary>
    /// An InvalidOperationException from GetSettingAsync whose message contains any of these
    /// substrings is rethrown as SettingNotSupportedException.
    /// </summary>
    private static readonly string[] unsupportedSettingErrorMessages =
        ["Device cannot support this interface", "[NOT_SUPPORTED]"];

    /// <summary>
    /// Only these device types get a read-back check and a debounced SettingChanged after
    /// SetSettingAsync; for all other types the method returns as soon as the bus reports success.
    /// </summary>
    private readonly IReadOnlyList<DeviceType> deviceTypesRequiringSettingChangeVerification = [DeviceType.Headset, DeviceType.Base];
    /// <summary>
    /// Library names taken from ExcludeLibraries; EncodeLibraryListForBus joins them for context
    /// initialization.
    /// </summary>
    private readonly string[] polyBusLibrariesToExclude;
    private readonly DeviceTimingStatistics deviceTimingStats;
    /// <summary>
    /// Read once from the client context; Initialize uses it to choose the context flags.
    /// </summary>
    private readonly bool isRoom;


    /// <summary>
    /// Wires the router's seven events to private handlers that update local state before
    /// re-raising them. A supplied IPolyBusDll replaces the default PolyBusDll, and the router gets
    /// the same instance. The debouncer is created under
    /// SettingChangeNotificationDebouncerConfigKey.
    /// </summary>
    public PolyBusLibrary(
        ILogger<PolyBusLibrary> logger,
        IOptions<ValnenexBusOptions> busOptions,
        IClientContextProvider clientContextProvider,
        ILibraryNotificationDebouncerFactory notificationDebouncerFactory,
        ISettingsMetadataCache settingsMetadataCache,
        ISettingVerifier settingVerifier,
        IPolyBusDll? dll = null
    )
    {
        this.logger = logger;
        this.dll = dll ?? new PolyBusDll();
        this.settingsMetadataCache = settingsMetadataCache;
        // A missing options value or a null list gives an empty array, and EncodeLibraryListForBus
        // then produces a single zero byte.
        this.polyBusLibrariesToExclude = busOptions.Value?.ExcludeLibraries ?? [];
        this.settingVerifier = settingVerifier;
        this.settingChangeNotificationDebouncer = notificationDebouncerFactory.Create<(string Path, Setting Setting)>(SettingChangeNotificationDebouncerConfigKey);
        this.isRoom = clientContextProvider.IsRoom;
        notificationsRouter = new PolyBusNotificationsRouter(logger, this.dll);
        notificationsRouter.Attached += OnDeviceAttached;
        notificationsRouter.Updated += OnDeviceUpdated;
        notificationsRouter.Detached += OnDeviceDetached;
        notificationsRouter.SettingChanged += OnSettingChanged;
        notificationsRouter.DfuStatusChanged += OnDfuStatusChanged;
        notificationsRouter.CallControlEventReceived += OnCallControlEventReceived;
        notificationsRouter.SystemEventReceived += OnSystemEventReceived;
        deviceTimingStats = new DeviceTimingStatistics(logger);
    }

    public event Action<IEnumerable<DeviceNotificationData>>? Enumerated;

    /// <summary>
    /// Event handlers are detached before the router is disposed, and the native context is
    /// released only after the metadata cache and the locks. A failure while logging timing
    /// statistics is logged at Debug and does not stop disposal.
    /// </summary>
    public void Dispose()
    {
        // Dispose in reverse order to prevent access to disposed objects
        using (var logger = new PerformanceLogger(this.logger, "Dispose", LogLevel.Trace))
        {
            // Log timing statistics before disposal
            try
            {
                deviceTimingStats.LogAllTimingStatistics();
            }
            catch (Exception ex)
            {
                this.logger.LogDebug(ex, "Error logging device timing statistics during disposal");
            }

            // Unsubscribe from all events first to prevent callbacks during disposal
            notificationsRouter.SystemEventReceived -= OnSystemEventReceived;
            notificationsRouter.CallControlEventReceived -= OnCallControlEventReceived;
            notificationsRouter.DfuStatusChanged -= OnDfuStatusChanged;
            notificationsRouter.SettingChanged -= OnSettingChanged;
            notificationsRouter.Detached -= OnDeviceDetached;
            notificationsRouter.Updated -= OnDeviceUpdated;
            notificationsRouter.Attached -= OnDeviceAttached;

            // Dispose in reverse order of construction
            notificationsRouter.Dispose();
            settingsMetadataCache.Dispose();

            // Dispose locks
            foreach (var lockValue in devicePathToSettingsLock.Values)
            {
                lockValue.Dispose();
            }
            // Clearing after disposal leaves no disposed semaphore reachable through the map.
            devicePathToSettingsLock.Clear();

            // Dispose of unmanaged library resources last
            dll.poly_cleanup_context(context);
        }
    }

    /// <summary>
    /// Builds the context flags and creates the native context with the exclusion list. The native
    /// result is checked before the router is initialized, and then a first enumeration runs, which
    /// raises Enumerated when devices are listed.
    /// </summary>
    public void Initialize()
    {
        using (var logger = new PerformanceLogger(this.logger, "InitializeAsync", LogLevel.Trace))
        {
            // Traced values: a room client keeps 4. A non-room client on Windows clears 4 and sets
            // 2, giving 2. A non-room client on another system gives 4 | 2 = 6.
            uint flags = 4u;

            if (!isRoom)
            {
                if (OperatingSystem.IsWindows())
                    flags &= ~4u;
                flags |= 2u;
            }

            // Zero-terminated UTF-8 list of excluded library names, joined with '|'.
            var librariesList = EncodeLibraryListForBus();
            PolyBusDllResultVerifier.Verify(dll.poly_initialize_context_ex2(ref context, flags, librariesList), "context initialization failed");

            notificationsRouter.Initialize();
            EnumerateDevices(deviceEnumerationMode);
        }
    }

    /// <summary>
    /// Runs the same enumeration as Initialize. Each listed path gets a fresh semaphore and handle
    /// entry, and Enumerated fires with the full list.
    /// </summary>
    public void ReEnumerateDevices()
    {
        using (var logger = new PerformanceLogger(this.logger, "ReEnumerateDevices", LogLevel.Trace))
        {
            EnumerateDevices(deviceEnumerationMode);
        }
    }

    /// <summary>
    /// Runs the router's notification processing; the events it raises reach the On* handlers in
    /// this class.
    /// </summary>
    public async Task ProcessNotificationsAsync(CancellationToken cancellationToken)
    {
        await notificationsRouter.ProcessNotificationsAsync(cancellationToken);
    }

    /// <summary>
    /// Sends a LIST request for "driver" with an empty device path and returns the reply list
    /// unchanged.
    /// </summary>
    public async Task<List<BusGetVersionsData>> GetAllLibrariesAsync(CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "GetAllLibraries", LogLevel.Trace);
        var request = polyBusRequestBuilder.BuildBusRequestForDevice("LIST", string.Empty, "driver");
        var versions = await this.SendBusRequestAndGetResponseAsync<BusRequest, BusGetVersionsResponse>(request, cancellationToken);
        return versions.Reply;
    }

    /// <summary>
    /// FirmwareVersion goes through the fallback chain in FindDeviceFirmwareVersionAsync.
    /// FirmwareComponentsVersions reads "firmwareVersionsList", because this switch matches it
    /// before the name DevicePropertyToSettingName would give. Every other property is looked up by
    /// its mapped generic setting name. A miss or read error comes back from GetGenericSettingAsync
    /// as a new GenericSetting, not as an exception.
    /// </summary>
    public async Task<string> GetPropertyAsync(string path, DeviceProperty property, CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "GetProperty for {Path} and {Property}", LogLevel.Trace, path, property);

        return property switch
        {
            DeviceProperty.FirmwareVersion => await FindDeviceFirmwareVersionAsync(path, cancellationToken),
            DeviceProperty.FirmwareComponentsVersions => GetGenericSettingValueAsString(await GetGenericSettingAsync(path, "firmwareVersionsList", cancellationToken)),
            _ => GetGenericSettingValueAsString(await GetGenericSettingAsync(path, DevicePropertyToSettingName(property), cancellationToken)),
        };
    }

    /// <summary>
    /// Served through the metadata cache, with this instance passed as the settings provider.
    /// Cancellation propagates unchanged; any other failure is wrapped as
    /// InvalidOperationException("Could not read settings") with the original as inner exception.
    /// </summary>
    public async Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "GetSettingsAsync for {DeviceId}", LogLevel.Trace, deviceId);

        try
        {
            return await settingsMetadataCache.GetSettingsWithMetadataAsync(deviceId, includeCurrentSettingValues, this, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Let cancellation propagate for proper HTTP request cancellation handling
            throw;
        }
        catch (Exception ex)
        {
            // Keep existing behavior for non-cancellation errors
            throw new InvalidOperationException("Could not read settings", ex);
        }
    }

    /// <summary>
    /// Raw list-settings request used by the metadata cache. It has no logging or wrapping, so bus
    /// errors surface as the InvalidOperationException from CheckResponseForErrors or from
    /// deserialization.
    /// </summary>
    public async Task<List<Setting>> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken)
    {
        var request = polyBusRequestBuilder.BuildBusListSettingRequest(deviceId, includeValues);
        var responseDeserialized = await this.SendBusRequestAndGetResponseAsync<BusRequest, BusListSettingsResponse>(request, cancellationToken);
        return responseDeserialized.Reply.Settings;
    }

    /// <summary>
    /// Uses exclusive: false, so listing generic settings does not wait on the device lock and can
    /// overlap a get or set on the same device. The logId turns on change-only trace logging of
    /// these replies. Every failure, cancellation included, is rethrown as
    /// InvalidOperationException carrying only the message text.
    /// </summary>
    public async Task<List<GenericSetting>> GetGenericSettingsAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "GetGenericSettings for {DeviceId}", LogLevel.Trace, deviceId);

        try
        {
            var request = polyBusRequestBuilder.BuildBusListGenericSettingRequest(deviceId);
            var responseDeserialized =
                await this.SendBusRequestAndGetResponseAsync<BusRequest, BusListGenericSettingsResponse>(request, cancellationToken, exclusive: false, logId: nameof(GetGenericSettingsAsync));
            return responseDeserialized.Reply.GenericSettings;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not read generic settings, " + ex.Message);
        }
    }

    /// <summary>
    /// Reads one setting under the device lock, then rejects a reply with no name or with neither
    /// kind of value. Bus errors whose message contains an entry of unsupportedSettingErrorMessages
    /// become SettingNotSupportedException; other errors propagate as they are.
    /// </summary>
    public async Task<Setting> GetSettingAsync(
        string deviceId,
        string settingName,
        CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "GetSetting for {DeviceId} and {SettingName}", LogLevel.Trace, deviceId, settingName);

        var request = polyBusRequestBuilder.BuildBusGetSettingRequest(deviceId, settingName);
        try
        {
            var response = await this.SendBusRequestAndGetResponseAsync<BusGetSettingRequest, BusGetSettingResponse>(request, cancellationToken);
            ValidateReceivedSettingValue(response.Reply);
            return response.Reply;
        }
        catch (InvalidOperationException ex) when (unsupportedSettingErrorMessages.Any(ex.Message.Contains))
        {
            throw new SettingNotSupportedException(deviceId, settingName, ex);
        }
    }

    /// <summary>
    /// Returns the reply value as text, or an empty string when the reply or its value is null.
    /// Cancellation propagates; other errors are wrapped with the original as inner exception.
    /// </summary>
    public async Task<string> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "CheckFirmwareUpdateAsync for {DeviceId}", LogLevel.Trace, deviceId);

        try
        {
            if (this.logger.IsEnabled(LogLevel.Information))
                this.logger.LogInformation("[{DeviceId}] Checking firmware update", deviceId);
            var request = polyBusRequestBuilder.BuildBusCheckFirmwareUpdateRequest(deviceId);
            var response = await this.SendBusRequestAndGetResponseAsync<BusGetSettingRequest, BusGetSettingResponse>(request, cancellationToken);

            var value = string.Empty;

            if (response?.Successful == true && response.Reply != null && response.Reply.Value != null)
            {
                value = response.Reply.Value.ToString() ?? string.Empty;
            }

            return value;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not read firmware update, " + ex.Message, ex);
        }
    }


    /// <summary>
    /// CheckResponseForErrors inside the send turns an unsuccessful reply into an exception, which
    /// this catch wraps. A normal return therefore carries true.
    /// </summary>
    public async Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "SendFWUpdateRequestAsync for {DeviceId}", LogLevel.Trace, deviceId);

        try
        {
            this.logger.LogInformation("[{DeviceId}] Sending firmware update request", deviceId);
            var request = polyBusRequestBuilder.BuildBusExecuteFirmwareUpdateRequest(deviceId);
            var response = await this.SendBusRequestAndGetResponseAsync<BusGetSettingRequest, BusResponse>(request, cancellationToken);
            var successful = response?.Successful == true;

            return successful;
        }
        catch (OperationCanceledException)
        {
            // Let cancellation propagate for proper HTTP request cancellation handling
            throw;
        }
        catch (Exception ex)
        {
            // Keep existing behavior for non-cancellation errors
            throw new InvalidOperationException("Could not read firmware update, " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Fetches the whole generic settings list and picks the first case-insensitive name match. Any
    /// failure, cancellation included, yields a new GenericSetting, so callers see the same result
    /// for an absent setting and a read error.
    /// </summary>
    public async Task<GenericSetting> GetGenericSettingAsync(
        string deviceId,
        string settingName,
        CancellationToken cancellationToken)
    {
        using var logger = new PerformanceLogger(this.logger, "GetGenericSetting for {DeviceId} and {SettingName}", LogLevel.Trace, deviceId, settingName);

        try
        {
            var genericSettings = await GetGenericSettingsAsync(deviceId, cancellationToken);
            var setting = genericSettings.FirstOrDefault(s => s.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase));
            return setting ?? new GenericSetting();
        }
        catch
        {
            return new GenericSetting();
        }
    }

    /// <summary>
    /// Sends the set request under the device lock. For Headset and Base devices it then reads the
    /// value back through settingVerifier and raises a debounced SettingChanged. Write-only
    /// actions, SkipVerification requests and other device types stop after the send, and those
    /// paths raise no event here.
    /// </summary>
    public async Task SetSettingAsync(DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken)
    {
        using var performanceLogger = new PerformanceLogger(logger, "SetSettingAsync for {DeviceId} and {SettingName}", LogLevel.Trace, settingRequestData.Path, settingRequestData.SettingName);

        if (settingRequestData is null ||
            string.IsNullOrWhiteSpace(settingRequestData.Path) ||
            string.IsNullOrWhiteSpace(settingRequestData.SettingName))
        {
            throw new ArgumentException("Device setting data, Path, and SettingName cannot be null or empty.", nameof(settingRequestData));
        }

        try
        {
            var busSetSettingRequest = polyBusRequestBuilder.BuildBusSetSettingRequest(settingRequestData);
            var busResponseDeserialized = await this.SendBusRequestAndGetResponseAsync<BusSetSettingRequest, BusResponse>(busSetSettingRequest, cancellationToken);

            CheckResponseForErrors(busResponseDeserialized);

            if (!deviceTypesRequiringSettingChangeVerification.Contains(settingRequestData.DeviceType))
                return;

            // Check if this is a write-only action/setting - skip verification since we can't read it back
            if (await IsWriteOnlySettingAsync(settingRequestData.Path, settingRequestData.SettingName, cancellationToken))
            {
                logger.LogTrace("[{DeviceId}] Setting {SettingName} is a write-only action/setting.", settingRequestData.Path, settingRequestData.SettingName);
                return;
            }

            if (settingRequestData.SkipVerification)
            {
                logger.LogTrace("[{DeviceId}] Setting {SettingName} was set, but verification was skipped.", settingRequestData.Path, settingRequestData.SettingName);
                return;
            }

            // The verifier gets a re-read delegate bound to this path and setting name; a null
            // result means the value could not be read back.
            var setting = await settingVerifier.VerifySettingHasBeenSetAsync(
                ct => GetSettingAsync(settingRequestData.Path, settingRequestData.SettingName, ct),
                settingRequestData,
                cancellationToken);

            if (setting is null)
            {
                logger.LogTrace("[{DeviceId}] Setting {SettingName} could not be verified because its value could not be retrieved.", settingRequestData.Path, settingRequestData.SettingName);
                return;
            }

            DebounceAndTriggerSettingChangedEvent(settingRequestData.Path, setting);
        }
        catch (InvalidOperationException) when (settingRequestData.SettingName.Equals("Delete All Paired Devices", StringComparison.OrdinalIgnoreCase))
        {
            // Only this setting name is exempted: its InvalidOperationException is logged and
            // swallowed, so the call returns normally.
            logger.LogDebug("[{DeviceId}] Setting {SettingName} did not receive a response (expected for actions that disconnect the device)", settingRequestData.Path, settingRequestData.SettingName);
        }
        catch (Exception ex)
        {
            // For any other failure the current value is read again and SettingChanged is raised
            // without debouncing, so listeners get the device's actual value. The original error
            // is then rethrown, wrapped.
            var setting = await GetSettingAsync(settingRequestData.Path, settingRequestData.SettingName, cancellationToken);
            TriggerSettingChangedEvent(settingRequestData.Path, setting);
            throw new InvalidOperationException($"Could not set setting {settingRequestData.SettingName}, exception: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Checks if a setting is a write-only action by examining its metadata.
    /// </summary>
    private async Task<bool> IsWriteOnlySettingAsync(
        string deviceId,
        string settingName,
        CancellationToken cancellationToken)
    {
        // A null metadata entry counts as not write-only, so verification still runs.
        var metadata = await settingsMetadataCache.GetSettingMetadataAsync(deviceId, settingName, this, cancellationToken);
        return metadata?.IsAction == true;
    }

    /// <summary>
    /// Posts a fixed call-control path without a device path argument. The reply body is discarded,
    /// and any failure, cancellation included, becomes InvalidOperationException.
    /// </summary>
    public async Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken)
    {
        try
        {
            var request = polyBusRequestBuilder.BuildBusRequest("POST", "/extension/legacyhost/callcontrol/GetPrimaryDevice");
            await this.SendBusRequestAndGetResponseAsync<BusRequest, BusResponse>(
                request, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not send call control message", ex);
        }
    }

    /// <summary>
    /// Failures, cancellation included, are wrapped with the same message as the other call-control
    /// sends, so the message alone does not tell the three apart.
    /// </summary>
    public async Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var request = polyBusRequestBuilder.BuildBusCallControlSetPrimaryDeviceRequest(path);
            await this.SendBusRequestAndGetResponseAsync<BusCallControlSetPrimaryDevice, BusResponse>(request, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not send call control message", ex);
        }
    }

    public async Task SendAERSEventSettingAsync(BusAERSEventSetting busAERSEventSetting, CancellationToken cancellationToken)
    {
        try
        {
            var request = polyBusRequestBuilder.BuildBusCallControlAERSEventSettingRequest(busAERSEventSetting);
            await this.SendBusRequestAndGetResponseAsync<BusCallControlAERSEventSetting, BusResponse>(request, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not send call control message", ex);
        }
    }

    /// <summary>
    /// Synchronous, and it skips the device lock because it calls the native request directly, so
    /// it can overlap an exclusive request on the same device. Errors propagate unwrapped.
    /// </summary>
    public void Reboot(string path)
    {
        using var logger = new PerformanceLogger(this.logger, "Reboot for {Path}", LogLevel.Trace, path);

        var request = polyBusRequestBuilder.BuildBusRequestForDevice("POST",
            path, "/device/control/restart");
        this.SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);
    }

    /// <summary>
    /// Same synchronous, lock-free path as Reboot, aimed at the reset endpoint.
    /// </summary>
    public void Reset(string path)
    {
        using var logger = new PerformanceLogger(this.logger, "Reset for {Path}", LogLevel.Trace, path);

        var request = polyBusRequestBuilder.BuildBusRequestForDevice("POST",
            path, "/device/control/reset");
        this.SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);
    }

    /// <summary>
    /// The level is set before the path, so when the level call fails the path is left unchanged.
    /// </summary>
    public void SetLoggingConfiguration(string logFilePath, int logLevel)
    {
        var levelSetResult = dll.set_logging_level(ref logLevel);
        PolyBusDllResultVerifier.Verify(levelSetResult, "set log level failed");

        var pathStringBuilder = new StringBuilder(logFilePath, capacity: 512);
        var pathSetResult = dll.set_log_output_path(pathStringBuilder);
        PolyBusDllResultVerifier.Verify(pathSetResult, "set log path failed");
    }

    /// <summary>
    /// Fills a zero-initialized int and a 512-capacity buffer through the native getters, checking
    /// each result before returning both.
    /// </summary>
    public Log GetLoggingConfiguration()
    {
        using var logger = new PerformanceLogger(this.logger, "GetLoggingConfiguration", LogLevel.Trace);

        var logLevel = 0;
        var path = new StringBuilder(capacity: 512);

        var levelGetResult = dll.get_logging_level(ref logLevel);
        PolyBusDllResultVerifier.Verify(levelGetResult, "get log level failed");

        var pathGetResult = dll.get_log_output_path(path);
        PolyBusDllResultVerifier.Verify(pathGetResult, "get log level failed");

        return new Log
        {
            LogLevel = logLevel,
            Path = path.ToString()
        };
    }

    /// <summary>
    /// Synchronous and outside the device lock, like Reboot. It logs the reply's success flag and
    /// request id, and wraps failures with the original as inner exception.
    /// </summary>
    public void PrepareForDfu(string path)
    {
        using var logger = new PerformanceLogger(this.logger, "PrepareForDfu for {Path}", LogLevel.Trace, path);

        try
        {
            this.logger.LogDebug("[{DevicePath}] Sending prepareForDfu POST request to PolyBus: /device/control/prepareForDfu", path);
            var request = polyBusRequestBuilder.BuildBusRequestForDevice("POST",
            path, "/device/control/prepareForDfu");
            var responseDeserialized = this.SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);

            this.logger.LogInformation("[{DevicePath}] Received PolyBus response for prepareForDfu request - Success: {Success}, RequestId: {RequestId}",
                path, responseDeserialized.Successful, responseDeserialized.RequestId);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DevicePath}] Failed to send prepareForDfu request to PolyBus or receive response", path);
            throw new InvalidOperationException("Could not prepare device for DFU, " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Failures are wrapped with only the message text; the original exception is not kept as inner
    /// exception.
    /// </summary>
    public void ReleaseFromDfu(string path)
    {
        using var logger = new PerformanceLogger(this.logger, "ReleaseFromDfu for {Path}", LogLevel.Trace, path);

        try
        {
            var request = polyBusRequestBuilder.BuildBusRequestForDevice("POST",
            path, "/device/control/releaseFromDfu");
            this.SendBusRequestAndGetResponse<BusRequest, BusResponse>(request);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not release device from DFU, " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the native library for the device list as UTF-8 JSON in a caller buffer, growing the
    /// buffer when told it is too small. Each entry is mapped to DeviceNotificationData, handle and
    /// lock state is recorded, and Enumerated is raised once with the whole list.
    /// </summary>
    private void EnumerateDevices(DeviceEnumerationMode enumerationMode)
    {
        using var logger = new PerformanceLogger(this.logger, "EnumerateDevicesAsync", LogLevel.Trace);

        var data = new byte[InitialBufferSize];
        BusDeviceList? devicesEnumerationResult = null;
        var size = 0u;

        PolyBusDllResult result;
        // Allows up to 10 calls. Each BufferTooSmall reply reallocates to the reported size and
        // retries; if the tenth call still reports BufferTooSmall, the loop ends and Verify
        // receives that result. Example: 4096 bytes is too small and 9000 is reported, so the
        // second call uses a 9000-byte buffer.
        var bufferSizeTryCount = 10;
        do
        {
            result = dll.poly_bus_get_devices(data, (uint)data.Length, ref size,
                (int)enumerationMode);
            // In a do-while, continue jumps to the condition, which ends the loop because result
            // is not BufferTooSmall.
            if (result != PolyBusDllResult.BufferTooSmall)
                continue;

            data = new byte[size];
            size = 0;
            bufferSizeTryCount--;
        } while (result == PolyBusDllResult.BufferTooSmall && bufferSizeTryCount > 0);

        PolyBusDllResultVerifier.Verify(result, "could not enumerate devices");

        // The buffer can be larger than the JSON, so the trailing zero bytes of the unused part
        // are trimmed before parsing. An all-zero buffer becomes an empty string and is not
        // deserialized.
        var encoded = Encoding.UTF8.GetString(data).TrimEnd('\0');
        this.logger.LogTrace("Device enumeration data: {0:l}", Logger.RemoveFormatting(encoded));

        if (encoded.Length > 0)
            devicesEnumerationResult = JsonSerializer.Deserialize<BusDeviceList>(encoded, DefaultJsonOptions.Deserialize);

        // With nothing parsed, no locks are created and Enumerated is not raised; only the
        // completion marker is recorded.
        if (devicesEnumerationResult == null)
        {
            deviceTimingStats.TrackNotification("ENUMERATION_COMPLETED", string.Empty);
            return;
        }

        // ToList runs the projection at once, so the handle and lock maps are filled before any
        // Enumerated subscriber sees the list.
        var list = devicesEnumerationResult.List.Select(device =>
        {
            var handle = device.DeviceHandle;
            BusDeviceData data = device.Data;
            var path = device.DeviceId;
            // Ids arrive as hex strings; a null result from Int.FromHexString becomes 0.
            var vid = Int.FromHexString(data.DeviceVendorId) ?? 0;
            var pid = Int.FromHexString(data.DeviceProductId) ?? 0;
            var headsetPid = Int.FromHexString(data.AdditionalHeadsetState.HeadsetPid) ?? 0;

            // Indexer assignment overwrites earlier entries, so re-enumeration replaces the
            // handle's tuple and gives the path a new semaphore.
            deviceHandleToPathVidPid[handle] = (path, vid, pid);
            devicePathToSettingsLock[path] = new SemaphoreSlim(1, 1);

            return new DeviceNotificationData
            {
                BusDeviceId = path,
                ParentBusDeviceId = device.ParentDeviceId,
                Connection = data.Enumerator,
                Name = data.DeviceName ?? string.Empty,
                Vid = vid,
                Pid = pid,
                HeadsetPid = headsetPid,
                State = data.DeviceState,
                MultiComponentState = data.MultiComponentState == null
                    ? null
                    : new MultiComponentState
                    {
                        LeftEarbud = data.MultiComponentState.LeftEarbud,
                        RightEarbud = data.MultiComponentState.RightEarbud
                    },
                Enumerator = data.Enumerator,
                DfuProtocol = data.DfuProtocol,
                Library = data.DeviceLib ?? string.Empty,
                Interface = data.Interface ?? string.Empty,
                HandledBy = device.HandledBy ?? string.Empty,
                SerialNumber = data.SerialNumber ?? string.Empty,
                Address = data.DeviceAddress ?? string.Empty,
                DeviceType = data.DeviceType,
                IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl,
                IsLanguageChangeForbidden = data.AdditionalHeadsetState.IsLanguageChangeForbidden,
                HasChargeCase = data.HasChargeCase,
                DeviceEncryption = data.DeviceEncryption,
                RecoveryArchivePath = data.RecoveryArchivePath ?? string.Empty
            };
        }).ToList();

        foreach (var deviceNotificationData in list)
        {
            deviceTimingStats.TrackDeviceState(deviceNotificationData.BusDeviceId, deviceNotificationData.Name, deviceNotificationData.State);
        }

        // Raised before the DEVICE_ENUMERATED metrics are recorded, on the thread that called
        // Initialize or ReEnumerateDevices.
        Enumerated?.Invoke(list);

        // Record timing metrics for devices found during enumeration
        foreach (var device in list)
        {
            deviceTimingStats.TrackNotification("DEVICE_ENUMERATED", device.BusDeviceId);
        }
    }

    /// <summary>
    /// Parent bookkeeping and lock creation finish before Attached fires, so subscribers see the
    /// parent fields filled in when the parent is already known.
    /// </summary>
    private void OnDeviceAttached(DeviceNotificationData data)
    {
        OnDeviceAttachedOrUpdated(data);
        Attached?.Invoke(data);
    }

    private void OnDeviceUpdated(DeviceNotificationData data)
    {
        OnDeviceAttachedOrUpdated(data);
        Updated?.Invoke(data);
    }

    /// <summary>
    /// A child's parent fields come from the first record stored for the parent's path. If the
    /// parent has not been seen yet, the fields stay as received.
    /// </summary>
    private void OnDeviceAttachedOrUpdated(DeviceNotificationData data)
    {
        StoreParentInfo(data);

        // An existing lock is kept, so waiters on an updated device still share one semaphore.
        if (!devicePathToSettingsLock.ContainsKey(data.BusDeviceId))
        {
            devicePathToSettingsLock[data.BusDeviceId] = new SemaphoreSlim(1, 1);
        }

        if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
        {
            if (mapOfParentChildDeviceEvents.ContainsKey(data.ParentBusDeviceId))
            {
                var parentDeviceEvent = mapOfParentChildDeviceEvents[data.ParentBusDeviceId];
                data.ParentVid = parentDeviceEvent.Vid;
                data.ParentPid = parentDeviceEvent.Pid;
                data.ParentSerialNumber = parentDeviceEvent.SerialNumber;
                data.ParentConnection = parentDeviceEvent.Connection;
            }
        }
    }

    /// <summary>
    /// StoreParentInfo runs first and the entry is removed right after, so after detach no record
    /// for this path remains. The lock is removed from the map before it is disposed, and cached
    /// metadata for the path is cleared before Detached fires.
    /// </summary>
    private void OnDeviceDetached(DeviceNotificationData data)
    {
        StoreParentInfo(data);
        if (devicePathToSettingsLock.TryRemove(data.BusDeviceId, out var semaphoreSlimValue))
        {
            semaphoreSlimValue.Dispose();
        }

        mapOfParentChildDeviceEvents.Remove(data.BusDeviceId);

        settingsMetadataCache.ClearCache(data.BusDeviceId);
        Detached?.Invoke(data);
    }

    public event Func<DeviceNotificationData, bool>? Attached;
    public event Func<DeviceNotificationData, bool>? Detached;
    public event Action<DeviceNotificationData>? Updated;
    public event Action<BusCallControlCommands, string>? CallControlEventReceived;
    public event Action<SettingChangeEventData>? SettingChanged;
    public event Action<DeviceSystemEventNotification>? SystemEvent;
    public event Action<BusFirmwareUpdateNotification>? DeviceManagedDFUStatusChanged;

    /// <summary>
    /// Native change notifications refresh the cached value first, then go through the same
    /// debouncer as verified sets.
    /// </summary>
    private void OnSettingChanged(SettingChangeEventData data)
    {
        settingsMetadataCache.UpdateSettingValue(data.Path, data.Setting.Name, data.Setting);
        DebounceAndTriggerSettingChangedEvent(data.Path, data.Setting);
    }

    private void OnDfuStatusChanged(BusFirmwareUpdateNotification data)
    {
        DeviceManagedDFUStatusChanged?.Invoke(data);
    }

    private void OnCallControlEventReceived(BusCallControlCommands cmd, string path)
    {
        CallControlEventReceived?.Invoke(cmd, path);
    }

    private void OnSystemEventReceived(DeviceSystemEventNotification data)
    {
        SystemEvent?.Invoke(data);
    }

    /// <summary>
    /// Raises SettingChanged directly with no debouncing; only the failure path of SetSettingAsync
    /// calls it without going through DebounceAndTriggerSettingChangedEvent.
    /// </summary>
    private void TriggerSettingChangedEvent(string path, Setting setting)
    {
        SettingChanged?.Invoke(new SettingChangeEventData
        {
            Path = path,
            Setting = setting
        });
    }

    /// <summary>
    /// The key is the (path, setting) tuple, so what counts as a duplicate depends on Setting's
    /// equality and on the debouncer. When the debouncer declines, this method just returns.
    /// </summary>
    private void DebounceAndTriggerSettingChangedEvent(string path, Setting setting)
    {
        var debounceKey = (path, setting);

        if (!settingChangeNotificationDebouncer.ShouldBeProcessed(debounceKey))
        {
            return;
        }

        TriggerSettingChangedEvent(path, setting);
    }

    /// <summary>
    /// Tries four sources in order and returns the first non-blank value: the "Firmware Version"
    /// generic setting, the "Set ID" setting, the "Device Info Version SW" setting, then the setId
    /// field of the "firmwareVersionsList" JSON. Errors from the two setting reads are ignored, but
    /// malformed JSON in the last step throws from JsonDocument.Parse.
    /// </summary>
    private async Task<string> FindDeviceFirmwareVersionAsync(string path, CancellationToken cancellationToken)
    {
        // Standard Firmware Version
        var firmwareVersion = GetGenericSettingValueAsString(await GetGenericSettingAsync(path, "Firmware Version", cancellationToken));
        if (!string.IsNullOrWhiteSpace(firmwareVersion))
            return firmwareVersion;

        // Voyager 5300, Voyager 4300
        var setIdValue = string.Empty;
        try
        {
            var setId = await GetSettingAsync(path, "Set ID", cancellationToken);
            // A null setting gives null, which the IsNullOrWhiteSpace check below treats as blank.
            setIdValue = setId?.ToString();
        }
        catch
        {
            // ignored
        }

        if (!string.IsNullOrWhiteSpace(setIdValue))
            return setIdValue;


        // Voyager 5200
        var deviceInfoVersionSwValue = string.Empty;
        try
        {
            var deviceInfoVersionSw = await GetSettingAsync(path, "Device Info Version SW", cancellationToken);
            deviceInfoVersionSwValue = deviceInfoVersionSw?.ToString();
        }
        catch
        {
            // ignored
        }

        if (!string.IsNullOrWhiteSpace(deviceInfoVersionSwValue))
            return deviceInfoVersionSwValue;


        // All Peripherals after EOL date
        var firmwareVersionsList = GetGenericSettingValueAsString(await GetGenericSettingAsync(path, "firmwareVersionsList", cancellationToken));
        var firmwareVersionsListSetIdValue = string.Empty;

        if (!string.IsNullOrEmpty(firmwareVersionsList))
        {
            using var document = JsonDocument.Parse(firmwareVersionsList);
            if (document.RootElement.TryGetProperty("setId", out var setIdProp))
            {
                firmwareVersionsListSetIdValue = setIdProp.GetString();
            }
        }

        // GetString returns null for a JSON null value, hence the fallback to empty.
        return firmwareVersionsListSetIdValue ?? string.Empty;
    }

    /// <summary>
    /// Checks cancellation once. When exclusive is set and DeviceId is not blank, it waits on that
    /// device's semaphore. Cancellation can end the wait but not the native call, which runs
    /// synchronously once started. A device id with no semaphore entry makes the indexer throw
    /// KeyNotFoundException before any request is sent.
    /// </summary>
    private async Task<TResponse> SendBusRequestAndGetResponseAsync<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken, bool exclusive = true, string logId = null)
        where TRequest : BusRequest
        where TResponse : BusResponse
    {
        cancellationToken.ThrowIfCancellationRequested();

        TResponse busResponseDeserialized;

        if (exclusive && !string.IsNullOrWhiteSpace(request.DeviceId))
        {
            var semaphore = devicePathToSettingsLock[request.DeviceId];
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                busResponseDeserialized = this.SendBusRequestAndGetResponse<TRequest, TResponse>(request, logId);
            }
            finally
            {
                // Releasing in finally keeps the device usable after a failed request; without it,
                // one exception would block every later exclusive request for that path.
                semaphore.Release();
            }
        }
        else
        {
            busResponseDeserialized = this.SendBusRequestAndGetResponse<TRequest, TResponse>(request, logId);
        }

        return busResponseDeserialized;
    }

    /// <summary>
    /// Serializes the request, calls the native library, copies the reply text and frees the native
    /// buffer in finally. It then parses the JSON twice, first as BusResponse to check Successful
    /// and then as TResponse, so an unsuccessful reply raises the bus error even when its shape
    /// does not match TResponse.
    /// </summary>
    private TResponse SendBusRequestAndGetResponse<TRequest, TResponse>(TRequest request, string logId = null)
        where TRequest : BusRequest
        where TResponse : BusResponse
    {
        var data = SerializeRequest(request);
        // SerializeRequest always appends a zero byte, so anything under 2 bytes holds no JSON.
        if (data.Length < 2) throw new ArgumentException("request array is too short");

        var busResponse = IntPtr.Zero;
        string response;

        try
        {
            var result = dll.poly_bus_request(data, ref busResponse);

            PolyBusDllResultVerifier.Verify(result, "sending request failed");

            response = dll.poly_bus_get_utf8(busResponse);
        }
        finally
        {
            // Runs even when the native call or Verify fails, so busResponse may still be zero
            // here.
            dll.poly_bus_free(busResponse);
        }

        // Trace logging happens only for device requests that pass a logId; in this class only
        // GetGenericSettingsAsync passes one.
        if (!string.IsNullOrWhiteSpace(request.DeviceId) && !string.IsNullOrWhiteSpace(logId) && logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTraceOnChange(responseMessagesHashCache, $"{logId}_{request.DeviceId}",
                "[{0:l}] Received PolyBus response: {1:l}", request.DeviceId, Logger.RemoveFormatting(response));
        }

        if (string.IsNullOrWhiteSpace(response))
            throw new InvalidOperationException("response is empty or null");

        var busResponseDeserialized = JsonSerializer.Deserialize<BusResponse>(response, DefaultJsonOptions.Deserialize);
        if (busResponseDeserialized == null)
            throw new InvalidOperationException("response could not be deserialized into BusResponse");

        CheckResponseForErrors(busResponseDeserialized);

        var deserializedResult = JsonSerializer.Deserialize<TResponse>(response, DefaultJsonOptions.Deserialize);
        if (deserializedResult == null)
            throw new InvalidOperationException("response could not be deserialized into " + typeof(TResponse).Name);

        return deserializedResult;
    }

    /// <summary>
    /// GetSettingAsync matches unsupportedSettingErrorMessages against this message, so the bus
    /// error text has to stay in it.
    /// </summary>
    private void CheckResponseForErrors(BusResponse response)
    {
        if (!response.Successful)
        {
            throw new InvalidOperationException("operation unsuccessful, " +
                                                (string.IsNullOrWhiteSpace(response.ErrorMessage)
                                                    ? "unknown error"
                                                    : response.ErrorMessage));
        }
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException on a duplicate key; catching it keeps the first
    /// record and logs an error, so later updates never replace stored parent data.
    /// </summary>
    private void StoreParentInfo(DeviceNotificationData data)
    {
        try
        {
            mapOfParentChildDeviceEvents.Add(data.BusDeviceId, data);
        }
        catch (ArgumentException)
        {
            logger.LogError("Key already exists in mapOfDeviceEvents Dictionary");
        }
    }

    /// <summary>
    /// Example: ["a", "", "b"] becomes "a|b\0"; null and empty names are dropped.
    /// </summary>
    private byte[] EncodeLibraryListForBus()
    {
        var libraries = string.Join("|", polyBusLibrariesToExclude.Where(module => !string.IsNullOrEmpty(module))) + '\0';
        return Encoding.UTF8.GetBytes(libraries);
    }

    /// <summary>
    /// Appends a terminating zero byte so the native side receives a C-style string.
    /// </summary>
    private static byte[] SerializeRequest<T>(T request) where T : BusRequest =>
        JsonSerializer.SerializeToUtf8Bytes(request, DefaultJsonOptions.SerializeForDeviceBus).Append((byte)0)
            .ToArray();

    /// <summary>
    /// FirmwareComponentsVersions is matched earlier in GetPropertyAsync, so its entry here is not
    /// used from there; any unlisted property maps to an empty name.
    /// </summary>
    private static string DevicePropertyToSettingName(DeviceProperty deviceProperty) =>
        deviceProperty switch
        {
            DeviceProperty.ProductId => "product_id",
            DeviceProperty.VendorId => "vendor_id",
            DeviceProperty.ProductName => "product_name",
            DeviceProperty.ManufacturerName => "manufacturer",
            DeviceProperty.SerialNumberGenes => "Serial Number",
            DeviceProperty.SerialNumberTattoo => "Serial Number Tattoo",
            DeviceProperty.BuildCode => "Build Code",
            DeviceProperty.VersionNumber => "product_version",
            DeviceProperty.BladeRunnerAddress => "Bladerunner Address",
            DeviceProperty.ParentId => "Product Parent ID",
            DeviceProperty.FirmwareComponentsVersions => "Firmware Version",
            DeviceProperty.DeviceState => "Device State",
            DeviceProperty.DeviceType => "device_type",
            _ => string.Empty
        };

    /// <summary>
    /// Returns empty for a null setting or null value, otherwise the value's ToString, with null
    /// mapped to empty.
    /// </summary>
    private static string GetGenericSettingValueAsString(GenericSetting setting)
    {
        if (setting?.Value is null)
            return string.Empty;

        return setting.Value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Used only by GetSettingAsync. A received setting needs a non-blank name and at least one of
    /// Value or ValueCompound.
    /// </summary>
    private static void ValidateReceivedSettingValue(Setting setting)
    {
        if (setting is null)
            throw new InvalidOperationException("received setting is null");

        if (string.IsNullOrWhiteSpace(setting.Name))
            throw new InvalidOperationException("received setting has no name");

        if (setting.ValueCompound is null && setting.Value is null)
            throw new InvalidOperationException("received setting does not have a value nor a value compound");
    }
}
