/*
 * Runs the built call-control app under mono on its own Xvfb display, next to a running service,
 * and drives it from tests. The constructor starts Xvfb, reads the display number it picks, then
 * starts the app with environment variables pointing at the service's program data and at trigger
 * files in the shared temporary Folder. All app stdout and stderr lines go into one locked buffer.
 * WaitFor polls that buffer, and CloseHiddenWindow reads its exit code. Softphone processes
 * started here are tracked so Dispose can kill them, then the app, then Xvfb.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using LensControlService.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallControlApp.Tests;

/// <summary>
/// The built CallControlApp.exe started as the README says (mono on an Xvfb display) beside a running service, with its
/// own log, stand-in trigger files and softphone process stand-ins in a temporary folder.
/// </summary>
public sealed class AppProcess : IDisposable
{
    /// <summary>
    /// Created once per test run and shared by every AppProcess, so files written here by one test
    /// stay for later ones. Test parallelization is disabled, so no two tests use it at once.
    /// </summary>
    public static readonly string Folder = Directory.CreateTempSubdirectory("callcontrol-test-").FullName;

    private readonly Process xvfb;
    private readonly Process app;
    private readonly StringBuilder output = new();
    private readonly List<Process> softphones = [];

    public AppProcess(ServiceProcess service)
    {
        // With -displayfd 1, Xvfb writes the display number it chose to its stdout once it is
        // ready. Reading that line therefore also waits for the server to come up.
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", ["-displayfd", "1", "-nolisten", "tcp"]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        Display = ":" + xvfb.StandardOutput.ReadLine();
        var exe = Metadata("CallControlAppExe");
        // The working directory is the exe's own folder, so paths the app resolves relative to it
        // land beside the build output.
        var start = new ProcessStartInfo("mono", [exe]) { WorkingDirectory = Path.GetDirectoryName(exe), RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DISPLAY"] = Display;
        // Each variable below names a path inside Folder. Tests write commands into the trigger
        // files and read the logs the app writes next to them.
        start.Environment["LCS_TEST_PROGRAMDATA_PATH"] = service.ProgramDataPath;
        start.Environment["XDG_DATA_HOME"] = Folder;
        start.Environment["CCSDK_HEADSET_TRIGGER"] = Path.Combine(Folder, "headset");
        start.Environment["ZOOM_SDK_TRIGGER"] = Path.Combine(Folder, "zoom");
        start.Environment["BT_HEADSET_TRIGGER"] = Path.Combine(Folder, "bt-headset");
        start.Environment["CALLCONTROL_AUDIO_ENDPOINTS"] = Path.Combine(Folder, "audio-endpoints.txt");
        app = Process.Start(start)!;
        // Data is null when the stream closes; AppendLine(null) then adds only a line break. The
        // lock matches the one in Output, because these handlers run on pool threads.
        app.OutputDataReceived += (_, line) => { lock (output) { output.AppendLine(line.Data); } };
        app.ErrorDataReceived += (_, line) => { lock (output) { output.AppendLine(line.Data); } };
        // Handlers are attached before reading starts, so no early line is missed.
        app.BeginOutputReadLine();
        app.BeginErrorReadLine();
    }

    public string Display { get; }

    /// <summary>
    /// Returns a snapshot of everything captured so far, taken under the same lock the handlers
    /// append under.
    /// </summary>
    public string Output { get { lock (output) { return output.ToString(); } } }

    /// <summary>
    /// Reads an AssemblyMetadata attribute of this test assembly. Single throws if the key is
    /// missing or repeated. The value is made absolute against the current directory.
    /// </summary>
    public static string Metadata(string key) => Path.GetFullPath(typeof(AppProcess).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!);

    /// <summary>Starts a process of the given name, as the softphone's own process would be seen.</summary>
    public Process StartSoftphone(string processName)
    {
        // Copying /bin/sleep under the softphone's name gives a process whose name is what the app
        // looks for. The copy is made only once, because Folder is shared.
        var path = Path.Combine(Folder, processName);
        if (!File.Exists(path))
        {
            File.Copy("/bin/sleep", path);
        }
        // The argument 600 keeps the process alive for ten minutes unless Dispose or the test
        // kills it first.
        var process = Process.Start(path, "600");
        softphones.Add(process);
        return process;
    }

    public void WaitFor(string text, int seconds = 60)
    {
        // Polls Output every 100 ms. It fails as soon as the app has exited, rather than waiting
        // out the full timeout, and the full output goes into the exception.
        var stopwatch = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(seconds) || app.HasExited)
            {
                throw new TimeoutException($"No \"{text}\":\n" + Output);
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>Sends WM_CLOSE to the app's hidden "CCMW" window and returns the app's exit code.</summary>
    public int CloseHiddenWindow()
    {
        // Runs the close-window helper from the repository on the app's display, with the window
        // name as its only argument.
        var close = new ProcessStartInfo(Path.Combine(ServiceProcess.RepositoryRoot, "stubs/CloseWindow/bin/close-window"), ["CCMW"]);
        close.Environment["DISPLAY"] = Display;
        using var closer = Process.Start(close)!;
        closer.WaitForExit();
        Assert.Equal(0, closer.ExitCode);
        // The 30-second wait bounds the test. The parameterless WaitForExit that follows also
        // waits for the redirected output to drain, so Output is complete when the caller checks
        // it.
        if (!app.WaitForExit(TimeSpan.FromSeconds(30)))
        {
            throw new TimeoutException("The app did not exit:\n" + Output);
        }
        app.WaitForExit();
        return app.ExitCode;
    }

    public void Dispose()
    {
        // Softphones go first, then the app and its child processes, then Xvfb. The display is
        // killed last because the app is still attached to it until it exits.
        foreach (var softphone in softphones.Where(p => !p.HasExited))
        {
            softphone.Kill();
        }
        if (!app.HasExited)
        {
            app.Kill(true);
        }
        app.WaitForExit();
        xvfb.Kill();
        xvfb.WaitForExit();
    }
}
