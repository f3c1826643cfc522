using System;
using System.IO;
using LensControlService.Executors;
using LensControlService.Utilities;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Options;


namespace LensControlService.DfuExecution
{
    /// <summary>
    /// Resolves bundled executors under the configured NugetRootPath and a machine-wide DFU
    /// repository.
    /// </summary>
    public class LocalDfuRepository : ILocalDfuRepository
    {
        
        public LocalDfuRepository(IOptions<ConstantsOptions> constantsOptions)
        {
            _constantsOptions = constantsOptions;

        }

        /// <summary>
        /// Check to see if the executor we are looking for exists
        /// in the bundled executors location.  If so, then return
        /// the path to it.
        /// </summary>
        /// <param name="executorId">Executor to look for.</param>
        /// <returns>Path to the bundled executor, or null if it does not exist.</returns>
        public string? CheckGetBundledExecutor(ExecutorData executorId)
        {
            // If NugetRootPath is unset, reading BundledExecutorsPath throws, so this method
            // throws instead of returning null.
            string execPath = Path.Combine(BundledExecutorsPath, executorId.FileName);
            // File.Exists is false for directories and unreadable paths, so those also yield null.
            if (File.Exists(execPath))
            {
                return execPath;
            }
            return null;
        }
        
        /// <summary>
        /// Bundled executors folder 
        /// </summary>
        private string BundledExecutorsPath
        {
            get
            {
                if (_constantsOptions.Value.NugetRootPath is null) throw new Exception("Failed to locate local DFU repository");
                return Path.Combine(_constantsOptions.Value.NugetRootPath, "eDfu");
            }
        }

        /// <summary>
        /// Return string representing the path to
        /// LocalDfuRepository
        /// </summary>
        public string LocalDfuRepoRootPath
        {
            get
            {
                // On Windows this typically resolves to C:\ProgramData\Valnenex\DFU; the relative
                // part uses a backslash separator.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex\\DFU");
            }
            
        }

        private readonly IOptions<ConstantsOptions> _constantsOptions;
    }
}
