/*
 * Connects as a client to a named pipe on the local machine served by the LegacyHost. It reads
 * fixed-size binary event records, raises each one through OnLegacyHostEvent, and writes binary
 * command records back. Start launches a loop on the thread pool. On each pass the loop builds a
 * new pipe stream, waits for the server, and reads until the server disconnects, a read fails or
 * the shared token is cancelled. After a disconnect or failure it starts over. Stop cancels that
 * token, blocks until the loop ends and disposes the pipe. SendMessage writes on the caller's
 * thread to whichever stream the loop currently holds.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.GaldeviaOneXAgent;

public interface IGaldeviaOneXAgentLegacyHostPipeClient : IDisposable
{
  event Action<GaldeviaOneXAgentEvent> OnLegacyHostEvent;
  void Start();
  void Stop();
  void SendMessage(GaldeviaOneXAgentCommand message);
}

public class GaldeviaOneXAgentLegacyHostPipeClient(ILogger<GaldeviaOneXAgentLegacyHostPipeClient> logger) : IGaldeviaOneXAgentLegacyHostPipeClient
{
  /// <summary>
  /// Shared by Start, Stop and the loop. A cancelled source cannot be reused, so Start replaces it
  /// before a restart.
  /// </summary>
  private CancellationTokenSource _cts = new();
  /// <summary>
  /// Guards only the check-and-launch in Start. Stop and SendMessage do not take it.
  /// </summary>
  private object _clientTaskLock = new();
  /// <summary>
  /// The stream owned by the current connection attempt. It is replaced on every pass of the loop
  /// and read from other threads by SendMessage.
  /// </summary>
  private NamedPipeClientStream? _pipeLegacyHostClient;
  private Task? _clientTask;
  /// <summary>
  /// 0 until the first Dispose and 1 afterwards. Interlocked.Exchange lets exactly one caller run
  /// the cleanup.
  /// </summary>
  private int disposed = 0;

  public event Action<GaldeviaOneXAgentEvent>? OnGaldeviaOneXAgentLegacyHostEvent;

  public event Action<GaldeviaOneXAgentEvent>? OnLegacyHostEvent;

  private const string
    LegacyHostPipeName = "lens_cc_app_galdevia_one_x_agent_pipe";

  private const PipeDirection
    LegacyHostPipeDirection = PipeDirection.InOut;

  /// <summary>
  /// CurrentUserOnly lets the client connect only to a pipe created by the same user. Asynchronous
  /// enables the awaited ConnectAsync and ReadExactlyAsync calls.
  /// </summary>
  private static readonly PipeOptions
    LegacyHostPipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;

  public void Start()
  {
    lock (_clientTaskLock)
    {
      // _clientTask is cleared only by Stop, so a second Start before a Stop just logs and
      // returns.
      if (_clientTask != null)
      {
        logger.LogWarning("GaldeviaOneXAgentLegacyHostPipeClient is already running");
        return;
      }

      if (_cts.IsCancellationRequested)
      {
        _cts.Dispose();
        _cts = new CancellationTokenSource();
      }

      _clientTask = Task.Run(RunClientAsync);
    }
  }

  public void Stop()
  {
    try
    {
      _cts.Cancel();
      // Blocks until RunClientAsync returns. The loop handles its own exceptions, so this normally
      // ends without throwing.
      _clientTask?.Wait();
      _clientTask = null;

      _pipeLegacyHostClient?.Dispose();
      _pipeLegacyHostClient = null;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error occurred while stopping GaldeviaOneXAgentLegacyHostPipeClient");
    }
  }

  public void Dispose()
  {
    bool wasDisposed = Interlocked.Exchange(ref disposed, 1) == 1;

    if (wasDisposed)
    {
      return;
    }

    Stop();
    _cts.Dispose();
  }


  private async Task RunClientAsync()
  {
    // Captured once, so a token source created by a later Start does not affect this run.
    var cancellationToken = _cts.Token;

    try
    {
      while (!cancellationToken.IsCancellationRequested)
      {
        try
        {
          InitializeLegacyHostPipeClient();
          logger.LogInformation("GaldeviaOneXAgentLegacyHostPipeClient is waiting for LegacyHost to connect...");
          // Has no timeout. It waits until the server accepts or the token is cancelled.
          await _pipeLegacyHostClient!.ConnectAsync(cancellationToken);

          logger.LogInformation("LegacyHost is connected");
          // Returns when the server disconnects or a read fails. The while loop then builds a
          // fresh stream and waits again.
          await HandleLegacyHostServerAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
          logger.LogInformation("GaldeviaOneXAgentLegacyHostPipeClient loop is stopped");
          break;
        }
        catch (Exception ex)
        {
          logger.LogError(ex, "Error occurred in GaldeviaOneXAgentLegacyHostPipeClient loop");
        }
      }
    }
    catch (Exception exInner)
    {
      logger.LogError(exInner, "Error occurred in GaldeviaOneXAgentLegacyHostPipeClient loop");
    }
    finally
    {
      // Runs however the loop ends, so no stream outlives the background task.
      _pipeLegacyHostClient?.Dispose();
      _pipeLegacyHostClient = null;
    }
  }

  private async Task HandleLegacyHostServerAsync(CancellationToken ct)
  {
    try
    {
      // Each pass reads exactly one record and raises it before reading the next.
      while (_pipeLegacyHostClient?.IsConnected == true && !ct.IsCancellationRequested)
      {
        // The record is the marshalled size of the struct: a 4-byte enum plus a 2-byte ushort,
        // padded to 8 bytes.
        var payloadSize = System.Runtime.InteropServices.Marshal.SizeOf<GaldeviaOneXAgentEvent>();
        var galdeviaOneXAgentEventBytes = new byte[payloadSize];

        // Throws EndOfStreamException if the stream ends before the buffer is full. That is how a
        // server disconnect shows up.
        await _pipeLegacyHostClient.ReadExactlyAsync(
          galdeviaOneXAgentEventBytes,
          0,
          payloadSize,
          ct);

        var galdeviaOneXAgentEvent = GaldeviaOneXAgentUtils.DeserializeGaldeviaOneXAgentEvent(galdeviaOneXAgentEventBytes);
        // Handlers run synchronously on this background thread and hold up the next read. An
        // exception from a handler is caught below and ends this connection.
        OnLegacyHostEvent?.Invoke(galdeviaOneXAgentEvent);
      }
    }
    catch (EndOfStreamException)
    {
      logger.LogInformation("LegacyHost disconnected");
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error occurred while handling LegacyHost");
    }
  }

  private void InitializeLegacyHostPipeClient()
  {
    logger.LogInformation("Initializing LegacyHost pipe client...");

    // Disposes the previous attempt's stream before building the new one.
    _pipeLegacyHostClient?.Dispose();
    _pipeLegacyHostClient = null;

    // "." names the local machine.
    _pipeLegacyHostClient = new NamedPipeClientStream(
      ".",
      LegacyHostPipeName,
      LegacyHostPipeDirection,
      LegacyHostPipeOptions
    );
  }

  /// <summary>
  /// An explicit interface implementation, so it can only be called through
  /// IGaldeviaOneXAgentLegacyHostPipeClient.
  /// </summary>
  void IGaldeviaOneXAgentLegacyHostPipeClient.SendMessage(GaldeviaOneXAgentCommand command)
  {
    try
    {
      // Commands sent while there is no connected stream are dropped without a log entry.
      if (_pipeLegacyHostClient is not
          {
            IsConnected: true
          })
      {
        return;
      }

      var bytes = GaldeviaOneXAgentUtils.SerializeGaldeviaOneXAgentCommand(command);

      if (bytes.Length == 0)
      {
        logger.LogWarning("Serialized Galdevia One-X Agent command is empty - skip sending to LegacyHost");
        return;
      }

      // A synchronous write on the caller's thread to the same InOut stream the loop reads
      // asynchronously.
      _pipeLegacyHostClient.Write(bytes, 0, bytes.Length);
      _pipeLegacyHostClient.Flush();
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error occurred while sending GaldeviaOneXAgent message to LegacyHost");
    }
  }
}
