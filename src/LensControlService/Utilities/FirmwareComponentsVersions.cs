/*
 * Holds one device's firmware version for each component in an init-only record whose strings all
 * start empty. Some properties carry explicit JSON names, so their serialized keys differ from the
 * property names. Reflection over the public properties drives both the emptiness check and the
 * text form, so a property added later joins those two automatically but must be copied by hand in
 * the copy constructor.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities;
public partial record FirmwareComponentsVersions {
    /// <summary>
    /// These JSON names apply only to System.Text.Json serialization; ToString below uses the
    /// lower-cased property name instead, so ReleaseNotesUrl prints as releasenotesurl.
    /// </summary>
    [JsonPropertyName("usb")]
    public string Usb { get; init; } = string.Empty;
    [JsonPropertyName("base")]
    public string Base { get; init; } = string.Empty;
    [JsonPropertyName("tuning")]
    public string Tuning { get; init; } = string.Empty;
    [JsonPropertyName("pic")]
    public string Pic { get; init; } = string.Empty;
    [JsonPropertyName("camera")]
    public string Camera { get; init; } = string.Empty;
    [JsonPropertyName("headset")]
    public string Headset { get; init; } = string.Empty;
    [JsonPropertyName("bluetooth")]
    public string Bluetooth { get; init; } = string.Empty;
    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotesUrl { get; init; } = string.Empty;
    public string HeadsetLanguage { get; init; } = string.Empty;
    public string Bc5 { get; init; } = string.Empty;
    public string Bc05 { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Hdv { get; init; } = string.Empty;
    public string Dcx { get; init; } = string.Empty;
    public string DiskPartition { get; init; } = string.Empty;
    public string Bootloader { get; init; } = string.Empty;
    public string AuxProc { get; init; } = string.Empty;
    public string TuningPackage { get; init; } = string.Empty;
    public string InternalDeviceUsb { get; init; } = string.Empty;
    public string HpVersion { get; init; } = string.Empty;
    [JsonPropertyName("setid")]
    public string SetId { get; init; } = string.Empty;

    /// <summary>
    /// Declaring the copy constructor removes the implicit parameterless one, so this restores it
    /// for object initializers and deserialization.
    /// </summary>
    public FirmwareComponentsVersions() : base() { }

    /// <summary>
    /// With this signature it is the record's copy constructor, which with-expressions call, so a
    /// property left out here would come back empty in every copy.
    /// </summary>
    public FirmwareComponentsVersions(FirmwareComponentsVersions other) {
        Usb = other.Usb;
        Base = other.Base;
        Tuning = other.Tuning;
        Pic = other.Pic;
        Camera = other.Camera;
        Headset = other.Headset;
        HeadsetLanguage = other.HeadsetLanguage;
        Bluetooth = other.Bluetooth;
        ReleaseNotesUrl = other.ReleaseNotesUrl;
        Bc5 = other.Bc5;
        Bc05 = other.Bc05;
        Language = other.Language;
        Version = other.Version;
        Hdv = other.Hdv;
        Dcx = other.Dcx;
        DiskPartition = other.DiskPartition;
        Bootloader = other.Bootloader;
        AuxProc = other.AuxProc;
        TuningPackage = other.TuningPackage;
        InternalDeviceUsb = other.InternalDeviceUsb;
        HpVersion = other.HpVersion;
        SetId = other.SetId;
    }

    public bool IsEmpty() {
        // True when no public property holds non-whitespace text, so a record whose values are
        // only spaces counts as empty.
        return !GetType().GetProperties()
            .Any(c => !string.IsNullOrWhiteSpace(c.GetValue(this)?.ToString()));
    }

    public override string ToString() {
        // Example: Usb "1.2" and Camera "3.4" with all else empty gives { "usb":"1.2",
        // "camera":"3.4" }, and with nothing set the result is "{  }".
        return "{ " + string.Join(", ", GetType().GetProperties()
            .Select(c => GetComponentString(c))
            .Where(s => !string.IsNullOrWhiteSpace(s))) + " }";
    }

    private string? GetComponentString(System.Reflection.PropertyInfo component) {
        string key = component.Name.ToLower(); string? value = component.GetValue(this)?.ToString();
        // Returning null for blank values lets the caller's Where filter drop them from the joined
        // text.
        if (string.IsNullOrWhiteSpace(value)) {
            return null;
        }
        return $"\"{key}\":\"{value}\"";
    }

    public record DeviceComponentInput {
        public string Name { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
    }
}
