using System.Collections.Generic;
using System.Linq;

namespace CallControl.Utilities
{
    public class ProcessProvider : IProcessProvider
    {
        public IEnumerable<string> GetProcessesNames()
        {
            return System.Diagnostics.Process.GetProcesses().Select(process =>
            {
                using (process)
                {
                    return process.ProcessName;
                }
            }).ToList();
        }

        public IEnumerable<IProcess> GetProcessesByName(string processName)
        {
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
