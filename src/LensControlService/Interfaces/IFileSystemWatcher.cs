/*
 * Declares a watcher that exposes the standard FileSystemWatcher, plus its path, filter, notify
 * filters, raising flag, and Created, Changed and Error events.
 */
using System.IO;

namespace LensControlService.Interfaces
{
	public interface IFileSystemWatcher
	{
		FileSystemWatcher Watcher { get; }
		string Path { get; set; }
		NotifyFilters NotifyFilter { get; set; }

		event FileSystemEventHandler Created;

		event FileSystemEventHandler Changed;

		event ErrorEventHandler Error;

		string Filter { get; set; }
		bool EnableRaisingEvents { get; set; }
	}
}
