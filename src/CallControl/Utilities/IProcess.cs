/*
 * Minimal disposable view of a running process: its id and its name.
 */
using System;

namespace CallControl.Utilities
{
    public interface IProcess : IDisposable
    {
        int Id { get; }
        string ProcessName { get; }
    }
}
