/*
 * Runs the built Lens Control Service as a child process for end-to-end tests. Each instance has
 * its own program data folder. PATH and LD_PRELOAD point at the tools and libraries under
 * stubs/MacOS, and any settings passed in are added as environment variables. The constructor
 * blocks until the service has saved its socket port in the program data database, so Port and
 * Connect work as soon as it returns. Standard output and error go into one buffer that WaitUntil,
 * Shutdown and the tests read. A Received<T> must be made on a client before the messages it
 * should see are sent.
 */
using System.Diagnostics;
using System.Text;
using LensControlService.Database;
using LensControlService.Interfaces.Configuration;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace LensControlService.Tests;

/// <summary>The Lens Control Service started as its README says, with its own program data folder.</summary>
public sealed class ServiceProcess : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();
    /// <summary>
    /// True only when the constructor made the folder. Dispose deletes the folder only then, so a
    /// folder handed in for a restart is left to the instance that created it.
    /// </summary>
    private readonly bool ownsProgramData;

    /// <param name="programDataPath">The program data folder of an earlier run, to start again with its data.</param>
    /// <param name="settings">Settings given to the service as environment variables, e.g. "Proxy__ProxyServer".</param>
    public ServiceProcess(string? programDataPath = null, Dictionary<string, string>? settings = null)
    {
        ownsProgramData = programDataPath == null;
        ProgramDataPath = programDataPath ?? Directory.CreateTempSubdirectory("lcs-test-").FullName;
        var start = new ProcessStartInfo(Path.Combine(ServiceFolder, "LensControlService"), ["--environment", "Development"])
        {
            WorkingDirectory = ServiceFolder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["LCS_TEST_PROGRAMDATA_PATH"] = ProgramDataPath;
        start.Environment["POLYBUS_STATE_FILE"] = Path.Combine(ProgramDataPath, "PolyBus.state.json");
        // Copied only when absent, so a service started again on an earlier folder keeps the state
        // file its first run left.
        if (!File.Exists(start.Environment["POLYBUS_STATE_FILE"]))
        {
            File.Copy(Path.Combine(RepositoryRoot, "stubs/PolyBus/PolyBus.state.json"), start.Environment["POLYBUS_STATE_FILE"]!);
        }
        // Prepended with the Unix ':' separator, so tools in stubs/MacOS/tools are found before
        // system tools of the same name.
        start.Environment["PATH"] = Path.Combine(RepositoryRoot, "stubs/MacOS/tools") + ":" + start.Environment["PATH"];
        // Settings are applied after the fixed entries and can replace them, except LD_PRELOAD,
        // which is set afterwards.
        foreach (var setting in settings ?? [])
        {
            start.Environment[setting.Key] = setting.Value;
        }
        start.Environment["LD_PRELOAD"] = string.Join(' ', Path.Combine(RepositoryRoot, "stubs/MacOS/bin/libCoreFoundation.so"), Path.Combine(RepositoryRoot, "stubs/MacOS/bin/libIOKit.so"));
        process = Process.Start(start)!;
        // The handlers run on other threads, so every access to the buffer takes its lock. The
        // null Data sent at end of stream adds an empty line.
        process.OutputDataReceived += (_, line) => { lock (output) { output.AppendLine(line.Data); } };
        process.ErrorDataReceived += (_, line) => { lock (output) { output.AppendLine(line.Data); } };
        // Reading starts only after both handlers are attached. Without draining, a full pipe
        // could stall the service.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Opened on the same "Lens Control Service" folder the service writes to, so the port and
        // device id it saves can be read here.
        Database = new ProgramDataDatabase(
            NullLogger<ProgramDataDatabase>.Instance,
            Options.Create(new ConstantsOptions { ServiceProgramDataPath = Path.Combine(ProgramDataPath, "Lens Control Service") }),
            new FileSystem(),
            Options.Create(new ProgramDataDatabaseOptions()));
        int port = 0;
        // Retries until the saved value parses as an integer. A missing entry or an IOException
        // just means another try.
        WaitUntil(() => int.TryParse(Database.Read("SocketPortNumber"), out port));
        Port = port;
    }

    /// <summary>The repository, five folders above tests/LensControlService.Tests/bin/Configuration/net10.0.</summary>
    public static string RepositoryRoot { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>The service's own output folder, built in the same configuration as the tests.</summary>
    public static string ServiceFolder { get; } = Path.Combine(RepositoryRoot, "projects/LensControlService/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");

    public string ProgramDataPath { get; }

    public ProgramDataDatabase Database { get; }

    public int Port { get; }

    public string Output { get { lock (output) { return output.ToString(); } } }

    /// <summary>Sends a signal to the service, e.g. USR1 or USR2 for the macOS power messages of the IOKit stand-in.</summary>
    public void Signal(string name) => Process.Start("kill", ["-" + name, process.Id.ToString()])!.WaitForExit();

    public int Shutdown()
    {
        process.StandardInput.WriteLine("shutdown");
        process.StandardInput.Flush();
        if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
        {
            throw new TimeoutException("The service did not stop:\n" + Output);
        }
        // The parameterless wait also lets the asynchronous output handlers finish, so Output
        // holds the service's last lines.
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>A client of the service as the client programs make one.</summary>
    public JsonSocketClient Connect()
    {
        var client = new JsonSocketClient(NullLogger<JsonSocketClient>.Instance, Database);
        // Start does not mean connected, so callers wait for IsConnected before sending.
        client.Start();
        return client;
    }

    /// <summary>
    /// Polls every 100 ms, about 300 times for the default 30 seconds. It fails early, with the
    /// output, if the service has exited.
    /// </summary>
    public void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            try
            {
                if (condition())
                {
                    return;
                }
            }
            catch (IOException)
            {
            }
            // Checked after the condition, so a condition met just before the exit still succeeds.
            if (process.HasExited)
            {
                throw new InvalidOperationException("The service exited:\n" + Output);
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("Timed out:\n" + Output);
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(true);
            process.WaitForExit();
        }
        process.Dispose();
        if (ownsProgramData)
        {
            Directory.Delete(ProgramDataPath, true);
        }
    }
}

/// <summary>Collects the messages of one type that a client receives.</summary>
public sealed class Received<T> where T : JsonMessage
{
    private readonly List<T> messages = [];

    /// <summary>
    /// Only messages that arrive after construction are collected.
    /// </summary>
    public Received(JsonSocketClient client) => client.RegisterMessageHandler<T>(message => { lock (messages) { messages.Add(message); } });

    public int Count { get { lock (messages) { return messages.Count; } } }

    /// <summary>
    /// index counts arrivals from zero and nothing is removed. So index 0 always gives the first
    /// message, and Count - 1 the newest received so far.
    /// </summary>
    public T Next(ServiceProcess service, int index = 0)
    {
        service.WaitUntil(() => { lock (messages) { return messages.Count > index; } });
        lock (messages) { return messages[index]; }
    }
}
