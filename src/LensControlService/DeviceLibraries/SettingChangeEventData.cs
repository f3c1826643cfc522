/*
 * Record pairing a path with a Setting; equality compares both, Setting through NullableEquals.
 */
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries;

public record SettingChangeEventData()
{
    public string Path { get; init; } = string.Empty;
    public Setting Setting { get; init; } = new();

    public virtual bool Equals(SettingChangeEventData? other)
    {
        if (other == null)
        {
            return false;
        }

        return Utilities.Utilities.NullableEquals(this.Setting, other.Setting) && Path == other.Path;
    }

    public override int GetHashCode()
    {
        // Hashing Path alone keeps equal records on equal hashes; a null Path hashes to 0.
        return Path?.GetHashCode() ?? 0;
    }
}
