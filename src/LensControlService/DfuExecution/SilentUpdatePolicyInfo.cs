/*
 * Holds one device's silent-update bookkeeping: target version, attempt count, last attempt time,
 * and a pending flag that starts as true.
 */
namespace LensControlService.DfuExecution;

public class SilentUpdatePolicyInfo
{
    public const int MaxAttempts = 3;
    public string DeviceId { get; set; } = string.Empty;
    public string LensDeviceId { get; set; } = string.Empty;
    public string TargetVersion { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    public DateTime LastAttempt { get; set; } = DateTime.MinValue;
    public bool SilentUpdatePending { get; set; } = true;
    public int AllowUpdatePostponeTimes { get; set; }
}
