/*
 * Exercises the firmware update path through the service's own classes. It covers running the
 * executor program against a device state file, a full request that takes firmware from a local
 * product catalog, executor choice and arguments, availability warnings, postponing, the automatic
 * update schedule and analytics reporting. Each instance works in its own temporary folder, copies
 * the executor folder and catalog files of the built service into it, and Dispose deletes it.
 * Executor processes come from an IProcess factory that sets environment variables pointing them
 * at this folder's state file and dropping the delay between steps.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using LensControlService.AnalyticsTelemetry;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.AnalyticsTelemetry.Reporters;
using LensControlService.Database;
using LensControlService.Database.System;
using LensControlService.DfuExecution;
using LensControlService.DfuExecution.Executor;
using LensControlService.DfuValidation;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.Executors;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using DeviceAttached = LensControlService.Events.DeviceAttached;

namespace LensControlService.Tests;

/// <summary>The rules the firmware update rests on, through the service's own classes and the DFU executor stand-in.</summary>
public sealed class DfuTests : IDisposable
{
    /// <summary>
    /// A single USB headset that the tests reuse; variants are made with `with`, so each test
    /// changes only the field it is about.
    /// </summary>
    private static readonly DeviceData Headset = new()
    {
        DeviceId = "USB-047F-C054-SIMHS0001", Vid = "047F", Pid = "C054", SerialNumber = "SIMHS0001",
        DeviceConnectionTypeToHostPc = "USB", FirmwareVersion = "1.2.3", LensProductId = "c054", LensDeviceId = "lens-headset",
        State = DeviceState.Online, Attached = true,
    };

    /// <summary>
    /// Made per instance, and xUnit creates a new instance for each test, so tests share no files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("lcs-dfu-").FullName;

    /// <summary>The executor folder as the service's build installs it (eDfu), in a folder of this test.</summary>
    private string InstallExecutors()
    {
        var eDfu = Directory.CreateDirectory(Path.Combine(folder, "eDfu")).FullName;
        // Copies only the top-level files of the built service's eDfu folder, without subfolders;
        // the copy's path is returned.
        foreach (var file in Directory.GetFiles(Path.Combine(ServiceProcess.ServiceFolder, "eDfu")))
        {
            File.Copy(file, Path.Combine(eDfu, Path.GetFileName(file)));
        }
        return eDfu;
    }

    private string WriteDeviceState(string firmwareVersion)
    {
        var path = Path.Combine(folder, "PolyBus.state.json");
        // Writes a one-device state file with the device in DfuMode and the given version in both
        // the generic block and the settings list. The $$ raw string makes {{...}} the
        // interpolation holes, so single JSON braces stay literal.
        File.WriteAllText(path, $$"""
            { "devices": [ { "device_id": "{{Headset.DeviceId}}",
                             "data": { "device_vendorId": "047F", "device_productId": "C054", "serial_number": "SIMHS0001", "device_state": "DfuMode" },
                             "generic": { "Firmware Version": "{{firmwareVersion}}" },
                             "settings": [ { "name": "Firmware Version", "value": "{{firmwareVersion}}" } ] } ] }
            """);
        return path;
    }

    /// <summary>The executors' device support as the service reads it from the installed eDfu folder.</summary>
    private DfuSupportedDevicesHelper SupportedDevices()
    {
        InstallExecutors();
        // NugetRootPath is this folder, where InstallExecutors has just put eDfu, so the helper
        // reads the copied executors; both databases are real and work on disk.
        var constants = Options.Create(new ConstantsOptions { NugetRootPath = folder, ServiceProgramDataPath = folder });
        var fileSystem = new FileSystem();
        return new DfuSupportedDevicesHelper(NullLogger<DfuSupportedDevicesHelper>.Instance, constants, fileSystem,
            new MacSystemDatabase(NullLogger<MacSystemDatabase>.Instance, new ConfigurationBuilder().Build(), fileSystem),
            new ExecutorVersionLogger(NullLogger<ExecutorVersionLogger>.Instance, new JsonObjectDatabase(NullLogger<JsonObjectDatabase>.Instance, constants, fileSystem), fileSystem, constants));
    }

    private static DfuData Request(DeviceData device, string firmwarePath, string executorPath) => new()
    {
        Request = new ScheduleDfuRequested { Id = Guid.NewGuid(), DeviceId = device.DeviceId },
        DeviceData = device,
        FirmwarePath = firmwarePath,
        ExecutorPath = executorPath,
    };

    [Fact]
    public async Task TheExecutorUpdatesTheDeviceWithRisingProgressAndFailsOnABrokenArchive()
    {
        var executorPath = Path.Combine(InstallExecutors(), "polyDfu");
        var statePath = WriteDeviceState("1.2.3");
        var services = new ServiceCollection().AddTransient<IProcess>(_ =>
        {
            IProcess process = new Process();
            // Every process gets this instance's state file and a step time of 0, so the executor
            // reports all its steps without waiting.
            process.StartInfo.Environment["POLYBUS_STATE_FILE"] = statePath;
            process.StartInfo.Environment["DFU_EXECUTOR_STEP_SECONDS"] = "0";
            return process;
        }).BuildServiceProvider();
        var executor = new DfuExecutor(NullLogger<DfuExecutor>.Instance, new FileSystem(), services);
        var progress = new List<int>();
        // The lock is needed because the handler may run on a thread other than the test's own.
        executor.ProgressChanged += (_, serial, value) => { lock (progress) { progress.Add(int.Parse(value)); } };

        var firmware = Path.Combine(folder, "dfu.zip");
        File.Copy(Path.Combine(ServiceProcess.ServiceFolder, "ProductCatalog/c054/dfu.zip"), firmware);

        var exitCode = await executor.ProcessAsync(Request(Headset, firmware, executorPath));

        Assert.Equal(0, exitCode);
        // Expects eleven reports, 0 through 100 in steps of 10, in rising order.
        Assert.Equal(Enumerable.Range(0, 11).Select(step => step * 10), progress);
        var device = JsonNode.Parse(File.ReadAllText(statePath))!["devices"]![0]!;
        Assert.Equal("1.3.0", (string?)device["generic"]!["Firmware Version"]);
        Assert.Equal("DfuMode", (string?)device["data"]!["device_state"]); // in its bootloader until the service releases it

        var broken = Path.Combine(folder, "broken.zip");
        File.WriteAllText(broken, "not a firmware archive");
        // A text file in place of the archive fails with some non-zero code, while an executor
        // path that does not exist gives exactly 1001.
        Assert.NotEqual(0, await executor.ProcessAsync(Request(Headset, broken, executorPath)));
        Assert.Equal(1001, await executor.ProcessAsync(Request(Headset, broken, Path.Combine(folder, "missing"))));
    }

    [Fact]
    public async Task ARequestFetchesTheCatalogsFirmwareRunsTheExecutorAndRemovesTheDownload()
    {
        InstallExecutors();
        // Copies the catalog's c054 entry, so the local catalog query and downloader find the
        // firmware for this product.
        var catalog = Directory.CreateDirectory(Path.Combine(folder, "ProductCatalog/c054")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(ServiceProcess.ServiceFolder, "ProductCatalog/c054")))
        {
            File.Copy(file, Path.Combine(catalog, Path.GetFileName(file)));
        }
        var statePath = WriteDeviceState("1.2.3");
        // DfuProgramDataPath is where the downloaded firmware lands, and the last assertion checks
        // that it is empty.
        var constants = new ConstantsOptions { NugetRootPath = folder, DfuProgramDataPath = Path.Combine(folder, "DFU"), ServiceProgramDataPath = folder };
        // Only the catalog reader, query and downloader differ from the real setup, reading from
        // the local catalog; the IProcess factory aims executors at the state file.
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton(Options.Create(constants))
            .AddSingleton(Options.Create(new LensOptions { ProductCatalogPath = Path.Combine(folder, "ProductCatalog") }))
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
            .AddSingleton<IFileSystem, FileSystem>()
            .AddSingleton<ISystemDatabase, MacSystemDatabase>()
            .AddSingleton<IObjectDatabase, JsonObjectDatabase>()
            .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
            .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>()
            .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>()
            .UseDfuExecution()
            .AddTransient<IProcess>(_ =>
            {
                IProcess process = new Process();
                process.StartInfo.Environment["POLYBUS_STATE_FILE"] = statePath;
                process.StartInfo.Environment["DFU_EXECUTOR_STEP_SECONDS"] = "0";
                return process;
            })
            .BuildServiceProvider();
        // A subscription on a fresh bus with no other subscribers, handed to the request handler.
        using var subscription = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance).Subscribe("scheduler");
        DfuData Scheduled()
        {
            // One Guid ties the request to its status change, so status updates refer to this
            // request.
            var id = Guid.NewGuid();
            return new DfuData
            {
                Request = new ScheduleDfuRequested { Id = id, DeviceId = Headset.DeviceId },
                DeviceData = Headset,
                StatusChange = new DfuStatusChanged { DfuRequestId = id, DeviceId = Headset.DeviceId },
            };
        }
        string FirmwareVersion() => (string)JsonNode.Parse(File.ReadAllText(statePath))!["devices"]![0]!["generic"]!["Firmware Version"]!;

        // The fresh cancellation source is never cancelled, so the request runs to the end.
        Assert.Equal(DfuStatus.Succeeded, await new DfuRequestHandler(services, subscription, Scheduled(), new CancellationTokenSource(), constants).ExecuteDfuRequest());
        Assert.Equal("1.3.0", FirmwareVersion());
        // The download was removed after the update: no files are left in the DFU folder.
        Assert.Empty(Directory.GetFiles(constants.DfuProgramDataPath));
    }

    [Fact]
    public void TheExecutorIsChosenFromTheSupportedDevicesAndAddressesTheDeviceByItsConnection()
    {
        var helper = SupportedDevices();

        // USB with PID C054 maps to polyDfu; a different PID or a Bluetooth connection gets no
        // executor, so null.
        Assert.Equal("polyDfu", helper.QueryDfuExecutorFileNameForDevice(Headset)?.FileName);
        Assert.Null(helper.QueryDfuExecutorFileNameForDevice(Headset with { Pid = "C057" }));
        Assert.Null(helper.QueryDfuExecutorFileNameForDevice(Headset with { DeviceConnectionTypeToHostPc = "Bluetooth" }));

        var executor = new DfuExecutor(NullLogger<DfuExecutor>.Instance, new FileSystem(), new ServiceCollection().BuildServiceProvider());
        // 1151 and 49236 are 0x047F and 0xC054 in decimal. The device is addressed by its serial
        // number, and the firmware path after -f is quoted.
        Assert.Equal("-v 1151 -p 49236 -f \"/fw/dfu.zip\" --serial SIMHS0001 --ignore_crc --ignore_version_check",
            executor.BuildExecutorArguments(1151, 49236, Request(Headset, "/fw/dfu.zip", "polyDfu")));
        var bluetooth = Headset with { DeviceConnectionTypeToHostPc = "Bluetooth", BluetoothAddress = "00:11:22:33:44:55" };
        // A Bluetooth device is addressed by --address followed by its address.
        Assert.Contains("--address 00:11:22:33:44:55 ", executor.BuildExecutorArguments(1151, 49236, Request(bluetooth, "/fw/dfu.zip", "polyDfu")));
        var bootloader = Headset with { DfuProtocol = DeviceDfuProtocol.TwoAbortWithoutReset };
        // With the TwoAbortWithoutReset protocol and a product ID of -1, the -p option is left out
        // and --force is added.
        Assert.Equal("-v 1151 -f \"/fw/dfu.zip\" --serial SIMHS0001 --force --ignore_crc --ignore_version_check",
            executor.BuildExecutorArguments(1151, -1, Request(bootloader, "/fw/dfu.zip", "polyDfu")));
    }

    [Fact]
    public void TheWarningsNameWhatKeepsADeviceFromUpdating()
    {
        var processor = new DfuAvailabilityWarningsProcessor(NullLogger<DfuAvailabilityWarningsProcessor>.Instance, SupportedDevices());
        var second = Headset with { DeviceId = "USB-047F-C054-SIMHS0002", SerialNumber = "SIMHS0002" };
        processor.AddDeviceToCache(Headset);
        processor.AddDeviceToCache(second);
        var warnings = new List<DFUWarning>();

        // Each check appends its warning to the same list, so the expected list below follows the
        // call order; two cached devices give MultipleDevicesError here.
        processor.CheckDfuRequirements(Headset, warnings);
        Assert.True(processor.CheckDeviceSupportedByAnyExecutor(Headset, warnings));
        Assert.False(processor.CheckDeviceSupportedByAnyExecutor(Headset with { Vid = "0451" }, warnings));
        // The battery map marks this device false, which adds BatteryLowError and returns false.
        Assert.False(processor.CheckBattery(new ConcurrentDictionary<string, bool> { [Headset.DeviceId] = false }, Headset.DeviceId, warnings));
        processor.CheckStatuses(Headset with { State = DeviceState.PreparingForDFU }, warnings);
        processor.CheckDeviceInCall(Headset, warnings, new ConcurrentDictionary<string, bool>(), currentlyInCall: true);

        Assert.Equal([DFUWarning.MultipleDevicesError, DFUWarning.DeviceNotSupportedByAnyExecutor, DFUWarning.BatteryLowError,
            DFUWarning.DeviceIncorrectState, DFUWarning.CallInProgressError], warnings);

        processor.RemoveDeviceFromCache(second);
        // After the second device is removed, only the headset is left in the cache.
        Assert.Equal([Headset.DeviceId], processor.GetDevicesForForceCheckDfu(DfuActionType.Detach));
        warnings.Clear();
        processor.CheckDfuRequirements(Headset, warnings);
        // One postpone has been used and its end is an hour away, so only Postponed is added, and
        // the multiple-devices warning no longer appears.
        processor.ValidatePostponeStatus(Headset, warnings, new ConcurrentDictionary<string, PostponeUpdateData>
        {
            [Headset.DeviceId] = new PostponeUpdateData { NumberOfPostpones = 1, DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(1) },
        });
        Assert.Equal([DFUWarning.Postponed], warnings);
    }

    [Fact]
    public async Task APostponeIsKeptOnDiskAndTheLastAllowedOneSchedulesTheUpdate()
    {
        var constants = Options.Create(new ConstantsOptions { ServiceProgramDataPath = folder });
        var database = new JsonObjectDatabase(NullLogger<JsonObjectDatabase>.Instance, constants, new FileSystem());
        // Every manager shares one database over this folder, so a new manager sees what an
        // earlier one saved, as after a restart.
        IPostponeDfuManager NewManager() => new PostponeDfuManager(NullLogger<PostponeDfuManager>.Instance, database, new TaskHelper(),
            Options.Create(new DfuOptions { PostponeDfuInHours = 4 }), constants);
        var checks = new List<string>();
        var scheduled = new List<(bool UseLatest, string DeviceId, string Version)>();
        // Check and Schedule only record their calls.
        Task Check(string deviceId) { checks.Add(deviceId); return Task.CompletedTask; }
        Task<bool> Schedule(bool useLatest, string deviceId, string version, string url, bool policy, bool silent, bool check)
        {
            scheduled.Add((useLatest, deviceId, version));
            return Task.FromResult(true);
        }
        using var shutdown = new CancellationTokenSource();

        var manager = NewManager();
        manager.UpdatePostponeData(new PoliciesUpdatePostponeChanged { DeviceId = Headset.DeviceId, AllowUpdatePostponeTimes = 1, UseLatest = false, Version = "1.3.0" });
        // Not awaited: the call keeps running after the postpone is saved, and its task is awaited
        // only after shutdown is cancelled.
        var postponing = manager.HandlePostponedDfuRequestedAsync(new PostponeDFURequested { DeviceId = Headset.DeviceId }, Check, Schedule, shutdown.Token);

        // A new manager reads the saved postpone: a count of 1 and an end about 4 hours away,
        // matching PostponeDfuInHours. The device was checked once and nothing was scheduled.
        var restarted = NewManager().PostponeDataPairs[Headset.DeviceId];
        Assert.Equal(1, restarted.NumberOfPostpones);
        Assert.InRange(restarted.DateWhenPostponeFinishes!.Value, DateTime.UtcNow.AddHours(3.9), DateTime.UtcNow.AddHours(4));
        Assert.Equal([Headset.DeviceId], checks);
        Assert.Empty(scheduled);

        // A second request goes past the one allowed postpone, so the update is scheduled at once
        // with the saved UseLatest false and version 1.3.0.
        await NewManager().HandlePostponedDfuRequestedAsync(new PostponeDFURequested { DeviceId = Headset.DeviceId }, Check, Schedule, shutdown.Token);
        Assert.Equal([(false, Headset.DeviceId, "1.3.0")], scheduled);
        // Cancelling shutdown ends the first, still running call.
        shutdown.Cancel();
        await postponing;
    }

    [Fact]
    public void ARoomKeepsScheduledUpdatesForItsWindowUntilTheDeviceHasTheVersionOrItsUpdatesAreDisabled()
    {
        var constants = new ConstantsOptions { DfuProgramDataPath = folder };
        var database = new JsonObjectDatabase(NullLogger<JsonObjectDatabase>.Instance, Options.Create(constants), new FileSystem());
        // Only the database, configuration and constants are real. The other collaborators are
        // null, and the predicate accepts every device.
        AutomaticFirmwareUpdater NewUpdater() => new(NullLogger<AutomaticFirmwareUpdater>.Instance, null!, null!, null!, null!, null!, database,
            new ConfigurationBuilder().Build(), null!, constants, _ => true, null);
        var camera = Headset with { DeviceId = "USB-095D-9218-SIMCAM0001" };

        using var updater = NewUpdater();
        updater.StartTime = TimeSpan.FromHours(22);
        updater.EndTime = TimeSpan.FromHours(2);
        // The window from 22:00 to 02:00 crosses midnight: 23:00 and 01:00 fall inside, while
        // 02:00, its end, and 12:00 do not.
        Assert.Equal([true, true, false, false], new[] { 23, 1, 2, 12 }.Select(hour => updater.IsInUpdateWindow(TimeSpan.FromHours(hour))));
        updater.TryScheduleDeviceForFirmwareUpdate(new ScheduleDfuRequested { DeviceId = Headset.DeviceId, FirmwareVersion = "1.3.0" }, Headset);
        updater.TryScheduleDeviceForFirmwareUpdate(new ScheduleDfuRequested { DeviceId = camera.DeviceId, FirmwareVersion = "2.1.0" }, camera);
        updater.AddOrUpdateDeviceFirmwareVersion(Headset.DeviceId, Headset);

        // Reads the schedule saved under the key automaticFirmwareUpdates in this folder, keyed by
        // device ID.
        ConcurrentDictionary<string, ScheduleDfuRequested> Kept() => database.Read<ConcurrentDictionary<string, ScheduleDfuRequested>>("automaticFirmwareUpdates", folder);
        Assert.Equal([Headset.DeviceId, camera.DeviceId], Kept().Keys.Order());
        Assert.True(Kept()[Headset.DeviceId].IsTimeToExecuteDfu);

        // A second updater over the same database loads the saved schedule.
        using var restarted = NewUpdater();
        // The headset now reports 1.3.0, its scheduled version, so its entry is dropped.
        restarted.AddOrUpdateDeviceFirmwareVersion(Headset.DeviceId, Headset with { FirmwareVersion = "1.3.0" });
        // Disabling updates for the camera removes its entry, and the schedule request that
        // follows is not kept either.
        restarted.AddOrUpdateDfuDisabledStatusForDevice(new RemoveAllDfuScheduleRequested { DeviceId = camera.DeviceId }, camera);
        restarted.TryScheduleDeviceForFirmwareUpdate(new ScheduleDfuRequested { DeviceId = camera.DeviceId, FirmwareVersion = "2.1.0" }, camera);

        Assert.Empty(Kept());
    }

    [Fact]
    public async Task ADfuStatusChangeOfAnAttachedDeviceIsReportedToAnalytics()
    {
        var bus = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance);
        // The service listens on the bus. The cloud subscription both publishes the events and
        // receives the reports.
        using var service = new AnalyticsTelemetryService(NullLogger<AnalyticsTelemetryService>.Instance, bus,
            new AnalyticsReporterFactory(new FileSystem(), NullLoggerFactory.Instance));
        using var cloud = bus.Subscribe("cloud");
        var reports = new BlockingCollection<LensAnalyticsReport>();
        cloud.RegisterBlocking<LensAnalyticsReport>(reports.Add);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Delivers events to the registered handlers until cancelled.
        var cloudLoop = cloud.WaitForEventsAsync(cancellation.Token);
        await service.StartAsync(cancellation.Token);

        // Attaching first lets the service know the device, which supplies the 1.2.3 LastVersion
        // in the report.
        cloud.Publish(new DeviceAttached { Properties = Headset });
        var status = new DfuStatusChanged { DfuRequestId = Guid.NewGuid(), DeviceId = Headset.DeviceId, LensDeviceId = Headset.LensDeviceId };
        // A status for a different Lens device ID produces no report: the first report taken is
        // the Scheduled one.
        cloud.Publish(status with { LensDeviceId = "another device" });
        cloud.Publish(status with { ScheduleStatus = DfuStatus.Scheduled });
        cloud.Publish(status with { ScheduleStatus = DfuStatus.Executing, Progress = "40" });
        cloud.Publish(status with { ScheduleStatus = DfuStatus.Failed, FailedToStartStatus = DfuFailedToStartEvents.DfuIncompleteFirmwareArchive });

        // The Executing status with progress produced no report, since the report after Scheduled
        // is the Failed one.
        var scheduled = (DfuStatusBody)reports.Take(cancellation.Token).EventData;
        Assert.Equal((DfuStatus.Scheduled, Headset.LensDeviceId, "1.2.3"), (scheduled.DfuStatus, scheduled.DeviceID, scheduled.LastVersion));
        var failed = reports.Take(cancellation.Token);
        Assert.Equal("DeviceEvent.DfuStatus", failed.EventType);
        // FailureReason carries the name of the failed-to-start value.
        Assert.Equal((DfuStatus.Failed, nameof(DfuFailedToStartEvents.DfuIncompleteFirmwareArchive)),
            (((DfuStatusBody)failed.EventData).DfuStatus, ((DfuStatusBody)failed.EventData).FailureReason));
        // The service is stopped before the loop is cancelled; the loop then ends by throwing
        // OperationCanceledException.
        await service.StopAsync(CancellationToken.None);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cloudLoop);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }
}
