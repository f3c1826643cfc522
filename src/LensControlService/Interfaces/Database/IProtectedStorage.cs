/*
 * Declares reading a stored value by key and a cancellable async secrets transfer.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database
{
	public interface IProtectedStorage
	{
		string GetValue(string key);
		Task TransferSecretsAsync(CancellationToken cancellationToken);
	}
}
