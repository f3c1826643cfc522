namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Run a cloud internet speed test.
/// </summary>
public record RunCloudSpeedTest
{ }
