// Stand-in for the ClockworkDisplayServer pipe server (the host that LensDisplayManager connects to, not in this
// repository). It waits for LensDisplayManager, sends INIT and GETDEVICELIST, then each DEVICE_REQUEST given as an
// argument or as a line on standard input (JSON; a missing DeviceId means the first listed device), one at a time,
// and prints every reply and event until Ctrl+C.
using ClockworkDisplayServer;
using System.Text.Json.Nodes;

var replyTimeout = TimeSpan.FromSeconds(60);
using var server = new DisplayServer();
server.MessageReceived += message => Console.WriteLine($"<< {message}");

Console.WriteLine($"Waiting for LensDisplayManager on pipe {DisplayServer.PipeName}...");
server.WaitForConnection(Timeout.InfiniteTimeSpan);

Send(new JsonObject { ["Command"] = "INIT" }, "READY");
var devices = Send(new JsonObject { ["Command"] = "GETDEVICELIST" }, null)["Devices"]?.AsArray();
var firstDevice = (string?)devices?.FirstOrDefault()?["DeviceId"];

foreach (var line in args.Concat(ReadLines()))
{
    if (string.IsNullOrWhiteSpace(line))
    {
        continue;
    }
    if (JsonNode.Parse(line) is not JsonObject request)
    {
        Console.WriteLine($"Not a JSON object: {line}");
        continue;
    }
    request["Command"] ??= "DEVICE_REQUEST";
    request["DeviceId"] ??= firstDevice;
    Send(request, null);
}

Console.WriteLine("All requests sent; printing events until Ctrl+C.");
Thread.Sleep(Timeout.Infinite);

JsonObject Send(JsonObject request, string? command)
{
    Console.WriteLine($">> {request.ToJsonString()}");
    if (command == null)
    {
        return server.Request(request, replyTimeout);
    }
    server.Send(request);
    return server.WaitFor(m => (string?)m["Command"] == command, replyTimeout) ?? throw new TimeoutException($"No {command}");
}

static IEnumerable<string> ReadLines()
{
    while (Console.In.ReadLine() is { } line)
    {
        yield return line;
    }
}
