using Microsoft.Azure.Devices.Client;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace LensControlService.LensMessaging;

/// <summary>
/// Lens Cloud message routing service based on a <see cref="IncomingLensMessage.Name"/> property.
/// </summary>
internal class LensMessageRouter
{
    public LensMessageRouter(ILogger<LensMessageRouter> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Registers the handler for a specific message name, which will add support to deserialization of messages with a specific payload. Only one handler per message name is supported.
    /// It will also generate configuration updated notification if needed.
    /// </summary>
    /// <typeparam name="T">Message payload type.</typeparam>
    /// <param name="messageName">Message name defined in a contract.</param>
    /// <param name="handler">Method handling the actual message.</param>
    public void RegisterHandler<T>(string messageName, Func<T, CancellationToken, Task> handler)
    {
        // Registering the same name again replaces the earlier handler, so the last registration
        // wins and Add below never sees a duplicate key.
        if (handlers.ContainsKey(messageName))
        {
            handlers.Remove(messageName);
        }

        // The wrapper receives the whole message bytes, so each handler type is bound from the
        // full message and not just its header.
        handlers.Add(messageName, async (messageBytes, cancellation) =>
        {
            try
            {
                // Any exception, from binding or from the handler itself, lands in the catch below
                // and is logged, so a failing handler does not stop the caller's receive loop.
                T payload = DeserializeMessageBytes<T>(messageBytes);

                await handler(payload, cancellation);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Cannot deserialize Lens Cloud {MessageName} message into ({TypeName})", messageName, typeof(T).Name);
            }
        });
    }

    /// <summary>
    /// Routes incoming Lens message, which needs to have a <see cref="IncomingLensMessage.Name"/> matching an already registered handler.
    /// </summary>
    /// <param name="message">Incoming Lens message.</param>
    /// <param name="cancellation">Cancellation token.</param>
    public async Task Route(Message message, CancellationToken cancellation)
    {
        if (message is null)
        {
            return;
        }

        byte[] messageBytes = message.GetBytes();

        if (logger.IsEnabled(LogLevel.Trace))
        {
            var content = Encoding.UTF8.GetString(messageBytes);
            logger.LogTrace("Received message from Lens: {MessageContent}", content);
        }

        // The header is parsed only to read Name; the same bytes are parsed again into the
        // handler's own type.
        IncomingLensMessage? header = JsonSerializer.Deserialize<IncomingLensMessage>(messageBytes, Utilities.DefaultJsonOptions.DeserializeFromLens);

        // A JSON null literal gives a null header; such messages and nameless ones are dropped
        // with a warning.
        if (header is null || string.IsNullOrWhiteSpace(header.Name))
        {
            logger.LogWarning("Received Lens message with empty name: {Header}", header);
            return;
        }

        if (!handlers.ContainsKey(header.Name))
        {
            logger.LogWarning("No message handler registered for {MessageName}", header.Name);
            return;
        }

        await handlers[header.Name](messageBytes, cancellation);
    }

    private T DeserializeMessageBytes<T>(byte[] messageBytes)
    {
        var result = JsonSerializer.Deserialize<T>(messageBytes, Utilities.DefaultJsonOptions.DeserializeFromLens);

        // Turning a null result into an exception sends it to the wrapper's warning, so handlers
        // never receive null.
        return result is not null ? result : throw new Exception("Deserialization returned null");
    }

    private readonly ILogger<LensMessageRouter> logger;
    /// <summary>
    /// The default comparer is ordinal and case-sensitive, so incoming names must match the
    /// registered names exactly.
    /// </summary>
    private readonly Dictionary<string, Func<byte[], CancellationToken, Task>> handlers = [];

}
