using LensControlService.BraroRa;
using System.Collections.Generic;

namespace LensControlService.Devices.Favorites;

/// <summary>
/// Configuration for the camera favorites setting
/// </summary>
public record FavoriteEntry
{
    /// <summary>
    /// Device identifier for favorites.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// Value for favorites.
    /// </summary>
    public required string Value { get; init; }

    /// <summary>
    /// List of possible strings supported by favorites.
    /// </summary>
    public required List<string> PossibleValues { get; init; }

    /// <summary>
    /// List of default setting values to apply when switching back to None.
    /// </summary>
    public required List<SettingDefaultValue> DefaultSettings { get; init; }

    /// <summary>
    /// Configured favorites settings for each favorite.
    /// </summary>
    public required List<FavoriteSettings> FavoriteSettings { get; init; }
}

/// <summary>
/// Configured favorites settings for a specific camera
/// </summary>
public record FavoriteSettings
{
    /// <summary>
    /// The name of the favorite setting.
    /// </summary>
    public required string FavoriteName { get; init; }

    /// <summary>
    /// Configured settings for each favorite.
    /// </summary>
    public required List<Setting> Settings { get; init; }
}

/// <summary>
/// Default value for a setting
/// </summary>
public record SettingDefaultValue
{
    /// <summary>
    /// Setting name.
    /// </summary>
    public required string SettingName { get; init; }

    /// <summary>
    /// Default value (string, active state, etc.)
    /// </summary>
    public required object DefaultValue { get; init; }
}

/// <summary>
/// Extended payload class with Action property for execution
/// </summary>
public class FavoritePayload
{
    /// <summary>
    /// Picks the operation in the manager's switch: Edit, Create, Update, Reset or Remove. Any
    /// other string, including this empty default, makes the request a no-op with nothing
    /// published.
    /// </summary>
    public string Action { get; init; } = string.Empty;
    
    /// <summary>
    /// Profile name the action targets. Reset and Remove ignore it; Create and Edit return null
    /// when it is empty.
    /// </summary>
    public string Value { get; init; } = string.Empty;
}
