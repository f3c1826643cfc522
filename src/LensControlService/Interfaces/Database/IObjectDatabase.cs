/*
 * Declares saving and reading whole objects by file name within a given directory, in synchronous
 * and cancellable async forms. Reads require T to have a parameterless constructor, and saves
 * require a reference type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database
{
	public interface IObjectDatabase
	{
		Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken, string directory) where T: class;
		Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory) where T : new();
		void Save<T>(T instance, string fileName, string directory) where T : class;
		T Read<T>(string fileName, string directory) where T : new();
	}
}
