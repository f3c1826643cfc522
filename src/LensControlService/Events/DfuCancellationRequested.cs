/*
 * Event asking to cancel the DFU request whose Guid it carries.
 */
using System;
using LensControlService.Utilities;

namespace LensControlService.Events
{
    [AttSerializable]
    public record DfuCancellationRequested() : IEvent
    {
        public Guid DfuRequestId { get; init; }
    }
}
