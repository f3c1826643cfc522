using ClockworkDisplayServer;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LensDisplayManager.Tests;

/// <summary>
/// The built LensDisplayManager.exe, started as the README says (xvfb-run -a mono) on a terminal (script gives it
/// a pseudo-terminal, where Mono's Ctrl+C handling works) with its own simulated monitor, connected to the
/// ClockworkDisplayServer stand-in and initialised (INIT).
/// </summary>
public sealed class DisplayManagerProcess : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public DisplayServer Server { get; } = new();
    /// <summary>
    /// A fresh GUID-named state file per process, so no run starts from another run's monitor
    /// state.
    /// </summary>
    public string StatePath { get; } = Path.Combine(Path.GetTempPath(), $"hp-display-simulation-{Guid.NewGuid():N}.json");
    public JsonObject Ready { get; }
    public JsonObject Attach { get; }
    public string DeviceId => (string)Attach["Device"]!["DeviceId"]!;

    public DisplayManagerProcess()
    {
        // The program's path is taken from the assembly metadata entry "LensDisplayManagerExe".
        // Single throws if that entry is missing.
        var exe = typeof(DisplayManagerProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "LensDisplayManagerExe").Value!;
        // script's -e makes it exit with the program's own exit code, which the Ctrl+C test
        // checks. The typescript file goes to /dev/null.
        var start = new ProcessStartInfo("script", ["-qfec", $"xvfb-run -a mono '{Path.GetFullPath(exe)}'", "/dev/null"])
        {
            WorkingDirectory = Path.GetDirectoryName(exe),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The simulated monitor keeps its state in StatePath. The tests write their
        // ".devicechange" trigger file next to it.
        start.Environment["HP_DISPLAY_SIMULATION"] = StatePath;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // The connection gets 60 s, twice Timeout, because that wait also covers xvfb-run and mono
        // starting.
        Server.WaitForConnection(TimeSpan.FromSeconds(60));
        Server.Send(new JsonObject { ["Command"] = "INIT" });
        // READY is expected before ATTACH. A WaitFor that returns null here is turned into a
        // failure that includes the output so far.
        Ready = Server.WaitFor(m => (string?)m["Command"] == "READY", Timeout) ?? throw new TimeoutException("No READY\n" + Output);
        Attach = Server.WaitFor(m => (string?)m["Command"] == "ATTACH", Timeout) ?? throw new TimeoutException("No ATTACH\n" + Output);
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public JsonObject DeviceRequest(string method, string? resourceId = null, JsonObject? parameters = null) =>
        Server.Request(new JsonObject
        {
            ["Command"] = "DEVICE_REQUEST",
            ["Method"] = method,
            ["DeviceId"] = DeviceId,
            ["ResourceId"] = resourceId,
            ["Params"] = parameters,
        }, Timeout);

    /// <summary>
    /// Ctrl+C for the program: SIGINT to mono alone, as when the X server runs apart from the terminal's job
    /// (xvfb-run's Xvfb would take the terminal's SIGINT too and cut the program off its display).
    /// </summary>
    public bool Interrupt(TimeSpan timeout)
    {
        // The process list is searched depth first for the first descendant whose /proc comm
        // starts with "mono". First throws if there is none.
        var mono = Descendants(_process.Id).First(pid => File.ReadAllText($"/proc/{pid}/comm").StartsWith("mono"));
        Process.Start("kill", ["-INT", mono.ToString()])!.WaitForExit();
        return _process.WaitForExit(timeout);
    }

    /// <summary>
    /// Each child comes before its own descendants. Only the listed children of the main thread are
    /// followed.
    /// </summary>
    private static IEnumerable<int> Descendants(int pid) =>
        File.ReadAllText($"/proc/{pid}/task/{pid}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(int.Parse).SelectMany(child => Descendants(child).Prepend(child));

    public int ExitCode => _process.ExitCode;

    public void Dispose()
    {
        // Ctrl+C is tried first, for up to 15 s. The tree is killed only if the process is still
        // running after that.
        if (!_process.HasExited && !Interrupt(TimeSpan.FromSeconds(15)))
        {
            _process.Kill(entireProcessTree: true);
        }
        Server.Dispose();
        File.Delete(StatePath);
    }
}
