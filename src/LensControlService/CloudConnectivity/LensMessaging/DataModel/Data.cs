/*
 * Nested records form a JSON payload tree from Data through Com and Valnenex down to the schema
 * sections. Each record declares its own protected copy constructor, which a with expression on
 * that record calls. Each one copies member references only, so a copy shares its child objects
 * with the original.
 */
using LensControlService.Utilities.Json;
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record Data
{
    /// <summary>
    /// Only the Com reference is copied, so setting a property on copy.Com also changes
    /// original.Com.
    /// </summary>
    protected Data(Data original)
    {
        this.Com = original.Com;
    }

    public Data() { }

    public Com Com { get; set; }
}

public record Com
{
    protected Com(Com original)
    {
        this.Valnenex = original.Valnenex;
    }

    public Com() { }

    public Valnenex Valnenex { get; set; }
}

/// <summary>
/// Whenever a Valnenex is written or read, including when nested under Com, the generic converter
/// handles it rather than the default object handling.
/// </summary>
[JsonConverter(typeof(OmitEmptyObjectsConverter<Valnenex>))]
public record Valnenex
{
    /// <summary>
    /// Setting the init-only properties here is allowed because this is a constructor. All thirteen
    /// sections are copied by reference.
    /// </summary>
    protected Valnenex(Valnenex original)
    {
        this.Device = original.Device;
        this.General = original.General;
        this.Video = original.Video;
        this.Audio = original.Audio;
        this.Custom = original.Custom;
        this.Display = original.Display;
        this.SoftwareUpdate = original.SoftwareUpdate;
        this.CallControl = original.CallControl;
        this.Wireless = original.Wireless;
        this.Mtr = original.Mtr;
        this.ManagementSchema = original.ManagementSchema;
        this.ApplicationManagementSchema = original.ApplicationManagementSchema;
        this.ApplicationSettingsSchema = original.ApplicationSettingsSchema;
    }

    public Valnenex() { }

    /// <summary>
    /// The first six sections have public setters and no null condition, so they can be replaced
    /// after construction.
    /// </summary>
    public DeviceSchema Device { get; set; }

    public GeneralSchema General { get; set; }

    public VideoSchema Video { get; set; }

    public AudioSchema Audio { get; set; }

    public CustomSchema Custom { get; set; }

    public DisplaySchema Display { get; set; }

    /// <summary>
    /// From here down, sections are init-only and nullable and are set only in an initializer or a
    /// with expression. A null section is left out of written JSON.
    /// </summary>
    [JsonPropertyName("software_update")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SoftwareUpdateSchema? SoftwareUpdate { get; init; }

    [JsonPropertyName("call_control")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CallControlSchema? CallControl { get; init; }

    [JsonPropertyName("wireless")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WirelessSchema? Wireless { get; init; }

    [JsonPropertyName("mtr")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MtrSchema? Mtr { get; init; }

    [JsonPropertyName("management")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagementSchema? ManagementSchema { get; init; }

    [JsonPropertyName("application_management")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationManagementSchema? ApplicationManagementSchema { get; init; }

    [JsonPropertyName("application_settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationSettingsSchema? ApplicationSettingsSchema { get; init; }
}

public record SoftwareUpdateSchema
{
    protected SoftwareUpdateSchema(SoftwareUpdateSchema original)
    {
        this.Policy = original.Policy;
    }

    public SoftwareUpdateSchema() { }

    /// <summary>
    /// The constructor above copies this by reference, so a copy and its original share one Policy.
    /// </summary>
    public Policy? Policy { get; init; }
}
