/*
 * Cloud jobs of the service, run against a local Lens cloud process. Each test starts the cloud,
 * then a ServiceProcess using the cloud's settings (sometimes with extra keys), then a registered
 * client. Results are checked three ways: through messages sent to the client, through the
 * service's log and database, and through what the cloud recorded, meaning the device-to-cloud
 * messages, the requests grouped by kind in Received, and the files in StorePath. Most tests first
 * register an end-user application and wait for primaryDeviceInfo telemetry, so the cloud
 * connection is up before injecting a request.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;

namespace LensControlService.Tests;

/// <summary>The cloud jobs, with the service pointed at the Lens cloud stand-in.</summary>
public class CloudTests
{
    [Fact]
    public void TheCloudGivesThePublicIpAndAnEndUserApplicationRegistersProvisionsConnectsAndSendsItsInformation()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        using var client = service.Connect();
        var systemInformation = new Received<LensServiceApi.Messages.SystemInformation>(client);
        service.WaitUntil(() => client.IsConnected);
        client.Send(new RegisterClient { Name = "Test client" });
        // The public IP may arrive in a later SystemInformation than the first, so only the most
        // recent one is checked.
        service.WaitUntil(() => systemInformation.Count > 0 && systemInformation.Next(service, systemInformation.Count - 1).PublicIp == "203.0.113.7");

        client.Send(new RegisterEndUserApplication { JWT = cloud.UserJwt(), TenantId = "tenant-1", ApplicationId = "lens-desktop" });

        service.WaitUntil(() => Telemetry(cloud).Contains("DeviceInfo.primaryDeviceInfo") && Telemetry(cloud).Contains("DeviceInfo.networkInfo"));
        // After provisioning, the hub address stored in the database must be the cloud process's
        // own endpoint.
        Assert.Equal("127.0.0.1:" + cloud.Port, service.Database.Read("AssignedHub"));
        Assert.Contains(cloud.Received("twin-reported"), twin => ((string)twin["body"]!).Contains("203.0.113.7"));
    }

    [Fact]
    public void ARegistrationWithATokenTheCloudRefusesEndsInAnError()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        using var client = Connect(service);
        var errors = new Received<Error>(client);
        var jwt = cloud.UserJwt();

        // The token is cut at its last dot and given a new last part, so "a.b.c" becomes
        // "a.b.forged" with the header and payload kept.
        client.Send(new RegisterEndUserApplication { JWT = jwt[..jwt.LastIndexOf('.')] + ".forged", TenantId = "tenant-1" });

        // Other errors may come first, so every received error is searched for this code.
        service.WaitUntil(() => Enumerable.Range(0, errors.Count).Any(i => errors.Next(service, i).Code == ErrorCode.RegisteringApplicationDeviceFailed));
        var error = Enumerable.Range(0, errors.Count).Select(i => errors.Next(service, i)).First(e => e.Code == ErrorCode.RegisteringApplicationDeviceFailed);
        Assert.Contains("Invalid token", error.Message);
        // A refused token must stop the service before it asks the cloud for provisioning.
        Assert.Empty(cloud.Received("provisioning"));
    }

    [Fact]
    public void ALoginlessApplicationRegistersWithItsTenantTokenAndGetsAJwtForIt()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        using var client = Connect(service);
        var jwts = new Received<TenantTokenJWT>(client);

        client.Send(new RegisterEndUserApplicationWithTenantToken { TenantToken = "tenant-token-1", Mail = "user@example.com", UserName = "user", FullName = "A User", ApplicationId = "lens-desktop" });
        service.WaitUntil(() => Telemetry(cloud).Contains("DeviceInfo.primaryDeviceInfo"));
        // Registering with a tenant token exchanges a public key over GraphQL before any device
        // info is sent.
        Assert.Contains(cloud.Received("graphql"), request => (string)request["target"]! == "exchangePublicKey");

        client.Send(new GetJWTForTenantToken { TenantToken = "tenant-token-1" });
        var jwt = jwts.Next(service);
        // A JWT has three dot-separated parts.
        Assert.Equal(3, jwt.JWT.Split('.').Length);
        Assert.Contains(cloud.Received("token"), request => (string?)request["body"] == "tenant-client-1");
    }

    [Fact]
    public void AnInjectedRebootOfThisHostIsAnsweredAndRunsTheShutdownCommand()
    {
        using var cloud = new LensCloudProcess();
        var marker = Path.Combine(cloud.StorePath, "rebooted");
        // The shutdown command is set to touch a marker file, so the file appearing shows the
        // command ran.
        using var service = new ServiceProcess(settings: cloud.Settings(new() { ["Shutdown__Command"] = "touch", ["Shutdown__Arguments"] = marker }));
        using var client = Connect(service);
        client.Send(new RegisterEndUserApplication { JWT = cloud.UserJwt(), TenantId = "tenant-1" });
        service.WaitUntil(() => Telemetry(cloud).Contains("DeviceInfo.primaryDeviceInfo"));

        cloud.Inject("""{ "type": "request", "name": "DO_REBOOT", "frameId": "frame-1", "payload": { "linkedDeviceId": "" } }""");

        service.WaitUntil(() => cloud.DeviceToCloud().Any(message => (string?)message["name"] == "DO_REBOOT" && (string?)message["type"] == "response"));
        var response = cloud.DeviceToCloud().Single(message => (string?)message["name"] == "DO_REBOOT");
        Assert.Equal("frame-1", (string?)response["frameId"]);
        Assert.True((bool)response["payload"]!["success"]!);
        // The cloud records that the command message for frame-1 was completed.
        Assert.Contains(cloud.Received("c2d-complete"), entry => ((string)entry["body"]!).Contains("frame-1"));
        service.WaitUntil(() => File.Exists(marker));
    }

    [Fact]
    public void AnApplicationSettingsPolicyIsAnsweredAndPushesTheAppSettingsToTheClients()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        using var client = Connect(service);
        var appSettings = new Received<UpdateAppSettings>(client);
        client.Send(new RegisterEndUserApplication { JWT = cloud.UserJwt(), TenantId = "tenant-1" });
        service.WaitUntil(() => Telemetry(cloud).Contains("DeviceInfo.primaryDeviceInfo"));
        // The policy targets the application by its DeviceId from the database.
        var applicationId = service.Database.Read("DeviceId");
        var settings = """{ "application_settings": { "launch_studio_on_startup": "true", "wellbeing_enabled": "false" } }""";
        var policy = $$"""{ "deviceIds": ["{{applicationId}}"], "input": { "com": { "poly": {{settings}} } }, "lockedCapabilities": { "com": { "poly": {{settings}} } } }""";

        cloud.Inject(new JsonObject { ["type"] = "request", ["name"] = "com.valnenex.lens.command.c10", ["frameId"] = "frame-2", ["payload"] = policy }.ToJsonString());

        var pushed = appSettings.Next(service).Settings;
        // The cloud's snake_case keys are pushed to clients under the service's own setting names.
        Assert.Equal("true", pushed["LaunchOnStartup"].Value);
        Assert.Equal("false", pushed["Wellbeing"].Value);
        service.WaitUntil(() => cloud.DeviceToCloud().Any(message => (string?)message["name"] == "com.valnenex.lens.command.c10" && (string?)message["frameId"] == "frame-2"));
    }

    [Fact]
    public void ACloudDiagnosticProbesTheCloudEndpointsAndEnds()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        using var client = Connect(service);
        var ended = new Received<CloudDiagnosticEnd>(client);

        client.Send(new CloudDiagnosticStart());

        ended.Next(service);
        // the probe is over HTTPS, which the stand-in does not speak: the device endpoint is reported with its failure
        Assert.Contains($"Diagnostic result for https://127.0.0.1:{cloud.Port}/ (host: 127.0.0.1)", service.Output);
        Assert.Contains($"Error probing endpoint https://127.0.0.1:{cloud.Port}/", service.Output);
    }

    [Fact]
    public void AnInjectedUploadDiagnosticsUploadsTheClientsLogsToTheCloud()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        using var client = Connect(service);
        // The handler is registered before the upload is injected. It answers PrepareLogs by
        // writing a file in the requested directory and replying with the same RequestId.
        client.RegisterMessageHandler<PrepareLogs>(request =>
        {
            var logs = Path.Combine(request.DirectoryPath, "client-logs.zip");
            File.WriteAllText(logs, "the client's logs");
            client.Send(new LogsPrepared { RequestId = request.RequestId, FilePath = logs });
        });
        client.Send(new RegisterEndUserApplication { JWT = cloud.UserJwt(), TenantId = "tenant-1" });
        service.WaitUntil(() => Telemetry(cloud).Contains("DeviceInfo.primaryDeviceInfo"));

        cloud.Inject("""{ "type": "request", "name": "UPLOAD_DIAGNOSTICS", "frameId": "frame-3", "payload": {} }""");

        // The upload must carry exactly the client's file and be reported with isSuccess true. The
        // request must then get its response.
        service.WaitUntil(() => cloud.Received("file-notification").Any(), 60);
        var blob = (string)cloud.Received("blob").Single()["target"]!;
        Assert.Equal("the client's logs", File.ReadAllText(Path.Combine(cloud.StorePath, "uploads", blob)));
        Assert.Contains("\"isSuccess\":true", (string)cloud.Received("file-notification").Single()["body"]!);
        service.WaitUntil(() => cloud.DeviceToCloud().Any(message => (string?)message["frameId"] == "frame-3" && (string?)message["type"] == "response"));
    }

    [Fact]
    public void AGoogleAnalyticsEventWhosePostFailsLeavesTheServiceRunning()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings(new() { ["GAnalytics__Enabled"] = "true", ["GAnalytics__MeasurementId"] = "G-STANDIN" }));
        using var client = Connect(service);
        var sent = new Received<GAnalyticsSent>(client);
        // The parameters hold a client id and one app_open event.
        var parameters = ImmutableDictionary<string, object>.Empty.Add("client_id", "client-1").Add("events", new[] { new { name = "app_open" } });

        client.Send(new GAnalyticsSent { Name = "app_open", Parameters = parameters });

        Assert.Equal("app_open", sent.Next(service).Name);
        // The analytics key is fetched over GraphQL before the post. The post's failure is logged.
        Assert.Contains(cloud.Received("graphql"), request => ((string)request["body"]!).Contains("ANALYTICS_KEY"));
        Assert.Contains("error sending Google Analytics event: app_open", service.Output);
        // A further send while still connected shows the failure did not end the service.
        client.Send(new GetSoftphonesList());
        Assert.True(client.IsConnected);
    }

    [Fact]
    public void PendingInvitationsAreListedAndAnAcceptAndADeclineReachTheCloud()
    {
        using var cloud = new LensCloudProcess();
        // Debug logging for AuthProvider makes the "Published credentials Update" line show up,
        // and the wait below relies on it.
        using var service = new ServiceProcess(settings: cloud.Settings(new() { ["Serilog__MinimumLevel__Override__AuthProvider"] = "Debug" }));
        using var client = Connect(service);
        var pending = new Received<TenantAccessorPendingInvitationsResponse>(client);
        var answers = new Received<TenantAccessorInvitationUserResponse>(client);
        client.Send(new SetCurrentUserCredentials { TenantId = "tenant-1", JwtToken = cloud.UserJwt() });
        service.WaitUntil(() => service.Output.Contains("Published credentials Update"));
        Thread.Sleep(500);

        client.Send(new GetTenantAccessorPendingInvitations());
        Assert.Equal(["invite-1", "invite-2"], pending.Next(service).PendingInvitations!.Select(invitation => invitation.Id));

        client.Send(new TenantAccesorUserAcceptInvitation { Id = "invite-1" });
        client.Send(new TenantAccesorUserDeclineInvitation { Id = "invite-2" });
        // Index 1 waits for the second answer, so both the accept and the decline have been
        // handled.
        answers.Next(service, 1);
        var operations = cloud.Received("graphql").Select(request => (string)request["target"]!).ToList();
        // Each operation must have reached the cloud exactly once.
        Assert.Single(operations, "acceptUserInvite");
        Assert.Single(operations, "rejectUserInvite");
    }

    [Fact]
    public void TheCallUsageOfTheTenantIsReturned()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        using var client = Connect(service);
        var usage = new Received<CallUsage>(client);

        client.Send(new GetCallUsage { TenantId = "tenant-1", JwtToken = cloud.UserJwt() });

        var callUsage = usage.Next(service);
        Assert.True(callUsage.IsSuccess);
        Assert.Equal(["Zoom", "Microsoft Teams"], callUsage.CallDurationByApp.Select(app => app.AppName));
        // 5400 seconds is 90 minutes for the first entry.
        Assert.Equal(5400, callUsage.CallDurationByApp[0].TotalSeconds);
    }

    [Fact]
    public void WithTheCloudStoppedTheServiceReportsItUnavailableAndKeepsServingTheSocket()
    {
        using var cloud = new LensCloudProcess();
        // The cloud is stopped before the service starts, so the service comes up without it.
        cloud.Stop();
        using var service = new ServiceProcess(settings: cloud.Settings());
        service.WaitUntil(() => service.Output.Contains("cloud available: False"));
        using var client = service.Connect();
        var systemInformation = new Received<LensServiceApi.Messages.SystemInformation>(client);
        service.WaitUntil(() => client.IsConnected);
        client.Send(new RegisterClient { Name = "Test client" });
        Assert.NotEmpty(systemInformation.Next(service).SystemName);
    }

    [Fact]
    public void TheProductImagesTheCloudNamesForTheHeadsetAreDownloadedAndListed()
    {
        using var cloud = new LensCloudProcess();
        using var service = new ServiceProcess(settings: cloud.Settings());
        var image = Path.Combine(service.ProgramDataPath, "device-images", "c054.svg");

        // Both the downloaded file and the database's product image list naming its path must be
        // present. The file must match the repository copy.
        service.WaitUntil(() => File.Exists(image) && service.Database.Read("DeviceProductImages") is string list && list.Contains(image));
        Assert.Equal(File.ReadAllText(Path.Combine(ServiceProcess.RepositoryRoot, "stubs/LensCloud/data/files/c054.svg")), File.ReadAllText(image));
    }

    private static JsonSocketClient Connect(ServiceProcess service)
    {
        var client = service.Connect();
        // Waits for the connection before registering, so the RegisterClient message is not sent
        // too early.
        service.WaitUntil(() => client.IsConnected);
        client.Send(new RegisterClient { Name = "Test client" });
        return client;
    }

    /// <summary>
    /// Lists the eventType of each device-to-cloud message, with null where a message has none.
    /// </summary>
    private static List<string?> Telemetry(LensCloudProcess cloud) =>
        cloud.DeviceToCloud().Select(message => (string?)message["payload"]?["value"]?["eventType"]).ToList();
}
