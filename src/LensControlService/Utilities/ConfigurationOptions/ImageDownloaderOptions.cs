/*
 * Retry count and delay in minutes for image downloads; both default to zero.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class ImageDownloaderOptions
{
  public int MaxRetryDownloadImageCount { get; set; }
  public double RetryDownloadImageDelayInMinutes { get; set; }
}
