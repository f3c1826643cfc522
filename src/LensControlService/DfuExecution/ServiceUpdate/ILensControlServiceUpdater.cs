/*
 * Contract for a cancellable attempt to update the service, with a Boolean outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DfuExecution.ServiceUpdate
{
   public interface ILensControlServiceUpdater
   {
      Task<bool> TryUpdateServiceAsync(CancellationToken cancellationToken);
   }
}
