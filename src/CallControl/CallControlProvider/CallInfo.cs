using System;
using LensControlService.Utilities;

namespace CallControl.CallControlProvider;

/// <summary>
/// Information about a call, used for mobile app states.
/// </summary>
public class CallInfo
{
    /// <summary>
    /// If <see cref="PluginGuid"/> is <see cref="Guid.Empty"/>, this is from an external app, i.e. a Teams overlay.
    /// </summary>
    public Guid PluginGuid { get; set; } = Guid.Empty;

    /// <summary>
    /// Identifier for the call.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Direction of the call. For many apps this is not used.
    /// </summary>
    public CallDirection Direction { get; set; }

    /// <summary>
    /// Current duration of the call in milliseconds.
    /// </summary>
    public int DurationMilliseconds { get; set; }

    /// <summary>
    /// Line type of the call. For many apps this is not used.
    /// </summary>
    public CallLineType LineType { get; set; }

    /// <summary>
    /// Current <see cref="CallStateName"/> of the call.
    /// </summary>
    public CallStateName StateName { get; set; }

    /// <summary>
    /// Type of the call.
    /// By default is "Call".
    /// </summary>
    public string Type { get; set; } = "Call";

    /// <summary>
    /// Last <see cref="CallUserAction"/> of the user.
    /// </summary>
    public CallUserAction UserAction { get; set; }
}
