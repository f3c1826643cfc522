/*
 * Carries a finished call's details as an event, keyed by call and device id, with its duration
 * and the related user action or device event.
 */
using LensControlService.Utilities;


namespace LensControlService.Events;
public record CallCdrInfoProcessed : IEvent
{
    public string LensDeviceId { get; set; } = string.Empty;
    public CallDirection CallDirection { get; init; }
    public string CallId { get; init; }
    public string Name { get; init; } = "unknown";
    public string EndTime { get; init; }
    public CallLineType LineType { get; init; }
    public string Source { get; init; } = "";
    public string PluginId { get; init; } = "";
    public string SoftphoneVersion { get; init; } = "";
    /// <summary>
    /// Getter-only with an initializer, so object initializers and with-expressions cannot set it.
    /// </summary>
    public bool AnsweredInSoftphone { get; } = true;

    public int CallDurationMs { get; init; }
    public CallUserAction UserAction { get; init; }
    public CallDeviceEvent RelatedDeviceEvent { get; init; }
}
