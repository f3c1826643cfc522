using System.IO.Pipes;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Tests;

namespace CallControlApp.Tests;

public class CallControlAppTests
{
    private const string WebexPluginId = "d4ae138c-d157-45c0-8138-a7e444f1ce6e";

    [Fact]
    public void TheAppRegistersItsSoftphonesWithTheService()
    {
        using var service = new ServiceProcess();
        using var app = new AppProcess(service);
        using var client = service.Connect();
        var lists = new Received<SoftphonesList>(client);
        service.WaitUntil(() => client.IsConnected);
        client.Send(new RegisterClient { Name = "Softphones reader" });
        app.WaitFor("Client registered with LCS");

        service.WaitUntil(() =>
        {
            client.Send(new GetSoftphonesList());
            Thread.Sleep(200);
            return lists.Count > 0 && lists.Next(service, lists.Count - 1).Softphones.Count == 6;
        });
        var softphones = lists.Next(service, lists.Count - 1).Softphones;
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
        registration.SubscribeTo<SoftphoneStatus>();
        client.Send(registration);
        app.WaitFor("Client registered with LCS");

        var webex = app.StartSoftphone("Webex");
        app.WaitFor("Plugin Webex successfully loaded");
        using (var addIn = new NamedPipeClientStream(".", "lorvofen_webex_pipe", PipeDirection.InOut))
        {
            addIn.Connect(30000);
            Assert.True(addIn.IsConnected);
        }
        service.WaitUntil(() => Enumerable.Range(0, statuses.Count).Any(i => statuses.Next(service, i) is { Id: WebexPluginId, Connected: true }));

        webex.Kill();
        app.WaitFor("'WebexPipeServer' stopped");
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

    [Fact(Skip = "needs the service's simulated devices (device library stand-in) with a headset whose PID the app supports")]
    public void AnIncomingCallRingsTheHeadsetWhichAnswersMutesAndEndsItInTheSoftphone()
    {
        using var service = new ServiceProcess();
        File.WriteAllText(Path.Combine(AppProcess.Folder, "audio-endpoints.txt"), "headset-capture\tSimulated USB Headset\tcapture\n");
        using var app = new AppProcess(service);
        var headset = Path.Combine(AppProcess.Folder, "headset");
        service.WaitUntil(() => service.Output.Contains("Simulated USB Headset"));
        app.WaitFor("Device added Name: \"Simulated USB Headset\"");
        app.StartSoftphone("Webex");
        app.WaitFor("Plugin Webex successfully loaded");
        using var webex = new SoftphonePeer("webex");

        webex.Do("device SIMHS0001 Simulated USB Headset");
        app.WaitFor("ActivateDeviceForPlugin(Webex) Device activated");
        webex.Do("incoming 5 Alice");
        WaitFor(() => HeadsetLog().Contains("ringing"));
        File.AppendAllText(headset, "answer\n");
        WaitFor(() => webex.Output.Contains("AcceptCall") && HeadsetLog().Contains("active"));
        service.WaitUntil(() => service.Output.Contains("System call status changed to in call"));
        webex.Do("mute");
        WaitFor(() => HeadsetLog().Contains("mute 1 1"));
        File.AppendAllText(headset, "unmute\n");
        WaitFor(() => webex.Output.Contains("MuteOff"));
        File.AppendAllText(headset, "terminate\n");
        WaitFor(() => webex.Output.Contains("TerminateCall"));
        service.WaitUntil(() => service.Output.Contains("System call status changed to not in call"));
    }

    private static string HeadsetLog()
    {
        var log = Path.Combine(AppProcess.Folder, "headset.log");
        return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
    }

    private static void WaitFor(Func<bool> condition)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Thread.Sleep(100);
        }
    }
}
