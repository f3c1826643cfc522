/*
 * Cloud jobs that act on devices, run against a local Lens cloud process. Registered builds a
 * DeviceService from the cloud's settings, optionally changing its device state file first. It
 * registers an end-user application and waits up to 90 seconds for the first device-info
 * telemetry, so the cloud link is up before a test injects commands. Tests then push
 * cloud-to-device requests with Inject and check the effects in three places: the state file, the
 * messages the client receives, and the records the cloud kept, such as DeviceToCloud and
 * Received.
 */
using System.Text.Json.Nodes;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;

namespace LensControlService.Tests;

/// <summary>The cloud jobs that act on the simulated devices, with the service pointed at the Lens cloud stand-in.</summary>
public class CloudDeviceTests
{
    [Fact]
    public void AttachingADeviceSendsItsDeviceInformationToTheCloud()
    {
        using var cloud = new LensCloudProcess();
        using var devices = Registered(cloud);
        var detached = new Received<DeviceDetached>(devices.Client);
        var state = devices.ReadState();
        // Device 1 in the state file is the camera. It is removed from the file and later added
        // back as a clone.
        var camera = state["devices"]![1]!;
        state["devices"]!.AsArray().RemoveAt(1);
        devices.WriteState(state);
        // Waiting for the detach, plus a second's pause, lets updates from the removal reach the
        // cloud before counting. Skip(sent) below then sees only updates sent after the re-attach.
        // For example, with 3 updates so far, the fourth or later must report connected.
        detached.Next(devices.Service);
        Thread.Sleep(1000);
        int sent = DeviceInfoUpdates(cloud, "simcam0001").Count();

        state["devices"]!.AsArray().Add(camera.DeepClone());
        devices.WriteState(state);

        devices.Service.WaitUntil(() => DeviceInfoUpdates(cloud, "simcam0001").Skip(sent).Any(update => (bool?)update["connected"] == true));
        Assert.Equal("Simulated USB Camera", (string?)DeviceInfoUpdates(cloud, "simcam0001").Last()["productName"]);
    }

    [Fact]
    public void InjectedCommandsRenameADeviceAndRebootItWithAnAnswer()
    {
        using var cloud = new LensCloudProcess();
        // A "Custom Name" setting with an empty value is added to the headset, giving the rename
        // request a setting to write into the state file.
        using var devices = Registered(cloud, state => state["devices"]![0]!["settings"]!.AsArray().Add(JsonNode.Parse("""{ "name": "Custom Name", "meta": { "type": "string" }, "value": "" }""")));
        var detached = new Received<DeviceDetached>(devices.Client);
        var attached = new Received<DeviceAttached>(devices.Client);

        cloud.Inject("""{ "type": "request", "name": "UPDATE_DEVICE_NAME", "frameId": "frame-4", "payload": { "deviceId": "simhs0001", "deviceName": "Desk headset" } }""");
        devices.Service.WaitUntil(() => (string?)devices.ReadState()["devices"]![0]!["settings"]!.AsArray().Single(setting => (string?)setting!["name"] == "Custom Name")!["value"] == "Desk headset");

        cloud.Inject("""{ "type": "request", "name": "DO_REBOOT", "frameId": "frame-5", "payload": { "linkedDeviceId": "simhs0001" } }""");
        // The reboot shows up as the headset detaching and then attaching again, before the answer
        // to frame-5 is checked.
        Assert.Equal(devices.Headset.DeviceId, detached.Next(devices.Service).DeviceId);
        Assert.Equal(devices.Headset.DeviceId, attached.Next(devices.Service).Device.DeviceId);
        var response = cloud.DeviceToCloud().Single(message => (string?)message["frameId"] == "frame-5");
        Assert.Equal("response", (string?)response["type"]);
        Assert.True((bool)response["payload"]!["success"]!);
    }

    [Fact]
    public void ASettingLockedByACloudPolicyIsSetAndShownLockedToTheClient()
    {
        using var cloud = new LensCloudProcess();
        using var devices = Registered(cloud);
        var video = """{ "video": { "brightness": "200" } }""";
        // Raw $$ interpolation keeps single braces literal and puts the same video block in both
        // input and lockedCapabilities, so brightness is set to 200 and locked.
        var policy = $$"""{ "deviceIds": ["simcam0001"], "input": { "com": { "poly": {{video}} } }, "lockedCapabilities": { "com": { "poly": {{video}} } } }""";

        // The policy goes in as a string value, so payload carries the policy JSON escaped inside
        // a string rather than as an object.
        cloud.Inject(new JsonObject { ["type"] = "request", ["name"] = "com.valnenex.lens.command.c10", ["frameId"] = "frame-6", ["payload"] = policy }.ToJsonString());

        // Enabled turning false is the sign the lock was applied. The status and the written value
        // are then checked.
        devices.Service.WaitUntil(() => devices.GetSetting(devices.Camera, "Brightness").Meta.Enabled == false);
        var brightness = devices.GetSetting(devices.Camera, "Brightness");
        Assert.Contains(SettingStatus.DeviceSettingsPolicy, brightness.Meta.Statuses!);
        Assert.Equal(200, (int?)devices.ReadState()["devices"]![1]!["settings"]!.AsArray().Single(setting => (string?)setting!["name"] == "Brightness")!["value"]);
    }

    [Fact]
    public void AnInjectedUploadFileUploadsTheDevicesLogToTheCloud()
    {
        using var cloud = new LensCloudProcess();
        // The headset gets a "System Log" setting so the upload has content. The upload must
        // contain the headset's serial.
        using var devices = Registered(cloud, state => state["devices"]![0]!["settings"]!.AsArray().Add(JsonNode.Parse("""{ "name": "System Log", "meta": { "type": "string" }, "value": "" }""")));

        cloud.Inject("""{ "type": "request", "name": "UPLOAD_FILE", "frameId": "frame-7", "payload": { "deviceId": "simhs0001" } }""");

        devices.Service.WaitUntil(() => cloud.Received("file-notification").Any());
        // The blob target names the uploaded file under the cloud's store.
        var blob = (string)cloud.Received("blob").Single()["target"]!;
        Assert.Contains("SIMHS0001", File.ReadAllText(Path.Combine(cloud.StorePath, "uploads", blob)));
        devices.Service.WaitUntil(() => cloud.DeviceToCloud().Any(message => (string?)message["frameId"] == "frame-7" && (string?)message["type"] == "response"));
    }

    [Fact]
    public void TheHeadsetsSteppedUpgradeRunsItsSecondStepOnceTheFirstIsFlashed()
    {
        using var cloud = new LensCloudProcess();
        using var devices = Registered(cloud);
        var statuses = new ReceivedAll<DeviceDFUStatus>(devices.Client);
        var executions = new ReceivedAll<DfuExecutionStatus>(devices.Client);
        // The status is asked for again while waiting, until the headset reports a higher firmware
        // version is available.
        statuses.Wait(devices.Service, status => status.DeviceId == devices.Headset.DeviceId && status.Statuses.Contains(DFUWarning.AvailableFirmwareVersionHigher),
            ask: () => devices.Client.Send(new GetDeviceDFUStatus { DeviceId = devices.Headset.DeviceId }));

        devices.Client.Send(new ScheduleDfuExecution { Id = Guid.NewGuid(), DeviceId = devices.Headset.DeviceId });

        // Two successful executions mean both steps of the upgrade ran, and up to 120 seconds are
        // allowed. Executing reports are then checked for the versions 1.3.0 and then 1.4.0, in
        // that order, ignoring "Unavailable".
        devices.Service.WaitUntil(() => executions.All.Count(execution => execution.Status == DfuStatus.Succeeded) == 2, 120);
        Assert.Equal(["1.3.0", "1.4.0"], executions.All.Where(execution => execution.Status == DfuStatus.Executing && execution.FirmwareVersion != "Unavailable")
            .Select(execution => execution.FirmwareVersion).Distinct());
        devices.Service.WaitUntil(() => devices.WaitForDevice("Simulated USB Headset").FirmwareVersion == "1.4.0");
    }

    [Fact]
    public void ANewerLensDesktopIsListedDownloadedAndHandedToTheMacInstaller()
    {
        using var cloud = new LensCloudProcess();
        var installs = Path.Combine(cloud.StorePath, "installs.log");
        // A one-second silent-update delay keeps the test short. MACOS_OPEN_LOG names a file that
        // records what would be opened to install.
        using var service = new ServiceProcess(settings: cloud.Settings(new() { ["Dfu__SilentUpdateInitialDelayInSeconds"] = "1", ["MACOS_OPEN_LOG"] = installs }));
        using var client = service.Connect();
        var available = new Received<AvailableSoftwareUpdate>(client);
        service.WaitUntil(() => client.IsConnected);
        client.Send(new RegisterClient { Name = "Test client" });
        client.Send(new RegisterEndUserApplication { JWT = cloud.UserJwt(), TenantId = "tenant-1", ApplicationId = "lens-desktop" });
        // The application's own DeviceId from the database is the component whose update is asked
        // about.
        var component = service.Database.Read("DeviceId");

        client.Send(new GetAvailableSoftwareUpdate { Component = component });
        var update = available.Next(service);
        Assert.Equal("99.0.0", update.AvailableVersion);
        Assert.Contains(DFUWarning.AvailableFirmwareVersionHigher, update.Statuses);

        client.Send(new ExecuteSoftwareUpdate { Component = component, TargetVersion = "99.0.0" });
        service.WaitUntil(() => service.Output.Contains("Installation completed successfully"));
        // The installer opened is the package inside the mounted volume. Afterwards that volume
        // folder must not remain.
        Assert.Equal("Installer /Volumes/Lens Desktop 99.0.0/Lens Desktop.pkg", File.ReadAllText(installs).Trim());
        Assert.False(Directory.Exists("/Volumes/Lens Desktop 99.0.0"));
    }

    private static DeviceService Registered(LensCloudProcess cloud, Action<JsonNode>? changeState = null)
    {
        var devices = new DeviceService(changeState, cloud.Settings());
        devices.Client.Send(new RegisterEndUserApplication { JWT = cloud.UserJwt(), TenantId = "tenant-1", ApplicationId = "lens-desktop" });
        // The first deviceInfoState telemetry shows the service is provisioned and sending, within
        // 90 seconds.
        devices.Service.WaitUntil(() => Telemetry(cloud).Any(message => (string?)message["payload"]?["value"]?["eventType"] == "DeviceInfo.deviceInfoState"), 90);
        return devices;
    }

    /// <summary>
    /// Keeps only deviceInfoUpdate events for the given Lens device id, in the order they were
    /// sent, and yields their eventData.
    /// </summary>
    private static IEnumerable<JsonNode> DeviceInfoUpdates(LensCloudProcess cloud, string lensDeviceId) =>
        Telemetry(cloud).Select(message => message["payload"]!["value"]!)
            .Where(value => (string?)value["eventType"] == "DeviceInfo.deviceInfoUpdate" && (string?)value["eventData"]!["deviceId"] == lensDeviceId)
            .Select(value => value["eventData"]!);

    private static IEnumerable<JsonObject> Telemetry(LensCloudProcess cloud) =>
        cloud.DeviceToCloud().Where(message => (string?)message["type"] == "telemetry");
}
