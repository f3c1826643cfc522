/*
 * Immutable record for one device's queued image download: identifiers, color and ear cushion
 * inputs, optional raw product images, the resolved image list and the retry count.
 */
namespace LensControlService.DeviceImages;

using LensControlService.Events;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;

/// <summary>
/// Represents the state of device image to download
/// </summary>
public record class DeviceImageDownloadState
{
    public required string DeviceId { get; init; }

    public required string Pid { get; init; }

    public string ColorCode { get; init; }

    public EarCushionType? EarCushionType { get; init; }

    /// <summary>
    /// Starts at zero; each retry queues a copy with this incremented.
    /// </summary>
    public int RetryCount { get; init; }

    public ProductImages? ProductImages { get; init; }

    public IEnumerable<ProductImageData> ProductImageData { get; init; } = Array.Empty<ProductImageData>();
}
