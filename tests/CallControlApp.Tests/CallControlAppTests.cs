/*
 * Starts the service and the app together and checks what the app does with softphones and
 * headsets. It watches the app's log, the service's messages, the trigger and log files in
 * AppProcess.Folder, and SoftphonePeer processes that act as the softphone end of the app's pipes.
 * Most steps wait on a log line or a file's contents instead of sleeping a fixed time, because
 * every check crosses process boundaries. Commands go out by writing to peer stdin, appending
 * lines to trigger files, or sending service messages.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Tests;

namespace CallControlApp.Tests;

public class CallControlAppTests
{
    /// <summary>
    /// The plugin id that SoftphoneStatus messages carry for this softphone, compared as given.
    /// </summary>
    private const string WebexPluginId = "d4ae138c-d157-45c0-8138-a7e444f1ce6e";

    [Fact]
    public void TheAppRegistersItsSoftphonesWithTheService()
    {
        using var service = new ServiceProcess();
        using var app = new AppProcess(service);
        using var client = service.Connect();
        var lists = new Received<SoftphonesList>(client);
        // Sending before the socket is connected could be lost, so the test waits for IsConnected
        // first.
        service.WaitUntil(() => client.IsConnected);
        client.Send(new RegisterClient { Name = "Softphones reader" });
        // This log line shows the app itself has registered, so its softphone list can now reach
        // the service.
        app.WaitFor("Client registered with LCS");

        // The list is requested again every 200 ms until the latest reply holds all six entries,
        // because earlier replies may arrive before the app has registered every softphone.
        service.WaitUntil(() =>
        {
            client.Send(new GetSoftphonesList());
            Thread.Sleep(200);
            return lists.Count > 0 && lists.Next(service, lists.Count - 1).Softphones.Count == 6;
        });
        var softphones = lists.Next(service, lists.Count - 1).Softphones;
        // Order() sorts the display names, so the check does not depend on the order the app
        // registered them in.
        Assert.Equal(["Cisco Jabber", "Galdevia IX Workplace", "Galdevia one-X Agent", "Microsoft Teams", "Webex", "Zoom"],
            softphones.Select(s => s.DisplayName).Order());
        Assert.All(softphones, s => Assert.True(s.Enabled));
    }

    [Fact]
    public void StartingASoftphoneLoadsItsPluginAndStoppingItUnloadsIt()
    {
        using var service = new ServiceProcess();
        using var app = new AppProcess(service);
        using var client = service.Connect();
        var statuses = new Received<SoftphoneStatus>(client);
        service.WaitUntil(() => client.IsConnected);
        var registration = new RegisterClient { Name = "Status watcher" };
        // The subscription is added before the registration is sent, so status changes from the
        // first one on are delivered to this client.
        registration.SubscribeTo<SoftphoneStatus>();
        client.Send(registration);
        app.WaitFor("Client registered with LCS");

        var webex = app.StartSoftphone("Webex");
        app.WaitFor("Plugin Webex successfully loaded");
        // Connecting within 30 seconds shows that the loaded plugin is listening on its named
        // pipe. The pipe is disposed again straight away.
        using (var addIn = new NamedPipeClientStream(".", "lorvofen_webex_pipe", PipeDirection.InOut))
        {
            addIn.Connect(30000);
            Assert.True(addIn.IsConnected);
        }
        // Any received status may be the connected one, so all of them are scanned rather than
        // only the latest.
        service.WaitUntil(() => Enumerable.Range(0, statuses.Count).Any(i => statuses.Next(service, i) is { Id: WebexPluginId, Connected: true }));

        webex.Kill();
        app.WaitFor("'WebexPipeServer' stopped");
        // After the process is killed, the most recent status must be the disconnected one.
        service.WaitUntil(() => statuses.Next(service, statuses.Count - 1) is { Id: WebexPluginId, Connected: false });
    }

    [Fact]
    public void ClosingTheHiddenWindowEndsTheApp()
    {
        using var service = new ServiceProcess();
        using var app = new AppProcess(service);
        app.WaitFor("Client registered with LCS");

        Assert.Equal(0, app.CloseHiddenWindow());
        Assert.Contains("Goodbye!", app.Output);
    }

    [Fact]
    public void AnIncomingCallRingsTheHeadsetWhichAnswersMutesAndEndsItInTheSoftphone()
    {
        // The service gets a device state file with an added Bluetooth headset, whose address
        // 0017F0A1B2C3 matches the fourth endpoint column and the peer's device id below.
        using var service = new ServiceProcess(settings: new() { ["POLYBUS_STATE_FILE"] = StateWithBluetoothHeadset() });
        // Endpoint lines are tab-separated and hold an id, a name and a direction. The Bluetooth
        // line has one more column, taken as written. The file is written before the app is
        // started.
        File.WriteAllText(Path.Combine(AppProcess.Folder, "audio-endpoints.txt"), "headset-capture\tSimulated USB Headset\tcapture\n" +
            "bt-capture\tSimulated Bluetooth Headset\tcapture\tBTHENUM\\{0000111e-0000-1000-8000-00805f9b34fb}_LOCALMFG&0002\\7&0&0017F0A1B2C3\n");
        using var app = new AppProcess(service);
        // Lines appended to this trigger file act as headset button presses. The headset's
        // resulting states are read back from headset.log.
        var headset = Path.Combine(AppProcess.Folder, "headset");
        app.WaitFor("Device added Name: \"Simulated USB Headset\"");
        app.WaitFor("Device added Name: \"Simulated Bluetooth Headset\"");
        app.StartSoftphone("Webex");
        app.StartSoftphone("CiscoJabber");
        app.WaitFor("Plugin Webex successfully loaded");
        app.WaitFor("Plugin Cisco Jabber successfully loaded");
        using var webex = new SoftphonePeer("webex");
        using var jabber = new SoftphonePeer("jabber");

        // each softphone on its own headset: one call controller over the headset SDK (USB), one over the VoIP call coordinator (Bluetooth)
        webex.Do("device SIMHS0001 Simulated USB Headset");
        jabber.Do("device BT-047F-C054-0017F0A1B2C3 Simulated Bluetooth Headset");
        app.WaitFor("Connect() USB device headset-capture connected successfully");
        app.WaitFor("Connect() Bluetooth device bt-capture connected successfully");
        webex.Do("incoming 5 Alice");
        // Each step waits for its effect before the next command, so a button press never comes
        // before the state it answers.
        WaitFor(() => HeadsetLog().Contains("ringing"));
        File.AppendAllText(headset, "answer\n");
        WaitFor(() => webex.Output.Contains("AcceptCall") && HeadsetLog().Contains("active"));
        // The service logs the system-wide call state, so the answered call must reach it too.
        service.WaitUntil(() => service.Output.Contains("System call status changed to in call"));
        webex.Do("mute");
        WaitFor(() => HeadsetLog().Contains("mute 1 1"));
        File.AppendAllText(headset, "unmute\n");
        WaitFor(() => webex.Output.Contains("MuteOff"));
        File.AppendAllText(headset, "terminate\n");
        WaitFor(() => webex.Output.Contains("TerminateCall"));
        service.WaitUntil(() => service.Output.Contains("System call status changed to not in call"));

        // on the Bluetooth headset the call rings through the VoIP call coordinator, whose answer button reaches the softphone
        jabber.Do("incoming 7 Bob");
        WaitFor(() => HeadsetLog("bt-headset.log").Contains(" incoming"));
        File.AppendAllText(Path.Combine(AppProcess.Folder, "bt-headset"), "answer\n");
        WaitFor(() => jabber.Output.Contains("AcceptCall") && HeadsetLog("bt-headset.log").Contains(" active"));

        // Zoom started after the app takes the device selected in the Zoom client; its call rings the USB headset, whose answer reaches Zoom
        app.StartSoftphone("Zoom");
        app.WaitFor("ActivateDeviceForPlugin(Zoom) Device activated");
        var zoom = Path.Combine(AppProcess.Folder, "zoom");
        // headset.log already holds "ringing" and "active" from the first call. Checking only the
        // text after this length, for example after 400 characters, keeps those earlier words from
        // matching.
        var seen = HeadsetLog().Length;
        File.AppendAllText(zoom, "ring_on\n");
        WaitFor(() => HeadsetLog().Substring(seen).Contains("ringing"));
        File.AppendAllText(headset, "answer\n");
        // After the headset answer, the app's hook-off command shows up in zoom.log. Writing
        // hook_off to the trigger then plays the softphone confirming it, and the headset goes
        // active.
        WaitFor(() => HeadsetLog("zoom.log").Contains("command hook_off"));
        File.AppendAllText(zoom, "hook_off\n");
        WaitFor(() => HeadsetLog().Substring(seen).Contains("active"));
        File.AppendAllText(zoom, "hook_on\n");
        WaitFor(() => HeadsetLog().Substring(seen).Contains("idle"));

        // with softphones loaded, the app still ends when its hidden window is closed
        Assert.Equal(0, app.CloseHiddenWindow());
    }

    [Fact]
    public void IXWorkplaceStartedTakesTheFirstDeviceTheServiceLists()
    {
        using var service = new ServiceProcess();
        // Only one endpoint is listed, so the first device the service lists is this headset.
        File.WriteAllText(Path.Combine(AppProcess.Folder, "audio-endpoints.txt"), "headset-capture\tSimulated USB Headset\tcapture\n");
        using var app = new AppProcess(service);
        app.WaitFor("Device added Name: \"Simulated USB Headset\"");
        app.StartSoftphone("Galdevia IX Workplace");
        app.WaitFor("ActivateDefaultDeviceForPlugin(Galdevia IX Workplace) Device activated: Simulated USB Headset");
    }

    [Fact]
    public void IXWorkplaceEventsThatArriveTogetherAreEachDelivered()
    {
        using var service = new ServiceProcess();
        using var app = new AppProcess(service);
        // The peer queues an incoming call and a mute before the softphone process exists. Both
        // events wait until the app connects, then arrive together.
        using var workplace = new SoftphonePeer("workplace");
        workplace.Do("incoming 5");
        workplace.Do("mute");
        app.StartSoftphone("Galdevia IX Workplace");
        // Each state must show up as its own logged JSON, first alerting and unmuted, then
        // established and muted.
        app.WaitFor("\"callState\":\"alerting\",\"muted\":\"false\"");
        app.WaitFor("\"callState\":\"established\",\"muted\":\"true\"");
    }

    /// <summary>The device stand-in's state file with a Bluetooth headset (Bluetooth address 0017F0A1B2C3) added.</summary>
    private static string StateWithBluetoothHeadset()
    {
        // Starts from the repository's state file and clones its first device. DeepClone is needed
        // because a JsonNode already in one array cannot be added to another.
        var state = JsonNode.Parse(File.ReadAllText(Path.Combine(ServiceProcess.RepositoryRoot, "stubs/PolyBus/PolyBus.state.json")))!;
        var headset = state["devices"]![0]!.DeepClone();
        headset["device_id"] = "BT-047F-C054-0017F0A1B2C3";
        headset["data"]!["device_name"] = "Simulated Bluetooth Headset";
        headset["generic"]!["product_name"] = "Simulated Bluetooth Headset";
        headset["data"]!["Enumerator"] = "Bluetooth";
        headset["data"]!["device_address"] = "0017F0A1B2C3";
        headset["data"]!["serial_number"] = "SIMBT0001";
        state["devices"]!.AsArray().Add(headset);
        // Written into the shared Folder, and the path is returned for the POLYBUS_STATE_FILE
        // setting.
        var path = Path.Combine(AppProcess.Folder, "PolyBus.state.json");
        File.WriteAllText(path, state.ToJsonString());
        return path;
    }

    private static string HeadsetLog(string name = "headset.log")
    {
        var log = Path.Combine(AppProcess.Folder, name);
        // An empty string before the log exists lets callers poll with Contains without checking
        // for the file.
        return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms and fails the test with "timed out" after 30 seconds.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Thread.Sleep(100);
        }
    }
}
