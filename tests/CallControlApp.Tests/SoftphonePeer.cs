/*
 * Runs the SoftphonePeers program as a separate dotnet process for one named peer. Commands go to
 * it one per line on stdin, and its stdout and stderr are collected into a locked buffer for tests
 * to search. Dispose kills the process if it is still running and waits for it.
 */
using System.Diagnostics;
using System.Text;

namespace CallControlApp.Tests;

/// <summary>The softphone peers stand-in (stubs/SoftphonePeers) playing one softphone's side of the app's pipes.</summary>
public sealed class SoftphonePeer : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();

    public SoftphonePeer(string peer)
    {
        // The program path comes from this assembly's metadata. The peer name is passed as its
        // single argument.
        process = Process.Start(new ProcessStartInfo("dotnet", [AppProcess.Metadata("SoftphonePeers"), peer])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Both streams go into one buffer under one lock, the same lock Output reads under.
        process.OutputDataReceived += (_, line) => { lock (output) { output.AppendLine(line.Data); } };
        process.ErrorDataReceived += (_, line) => { lock (output) { output.AppendLine(line.Data); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) { return output.ToString(); } } }

    public void Do(string action)
    {
        // Flushing right away makes the peer see the command now instead of when the buffer fills.
        process.StandardInput.WriteLine(action);
        process.StandardInput.Flush();
    }

    public void Dispose()
    {
        // Kill throws if the process has already exited, so it is checked first. WaitForExit makes
        // sure it is gone before the next test.
        if (!process.HasExited)
        {
            process.Kill();
        }
        process.WaitForExit();
    }
}
