/*
 * Installs an MSI package silently by running msiexec through an injected process wrapper, then
 * maps its exit code to success or failure. A post-install property either suppresses app launch
 * or names the session the app should start in.
 */
using Microsoft.Extensions.Logging;
using LensControlService.Interfaces;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop
{
    public record PostInstallConfig
    {
        public bool DontStartLens { get; init; }
        public int StartLensForSessionId { get; init; }
    }

    public class LensDesktopInstaller : ILensDesktopInstaller
    {
        private ILogger<LensDesktopInstaller> logger;
        private IProcess process;

        public LensDesktopInstaller(ILogger<LensDesktopInstaller> logger, IProcess process)
        {
            this.logger = logger;
            this.process = process;
        }

        /// <summary>
        /// Each call reuses the one injected process object and overwrites its start info, so calls
        /// on the same instance must not overlap.
        /// </summary>
        public async Task<bool> InstallAsync(string installable, PostInstallConfig config, CancellationToken cancellationToken)
        {
            var baseParams = "/qn /norestart";
            // DontStartLens takes precedence, and then the session id is ignored. For example,
            // DontStartLens false with session 2 appends STARTAPPFORSESSIONID=2, while true
            // appends STARTAPPS=0.
            var optionalArgs = config.DontStartLens ? "STARTAPPS=0" : $"STARTAPPFORSESSIONID={config.StartLensForSessionId}";

            process.StartInfo.FileName = "msiexec.exe";
            process.StartInfo.Arguments = $"/i \"{installable}\" {baseParams} {optionalArgs}";
            process.StartInfo.UseShellExecute=false;
            process.Start();
            // Cancelling the token ends the wait. ExitCode is read right after it.
            await process.WaitForExitAsync(cancellationToken);

            logger.LogInformation("Lens Desktop installer returned exit code: {ExitCode}", process.ExitCode);

            // Allow 1641 and 3010 (restart initiated or required) as success codes
            return process.ExitCode == 0 || process.ExitCode == 1641 || process.ExitCode == 3010;
        }
    }
}
