using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The updated C10 policy received from the Auto Framing Service (cloud).
/// </summary>
public record C10Policy
{
    /// <summary>
    /// The preferred source of target devices. When this list is empty, GetDeviceIds falls back to
    /// the single-device fields.
    /// </summary>
    [JsonPropertyName("deviceIds")]
    public List<string> DeviceIds { get; init; } = [];

    /// <summary>
    /// The updated policy input received from the Auto Framing Service (cloud). This property is deprecated. Use `DeviceIds` and `DeviceToUpdateId` instead.
    /// </summary>
    [JsonPropertyName("input")]
    public InputSchema Input { get; init; } = new InputSchema();

    /// <summary>
    /// Used with preset sharing from tenant level. This allows users to share a preset with other devices across the organization.
    /// </summary>
    [JsonPropertyName("lockedCapabilities")]
    public InputSchema LockedCapabilities { get; init; } = new InputSchema();

    /// <summary>
    /// This preset is only applied to this device.
    /// </summary>
    [JsonPropertyName("deviceToUpdateId")]
    public string DeviceToUpdateId { get; init; } = string.Empty;

    /// <summary>
    /// Returns all the device IDs present in the policy.
    /// </summary>
    /// <returns>A list of device IDs.</returns>
    public List<string> GetDeviceIds()
    {
        // Order of precedence: DeviceIds if non-empty, then the top-level DeviceToUpdateId, then
        // Input.Com.DeviceToUpdateId. For example, with DeviceIds empty, DeviceToUpdateId "A" and
        // Input.Com.DeviceToUpdateId "B", the result is ["A"].
        if (!DeviceIds.Any())
        {
            if (!string.IsNullOrEmpty(DeviceToUpdateId))
            {
                return [DeviceToUpdateId];
            }

            // The result always has one element, but it is the empty string when no id was sent
            // anywhere.
            return [Input.Com.DeviceToUpdateId];
        }

        // Returns the record's own list, not a copy, so changes made by the caller alter the
        // policy.
        return DeviceIds;
    }

    /// <summary>
    /// The updated C10 policy received from the Auto Framing Service (cloud).
    /// </summary>
    public record InputSchema
    {
        [JsonPropertyName("com")]
        public ComSchema Com { get; init; } = new ComSchema();

        /// <summary>
        /// The updated C10 policy received from the Auto Framing Service (cloud).
        /// </summary>
        public record ComSchema
        {
            /// <summary>
            /// Gets an object that contains all the Poly properties and their corresponding values.
            /// </summary>
            [JsonPropertyName("poly")]
            public ValnenexSchema Valnenex { get; init; } = new ValnenexSchema();

            /// <summary>
            /// The device Id the C10 policy will be updated for.
            /// </summary>
            [JsonPropertyName("deviceToUpdateId")]
            public string DeviceToUpdateId { get; init; } = string.Empty;
        }
    }
}
