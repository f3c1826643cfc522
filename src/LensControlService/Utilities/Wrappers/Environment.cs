/*
 * Ends the process with the given exit code through System.Environment.Exit.
 */
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers {
    public class Environment : IEnvironment {
        public void Exit(int exitCode) {
            System.Environment.Exit(exitCode);
        }
    }
}
