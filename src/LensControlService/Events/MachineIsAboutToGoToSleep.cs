namespace LensControlService.Events;

/// <summary>
/// Carries no data; its arrival alone is the signal.
/// </summary>
public record MachineIsAboutToGoToSleep : IEvent;
