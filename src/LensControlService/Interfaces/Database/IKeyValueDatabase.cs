/*
 * Declares a string-keyed store with synchronous reads and saves of strings or enum values, a
 * delete, and cancellable async string save and read. The enum overloads require T to be a struct
 * enum.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database
{
	public interface IKeyValueDatabase
	{
		string Read(string key);
		T Read<T>(string key) where T : struct, Enum;
		void Save(string key, string value);

		void Save<T>(string key, T value) where T : struct, Enum;
		void Delete(string key);

		Task SaveAsync(string key, string value, CancellationToken cancellationToken = default);
		Task<string> ReadAsync(string key, CancellationToken cancellationToken = default);
	}
}
