namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Attribute used for C10 Auto Screen Framing settings that investigates a C10 Policy and then gets the value of an automode setting. The value of the automode setting is used to set other values in the pipeline.
/// </summary>
public class AutoModeSettingAttribute : Attribute
{
    /// <summary>
    /// The value that corresponds to a C10 Policy Automode setting. Examples include: "strategy", "comp" and "speed".
    /// </summary>
    public string AutoModeSetting { get; init; } = string.Empty;
}
