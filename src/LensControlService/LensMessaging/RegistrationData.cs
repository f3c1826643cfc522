/*
 * Holds one device's registration record: its own and cloud device ids, product id, frame id,
 * policy registration status and timestamp.
 */
using System;

namespace LensControlService.LensMessaging;

/// <summary>
/// Records compare by value, and init-only properties mean changes go through with-expressions.
/// Strings default to empty, FrameId to Guid.Empty, and Timestamp to DateTime's default value.
/// </summary>
internal record RegistrationData
{
    public string                           DeviceId                { get; init; } = string.Empty;
    public string                           LensDeviceId            { get; init; } = string.Empty;
    public string                           LensProductId           { get; init; } = string.Empty;
    public Guid                             FrameId                 { get; init; }
    public DevicePolicyRegistrationStatus   Status                  { get; init; }
    public DateTime                         Timestamp               { get; init; }
}
