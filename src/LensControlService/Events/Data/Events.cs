using System.Collections.Immutable;

namespace LensControlService.Events.Data;

/// <summary>Event for API.</summary>
public record CallControlPrimaryDevice
{
    /// <summary>Gets the id.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Gets the path.</summary>
    public string Path { get; init; } = string.Empty;
}

/// <summary>DTO for call duration of an app.</summary>
public record CallDurationForApp
{
    /// <summary>Gets the app name.</summary>
    public string AppName { get; init; } = string.Empty;

    /// <summary>Gets the call duration on one day.</summary>
    public IImmutableList<CallDurationOnDay> TimeSeries { get; init; } = ImmutableList<CallDurationOnDay>.Empty;

    /// <summary>Gets the total call time in seconds.</summary>
    public int TotalSeconds { get; init; }
}

/// <summary>DTO for call duration of an app at a day.</summary>
public record CallDurationOnDay
{
    /// <summary>Gets the total call time in seconds.</summary>
    public int TotalSeconds { get; init; }

    /// <summary>Gets the day.</summary>
    public DateTime DateTime { get; init; }
}

/// <summary>Events from the call control service that has model behavior.</summary>
public record SoftphoneData : IComparable<SoftphoneData>
{
    /// <summary>Gets the device id.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Gets the display name.</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Gets a value indicating whether the softphone is enabled (true) or disabled (false).</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Gets a value indicating whether the softphone is connected (true) or disconnected (false).</summary>
    public bool Connected { get; init; }

    /// <inheritdoc />
    public int CompareTo(SoftphoneData? other) => Id.CompareTo(other?.Id);
}
