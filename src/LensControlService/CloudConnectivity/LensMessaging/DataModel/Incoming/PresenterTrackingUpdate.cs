/*
 * Describes an incoming JSON update of ten string values, mapping each snake_case key to a
 * PascalCase property. The record and every property are labelled with a SettingName. No value is
 * parsed or checked here: numeric-looking or not, each is kept as raw text. A key missing from the
 * message leaves its property at the empty-string initializer.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
/// <summary>
/// Every property-level SettingName below begins with this record-level name followed by a space.
/// </summary>
[SettingName(Name = "Presenter Tracking")]
public record PresenterTrackingUpdate
{
	[JsonPropertyName("num_views")]
	[SettingName(Name = "Presenter Tracking Num Views")]
	public string NumViews { get; init; } = string.Empty;
	[JsonPropertyName("slot_index")]
	[SettingName(Name = "Presenter Tracking Slot Index")]
	public string SlotIndex { get; init; } = string.Empty;
	/// <summary>
	/// Stage frame and track zone each get four separate edge values: bottom, left, right and top.
	/// A message can therefore set some edges of a region and leave the others empty.
	/// </summary>
	[JsonPropertyName("stage_frame_bottom")]
	[SettingName(Name = "Presenter Tracking Stage Frame Bottom")]
	public string StageFrameBottom { get; init; } = string.Empty;
	[JsonPropertyName("stage_frame_left")]
	[SettingName(Name = "Presenter Tracking Stage Frame Left")]
	public string StageFrameLeft { get; init; } = string.Empty;
	[JsonPropertyName("stage_frame_right")]
	[SettingName(Name = "Presenter Tracking Stage Frame Right")]
	public string StageFrameRight { get; init; } = string.Empty;
	[JsonPropertyName("stage_frame_top")]
	[SettingName(Name = "Presenter Tracking Stage Frame Top")]
	public string StageFrameTop { get; init; } = string.Empty;
	/// <summary>
	/// The track zone edges use the same bottom, left, right, top pattern and naming as the stage
	/// frame edges above.
	/// </summary>
	[JsonPropertyName("track_zone_bottom")]
	[SettingName(Name = "Presenter Tracking Track Zone Bottom")]
	public string TrackZoneBottom { get; init; } = string.Empty;
	[JsonPropertyName("track_zone_left")]
	[SettingName(Name = "Presenter Tracking Track Zone Left")]
	public string TrackZoneLeft { get; init; } = string.Empty;
	[JsonPropertyName("track_zone_right")]
	[SettingName(Name = "Presenter Tracking Track Zone Right")]
	public string TrackZoneRight { get; init; } = string.Empty;
	[JsonPropertyName("track_zone_top")]
	[SettingName(Name = "Presenter Tracking Track Zone Top")]
	public string TrackZoneTop { get; init; } = string.Empty;
}
