/*
 * Holds the version string of each of nine firmware components. An instance can start empty, be
 * copied from another, or be filled from a FirmwareComponentsVersions value whose members carry
 * the same names without the Version suffix.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

public record FirmwareComponents
{
    /// <summary>
    /// Declaring the other constructors removes the implicit parameterless one, so this one keeps
    /// plain object initializers working, with every version left empty.
    /// </summary>
    public FirmwareComponents()
    {
    }

    /// <summary>
    /// Its only parameter is the record's own type, so this public constructor is the copy
    /// constructor that with expressions call. It copies all nine versions.
    /// </summary>
    public FirmwareComponents(FirmwareComponents other)
    {
        UsbVersion = other.UsbVersion;
        BaseVersion = other.BaseVersion;
        TuningVersion = other.TuningVersion;
        PicVersion = other.PicVersion;
        CameraVersion = other.CameraVersion;
        HeadsetVersion = other.HeadsetVersion;
        HeadsetLanguageVersion = other.HeadsetLanguageVersion;
        BluetoothVersion = other.BluetoothVersion;
        SetIdVersion = other.SetIdVersion;
    }

    /// <summary>
    /// Maps each member one to one, for example Usb to UsbVersion. Values are assigned as given, so
    /// a null source value replaces the empty default.
    /// </summary>
    public FirmwareComponents(FirmwareComponentsVersions firmwareComponentsVersions)
    {
        UsbVersion = firmwareComponentsVersions.Usb;
        BaseVersion = firmwareComponentsVersions.Base;
        TuningVersion = firmwareComponentsVersions.Tuning;
        PicVersion = firmwareComponentsVersions.Pic;
        CameraVersion = firmwareComponentsVersions.Camera;
        HeadsetVersion = firmwareComponentsVersions.Headset;
        HeadsetLanguageVersion = firmwareComponentsVersions.HeadsetLanguage;
        BluetoothVersion = firmwareComponentsVersions.Bluetooth;
        SetIdVersion = firmwareComponentsVersions.SetId;
    }

    public string UsbVersion { get; init; } = string.Empty;

    public string BaseVersion { get; init; } = string.Empty;

    public string TuningVersion { get; init; } = string.Empty;

    public string PicVersion { get; init; } = string.Empty;

    public string CameraVersion { get; init; } = string.Empty;

    public string HeadsetVersion { get; init; } = string.Empty;

    public string HeadsetLanguageVersion { get; init; } = string.Empty;

    public string BluetoothVersion { get; init; } = string.Empty;

    public string SetIdVersion { get; init; } = string.Empty;
}
