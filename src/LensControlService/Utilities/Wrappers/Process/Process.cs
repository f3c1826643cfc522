/*
 * Puts System.Diagnostics.Process behind IProcess, either creating a process with an empty
 * ProcessStartInfo or adopting an existing one. Output and error line events from the inner
 * process are re-raised through this object's events with the original sender. Redirected lines
 * reach those events only after BeginOutputReadLine or BeginErrorReadLine is called. Start
 * launches only when the configured file name passes a character pattern; otherwise it returns
 * false without starting. Close detaches the forwarding handlers after closing the inner process.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;

namespace LensControlService.Utilities.Wrappers.Process;

public class Process : IProcess
{
    /// <summary>
    /// Allows letters, digits, comma, backslash, slash, parentheses, underscore, dot, colon, space
    /// and hyphen. Because of the star, an empty file name also matches.
    /// </summary>
    private const string allowedFileNameCharacters = @"^[a-zA-Z0-9,\\/()_.: -]*$";

    public System.Diagnostics.Process SystemProcess { get; private set; }

    public Process()
    {
        this.SystemProcess = new System.Diagnostics.Process()
        {
            StartInfo = new ProcessStartInfo(),
        };

        this.SystemProcess.OutputDataReceived += this.OnOutputDataReceived;
        this.SystemProcess.ErrorDataReceived += this.OnErrorDataReceived;
    }

    public Process(System.Diagnostics.Process process)
    {
        this.SystemProcess = process;

        this.SystemProcess.OutputDataReceived += this.OnOutputDataReceived;
        this.SystemProcess.ErrorDataReceived += this.OnErrorDataReceived;
    }

    public bool EnableRaisingEvents
    {
        get
        {
            return this.SystemProcess.EnableRaisingEvents;
        }

        set
        {
            this.SystemProcess.EnableRaisingEvents = value;
        }
    }

    public int ExitCode => this.SystemProcess.ExitCode;

    public int PID => this.SystemProcess.Id;

    public nint MainWindowHandle => this.SystemProcess.MainWindowHandle;

    public string MainWindowTitle => this.SystemProcess.MainWindowTitle;

    public string ProcessName => this.SystemProcess.ProcessName;

    public int SessionId => this.SystemProcess.SessionId;

    /// <summary>
    /// Implemented explicitly, so StartInfo is reachable only through an IProcess reference;
    /// callers set FileName there before Start.
    /// </summary>
    ProcessStartInfo IProcess.StartInfo => this.SystemProcess.StartInfo;

    public event DataReceivedEventHandler OutputDataReceived;
    public event DataReceivedEventHandler ErrorDataReceived;

    public void Kill()
    {
        this.SystemProcess.Kill();
    }

    private void OnOutputDataReceived(object e, DataReceivedEventArgs line)
    {
        this.OutputDataReceived?.Invoke(e, line);
    }

    private void OnErrorDataReceived(object e, DataReceivedEventArgs line)
    {
        this.ErrorDataReceived?.Invoke(e, line);
    }

    public void BeginErrorReadLine()
    {
        this.SystemProcess.BeginErrorReadLine();
    }

    public void BeginOutputReadLine()
    {
        this.SystemProcess.BeginOutputReadLine();
    }

    public void Close()
    {
        this.SystemProcess.Close();
        this.SystemProcess.OutputDataReceived -= this.OnOutputDataReceived;
        this.SystemProcess.ErrorDataReceived -= this.OnErrorDataReceived;
    }

    public bool Start()
    {
        // Short-circuits: a failing pattern returns false and never calls Start. Example:
        // "C:\Tools\app.exe" passes the pattern; "app&x.exe" is rejected.
        return Regex.IsMatch(this.SystemProcess.StartInfo.FileName, allowedFileNameCharacters) && this.SystemProcess.Start();
    }

    public async Task WaitForExitAsync()
    {
        await this.SystemProcess.WaitForExitAsync(CancellationToken.None);
    }

    public async Task WaitForExitAsync(CancellationToken cancellationToken)
    {
        await this.SystemProcess.WaitForExitAsync(cancellationToken);
    }

    public void WaitForExit()
    {
        this.SystemProcess.WaitForExit();
    }

    public void Dispose()
    {
        this.SystemProcess?.Dispose();
        GC.SuppressFinalize(this);
    }
}
