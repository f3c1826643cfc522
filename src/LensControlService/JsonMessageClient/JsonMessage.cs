using System.Text.Json.Serialization;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// Base JSON message implementation
/// </summary>
public record JsonMessage : LensControlService.Interfaces.IMessage
{
    /// <summary>
    /// Get message type
    /// </summary>
    public string Type => GetType().Name;
}
