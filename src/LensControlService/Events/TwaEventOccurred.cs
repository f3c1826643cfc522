using LensControlService.LensServiceApi.Messages;


using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Events;

/// <inheritdoc cref="TwaEventInfo"/>
[SuppressMessage("Usage", "CA2234:Pass system uri objects instead of strings")]
public record TwaEventOccurred : TwaEventInfo, IEvent;
