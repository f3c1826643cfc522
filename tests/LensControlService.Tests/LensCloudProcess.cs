/*
 * Runs the built Lens cloud program as a child process on a loopback port with its own temporary
 * store. It gives tests the service settings that point at it, the log of what it received, user
 * tokens and a way to queue cloud-to-device commands. Every HTTP call to it blocks on .Result, and
 * Dispose kills the process and deletes the store.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LensControlService.Tests;

/// <summary>The Lens cloud stand-in (stubs/LensCloud) on a free port of 127.0.0.1, and the settings that point the service at it.</summary>
public sealed class LensCloudProcess : IDisposable
{
    /// <summary>
    /// One HttpClient is shared by all instances.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly Process process;

    public LensCloudProcess(int? port = null)
    {
        // A given port is used as is; otherwise a port that is free at this moment.
        Port = port ?? FreePort();
        StorePath = Directory.CreateTempSubdirectory("lenscloud-").FullName;
        // The name of the folder above the test's own output folder picks the matching build
        // folder of the cloud program.
        string program = Path.Combine(ServiceProcess.RepositoryRoot, "stubs/LensCloud/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/LensCloud.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", [program, "--port", Port.ToString(), "--store", StorePath]) { RedirectStandardOutput = true })!;
        // Blocks until the program writes its first line to standard output, so the constructor
        // returns only once the program has started.
        process.StandardOutput.ReadLine();
    }

    public int Port { get; }

    public string StorePath { get; }

    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>The service's settings for a run against this cloud (environment Development).</summary>
    public Dictionary<string, string> Settings(Dictionary<string, string>? more = null)
    {
        // Keys use a double underscore as the section separator, as in environment-variable
        // configuration; the 1-second messaging loop keeps exchanges quick.
        var settings = new Dictionary<string, string>
        {
            ["Lens__DisableCloudConnectivity"] = "false",
            ["Lens__Development__GraphQlEndPoint"] = Url + "/graphql",
            ["Lens__Development__AuthAudience"] = Url,
            ["Lens__Development__LoginSilica"] = Url,
            ["Lens__GlobalDeviceEndpoint"] = $"127.0.0.1:{Port}",
            ["Lens__LensMessagingLoopIntervalInSeconds"] = "1",
            ["TelemetryForwarder__Enabled"] = "true",
            ["TelemetryForwarder__SecondaryEndpoint"] = Url + "/telemetry",
        };
        // Entries in more replace defaults with the same key.
        foreach (var setting in more ?? [])
        {
            settings[setting.Key] = setting.Value;
        }
        return settings;
    }

    /// <summary>What the cloud received, oldest first.</summary>
    public JsonArray Log() => JsonNode.Parse(Http.GetStringAsync(Url + "/stand-in/log").Result)!.AsArray();

    /// <summary>
    /// Keeps only the log entries whose kind field matches.
    /// </summary>
    public IEnumerable<JsonNode> Received(string kind) => Log().Where(entry => (string)entry!["kind"]! == kind)!;

    /// <summary>The device-to-cloud messages, parsed.</summary>
    public IEnumerable<JsonObject> DeviceToCloud() => Received("d2c").Select(entry => JsonNode.Parse((string)entry["body"]!)).OfType<JsonObject>();

    /// <summary>A user's JWT as the sign-in hands it to the client program.</summary>
    public string UserJwt(string clientId = "user-1", string secret = "user-secret-1")
    {
        // A client-credentials token request; by default it uses the user-1 client.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["client_id"] = clientId, ["client_secret"] = secret });
        return (string)JsonNode.Parse(Http.PostAsync(Url + "/oauth/token", form).Result.Content.ReadAsStringAsync().Result)!["access_token"]!;
    }

    /// <summary>Queues a cloud-to-device command for every registered device.</summary>
    public void Inject(string command)
    {
        var response = Http.PostAsync(Url + "/stand-in/c2d", new StringContent(command, Encoding.UTF8, "application/json")).Result;
        // Fails unless the cloud answers 202 Accepted.
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
    }

    public void Stop()
    {
        // Stop can run before Dispose, and this check skips a process that has already ended;
        // Kill(true) ends the whole process tree.
        if (!process.HasExited)
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }

    public void Dispose()
    {
        Stop();
        process.Dispose();
        Directory.Delete(StorePath, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released when the listener is
        // disposed, so the cloud program can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
