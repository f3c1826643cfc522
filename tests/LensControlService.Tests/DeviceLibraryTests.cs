/*
 * Builds the service's real host and device library against a simulated bus whose devices come
 * from a JSON state file. It then checks enumeration, property and setting reads, setting writes
 * with their change events, attach and detach detection, and logging. Each instance copies the
 * repository's state file into a fresh temporary folder and points the library at that copy
 * through the native environment, so a test can read and rewrite the device state on disk. Event
 * handlers are attached before Initialize, and the notification loop runs in the background until
 * Dispose cancels it and waits for it to end.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using LensControlService.BraroRa;
using LensControlService.DeviceLibraries;
using LensControlService.Interfaces.ServiceConfiguration;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LensControlService.Tests;

/// <summary>The device library as the service's composition root makes it, over the stand-in's simulated devices.</summary>
public sealed class DeviceLibraryTests : IDisposable
{
    private readonly string stateFile;
    private readonly IHost host;
    /// <summary>
    /// Bounds every library call and the notification loop, so a hung call or loop is cancelled
    /// after 60 seconds instead of blocking the run.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Filled by the Enumerated event during Initialize; BusDeviceId uses Single, so it needs
    /// exactly one entry per device type.
    /// </summary>
    private readonly List<DeviceNotificationData> enumerated = [];
    /// <summary>
    /// Blocking, so a test can wait for attach and detach events raised on the notification loop
    /// and take them in the order they arrived.
    /// </summary>
    private readonly BlockingCollection<string> attachedAndDetached = [];
    private readonly BlockingCollection<Setting> changed = [];
    private readonly Task notifications;

    // the stand-in reads the native environment, which Environment.SetEnvironmentVariable leaves alone
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public DeviceLibraryTests()
    {
        stateFile = Path.Combine(Directory.CreateTempSubdirectory("polybus-test-").FullName, "state.json");
        File.Copy(Path.Combine(ServiceProcess.RepositoryRoot, "stubs/PolyBus/PolyBus.state.json"), stateFile);
        // The overwrite flag 1 replaces any value left by an earlier instance, so each instance's
        // library reads its own copy.
        setenv("POLYBUS_STATE_FILE", stateFile, 1);

        host = Host.CreateDefaultBuilder().UseContentRoot(AppContext.BaseDirectory).ConfigureServices(ServiceHostBuilderExtensions.AddServices).Build();
        var enumeration = host.Services.GetRequiredService<IDeviceEnumeration>();
        // Handlers are attached before Initialize below, so the first enumeration and any early
        // events are not missed.
        enumeration.Enumerated += devices => enumerated.AddRange(devices);
        enumeration.Attached += device => { attachedAndDetached.Add("attached " + device.Name); return true; };
        enumeration.Detached += device => { attachedAndDetached.Add("detached " + device.Name); return true; };
        host.Services.GetRequiredService<IDeviceEvents>().SettingChanged += change => changed.Add(change.Setting);
        Library.Initialize();
        // Runs until the cancellation token fires; Dispose waits on this task.
        notifications = Library.ProcessNotificationsAsync(cancellation.Token);
    }

    private IDeviceLibrary Library => host.Services.GetRequiredService<IDeviceLibrary>();

    private IDeviceOperations Operations => host.Services.GetRequiredService<IDeviceOperations>();

    private string BusDeviceId(DeviceType type) => enumerated.Single(device => device.DeviceType == type).BusDeviceId;

    /// <summary>
    /// Waits up to 10 seconds; on timeout it returns "nothing", so the assertion fails by showing
    /// that word instead of hanging.
    /// </summary>
    private string Next(BlockingCollection<string> events) =>
        events.TryTake(out var next, TimeSpan.FromSeconds(10)) ? next : "nothing";

    [Fact]
    public async Task DevicesAreEnumeratedReadAndSetWithTheChangeNotified()
    {
        // The headset is enumerated first, which is why enumerated[0] is read as the headset
        // below.
        Assert.Equal(["Simulated USB Headset", "Simulated USB Camera"], enumerated.Select(device => device.Name));
        var headset = BusDeviceId(DeviceType.Headset);
        Assert.Equal(0xC054, enumerated[0].Pid);
        Assert.Equal("1.2.3", await Operations.GetPropertyAsync(headset, DeviceProperty.FirmwareVersion, cancellation.Token));
        Assert.Equal(80, (await Operations.GetSettingAsync(headset, "Singular Battery Info", cancellation.Token)).ValueCompound.Single(value => value.Name == "Level").ValueInt);

        // The value is sent in lower case, but the change event and the later read both report
        // "German", so the device's own spelling is what gets stored and reported.
        await Operations.SetSettingAsync(new DeviceSettingRequestData { DeviceType = DeviceType.Headset, Path = headset, SettingName = "Language Selection", SettingValue = "german" }, cancellation.Token);

        Assert.True(changed.TryTake(out var change, TimeSpan.FromSeconds(10)));
        Assert.Equal(("Language Selection", "German"), (change.Name, change.ValueEnum));
        Assert.Equal("German", (await Operations.GetSettingAsync(headset, "Language Selection", cancellation.Token)).ValueEnum);
        // The new value is written to the state file, so it outlasts the running library.
        Assert.Contains("\"German\"", File.ReadAllText(stateFile));
    }

    [Fact]
    public async Task AValueTheDeviceRefusesFailsTheSetAndASettingItLacksIsNotSupported()
    {
        var camera = BusDeviceId(DeviceType.Camera);
        // The camera has no such setting, and the library reports that as
        // SettingNotSupportedException rather than as a general failure.
        await Assert.ThrowsAsync<SettingNotSupportedException>(() => Operations.GetSettingAsync(camera, "Language Selection", cancellation.Token));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Operations.SetSettingAsync(
            new DeviceSettingRequestData { DeviceType = DeviceType.Camera, Path = camera, SettingName = "Zoom", SettingValue = 900 }, cancellation.Token));

        Assert.Contains("out of range", refused.Message);
        // After 900 is refused the zoom still reads 100, so a rejected set leaves the earlier
        // value in place.
        Assert.Equal(100, (await Operations.GetSettingAsync(camera, "Zoom", cancellation.Token)).ValueInt);
    }

    [Fact]
    public void ARebootedDeviceDetachesAndAttachesAgainAndTheStateFileAddsAndRemovesDevices()
    {
        // A reboot yields a detach followed by an attach of the same device, in that order.
        Operations.Reboot(BusDeviceId(DeviceType.Headset));
        Assert.Equal("detached Simulated USB Headset", Next(attachedAndDetached));
        Assert.Equal("attached Simulated USB Headset", Next(attachedAndDetached));

        var state = JsonNode.Parse(File.ReadAllText(stateFile))!;
        var camera = state["devices"]![1]!;
        // Removing the second device, the camera, from the file on disk is enough to raise a
        // detach; putting the same node back raises the attach, so the library follows edits to
        // the state file.
        state["devices"]!.AsArray().RemoveAt(1);
        File.WriteAllText(stateFile, state.ToJsonString());
        Assert.Equal("detached Simulated USB Camera", Next(attachedAndDetached));

        state["devices"]!.AsArray().Add(camera);
        File.WriteAllText(stateFile, state.ToJsonString());
        Assert.Equal("attached Simulated USB Camera", Next(attachedAndDetached));
    }

    [Fact]
    public async Task TheLibraryLogsAtTheLevelAndToThePathItIsGiven()
    {
        var log = Path.Combine(Path.GetDirectoryName(stateFile)!, "PolyBus.log");

        // The log path lies in this instance's temporary folder, so Dispose removes the log along
        // with the state file.
        Library.SetLoggingConfiguration(log, 3);
        await Operations.GetSettingAsync(BusDeviceId(DeviceType.Camera), "Pan", cancellation.Token);

        Assert.Equal((3, log), (Library.GetLoggingConfiguration().LogLevel, Library.GetLoggingConfiguration().Path));
        // The name of the setting read just before appears in the log, which shows that the new
        // path and level are in use.
        Assert.Contains("\"Pan\"", File.ReadAllText(log));
    }

    public void Dispose()
    {
        // Cancelling first ends the notification loop. Waiting for it before the host is disposed
        // keeps the loop from using disposed services, and the temporary folder goes last.
        cancellation.Cancel();
        notifications.Wait();
        host.Dispose();
        Directory.Delete(Path.GetDirectoryName(stateFile)!, true);
    }
}
