/*
 * Holds the pipe identifier from the JSON key "id", left null when absent.
 */
using System.Text.Json.Serialization;

namespace LensControlService.Executors;

public class PipeId
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
