/*
 * Carries a client log request's result: the produced file path, or error text when it failed.
 */
using System;
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public record ClientLogFileReady : IEvent
    {
        public Guid RequestId { get; init; }
        public string FilePath { get; init; } = string.Empty;
        public string Error { get; init; } = string.Empty;
    }
}
