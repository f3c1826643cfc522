namespace LensControlService.LensServiceApi.Messages;

using LensControlService.Utilities;

/// <summary>
/// A message to verify the user to be connected
/// </summary>
public record MtrOnboardingVerification : LensClientApiMessage
{
    // This is intentionally left blank
}
