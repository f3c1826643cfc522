/*
 * Contract for a cancellable install of an installable with post-install configuration, returning
 * a Boolean outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution.SoftwareUpdate.LensDesktop
{
	public interface ILensDesktopInstaller
	{
		Task<bool> InstallAsync(string installable, PostInstallConfig config, CancellationToken cancellationToken);
	}
}
