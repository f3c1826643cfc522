/*
 * The factory builds a debouncer from named options, and ShouldBeProcessed tells whether a key's
 * notification passes.
 */
namespace LensControlService.DeviceLibraries.ValnenexBus
{
	public interface ILibraryNotificationDebouncerFactory
	{
		ILibraryNotificationDebouncer<TKey> Create<TKey>(string optionsName);
	}

	public interface ILibraryNotificationDebouncer<TKey>
	{
		bool ShouldBeProcessed(TKey key);
	}
}
