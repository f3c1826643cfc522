/*
 * Declares a process wrapper that also exposes the underlying Process. It provides start info,
 * identity and window properties, the exit code, output and error line events, start, async waits
 * for exit, close and kill. BeginOutputReadLine and BeginErrorReadLine pair with the two
 * DataReceived events.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	public interface IProcess
	{
		public Process SystemProcess { get; }
		ProcessStartInfo StartInfo { get; }
		bool EnableRaisingEvents { get; set; }
		int ExitCode { get; }
		int PID { get; }
		nint MainWindowHandle { get; }
		string MainWindowTitle { get; }
		string ProcessName { get; }
		int SessionId { get; }
		event DataReceivedEventHandler OutputDataReceived;
		event DataReceivedEventHandler ErrorDataReceived;
		bool Start();
		void BeginOutputReadLine();
		void BeginErrorReadLine();
		Task WaitForExitAsync();
		Task WaitForExitAsync(CancellationToken cancellationToken);
		void Close();
		void Kill();
	}
}
