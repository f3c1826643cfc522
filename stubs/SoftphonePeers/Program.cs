// Stand-in for the softphones on the other end of CallControlApp's named pipes. One peer a run:
//   webex      the Webex add-in: client of "lorvofen_webex_pipe" (1168-byte WebexMessage)
//   jabber     the Jabber add-in: client of "plt_jabber_pipe" (JabberMessage)
//   onex       the one-X Agent legacy host: server of "lens_cc_app_galdevia_one_x_agent_pipe" (8-byte event / command)
//   workplace  the Galdevia IX Workplace service: server of "GaldeviaCSDK-<user>" (NUL-terminated JSON)
// Lines on stdin are the softphone's actions; every message the app sends is printed as "<peer> received: ...".
// Like the softphone, the peer carries out what the app asks for (accept, end, reject, mute, hold, resume) and reports
// the new call state back.
//   device <serial> <name>   the softphone selects its audio device (webex, jabber)
//   incoming <callId> [name] a call rings           answered   the call was answered in the softphone
//   mute | unmute            mute changed in the softphone     hold | resume
//   end                      the call ended in the softphone   reject
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using CallControl.Plugin.Jabber;
using CallControl.Plugin.Webex;
using CallControl.Utilities.Pipe.Message;

var peer = args.Length > 0 ? args[0] : "webex";
Stream pipe = peer switch
{
    "webex" => Connect("lorvofen_webex_pipe"),
    "jabber" => Connect("plt_jabber_pipe"),
    "onex" => await Serve("lens_cc_app_galdevia_one_x_agent_pipe"),
    "workplace" => await Serve("GaldeviaCSDK-" + Environment.UserName),
    _ => throw new ArgumentException("peer: webex, jabber, onex or workplace"),
};
Console.WriteLine($"{peer} connected");
var writeLock = new object();
var callId = 1u;
var callIdText = "1";

_ = Task.Run(peer switch
{
    "webex" => ReadStructs<WebexMessage>(m => $"{m.messageType} {m.callState} {m.deviceState} call {m.callId}",
        m => m.messageType == WebexMessageType.CallEvent ? m.callState.ToString() : ""),
    "jabber" => ReadStructs<JabberMessage>(m => $"{m.msgId} {m.state} {m.device} call {m.id}",
        m => m.msgId == MessageType.CallEvent ? m.state.ToString() : ""),
    "onex" => ReadOneX,
    _ => ReadWorkplace,
});

string? line;
while ((line = Console.ReadLine()) != null)
{
    Act(line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries));
}

void Act(string[] words)
{
    if (words.Length == 0)
        return;
    if (words[0] == "incoming" && words.Length > 1)
    {
        callIdText = words[1];
        callId = uint.TryParse(words[1], out var id) ? id : 1;
    }
    var name = words.Length > 2 ? words[2] : "Caller";
    switch (peer)
    {
        case "webex":
            WriteStruct(words[0] == "device"
                ? new WebexMessage(WebexMessageType.DeviceEvent, WebexCallState.DeviceChanged, WebexDeviceState.SetActiveDevice, 0, words[1], name, "", new byte[64], new byte[64])
                : new WebexMessage(WebexMessageType.CallEvent, words[0] switch
                {
                    "incoming" => WebexCallState.IncomingCall, "answered" => WebexCallState.AnsweredCall, "mute" => WebexCallState.MuteOn,
                    "unmute" => WebexCallState.MuteOff, "hold" => WebexCallState.HoldCall, "resume" => WebexCallState.ResumeCall,
                    "reject" => WebexCallState.RejectCall, _ => WebexCallState.TerminateCall,
                }, WebexDeviceState.UnknownDevState, callId, "", name, "5550100", new byte[64], new byte[64]));
            break;
        case "jabber":
            WriteStruct(words[0] == "device"
                ? new JabberMessage(MessageType.DeviceEvent, JabberCallState.DeviceChanged, DeviceState.SetActiveDevice, 0, words[1], name, "", new byte[64], new byte[64], 0)
                : new JabberMessage(MessageType.CallEvent, words[0] switch
                {
                    "incoming" => JabberCallState.IncomingCall, "answered" => JabberCallState.AnsweredCall, "mute" => JabberCallState.MuteOn,
                    "unmute" => JabberCallState.MuteOff, "hold" => JabberCallState.HoldCall, "resume" => JabberCallState.ResumeCall,
                    "reject" => JabberCallState.RejectCall, _ => JabberCallState.TerminateCall,
                }, DeviceState.UnknownDevState, callId, "", name, "5550100", new byte[64], new byte[64], 0));
            break;
        case "onex":
            // GaldeviaOneXAgentEvent { state, eventValue }: AnsweredCall 0, IncomingCall 1, MuteOnCall 2, TerminateCall 4,
            // ResumeCall 6, HoldCall 7, MuteOffCall 8
            var state = words[0] switch { "answered" => 0, "incoming" => 1, "mute" => 2, "resume" => 6, "hold" => 7, "unmute" => 8, _ => 4 };
            var frame = new byte[8];
            BitConverter.GetBytes(state).CopyTo(frame, 0);
            BitConverter.GetBytes((ushort)callId).CopyTo(frame, 4);
            Write(frame);
            break;
        default:
            var callState = words[0] switch { "incoming" => "alerting", "answered" or "unmute" or "resume" => "established", "hold" => "held", _ => "ended" };
            var muted = words[0] == "mute" ? "true" : "false";
            if (words[0] == "mute")
                callState = "established";
            WriteJson(new JsonObject
            {
                ["vnd.galdevia.clientresources.call.UpdatedEvent.v1"] = new JsonObject
                {
                    ["vnd.galdevia.clientresources.Call.v1"] = new JsonObject
                    {
                        ["callId"] = callIdText, ["callState"] = callState, ["muted"] = muted, ["remotePartyName"] = name,
                    },
                },
            });
            break;
    }
}

// The action the softphone takes on the app's request, as named in the stdin commands
void Carry(string request)
{
    var action = request switch
    {
        "AcceptCall" or "AcceptRequest" => "answered", "TerminateCall" or "TerminateRequest" or "RejectCall" => "end",
        "MuteOn" or "MuteOnCall" => "mute", "MuteOff" or "MuteOffCall" => "unmute", "HoldCall" => "hold", "ResumeCall" => "resume",
        _ => null,
    };
    if (action != null)
        Act([action, callIdText]);
}

Stream Connect(string name)
{
    var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
    client.Connect(30000);
    return client;
}

async Task<Stream> Serve(string name)
{
    var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    Console.WriteLine($"{peer} waiting on {name}");
    await server.WaitForConnectionAsync();
    return server;
}

void Write(byte[] bytes)
{
    lock (writeLock)
    {
        pipe.Write(bytes);
        pipe.Flush();
    }
}

void WriteStruct<T>(T message) where T : struct => Write(MessageBinarySerializer<T>.Serialize(message));

void WriteJson(JsonNode message) => Write(Encoding.UTF8.GetBytes(message.ToJsonString() + "\0"));

Func<Task> ReadStructs<T>(Func<T, string> describe, Func<T, string> request) where T : struct => async () =>
{
    var frame = new byte[System.Runtime.InteropServices.Marshal.SizeOf<T>()];
    while (await Read(frame))
    {
        var message = MessageBinarySerializer<T>.Deserialize(frame);
        Console.WriteLine($"{peer} received: {describe(message)}");
        Carry(request(message));
    }
};

async Task ReadOneX()
{
    // GaldeviaOneXAgentCommand { state, callId }: AcceptCall 1, TerminateCall 2, HoldCall 3, ResumeCall 4, MuteOnCall 11,
    // MuteOffCall 12, DeviceConnected 13, DeviceDisconnected 14
    var frame = new byte[8];
    while (await Read(frame))
    {
        var state = BitConverter.ToInt32(frame, 0) switch
        {
            1 => "AcceptCall", 2 => "TerminateCall", 3 => "HoldCall", 4 => "ResumeCall", 11 => "MuteOnCall", 12 => "MuteOffCall",
            13 => "DeviceConnected", 14 => "DeviceDisconnected", var other => other.ToString(),
        };
        Console.WriteLine($"{peer} received: {state} call {BitConverter.ToUInt32(frame, 4)}");
        Carry(state);
    }
}

async Task ReadWorkplace()
{
    var buffer = new byte[4096];
    var text = new StringBuilder();
    int count;
    while ((count = await pipe.ReadAsync(buffer)) > 0)
    {
        text.Append(Encoding.UTF8.GetString(buffer, 0, count));
        var messages = text.ToString().Split('\0');
        text.Clear().Append(messages[^1]);
        foreach (var message in messages[..^1].Where(m => m.Length > 0))
        {
            Console.WriteLine($"{peer} received: {message}");
            if (JsonNode.Parse(message) is not JsonObject request)
                continue;
            if (request.ContainsKey("vnd.galdevia.clientresources.RegisterRequest.v1"))
                WriteJson(new JsonObject { ["vnd.galdevia.clientresources.RegisterResponse.v1"] = new JsonObject() });
            foreach (var (key, data) in request)
            {
                var name = key.Split('.')[^2];
                if (name == "MuteRequest")
                    name = (string?)data?["muted"] == "true" ? "MuteOn" : "MuteOff";
                if (name == "HoldRequest")
                    name = (string?)data?["held"] == "true" ? "HoldCall" : "ResumeCall";
                Carry(name);
            }
        }
    }
}

async Task<bool> Read(byte[] frame)
{
    var read = 0;
    while (read < frame.Length)
    {
        var count = await pipe.ReadAsync(frame.AsMemory(read));
        if (count == 0)
            return false;
        read += count;
    }
    return true;
}

namespace CallControl.Plugins
{
    /// <summary>The namespace the reused Webex and Jabber enum files name in their usings.</summary>
    internal static class PeerNamespace
    {
    }
}
