/*
 * Declares a cancellable download of a URL into a directory. It raises events for start and
 * progress with long values, success and failure with strings, and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	public interface IWebFileDownloader
	{
		event Action<long> ProgressChanged;
		event Action<long> Started;
		event Action<string> Succeeded;
		event Action<string> Failed;
		event Action Canceled;
		Task DownloadAsync(string url, string directory, CancellationToken cancellation);
	}
}
