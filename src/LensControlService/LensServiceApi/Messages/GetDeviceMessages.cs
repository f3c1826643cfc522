/*
 * Defines the records that clients exchange about device settings: requests to read one setting,
 * all settings or their metadata, to set a value, and to slew a value at a rate, plus a report on
 * a setting update. SetDeviceSetting carries either a plain Value or a list of named compound
 * parts. It converts those parts into bus-list compound records and prints them in full in its
 * ToString.
 */
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

public record SettingMetadata
{
    [JsonPropertyName("meta")]
    public LensControlService.BraroRa.BusListSettingsMetadata Meta { get; init; } = new();

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;
}

public record DeviceSettingUpdated : LensClientApiMessage
{
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
}

public record GetDeviceSetting : LensClientApiMessage
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

public record GetDeviceSettings : LensClientApiMessage
{
    public string DeviceId { get; init; } = string.Empty;
}

public record GetDeviceSettingsMetadata : LensClientApiMessage
{
    public string DeviceId { get; init; } = string.Empty;
}

public record SetDeviceSetting : LensClientApiMessage
{
    public string DeviceId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public object? Value { get; init; }

    [JsonPropertyName("value_compound")]
    public IEnumerable<SetDeviceSettingValueCompound>? ValueCompound { get; init; }
    public bool AutoMode { get; init; }

    /// <summary>
    /// Base members are written first, with a separator only when the base wrote any. Compound
    /// parts print as a bracketed list of "{ Name = Value }" entries. When ValueCompound is null,
    /// nothing follows "ValueCompound = ". Returning true tells the generated ToString that members
    /// were written.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append($"DeviceId = {DeviceId}, Name = {Name}, Value = {Value}, ValueCompound = ");
        if (ValueCompound is not null)
        {
            builder.Append('[');
            builder.Append(string.Join(", ", ValueCompound.Select(c => $"{{ {c.Name} = {c.Value} }}")));
            builder.Append(']');
        }
        builder.Append($", AutoMode = {AutoMode}");
        return true;
    }

    public List<BraroRa.BusListSettingsValueCompound>? GetBusListSettingsValueCompound()
    {
        // A missing compound gives null rather than an empty list, so callers can tell "no
        // compound" from "compound with no usable parts".
        if (ValueCompound is null) return null;
        List<BraroRa.BusListSettingsValueCompound> compound = [];
        foreach (var comp in ValueCompound)
        {
            // Parts whose Value is null are dropped, so the result can be shorter than the input:
            // three parts with one null value give two entries.
            if (comp.Value is not null)
            {
                // A string fills both ValueString and ValueEnum. Only a boxed long fills ValueInt.
                // ValueEnumArray is an empty list unless the value is a List<string>. Value always
                // keeps the raw object.
                BraroRa.BusListSettingsValueCompound setting_comp = new()
                {
                    Name = comp.Name,
                    Type = comp.Type,
                    ValueString = comp.Value is string v ? v : null,
                    ValueEnum = comp.Value is string v1 ? v1 : null,
                    ValueInt = comp.Value is long i ? i : null,
                    ValueBool = comp.Value is bool b ? b : null,
                    ValueEnumArray = comp.Value is List<string> s ? s : [],
                    Value = comp.Value
                };
                compound.Add(setting_comp);
            }
        }
        return compound;
    }
}

public record SetDeviceSettingValueCompound
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// This converter produces the runtime type of Value that the type tests in
    /// GetBusListSettingsValueCompound match against.
    /// </summary>
    [JsonConverter(typeof(Utilities.Json.CompoundSettingValueJsonObjectConverter))]
    public object? Value { get; set; }
    public string? Type { get; set; }
}

public record SlewDeviceSetting : LensClientApiMessage
{
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public bool Active { get; init; }
    public long Value { get; init; }
    public long Rate { get; init; }
}
