/*
 * Auto software-upgrade settings whose optional TimeFrame, read from the JSON key timeframe, stays
 * null when absent.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record SoftwareUpgradeAutoSchema {

    [JsonPropertyName("timeframe")]
    public TimeFrameSchema? TimeFrame { get; init; }
};
