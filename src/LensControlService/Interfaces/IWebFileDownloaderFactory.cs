/*
 * Declares creating a new IWebFileDownloader without arguments.
 */
namespace LensControlService.Interfaces
{
	public interface IWebFileDownloaderFactory
	{
		IWebFileDownloader Create();
	}
}
