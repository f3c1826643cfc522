/*
 * Looks up running processes through System.Diagnostics.Process. Results come back either as raw
 * Process objects or wrapped in the Process wrapper behind IProcess.
 */
using System.Diagnostics;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;

namespace LensControlService.Utilities.Wrappers.Process;

public class StaticProcess : IStaticProcess
{
    [Obsolete("This method is obsolete, because it's not mockable in tests, please use GetMockableProcessesByName")]
    public System.Diagnostics.Process[] GetProcessesByName(string name)
    {
        return System.Diagnostics.Process.GetProcessesByName(name);
    }

    public IProcess[] GetMockableProcessesByName(string name)
    {
        // Each match gets its own wrapper; no matching process gives an empty array.
        var result = System.Diagnostics.Process.GetProcessesByName(name).Select(x => new Process(x)).ToArray();
        return result;
    }

    public IProcess GetProcessById(int processId)
    {
        // GetProcessById throws ArgumentException when no process has that id.
        return new Process(System.Diagnostics.Process.GetProcessById(processId));
    }
}
