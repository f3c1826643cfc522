#nullable enable
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

// ReSharper disable InconsistentNaming, UnusedType.Global, NullableWarningSuppressionIsUsed

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;
/// <summary>
/// Poly_Perimeter - 
/// Setting Role: Settings
/// </summary>
public record PolyPerimeter
{
	/// <summary>
	/// Enable/Disable 3D Perimeter detection
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("enabled")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Poly Perimeter - Enable")]
	public BaseBoolProperty? Enabled { get; init; }
	/// <summary>
	/// The metric in use for this context
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("metric")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Poly Perimeter - Metric")]
	public BaseStringProperty? Metric { get; init; }
	/// <summary>
	/// Width around the stage to guarantee that people are tracked when partially on the stage 
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("width")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Poly Perimeter - Width")]
	public BaseStringProperty? Width { get; init; }
	/// <summary>
	/// Number of centimeters in front of the projection surface 
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("front")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Poly Perimeter - Front")]
	public BaseStringProperty? Front { get; init; }
	/// <summary>
	/// Number of centimeters behind the projection surface to guarantee that people are tracked when taking a bow 
	/// <para>
	/// Setting Role: state
	/// </para>
	/// </summary>
	[JsonPropertyName("depth")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[SettingName(Name = "Poly Perimeter - Depth")]
	public BaseStringProperty? Depth { get; init; }
}
