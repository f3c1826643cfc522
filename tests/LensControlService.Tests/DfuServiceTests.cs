/*
 * Each test starts its own service in a temporary program data folder holding a copy of the
 * simulated device state file, with the headset's entry optionally edited. A
 * JsonSocketClientSession registers ReceivedAll handlers before any request, so every DFU status,
 * execution update, firmware list and device list is kept. The tests then send requests and wait
 * until a recorded message meets their condition. A restart test reuses the same folder, so
 * whatever the first service saved there is read by the second one.
 */
using System.Text.Json.Nodes;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;

namespace LensControlService.Tests;

/// <summary>
/// Firmware update of the simulated devices through the socket API: the service started as the README says (cloud off,
/// the local product catalog that ships with stubs/DfuExecutor), the device library and the DFU executor stand-ins.
/// </summary>
public class DfuServiceTests
{
    /// <summary>
    /// The headset's bus id: matched against device_id in the state file and against Device.Path in
    /// device lists.
    /// </summary>
    private const string HeadsetBusId = "USB-047F-C054-SIMHS0001";

    /// <summary>Starts the service on a copy of the device stand-in's state file, changed for the test.</summary>
    private static ServiceProcess StartService(Action<JsonNode>? changeHeadset = null, string? programDataPath = null)
    {
        // A new folder unless the caller passes one, as the restart test does.
        programDataPath ??= Directory.CreateTempSubdirectory("lcs-test-").FullName;
        var statePath = Path.Combine(programDataPath, "PolyBus.state.json");
        // An existing state file is kept, so a restart reuses the saved state and ignores
        // changeHeadset.
        if (!File.Exists(statePath))
        {
            var state = JsonNode.Parse(File.ReadAllText(Path.Combine(ServiceProcess.RepositoryRoot, "stubs/PolyBus/PolyBus.state.json")))!;
            // First throws if no device in the file has the headset's bus id.
            var headset = state["devices"]!.AsArray().First(device => (string?)device!["device_id"] == HeadsetBusId)!;
            changeHeadset?.Invoke(headset);
            File.WriteAllText(statePath, state.ToJsonString());
        }
        return new ServiceProcess(programDataPath, new() { ["DFU_EXECUTOR_STEP_SECONDS"] = "0.3" });
    }

    private static (JsonSocketClientSession Session, string DeviceId) Connect(ServiceProcess service)
    {
        var session = new JsonSocketClientSession(service);
        // The service's DeviceId differs from the bus path, so the headset is found by Path and
        // its id is returned.
        var headset = session.DeviceLists.Wait(service, list => list.Devices.Any(device => device.Path == HeadsetBusId))
            .Devices.First(device => device.Path == HeadsetBusId);
        return (session, headset.DeviceId);
    }

    [Fact]
    public void TheHeadsetIsUpdatedToTheCatalogsNewerFirmwareWithRisingProgress()
    {
        using var service = StartService();
        var (session, deviceId) = Connect(service);
        using var client = session.Client;

        client.Send(new GetDeviceDFUStatus { DeviceId = deviceId });
        // Waits for the status that reports a newer firmware in the catalog, whose version is
        // 1.3.0.
        var status = session.DfuStatuses.Wait(service, dfu => dfu.DeviceId == deviceId && dfu.Statuses.Contains(DFUWarning.AvailableFirmwareVersionHigher));
        Assert.Equal("1.3.0", status.Version);
        client.Send(new GetAvailableDeviceFirmware { DeviceId = deviceId });
        var available = session.AvailableFirmware.Wait(service, firmware => firmware.DeviceId == deviceId);
        Assert.Equal(["1.3.0"], available.FirmwareList.Select(firmware => firmware.FirmwareVersion));
        Assert.Equal("1.3.0", available.NewestFirmwareVersion);

        var requestId = Guid.NewGuid();
        client.Send(new ScheduleDfuExecution { Id = requestId, DeviceId = deviceId });
        session.Executions.Wait(service, execution => execution.DfuRequestId == requestId && execution.Status == DfuStatus.Succeeded, seconds: 60);

        // Keeps this request's updates in arrival order, skips to the first Executing update, and
        // takes the run of Executing updates up to the next other status. For Scheduled, Executing
        // 0, 0, 40, 100, Succeeded, executing becomes [0, 40, 100], which is sorted and contains
        // 100.
        var updates = session.Executions.All.Where(execution => execution.DfuRequestId == requestId).ToList();
        var executing = updates.SkipWhile(execution => execution.Status != DfuStatus.Executing).TakeWhile(execution => execution.Status == DfuStatus.Executing)
            .Select(execution => int.Parse(execution.Progress)).Distinct().ToList();
        Assert.Equal(DfuStatus.Scheduled, updates[0].Status);
        Assert.Equal(executing.Order(), executing);
        Assert.Contains(100, executing);
        // Asks for the device list every second for up to 30 s until the headset reports 1.3.0.
        session.DeviceLists.Wait(service, list => list.Devices.Any(device => device.DeviceId == deviceId && device.FirmwareVersion == "1.3.0"),
            seconds: 30, ask: () => client.Send(new GetDeviceList()));
        service.WaitUntil(() => service.Output.Contains("Reporting DFU execution completed to cloud"));
    }

    [Fact]
    public void ACancelWhileTheDeviceEntersItsBootloaderEndsTheUpdateAsCanceled()
    {
        using var service = StartService();
        var (session, deviceId) = Connect(service);
        using var client = session.Client;

        var requestId = Guid.NewGuid();
        client.Send(new ScheduleDfuExecution { Id = requestId, DeviceId = deviceId });
        // The cancel is sent as soon as the update is Scheduled, early in its run.
        session.Executions.Wait(service, execution => execution.DfuRequestId == requestId && execution.Status == DfuStatus.Scheduled);
        client.Send(new CancelDfu { DfuRequestId = requestId });

        var canceled = session.Executions.Wait(service, execution => execution.DfuRequestId == requestId && execution.Status == DfuStatus.Canceled, seconds: 60);
        // The canceled execution is also expected to report its download as Canceled.
        Assert.Equal(DownloadStatus.Canceled, canceled.FirmwareDownloadStatus);
        // released from its bootloader, the headset enumerates again: the newest list shows it back on its old firmware within seconds
        int listed = session.DeviceLists.All.Count;
        using var asking = new Timer(_ => client.Send(new GetDeviceList()), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        // Only the newest list after that point is checked, and it must show the headset back on
        // 1.2.3 and Online within 5 s.
        service.WaitUntil(() => session.DeviceLists.All.Skip(listed).LastOrDefault()?.Devices
            .Any(device => device.DeviceId == deviceId && device.FirmwareVersion == "1.2.3" && device.State == DeviceState.Online) == true, 5);
    }

    [Fact]
    public void AnUpdateIsRefusedWhileTheBatteryIsUnderTheLimit()
    {
        // Sets the first value of the headset's Singular Battery Info to 30, which the test
        // expects to be under the battery limit.
        using var service = StartService(headset =>
            headset["settings"]!.AsArray().First(setting => (string?)setting!["name"] == "Singular Battery Info")!["value_compound"]![0]!["value"] = 30);
        var (session, deviceId) = Connect(service);
        using var client = session.Client;

        client.Send(new GetDeviceDFUStatus { DeviceId = deviceId });
        session.DfuStatuses.Wait(service, dfu => dfu.DeviceId == deviceId && dfu.Statuses.Contains(DFUWarning.BatteryLowError));
        var requestId = Guid.NewGuid();
        client.Send(new ScheduleDfuExecution { Id = requestId, DeviceId = deviceId });

        // The first update for this request, whatever its status, is expected to be a failure with
        // no firmware download.
        var refused = session.Executions.Wait(service, execution => execution.DfuRequestId == requestId);
        Assert.Equal((DfuStatus.Failed, DownloadStatus.NotAvailable), (refused.Status, refused.FirmwareDownloadStatus));
    }

    [Fact]
    public void AnUpdateWhoseExecutorFailsEndsAsFailedWithItsExitCode()
    {
        using var service = StartService();
        var (session, deviceId) = Connect(service);
        using var client = session.Client;
        var brokenFirmware = Path.Combine(service.ProgramDataPath, "broken.zip");
        // The file is plain text, not an archive, and is passed as a custom firmware file.
        File.WriteAllText(brokenFirmware, "not a firmware archive");

        var requestId = Guid.NewGuid();
        client.Send(new ScheduleDfuExecution { Id = requestId, DeviceId = deviceId, DfuType = DfuExecutionType.CustomFirmwareFile, FirmwareFile = brokenFirmware });

        var failed = session.Executions.Wait(service, execution => execution.DfuRequestId == requestId && execution.Status == DfuStatus.Failed, seconds: 60);
        // The failing executor's exit code is expected in ErrorCode.
        Assert.Equal(2, failed.ErrorCode);
        client.Send(new GetDeviceList());
        session.DeviceLists.Wait(service, list => list.Devices.Any(device => device.DeviceId == deviceId && device.FirmwareVersion == "1.2.3" && device.State == DeviceState.Online),
            ask: () => client.Send(new GetDeviceList()));
    }

    [Fact]
    public void APostponeAndTheAutomaticUpdateSettingsAreKeptAcrossARestart()
    {
        string programDataPath;
        // The first service is disposed at the end of this block, before the restart.
        using (var service = StartService())
        {
            programDataPath = service.ProgramDataPath;
            var (session, deviceId) = Connect(service);
            using var client = session.Client;
            session.DfuStatuses.Wait(service, dfu => dfu.DeviceId == deviceId && dfu.Statuses.Contains(DFUWarning.CanPostpone));

            client.Send(new PostponeDFU { DeviceId = deviceId });
            session.DfuStatuses.Wait(service, dfu => dfu.DeviceId == deviceId && dfu.Statuses.Contains(DFUWarning.Postponed));
            client.Send(new DfuAutomaticUpdateSettings { StartTime = "01:30:00", EndTime = "03:00:00", CheckInterval = "1800" });
            var pushed = session.AutomaticUpdateSettings.Wait(service, settings => settings.StartTime == "01:30:00");
            // The interval was sent as "1800" seconds and comes back as "00:30:00", thirty
            // minutes.
            Assert.Equal(("03:00:00", "00:30:00"), (pushed.EndTime, pushed.CheckInterval));
        }

        File.Delete(Path.Combine(programDataPath, "Lens Control Service", "SocketPortNumber"));
        // The same folder, so the state file is not copied again and the settings saved by the
        // first service are read back.
        using var restarted = StartService(programDataPath: programDataPath);
        var (second, headsetId) = Connect(restarted);
        using var secondClient = second.Client;
        // The postpone made before the restart is expected to be reported again for the headset.
        second.DfuStatuses.Wait(restarted, dfu => dfu.DeviceId == headsetId && dfu.Statuses.Contains(DFUWarning.Postponed));
        second.AutomaticUpdateSettings.Wait(restarted, settings => settings.StartTime == "01:30:00" && settings.EndTime == "03:00:00");
    }
}

/// <summary>A registered client of the service and the messages it has received, by type.</summary>
public sealed class JsonSocketClientSession
{
    /// <summary>
    /// Every ReceivedAll is registered before RegisterClient and GetDeviceList are sent, and
    /// sending waits for the connection, so the first replies are recorded.
    /// </summary>
    public JsonSocketClientSession(ServiceProcess service)
    {
        Client = service.Connect();
        DeviceLists = new(Client);
        DfuStatuses = new(Client);
        Executions = new(Client);
        AvailableFirmware = new(Client);
        AutomaticUpdateSettings = new(Client);
        service.WaitUntil(() => Client.IsConnected);
        Client.Send(new RegisterClient { Name = "Lens Desktop UI" });
        Client.Send(new GetDeviceList());
    }

    public JsonMessageClient.JsonSocketClient Client { get; }

    public ReceivedAll<DeviceList> DeviceLists { get; }

    public ReceivedAll<DeviceDFUStatus> DfuStatuses { get; }

    public ReceivedAll<DfuExecutionStatus> Executions { get; }

    public ReceivedAll<AvailableDeviceFirmware> AvailableFirmware { get; }

    public ReceivedAll<DfuAutomaticUpdateSettings> AutomaticUpdateSettings { get; }
}

/// <summary>Every message of one type a client received, waited for by a condition.</summary>
public sealed class ReceivedAll<T> where T : JsonMessageClient.JsonMessage
{
    /// <summary>
    /// Locked on every add and read, since the message handler and the test thread can reach it at
    /// the same time.
    /// </summary>
    private readonly List<T> messages = [];

    public ReceivedAll(JsonMessageClient.JsonSocketClient client) => client.RegisterMessageHandler<T>(message => { lock (messages) { messages.Add(message); } });

    /// <summary>
    /// Returns a copy, so callers can enumerate it while new messages keep arriving.
    /// </summary>
    public List<T> All { get { lock (messages) { return messages.ToList(); } } }

    /// <param name="ask">Sent again every second while waiting, for replies from the service's cache.</param>
    public T Wait(ServiceProcess service, Func<T, bool> condition, int seconds = 30, Action? ask = null)
    {
        T? found = default;
        // The first ask is sent at once, then every second until the wait ends.
        var asking = ask == null ? null : new Timer(_ => ask(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        try
        {
            // Each check takes the newest matching message, so a later match replaces an earlier
            // one until the condition is met or seconds runs out.
            service.WaitUntil(() => (found = All.LastOrDefault(condition)) != null, seconds);
        }
        finally
        {
            asking?.DisposeAsync().AsTask().Wait(); // also waits for a send under way, before the caller disposes the client
        }
        return found!;
    }
}
