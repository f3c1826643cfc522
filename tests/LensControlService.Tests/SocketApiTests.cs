/*
 * Exercises the socket API against a real service in three ways: through JsonSocketClient, over a
 * raw TCP connection to see the wire format and encryption, and by shutting down through standard
 * input. On the raw connection each message is UTF-8 JSON followed by a 0x01 byte, which Write
 * adds and ReadMessage strips.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;

namespace LensControlService.Tests;

/// <summary>A message type the service does not know.</summary>
public record UnknownTestMessage : LensClientApiMessage;

public class SocketApiTests
{
    [Fact]
    public void ClientRegistersItsSoftphonesAndUnknownMessagesAreIgnored()
    {
        using var service = new ServiceProcess();
        using var client = service.Connect();
        // Created before anything is sent, because a Received sees only later messages.
        var registered = new Received<ClientRegistered>(client);
        var softphonesLists = new Received<SoftphonesList>(client);
        service.WaitUntil(() => client.IsConnected);

        client.Send(new RegisterClient { Name = "Test client" });
        Assert.False(registered.Next(service).UseEncryption);
        var registration = new RegisterSoftphones();
        registration.Softphones.Add(new RegisterSoftphonesEntry { Id = "1f0c5d8e-0000-4000-8000-000000000001", DisplayName = "Zoom" });
        client.Send(registration);
        client.Send(new UnknownTestMessage());
        client.Send(new GetSoftphonesList());

        // Looks at the newest list each time, so lists answered before the registration took
        // effect are passed over until one holds exactly the one softphone.
        service.WaitUntil(() => softphonesLists.Count > 0 && softphonesLists.Next(service, softphonesLists.Count - 1).Softphones.Count == 1);
        Assert.Equal("Zoom", softphonesLists.Next(service, softphonesLists.Count - 1).Softphones[0].DisplayName);
        Assert.True(client.IsConnected);
        // The unknown message must be logged by its type name, and the connection stays open.
        service.WaitUntil(() => service.Output.Contains("UnknownTestMessage"));

        // the device list answers once the device library (its stand-in) has enumerated the simulated devices
        var deviceLists = new Received<DeviceList>(client);
        service.WaitUntil(() =>
        {
            // Sent again on every poll, because earlier answers may list fewer devices.
            client.Send(new GetDeviceList());
            return deviceLists.Count > 0 && deviceLists.Next(service, deviceLists.Count - 1).Devices.Count == 2;
        });
    }

    [Fact]
    public void WithEncryptionTheRepliesComeEncryptedForTheClientsKey()
    {
        using var service = new ServiceProcess();
        using var clientKey = RSA.Create(2048);
        // Bypasses JsonSocketClient and connects directly to the port the service saved.
        using var tcp = new TcpClient("127.0.0.1", service.Port);
        var stream = tcp.GetStream();
        var register = new RegisterClient { Name = "Encrypted client", UseEncryption = true, PublicKey = Convert.ToBase64String(clientKey.ExportRSAPublicKey()) };
        Write(stream, JsonSerializer.Serialize(register, DefaultJsonOptions.Serialize));

        // device pushes the client subscribed to may come before the (plain) registration reply
        string registered;
        // Messages that come before ClientRegistered are read and dropped.
        do
        {
            registered = ReadMessage(stream);
        }
        while (!registered.Contains("\"ClientRegistered\""));
        var clientRegistered = JsonSerializer.Deserialize<ClientRegistered>(registered, DefaultJsonOptions.Deserialize)!;
        Assert.True(clientRegistered.UseEncryption);
        Assert.False(string.IsNullOrEmpty(clientRegistered.PublicKey));

        Write(stream, JsonSerializer.Serialize(new GetSoftphonesList(), DefaultJsonOptions.Serialize));
        string reply;
        do
        {
            reply = ReadMessage(stream);
            // Once registered with encryption, every message must be an encrypted envelope,
            // checked here by its first key. A plain message fails at this point.
            Assert.StartsWith("{\"d\"", reply);
            // Opened with the private half of the key sent at registration.
            reply = EncryptionService.Decrypt(JsonSerializer.Deserialize<EncryptedMessage>(reply, DefaultJsonOptions.Deserialize)!, clientKey);
        }
        while (!reply.Contains("\"SoftphonesList\""));
    }

    [Fact]
    public void ShutdownOnStandardInputStopsTheServiceGracefully()
    {
        using var service = new ServiceProcess();

        Assert.Equal(0, service.Shutdown());
        Assert.Contains("Exited gracefully", service.Output);
        Assert.Contains("Configuration flavor: Lens Desktop", service.Output);
    }

    private static void Write(NetworkStream stream, string json)
    {
        stream.Write(Encoding.UTF8.GetBytes(json));
        stream.WriteByte(0x01);
    }

    private static string ReadMessage(NetworkStream stream)
    {
        var bytes = new List<byte>();
        int next;
        // Stops at the 0x01 delimiter or at end of stream (-1) and returns what came before,
        // possibly empty. UTF-8 never uses 0x01 inside a multi-byte character, so the delimiter
        // cannot appear mid-character.
        while ((next = stream.ReadByte()) is not (0x01 or -1))
        {
            bytes.Add((byte)next);
        }
        // Decoded in one piece, so a character spread over several bytes stays whole.
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
