namespace LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;

/// <summary>
/// The devices on the bus, as poly_bus_get_devices returns them: one entry per device, with the same fields as a
/// device notification (device_handle, device_id, parentDevice_id, handled_by, data).
/// </summary>
internal record BusDeviceList
{
    /// <summary>
    /// Defaults to empty, so JSON without a list property deserializes as no devices.
    /// </summary>
    public List<BusDeviceNotification> List { get; init; } = [];
}
