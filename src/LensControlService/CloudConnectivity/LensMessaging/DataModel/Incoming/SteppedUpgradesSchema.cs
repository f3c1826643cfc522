/*
 * Stepped-upgrade settings that hold the target flag and a comma-separated version list as raw
 * JSON strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record SteppedUpgradesSchema
{
    [JsonPropertyName("is_explicit_target")]
    public string IsExplicitTarget { get; init; } = string.Empty;

    [JsonPropertyName("stepped_versions")]
    public string SteppedVersions { get; init; } = string.Empty;

    /// <summary>
    /// Splits on each comma with no trimming, so "1.2,1.3" gives ["1.2","1.3"] and an empty string
    /// gives one empty entry; each read builds a new list.
    /// </summary>
    public List<string>? SteppedVersionsList => SteppedVersions?.Split(',').ToList() ?? [];
};
