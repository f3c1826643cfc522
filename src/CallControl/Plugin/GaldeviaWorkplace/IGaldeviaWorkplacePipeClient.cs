/*
 * Contract for a pipe client that exchanges strings and reports connection changes through
 * OnPipeConnected.
 */
namespace CallControl.Plugin.GaldeviaWorkplace;

public interface IGaldeviaWorkplacePipeClient : IDisposable
{
  event Action<bool>? OnPipeConnected;
  event Action<string>? OnMessageReceived;
  void Start();
  void Stop();
  bool SendMessage(string jsonMessage);
}
