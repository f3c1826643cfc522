/*
 * Lists running process names and returns every IProcess matching a given name.
 */
using System.Collections.Generic;

namespace CallControl.Utilities
{
    public interface IProcessProvider
    {
        IEnumerable<string> GetProcessesNames();
        IEnumerable<IProcess> GetProcessesByName(string processName);
    }
}
