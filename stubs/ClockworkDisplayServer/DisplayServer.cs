// Stand-in for the ClockworkDisplayServer pipe server (the host that LensDisplayManager connects to, not in this
// repository): the server end of the "ClockworkDisplayServer" named pipe, speaking the display manager's framing
// (a little-endian int32 length, then UTF-8 JSON). It keeps every message the display manager sends.
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace ClockworkDisplayServer;

public sealed class DisplayServer : IDisposable
{
    public const string PipeName = "ClockworkDisplayServer";

    private readonly NamedPipeServerStream _pipe = new(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    private readonly List<JsonObject> _received = [];
    private readonly HashSet<int> _returned = [];
    private int _nextRequestId;

    /// <summary>Raised on the reading thread for every message the display manager sends.</summary>
    public event Action<string>? MessageReceived;

    public void WaitForConnection(TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        _pipe.WaitForConnectionAsync(cancel.Token).GetAwaiter().GetResult();
        new Thread(ReadMessages) { IsBackground = true, Name = "DisplayServerReader" }.Start();
    }

    /// <summary>Sends a request; a request without RequestId gets the next number.</summary>
    public JsonObject Send(JsonObject request)
    {
        request["RequestId"] ??= (++_nextRequestId).ToString();
        var body = Encoding.UTF8.GetBytes(request.ToJsonString());
        lock (_pipe)
        {
            _pipe.Write(BitConverter.GetBytes(body.Length));
            _pipe.Write(body);
            _pipe.Flush();
        }
        return request;
    }

    /// <summary>Sends a request and waits for the reply that carries its RequestId.</summary>
    public JsonObject Request(JsonObject request, TimeSpan timeout)
    {
        var id = (string?)Send(request)["RequestId"];
        return WaitFor(m => (string?)m["RequestId"] == id, timeout)
            ?? throw new TimeoutException($"No reply to {request.ToJsonString()}");
    }

    /// <summary>The number of messages received so far.</summary>
    public int ReceivedCount
    {
        get { lock (_received) return _received.Count; }
    }

    /// <summary>Waits for the first matching message, from the given count on, that was not returned here before.</summary>
    public JsonObject? WaitFor(Func<JsonObject, bool> match, TimeSpan timeout, int from = 0)
    {
        var deadline = DateTime.UtcNow + timeout;
        lock (_received)
        {
            while (true)
            {
                for (var i = from; i < _received.Count; i++)
                {
                    if (!_returned.Contains(i) && match(_received[i]))
                    {
                        _returned.Add(i);
                        return _received[i];
                    }
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(_received, left))
                {
                    return null;
                }
            }
        }
    }

    private void ReadMessages()
    {
        var length = new byte[4];
        try
        {
            while (true)
            {
                _pipe.ReadExactly(length);
                var body = new byte[BitConverter.ToInt32(length)];
                _pipe.ReadExactly(body);
                var text = Encoding.UTF8.GetString(body);
                MessageReceived?.Invoke(text);
                if (JsonNode.Parse(text) is JsonObject message)
                {
                    lock (_received)
                    {
                        _received.Add(message);
                        Monitor.PulseAll(_received);
                    }
                }
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException)
        {
            MessageReceived?.Invoke("(display manager disconnected)");
        }
    }

    public void Dispose() => _pipe.Dispose();
}
