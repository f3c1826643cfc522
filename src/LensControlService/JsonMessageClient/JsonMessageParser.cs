/*
 * Finds every loaded type that derives from MessageBaseT and maps each one's short name to the
 * type. It then turns a JSON string into an instance of whichever type its "type" property names.
 * The constructor scans the assemblies once. Parse reads the text as a node only to get that name,
 * then deserializes the whole string again into the resolved type.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using LensControlService.Interfaces;
using LensControlService.Utilities;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// Class used to parse string data into IMessage derived variables.
/// </summary>
public class JsonMessageParser<MessageBaseT>
    where MessageBaseT : IMessage, new()
{
    private readonly Dictionary<string, Type> typeNameToType = [];

    /// <summary>
    /// Init.
    /// </summary>
    public JsonMessageParser()
    {
        var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly =>
        {
            try
            {
                // IsSubclassOf leaves out MessageBaseT itself. An assembly whose GetTypes throws
                // adds no types.
                return assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MessageBaseT)));
            }
            catch
            {
            }
            return [];
        });

        // The query is lazy, so the assemblies are scanned here and again by the loop below.
        if (!types.Any())
        {
            throw new InvalidOperationException($"Could not find any types extending {typeof(MessageBaseT).Name}");
        }

        foreach (var type in types)
        {
            // The key is the name without its namespace, so a later type with the same name
            // replaces an earlier one.
            typeNameToType[type.Name] = type;
        }
    }

    /// <summary>
    /// Parse passed data string into another type.
    /// </summary>
    /// <param name="data">String to parse into another type</param>
    /// <returns>Type pointed by passed string.</returns>
    /// <exception cref="InvalidDataException">If wrong type was passed</exception>
    public IMessage Parse(string data)
    {
        JsonNode? dataAsJsonNode;

        try
        {
            dataAsJsonNode = JsonNode.Parse(data, DefaultJsonOptions.NodeParse);
        }
        catch
        {
            dataAsJsonNode = null;
        }

        if (dataAsJsonNode == null)
        {
            throw new InvalidDataException("Passed data could not be parsed as JSON");
        }

        // For {"type":"Foo",...} this yields "Foo", which must match a key collected in the
        // constructor.
        var messageTypeName = (dataAsJsonNode["type"] ?? throw new InvalidDataException("Passed message does not have 'Type' property"))
            .GetValue<string>();

        var messageType = typeNameToType.TryGetValue(messageTypeName, out Type? value) ? value : null;

        if (messageType == null)
        {
            throw new InvalidDataException($"Passed message does not have a corresponding message type: {messageTypeName}");
        }

        return (JsonSerializer.Deserialize(data, messageType, DefaultJsonOptions.Deserialize) as IMessage) ?? throw new InvalidDataException("Passed message could not be parsed into IMessage");
    }
}
