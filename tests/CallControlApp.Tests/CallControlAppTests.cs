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
}
