namespace LensControlService.Events;

/// <summary>
/// Carries no data, so handlers must read the current power state themselves.
/// </summary>
public record SystemPowerStatusChanged : IEvent;
