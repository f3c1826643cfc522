/*
 * Starts the service process on a private copy of the simulated device library's state file,
 * connects and registers a socket client, and waits until both simulated devices are listed as
 * attached. DeviceApiTests share one DeviceService through IClassFixture, so a setting changed by
 * one test is still changed in the next. DeviceAttachmentTests create their own instance for each
 * test because they remove devices. Every wait registers its Received handler, or takes its count,
 * before sending the request, so a fast reply is not missed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LensControlService.BraroRa;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;

namespace LensControlService.Tests;

/// <summary>The service started over the device library stand-in, with a registered client and the two simulated devices enumerated.</summary>
public sealed class DeviceService : IDisposable
{
    /// <summary>
    /// xUnit builds a class fixture through a public constructor; this one delegates with no state
    /// change and no extra settings.
    /// </summary>
    public DeviceService() : this(settings: null)
    {
    }

    /// <param name="changeState">Changes the stand-in's state (its devices and their settings) before the service starts.</param>
    internal DeviceService(Action<JsonNode>? changeState = null, Dictionary<string, string>? settings = null)
    {
        // A unique temporary folder per instance; Dispose deletes it together with the state file.
        StateFile = Path.Combine(Directory.CreateTempSubdirectory("lcs-devices-").FullName, "PolyBus.state.json");
        // The repository's state file is parsed and passed to changeState before it is written, so
        // the service sees the change from its first read.
        var state = JsonNode.Parse(File.ReadAllText(Path.Combine(ServiceProcess.RepositoryRoot, "stubs/PolyBus/PolyBus.state.json")))!;
        changeState?.Invoke(state);
        File.WriteAllText(StateFile, state.ToJsonString());
        // The caller's settings are copied into a new dictionary, and POLYBUS_STATE_FILE is added,
        // overriding any entry with the same key.
        Service = new ServiceProcess(settings: new(settings ?? []) { ["POLYBUS_STATE_FILE"] = StateFile });
        Client = Service.Connect();
        // Registered before registration and the first list request, so the device lists they
        // produce are recorded.
        Lists = new Received<DeviceList>(Client);
        Service.WaitUntil(() => Client.IsConnected);
        Client.Send(new RegisterClient { Name = "Device test client" });
        // Headset is waited for first, then Camera; each wait sends its own list requests.
        Headset = WaitForDevice("Simulated USB Headset");
        Camera = WaitForDevice("Simulated USB Camera");
    }

    public string StateFile { get; }

    public ServiceProcess Service { get; }

    public JsonSocketClient Client { get; }

    public Received<DeviceList> Lists { get; }

    public Device Headset { get; }

    public Device Camera { get; }

    /// <summary>Asks for the device list until it holds the named device.</summary>
    public Device WaitForDevice(string productName)
    {
        Device? device = null;
        Service.WaitUntil(() =>
        {
            // The count is taken before the send and passed to Next, so the list examined sits
            // past the lists already received rather than being an older one.
            int count = Lists.Count;
            Client.Send(new GetDeviceList());
            // A device listed but detached does not count.
            device = Lists.Next(Service, count).Devices.FirstOrDefault(d => d.ProductName == productName && d.Attached);
            return device != null;
        });
        return device!;
    }

    /// <summary>Sends a request and waits for the first reply of type T that matches.</summary>
    public T Request<T>(JsonMessage request, Func<T, bool> matches) where T : JsonMessage
    {
        // The handler is registered before the send so that a reply arriving at once is recorded.
        var replies = new Received<T>(Client);
        Client.Send((dynamic)request); // serialized as its own type, not as JsonMessage
        T? reply = null;
        Service.WaitUntil(() =>
        {
            // Scans every reply of type T received so far from the start and returns the first one
            // that matches. The predicate therefore has to exclude replies to earlier requests of
            // the same kind.
            for (int index = 0; index < replies.Count; index++)
            {
                if (matches(replies.Next(Service, index)))
                {
                    reply = replies.Next(Service, index);
                    return true;
                }
            }
            return false;
        });
        return reply!;
    }

    /// <summary>
    /// Matches on both the device id and the setting name, so a reply about another device or
    /// setting does not end the wait.
    /// </summary>
    public Setting GetSetting(Device device, string name) =>
        Request<DeviceSetting>(new GetDeviceSetting { DeviceId = device.DeviceId, Name = name }, s => s.DeviceId == device.DeviceId && s.Setting?.Name == name).Setting;

    /// <summary>
    /// The returned message carries Status and, when the set fails, ErrorDesc.
    /// </summary>
    public DeviceSettingUpdated Set(Device device, string name, object value) =>
        Request<DeviceSettingUpdated>(new SetDeviceSetting { DeviceId = device.DeviceId, Name = name, Value = value }, u => u.DeviceId == device.DeviceId && u.SettingName == name);

    public JsonNode ReadState() => JsonNode.Parse(File.ReadAllText(StateFile))!;

    /// <summary>Writes the state beside the file and renames it over, as the stand-in saves it: the stand-in never reads it
    /// half written, and a save of its own can no longer come in the middle of the write and take the change's place.</summary>
    public void WriteState(JsonNode state)
    {
        File.WriteAllText(StateFile + ".tmp", state.ToJsonString());
        File.Move(StateFile + ".tmp", StateFile, true);
    }

    public void Dispose()
    {
        // The client is closed before the service stops, then the folder holding the state file is
        // removed.
        Client.Dispose();
        Service.Dispose();
        Directory.Delete(Path.GetDirectoryName(StateFile)!, true);
    }
}

/// <summary>Device jobs of the socket API that leave the devices attached, over one service process.</summary>
public class DeviceApiTests(DeviceService devices) : IClassFixture<DeviceService>
{
    [Fact]
    public void TheDeviceListHoldsBothSimulatedDevicesWithTheirFirmwareAndConnection()
    {
        // These versions come from the repository's state file.
        Assert.Equal("1.2.3", devices.Headset.FirmwareVersion);
        Assert.Equal("2.0.1", devices.Camera.FirmwareVersion);
        Assert.Equal(DeviceType.Headset, devices.Headset.DeviceType);
        Assert.Equal(DeviceConnection.USB, Assert.Single(devices.Headset.ConnectionDetails).Type);
        Assert.Equal(DeviceConnection.USB, Assert.Single(devices.Camera.ConnectionDetails).Type);
    }

    [Fact]
    public void SettingsTheirMetadataAndOneSettingAreRead()
    {
        var settings = devices.Request<DeviceSettings>(new GetDeviceSettings { DeviceId = devices.Headset.DeviceId }, s => s.DeviceId == devices.Headset.DeviceId);
        Assert.Contains(settings.Settings, s => s.Name == "Online Indicator");
        // The reply must list at least one setting, so an empty metadata reply for the camera does
        // not end the wait.
        var metadata = devices.Request<DeviceSettingsMetadata>(new GetDeviceSettingsMetadata { DeviceId = devices.Camera.DeviceId }, m => m.DeviceId == devices.Camera.DeviceId && m.Settings.Any());
        Assert.Equal(500, metadata.Settings.Single(s => s.Name == "Zoom").Meta.MaxRange);
        Assert.Equal("1.2.3", devices.GetSetting(devices.Headset, "Firmware Version").ValueString);
    }

    [Fact]
    public void SetChangesABoolAndAnIntSettingAndAnUnknownSettingFails()
    {
        // These values stay in the shared fixture's service for the rest of DeviceApiTests.
        Assert.True(devices.Set(devices.Headset, "Online Indicator", false).Status);
        Assert.True(devices.Set(devices.Camera, "Brightness", 150).Status);
        Assert.False(devices.GetSetting(devices.Headset, "Online Indicator").ValueBool);
        Assert.Equal(150, devices.GetSetting(devices.Camera, "Brightness").ValueInt);

        // An unknown name still gets a DeviceSettingUpdated with that name, so Set returns it,
        // with Status false and a description.
        var unknown = devices.Set(devices.Headset, "No Such Setting", 1);
        Assert.False(unknown.Status);
        Assert.NotEmpty(unknown.ErrorDesc);
    }

    [Fact]
    public void SlewMovesTheCameraAndStopsWhereItIsAt()
    {
        // Starts panning with Value 1 at Rate 10; the wait below needs Pan to reach at least 3,
        // which shows that it moved.
        devices.Client.Send(new SlewDeviceSetting { DeviceId = devices.Camera.DeviceId, SettingName = "Pan", Active = true, Value = 1, Rate = 10 });
        devices.Service.WaitUntil(() => devices.GetSetting(devices.Camera, "Pan").ValueInt >= 3);
        devices.Client.Send(new SlewDeviceSetting { DeviceId = devices.Camera.DeviceId, SettingName = "Pan", Active = false });
        // the camera stops: two reads half a second apart agree
        long? last = null;
        // The first pass compares against null and never succeeds; each pass sleeps 500 ms after
        // its read, so reads of 7, 8 and 8 end the wait on the third pass.
        devices.Service.WaitUntil(() =>
        {
            var now = devices.GetSetting(devices.Camera, "Pan").ValueInt;
            var stopped = now == last;
            last = now;
            Thread.Sleep(500);
            return stopped;
        });
    }

    [Fact]
    public void TheDeviceLibraryLogLevelIsReadAndChanged()
    {
        // Any reply counts, since this request has only one kind of answer.
        var before = devices.Request<DeviceLibraryLogConfiguration>(new GetDeviceLibraryLogConfiguration(), _ => true);
        devices.Client.Send(new SetDeviceLibraryLogConfiguration { Path = before.Path, LogLevel = before.LogLevel + 1 });
        // The same request is repeated until the level reads back raised by one; it stays raised
        // for the shared fixture.
        devices.Service.WaitUntil(() => devices.Request<DeviceLibraryLogConfiguration>(new GetDeviceLibraryLogConfiguration(), _ => true).LogLevel == before.LogLevel + 1);
    }

    [Fact]
    public void ACameraFavoriteIsCreatedAndAppliedAgain()
    {
        var favorites = new Received<DeviceSetting>(devices.Client);
        void Favorite(string action, string value)
        {
            int count = favorites.Count;
            devices.Client.Send(new SetDeviceSetting { DeviceId = devices.Camera.DeviceId, Name = "Favorites", Value = JsonSerializer.Serialize(new { Action = action, Value = value }) });
            // Looks only at DeviceSetting messages received after this send, at indices count to
            // Count − 1, for a Favorites setting whose value text equals the one sent.
            devices.Service.WaitUntil(() => Enumerable.Range(count, favorites.Count - count)
                .Any(index => favorites.Next(devices.Service, index).Setting is { Name: "Favorites" } setting && $"{setting.Value}" == value));
        }
        devices.Request<DeviceSettings>(new GetDeviceSettings { DeviceId = devices.Camera.DeviceId }, s => s.DeviceId == devices.Camera.DeviceId);

        // Zoom is expected to come back to 200, the value set while Favorites 1 was current, not
        // the 300 set after switching to None.
        Favorite("Create", "Favorites 1");
        Assert.True(devices.Set(devices.Camera, "Zoom", 200).Status);
        Favorite("Update", "None");
        Assert.True(devices.Set(devices.Camera, "Zoom", 300).Status);
        Favorite("Update", "Favorites 1");
        devices.Service.WaitUntil(() => devices.GetSetting(devices.Camera, "Zoom").ValueInt == 200);
    }

    [Fact]
    public void ThePrimaryDeviceIsSetAndReadBack()
    {
        // Registered before the request, so the SetPrimaryDevice it causes is recorded; its
        // DevicePath is the camera's bus id from the state file.
        var setRequests = new Received<SetPrimaryDevice>(devices.Client);
        var set = devices.Request<NewPrimaryDeviceSet>(new SetPrimaryDeviceRequest { DeviceId = devices.Camera.DeviceId }, p => p.DeviceId == devices.Camera.DeviceId);
        Assert.Equal(devices.Camera.DeviceId, set.DeviceId);
        Assert.Equal("USB-095D-9218-SIMCAM0001", setRequests.Next(devices.Service).DevicePath);
        Assert.Equal(devices.Camera.DeviceId, devices.Request<NewPrimaryDeviceSet>(new GetPrimaryDeviceRequest(), _ => true).DeviceId);
    }

    [Fact]
    public void InCallFromTheClientDisablesAndReenablesTheLanguageSetting()
    {
        devices.Client.Send(new InCall { IsInCall = true });
        // The wait ends once the headset's Language Selection is disabled while the client reports
        // being in a call.
        devices.Service.WaitUntil(() => devices.GetSetting(devices.Headset, "Language Selection").Meta.Enabled == false);
        Assert.Contains(SettingStatus.UserIsInCall, devices.GetSetting(devices.Headset, "Language Selection").Meta.Statuses);

        devices.Client.Send(new InCall { IsInCall = false });
        // != false accepts true as well as a missing value.
        devices.Service.WaitUntil(() => devices.GetSetting(devices.Headset, "Language Selection").Meta.Enabled != false);
    }

    [Fact]
    public void TheLanguageSelectionOffersTheLanguagesOfTheCatalogsFirmware()
    {
        // the local catalog's rules.json for the headset (c054) names English US, German, French and Japanese; the device itself only the first three
        devices.Service.WaitUntil(() => devices.GetSetting(devices.Headset, "Language Selection").Meta.PossibleValues?.Contains("Japanese") == true);
        // The exact list, in this order.
        Assert.Equal(["English US", "German", "French", "Japanese"], devices.GetSetting(devices.Headset, "Language Selection").Meta.PossibleValues);
    }
}

/// <summary>Device jobs that attach, detach and forget devices; each over its own service process.</summary>
public class DeviceAttachmentTests
{
    [Fact]
    public void DevicesAddedToAndRemovedFromTheStandInArePushedAndRebootBringsADeviceBack()
    {
        // This test's own service, disposed at the end of the test.
        using var devices = new DeviceService();
        var attached = new Received<DeviceAttached>(devices.Client);
        var detached = new Received<DeviceDetached>(devices.Client);
        var state = devices.ReadState();
        // The test relies on the camera being at index 1 of the state file's devices array and the
        // headset at index 0.
        var camera = state["devices"]![1]!;
        state["devices"]!.AsArray().RemoveAt(1);
        // Removing the camera from the saved state is expected to push a DeviceDetached with the
        // camera's service id.
        devices.WriteState(state);
        Assert.Equal(devices.Camera.DeviceId, detached.Next(devices.Service).DeviceId);
        state["devices"]!.AsArray().Add(camera.DeepClone());
        devices.WriteState(state);
        Assert.Equal("Simulated USB Camera", attached.Next(devices.Service).Device.ProductName);

        devices.Client.Send(new RebootDevice { DeviceId = devices.Headset.DeviceId });
        // Index 1: the camera's detach was the first message, so the reboot's detach and reattach
        // are the second of each.
        Assert.Equal(devices.Headset.DeviceId, detached.Next(devices.Service, 1).DeviceId);
        Assert.Equal("Simulated USB Headset", attached.Next(devices.Service, 1).Device.ProductName);
    }

    [Fact]
    public void ADetachedDeviceIsRemovedFromHistoryAndRestoreDefaultsClearsTheList()
    {
        using var devices = new DeviceService();
        var detached = new Received<DeviceDetached>(devices.Client);
        var state = devices.ReadState();
        state["devices"]!.AsArray().RemoveAt(1);
        devices.WriteState(state);
        detached.Next(devices.Service);
        // After detaching, the camera stays in the list with Attached false until it is removed.
        devices.Service.WaitUntil(() => devices.Request<DeviceList>(new GetDeviceList(), _ => true).Devices.Any(d => d.DeviceId == devices.Camera.DeviceId && !d.Attached));

        devices.Client.Send(new RemoveDevice { DeviceId = devices.Camera.DeviceId });
        devices.Service.WaitUntil(() => devices.Request<DeviceList>(new GetDeviceList(), _ => true).Devices.All(d => d.DeviceId != devices.Camera.DeviceId));

        // The state still lacks the camera, so index 0 is now the headset and the saved list
        // becomes empty.
        state["devices"]!.AsArray().RemoveAt(0);
        devices.WriteState(state);
        Assert.Equal(devices.Headset.DeviceId, detached.Next(devices.Service, 1).DeviceId);
        // RestoreDefaults is expected to clear the remaining detached headset as well, leaving
        // zero devices.
        devices.Client.Send(new LensServiceApi.Messages.Miscellaneous.RestoreDefaults());
        devices.Service.WaitUntil(() => devices.Request<DeviceList>(new GetDeviceList(), _ => true).Devices.Count == 0);
    }

    [Fact]
    public void InTheLensRoomFlavorTheRoomMonitorReadsTheParticipantCount()
    {
        // Adds a read-only int Participant Count of 3 to the camera (index 1). The double
        // underscores in the keys separate configuration sections, and the Verbose override makes
        // the device library's GetSetting calls appear in the output.
        using var devices = new DeviceService(
            state => state["devices"]![1]!["settings"]!.AsArray().Add(JsonNode.Parse("""{ "name": "Participant Count", "meta": { "type": "int", "read_only": true }, "value": 3 }""")),
            new() { ["Service__ConfigurationFlavor"] = "Lens Room", ["Serilog__MinimumLevel__Override__LensControlService.DeviceLibraries"] = "Verbose" });
        // Waits until the camera's settings metadata is loaded before checking the log.
        devices.Request<DeviceSettingsMetadata>(new GetDeviceSettingsMetadata { DeviceId = devices.Camera.DeviceId }, m => m.DeviceId == devices.Camera.DeviceId && m.Settings.Any());

        // Waits for a GetSetting on the camera's bus id for Participant Count, which shows that
        // the monitor is polling it.
        devices.Service.WaitUntil(() => devices.Service.Output.Contains("GetSetting for USB-095D-9218-SIMCAM0001 and Participant Count"));
        Assert.Contains("Registering intermittent settings monitor for setting: Participant Count", devices.Service.Output);
    }
}
