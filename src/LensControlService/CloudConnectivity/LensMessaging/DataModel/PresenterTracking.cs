#nullable enable
using System;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

// ReSharper disable InconsistentNaming

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;
/// <summary>
/// Presenter_Tracking - 
/// Setting Role: Settings
/// </summary>
public record PresenterTracking
{
	/// <summary>
	/// Number of person views to extrapolate
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("num_views")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Num Views")]
	public BaseStringProperty? NumViews { get; init; }
	/// <summary>
	/// Index of preview view to extrapolate
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("slot_index")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Slot Index")]
	public BaseStringProperty? SlotIndex { get; init; }
	/// <summary>
	/// Y offset (in meters) between the bottom of the stage and the transition point at the stage front a framed zone.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("stage_frame_bottom")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Stage Frame Bottom")]
	public BaseStringProperty? StageFrameBottom { get; init; }
	/// <summary>
	/// X offset (in meters) between the left edge of the stage and the far end of a transition zone.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("stage_frame_left")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Stage Frame Left")]
	public BaseStringProperty? StageFrameLeft { get; init; }
	/// <summary>
	/// X offset(in meters) between the right edge of the stage and the far end of a transition zone.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("stage_frame_right")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Stage Frame Right")]
	public BaseStringProperty? StageFrameRight { get; init; }
	/// <summary>
	/// Y offset(in meters) between the top of the stage and the far end of a transition zone.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("stage_frame_top")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Stage Frame Top")]
	public BaseStringProperty? StageFrameTop { get; init; }
	/// <summary>
	/// Y offset(in meters) between the bottom of the stage and the lowest boundary of the tracking space.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("track_zone_bottom")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Track Zone Bottom")]
	public BaseStringProperty? TrackZoneBottom { get; init; }
	/// <summary>
	/// X offset (in meters) between the left edge of the stage and the rightmost boundary of the tracking space.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("track_zone_left")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Track Zone Left")]
	public BaseStringProperty? TrackZoneLeft { get; init; }
	/// <summary>
	/// X offset (in meters) between the right edge of the stage and the leftmost boundary of the tracking space.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("track_zone_right")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Track Zone Right")]
	public BaseStringProperty? TrackZoneRight { get; init; }
	/// <summary>
	/// Y offset (in meters) between the top of the stage and the topmost boundary of the tracking space.
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("track_zone_top")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Presenter Tracking Track Zone Top")]
	public BaseStringProperty? TrackZoneTop { get; init; }
}
