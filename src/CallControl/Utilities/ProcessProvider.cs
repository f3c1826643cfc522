/*
 * Lists running processes through System.Diagnostics. GetProcessesNames reads each name and
 * disposes the process handle at once, while GetProcessesByName wraps each match in an IProcess
 * that the caller must dispose.
 */
using System.Collections.Generic;
using System.Linq;

namespace CallControl.Utilities
{
    public class ProcessProvider : IProcessProvider
    {
        public IEnumerable<string> GetProcessesNames()
        {
            var names = new List<string>();
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                // Each Process from GetProcesses is disposed after its name is read, so no handles
                // stay open.
                using (process)
                {
                    try
                    {
                        names.Add(process.ProcessName);
                    }
                    catch (System.InvalidOperationException)
                    {
                        // the process exited while the list was read
                    }
                }
            }
            return names;
        }

        public IEnumerable<IProcess> GetProcessesByName(string processName)
        {
            // ToList wraps every match now rather than lazily.
            return System.Diagnostics.Process.GetProcessesByName(processName).Select(process => new SystemProcess(process)).ToList();
        }

        private sealed class SystemProcess(System.Diagnostics.Process process) : IProcess
        {
            public int Id => process.Id;
            public string ProcessName => process.ProcessName;
            public void Dispose() => process.Dispose();
        }
    }
}
