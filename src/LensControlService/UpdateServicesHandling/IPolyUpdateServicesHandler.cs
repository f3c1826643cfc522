/*
 * Contract for a scan of existing services followed by watching, bounded by a cancellation token.
 */
namespace LensControlService.UpdateServicesHandling;

public interface IPolyUpdateServicesHandler
{
    Task DetectAndDisablePolyUpdateServicesAsync(CancellationToken cancellationToken);
}
