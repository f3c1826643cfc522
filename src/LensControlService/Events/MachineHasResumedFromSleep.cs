namespace LensControlService.Events;

/// <summary>
/// Carries no data; its arrival alone is the signal.
/// </summary>
public record MachineHasResumedFromSleep : IEvent;
