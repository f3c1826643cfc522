/*
 * Builds the outgoing device message, an immutable record of identity, firmware, connection and
 * peer details. An instance comes from one of three constructors. The parameterless one keeps the
 * defaults: empty strings, an empty connection list, Unknown device type and encryption, and a new
 * support-data instance. The other two either copy another Device or map a DeviceData snapshot.
 * The mapping renames some fields and rebuilds the nested connection, multi-component and peer
 * objects as message types.
 */
using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

public record Device
{
    public Device(){}

    /// <summary>
    /// A `with` expression on this record also runs this field-by-field copy. Only
    /// FirmwareComponents is rebuilt through its own constructor. The connection list,
    /// multi-component state, support data and peer devices are assigned as they are, so the copy
    /// refers to the same instances as the original.
    /// </summary>
    public Device(Device other)
    {
        DeviceId = other.DeviceId;
        ParentId = other.ParentId;
        Pid = other.Pid;
        Vid = other.Vid;
        Path = other.Path;
        ProductName = other.ProductName;
        SystemName = other.SystemName;
        ManufacturerName = other.ManufacturerName;
        SerialNumber = other.SerialNumber;
        TattooSerialNumber = other.TattooSerialNumber;
        DisplaySerialNumber = other.DisplaySerialNumber;
        BuildCode = other.BuildCode;
        FirmwareComponents = new FirmwareComponents(other.FirmwareComponents);
        FirmwareVersion = other.FirmwareVersion;
        Attached = other.Attached;
        DfuMode = other.DfuMode;
        LastAttachedUtc = other.LastAttachedUtc;
        State = other.State;
        ConnectionDetails = other.ConnectionDetails;
        MultiComponentState = other.MultiComponentState;
        BluetoothAddress = other.BluetoothAddress;
        DeviceType = other.DeviceType;
        IsAbleToBePrimaryForCallControl = other.IsAbleToBePrimaryForCallControl;
        HardwareModel = other.HardwareModel;
        SupportData = other.SupportData;
        HasChargeCase = other.HasChargeCase;
        DeviceEncryption = other.DeviceEncryption;
        PeerDevices = other.PeerDevices;
    }

    /// <summary>
    /// Maps the service-side DeviceData into the message shape. Path takes the primary connection's
    /// bus device id and ParentId takes ParentDeviceId; the other fields keep their names.
    /// </summary>
    public Device(DeviceData deviceData)
    {
        DeviceId = deviceData.DeviceId;
        ParentId = deviceData.ParentDeviceId;
        Pid = deviceData.Pid;
        Vid = deviceData.Vid;
        Path = deviceData.PrimaryConnectionBusDeviceId;
        ProductName = deviceData.ProductName;
        SystemName = deviceData.SystemName;
        ManufacturerName = deviceData.ManufacturerName;
        SerialNumber = deviceData.SerialNumber;
        TattooSerialNumber = deviceData.TattooSerialNumber;
        DisplaySerialNumber = deviceData.DisplaySerialNumber;
        BuildCode = deviceData.BuildCode;
        FirmwareComponents = new FirmwareComponents(deviceData.FirmwareComponents);
        FirmwareVersion = deviceData.FirmwareVersion;
        Attached = deviceData.Attached;
        DfuMode = deviceData.DfuMode;
        LastAttachedUtc = deviceData.LastAttachedUtc;
        State = deviceData.State;
        // Rebuilds each connection entry as an Api.ConnectionDetails that holds only Type and
        // HandledBy, then freezes the result into an immutable list.
        ConnectionDetails = deviceData.ConnectionDetails.Select(cd => new Api.ConnectionDetails
        {
            Type = cd.Type,
            HandledBy = cd.HandledBy
        }).ToImmutableList();
        // A missing multi-component state stays null rather than becoming an empty object.
        // Otherwise both earbud values are copied into the message type.
        MultiComponentState = deviceData.MultiComponentState == null
            ? null
            : new MultiComponentState
            {
                LeftEarbud = deviceData.MultiComponentState.LeftEarbud,
                RightEarbud = deviceData.MultiComponentState.RightEarbud
            };
        BluetoothAddress = deviceData.BluetoothAddress;
        DeviceType = deviceData.DeviceType;
        IsAbleToBePrimaryForCallControl = deviceData.IsAbleToBePrimaryForCallControl;
        HardwareModel = deviceData.HardwareModel;
        // Assigned as given, so a null source value replaces the new() default of the property.
        SupportData = deviceData.SupportData;
        HasChargeCase = deviceData.HasChargeCase;
        DeviceEncryption = deviceData.DeviceEncryption;
        // Follows the same null rule as the multi-component state: peer data exists only when the
        // source has it.
        PeerDevices = deviceData.PeerDevices == null
            ? null
            : new PeerDevices
            {
                ChargeCase = deviceData.PeerDevices.ChargeCase,
                Earbud = deviceData.PeerDevices.Earbud,
                EarbudSide = deviceData.PeerDevices.EarbudSide
            };
    }

    public string DeviceId { get; init; } = string.Empty;

    public string ParentId { get; init; } = string.Empty;

    public string Pid { get; init; } = string.Empty;

    public string Vid { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public string ProductName { get; init; } = string.Empty;

    public string SystemName { get; init; } = string.Empty;

    public string ManufacturerName { get; init; } = string.Empty;

    public string SerialNumber { get; init; } = string.Empty;

    public string TattooSerialNumber { get; init; } = string.Empty;

    public string DisplaySerialNumber { get; init; } = string.Empty;

    public string BuildCode { get; init; } = string.Empty;

    public FirmwareComponents FirmwareComponents { get; init; } = new();

    public string FirmwareVersion { get; init; } = string.Empty;

    public bool Attached { get; init; }

    public bool DfuMode { get; init; }

    public DateTime LastAttachedUtc { get; init; }

    public DeviceState State { get; init; }

    /// <summary>
    /// Starts as the shared empty list, so a default-constructed device reports no connections
    /// rather than null.
    /// </summary>
    public ImmutableList<Api.ConnectionDetails> ConnectionDetails { get; init; }
        = ImmutableList<Api.ConnectionDetails>.Empty;

    public MultiComponentState? MultiComponentState { get; init; }

    public string BluetoothAddress { get; init; } = string.Empty;

    public DeviceType DeviceType { get; init; } = DeviceType.Unknown;

    public bool IsAbleToBePrimaryForCallControl { get; init; }

    public HardwareModel HardwareModel { get; init; }

    /// <summary>
    /// Nullable although it defaults to a new instance; an explicit assignment, such as the
    /// DeviceData mapping, can still leave it null.
    /// </summary>
    public SupportData? SupportData { get; init; } = new();

    public bool HasChargeCase { get; init; }

    public DeviceEncryption DeviceEncryption { get; init; } = DeviceEncryption.Unknown;

    public PeerDevices? PeerDevices { get; init; }
}
