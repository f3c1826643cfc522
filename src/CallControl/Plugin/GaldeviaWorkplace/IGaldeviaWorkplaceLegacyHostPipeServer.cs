/*
 * Contract for a server that is started and stopped, raises received strings, and reports whether
 * a send succeeded.
 */
namespace CallControl.Plugin.GaldeviaWorkplace;

public interface IGaldeviaWorkplaceLegacyHostPipeServer : IDisposable
{
  event Action<string>? OnMessageReceived;
  void Start();
  void Stop();
  bool SendMessage(string jsonMessage);
}
