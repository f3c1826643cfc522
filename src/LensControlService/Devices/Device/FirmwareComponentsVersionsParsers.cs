/*
 * Builds FirmwareComponentsVersions from either a device's JSON reply or a rules document, and
 * flattens device JSON into name/version inputs for a firmware query. The methods share no state
 * and can be called in any order. Empty or whitespace JSON, and JSON that deserializes to null,
 * give an empty result rather than null; malformed JSON still throws from JsonSerializer.
 */
using System.Collections.Immutable;
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal static class FirmwareComponentsVersionsParsers
{   
    /// <summary>
    /// Converts the JSON result to FirmwareComponentsVersion.
    /// </summary>
    /// <param name="json">Device's GetPackageVersions json result.</param>
    /// <returns>converted json</returns>
    public static FirmwareComponentsVersions FromDeviceJson(string json)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            var versions = JsonSerializer.Deserialize<FirmwareComponentsVersions>(json, DefaultJsonOptions.Deserialize);
            // A JSON literal null deserializes to null, so this returns an empty object and
            // FromDeviceJson never returns null.
            if (versions == null)
            {
                return new FirmwareComponentsVersions();
            }
            return versions;
        }
        return new FirmwareComponentsVersions();
    }

    public static List<DeviceComponentInput> ConvertDeviceJsonToFirmwareQueryInput(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // Case-insensitive matching lets both "usb" and "USB" bind to the Usb property.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        var versions = JsonSerializer.Deserialize<FirmwareComponentsVersions>(json, options) ?? new();
        var components = new List<DeviceComponentInput>();

        // Reflection walks every public instance property, so a property added to
        // FirmwareComponentsVersions is included here without changes.
        foreach (var property in typeof(FirmwareComponentsVersions).GetProperties())
        {
            var val = property.GetValue(versions);
            // A property that is null or prints as empty text is left out of the query input.
            if (val != null && val.ToString() != string.Empty)
            {
                // The name is the lowercased property name, so HeadsetLanguage becomes
                // "headsetlanguage", not the "hslang" key used by the rules document.
                components.Add(new DeviceComponentInput
                {
                    Name = property.Name.ToString().ToLower(),
                    Version = val?.ToString() ?? ""
                });
            }
        }

        return components;
    }

    /// <summary>
    /// Converts the rules.json to FirmwareComponentsVersion.
    /// </summary>
    public static FirmwareComponentsVersions FromRulesJsonDocument(Document rulesJson)
    {
        // DistinctBy keeps only the first component of each Type, which stops
        // ToImmutableDictionary throwing on duplicate keys.
        var versions = rulesJson.Components
            .DistinctBy(c => c.Type)
            .ToImmutableDictionary(c => c.Type, c => c.Version);

        // Lookups are case-sensitive: a component with Type "hs" and Version "1.2" sets Headset to
        // "1.2". Any type that is missing or has a null version leaves its property as an empty
        // string.
        var firmwareVersions = new FirmwareComponentsVersions
        {
            Usb = versions.GetValueOrDefault("usb") ?? string.Empty,
            Base = versions.GetValueOrDefault("base") ?? string.Empty,
            Tuning = versions.GetValueOrDefault("tuning") ?? string.Empty,
            Pic = versions.GetValueOrDefault("pic") ?? string.Empty,
            Camera = versions.GetValueOrDefault("camera") ?? string.Empty,
            Headset = versions.GetValueOrDefault("hs") ?? string.Empty,
            HeadsetLanguage = versions.GetValueOrDefault("hslang") ?? string.Empty,
            Bluetooth = versions.GetValueOrDefault("bt") ?? string.Empty,
            Bc5 = versions.GetValueOrDefault("bc5") ?? string.Empty,
            Bc05 = versions.GetValueOrDefault("bc05") ?? string.Empty,
            Language = versions.GetValueOrDefault("lang") ?? string.Empty,
            Version = versions.GetValueOrDefault("version") ?? string.Empty,
            Hdv = versions.GetValueOrDefault("hdv") ?? string.Empty,
            Dcx = versions.GetValueOrDefault("dcx") ?? string.Empty,
            DiskPartition = versions.GetValueOrDefault("diskpartition") ?? string.Empty,
            Bootloader = versions.GetValueOrDefault("bootloader") ?? string.Empty,
            AuxProc = versions.GetValueOrDefault("auxproc") ?? string.Empty,
            TuningPackage = versions.GetValueOrDefault("tuningpackage") ?? string.Empty,
            InternalDeviceUsb = versions.GetValueOrDefault("internal_device.usb") ?? string.Empty,
            HpVersion = versions.GetValueOrDefault("hp-version") ?? string.Empty,
            SetId = versions.GetValueOrDefault("setId") ?? string.Empty
        };

        return firmwareVersions;
    }
}
