/*
 * Requests client log files from a directory, tagged with a request identifier.
 */
using System;
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public record ClientLogFilesNeeded : IEvent
    {
        public Guid RequestId { get; init; }
        public string DirectoryPath { get; init; } = string.Empty;
    }
}
