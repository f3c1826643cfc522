/*
 * Immutable records for a list of global settings entries, each optionally labelled with text;
 * every level may be null.
 */
using System.Collections.Immutable;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Label
{
    public string? Text { get; init; }
}

public record GlobalSettingsEntry
{
    public Label? Label { get; init; }
}

public record GlobalSettingsResponse
{
    public ImmutableList<GlobalSettingsEntry>? GlobalSettings { get; init; }
}
