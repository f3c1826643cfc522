/*
 * Describes an incoming software update message: download locations, a rules string and a nested
 * policy block. Policy starts as an empty PolicySchema, so it is non-null when its key is missing.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record SoftwareUpdateSchema
{
    /// <summary>
    /// There is no JsonPropertyName here, so the JSON key is the property name as shaped by the
    /// serializer options in use.
    /// </summary>
    public PolicySchema Policy { get; init; } = new();

    [JsonPropertyName("base_url")]
    public string BaseUrl { get; init; } = string.Empty;

    [JsonPropertyName("archive_url")]
    public string ArchiveUrl { get; init; } = string.Empty;

    /// <summary>
    /// The key name says this carries JSON, but it is held and passed on as an unparsed string.
    /// </summary>
    [JsonPropertyName("rules_json")]
    public string Rules { get; init; } = string.Empty;

    public record PolicySchema
    {
        [JsonPropertyName("use_latest")]
        public string UseLatest { get; init; } = string.Empty;

        [JsonConverter(typeof(EmptyObjectToEmptyStringConverter))]
        public string Version { get; init; } = string.Empty;

        [JsonPropertyName("url_source")]
        public string UrlSource { get; init; } = string.Empty;

        [JsonPropertyName("postponed_update_hours")]
        public string PostponedUpdateHours { get; init; } = string.Empty;

        [JsonPropertyName("allow_update_postpone_times")]
        public string AllowUpdatePostponeTimes { get; init; } = string.Empty;

        [JsonPropertyName("allow_fw_update_postpone_times")]
        public string AllowFirmwarePostponeTimes { get; init; } = string.Empty;

        [JsonPropertyName("disable_software_update")]
        public string DisableSoftwareUpdate { get; init; } = string.Empty;

        /// <summary>
        /// These two nested blocks have no initializer and stay null when their keys are absent,
        /// unlike every string property above.
        /// </summary>
        [JsonPropertyName("auto")]
        public SoftwareUpgradeAutoSchema SoftwareUpgradeAuto { get; init; }

        [JsonPropertyName("stepped_upgrades")]
        public SteppedUpgradesSchema SteppedUpgrade { get; init; }
    }
}
