using System.Text.Json.Nodes;
using LensControlService.LensServiceApi.Messages;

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
        var camera = state["devices"]![1]!;
        state["devices"]!.AsArray().RemoveAt(1);
        devices.WriteState(state);
        detached.Next(devices.Service);
        Thread.Sleep(1000);
        int sent = DeviceInfoUpdates(cloud, "simcam0001").Count();

        state["devices"]!.AsArray().Add(camera.DeepClone());
        devices.WriteState(state);

        devices.Service.WaitUntil(() => DeviceInfoUpdates(cloud, "simcam0001").Skip(sent).Any(update => (bool?)update["connected"] == true));
        Assert.Equal("Simulated USB Camera", (string?)DeviceInfoUpdates(cloud, "simcam0001").Last()["productName"]);
    }

    private static DeviceService Registered(LensCloudProcess cloud, Dictionary<string, string>? settings = null)
    {
        var devices = new DeviceService(settings: cloud.Settings(settings));
        devices.Client.Send(new RegisterEndUserApplication { JWT = cloud.UserJwt(), TenantId = "tenant-1", ApplicationId = "lens-desktop" });
        devices.Service.WaitUntil(() => Telemetry(cloud).Any(message => (string?)message["payload"]?["value"]?["eventType"] == "DeviceInfo.deviceInfoState"));
        return devices;
    }

    private static IEnumerable<JsonNode> DeviceInfoUpdates(LensCloudProcess cloud, string lensDeviceId) =>
        Telemetry(cloud).Select(message => message["payload"]!["value"]!)
            .Where(value => (string?)value["eventType"] == "DeviceInfo.deviceInfoUpdate" && (string?)value["eventData"]!["deviceId"] == lensDeviceId)
            .Select(value => value["eventData"]!);

    private static IEnumerable<JsonObject> Telemetry(LensCloudProcess cloud) =>
        cloud.DeviceToCloud().Where(message => (string?)message["type"] == "telemetry");
}
