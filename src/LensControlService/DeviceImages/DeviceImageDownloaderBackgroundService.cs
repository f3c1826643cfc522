/*
 * Keeps product images for attached devices on local disk and announces them on the event bus.
 * Device enumeration, attach and update events, plus an ear cushion setting read, put download
 * states on a blocking queue. A single long-running loop started in InitializeAsync drains that
 * queue: it resolves which images a device needs, downloads missing files, stores the result in a
 * per-device dictionary, persists the whole dictionary and publishes a DownloadedImages event.
 * Failed items are requeued after a delay until the retry limit, after which a failure event is
 * published. At startup the dictionary is seeded from the persisted cache, keeping only devices
 * whose files all pass the check.
 */
namespace LensControlService.DeviceImages;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using LensControlService.Events;
using LensControlService.DeviceImages.Data;
using LensControlService.Interfaces;
using LensControlService.Devices;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;
using LensControlService.DeviceImages.Helpers;

public sealed class DeviceImageDownloaderBackgroundService : BaseDeviceImageBackgroundService
{
    private readonly IGraphQlQuery graphQlProductImagesQuery;
    private readonly IDeviceProductImageDataIO deviceProductImageDataIO;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IFileSystem fileSystem;
    private readonly IDevicesRepository devicesRepository;

    /// <summary>
    /// Work queue shared by the event handlers, the delayed retry tasks and the single consumer
    /// loop.
    /// </summary>
    private readonly BlockingCollection<DeviceImageDownloadState> imagesDownloads = new ();
    /// <summary>
    /// Maps a device id to its downloaded images, where each Url is the local media URL. A device
    /// found here with every file passing FileExists is skipped when it is queued again.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEnumerable<ProductImageData>> deviceImageDownloaded = new ();
    private readonly string productImagesPath;

    private Task? downloadDeviceImageTask;
    private bool isDisposed;

    // Device images download retry parameters
    private readonly int maxRetryDownloadImageCount = 2;
    private readonly double retryDownloadImageDelayInMinutes = 1; // 1 minute

    public DeviceImageDownloaderBackgroundService(
        ILogger<DeviceImageDownloaderBackgroundService> logger,
        IBus eventBus,
        IGraphQlQuery graphQlProductImageQuery,
        IWebFileDownloader webFileDownloader,
        IFileSystem fileSystem,
        IDevicesRepository devicesRepository,
        IDeviceProductImageDataIO deviceProductImageDataIO,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<ImageDownloaderOptions> imageDownloaderOptions,
        TimeSpan? taskCompletionTimeout = null)
        : base(deviceProductImageDataIO, fileSystem, logger, nameof(DeviceImageDownloaderBackgroundService), eventBus, taskCompletionTimeout)
    {
        this.graphQlProductImagesQuery = graphQlProductImageQuery;
        this.webFileDownloader = webFileDownloader;
        this.fileSystem = fileSystem;
        this.deviceProductImageDataIO = deviceProductImageDataIO;
        this.devicesRepository = devicesRepository;

        // A configured value of zero or less falls back to 3, so the field initializer is always
        // replaced. With 3, a device gets up to four attempts (RetryCount 0 to 3) before a failure
        // event.
        this.maxRetryDownloadImageCount = imageDownloaderOptions.Value.MaxRetryDownloadImageCount > 0 ?
                                          imageDownloaderOptions.Value.MaxRetryDownloadImageCount :
                                          3;
        // The delay uses the same fallback: a non-positive value becomes one minute between a
        // failure and its requeue.
        this.retryDownloadImageDelayInMinutes = imageDownloaderOptions.Value.RetryDownloadImageDelayInMinutes > 0 ?
                                               imageDownloaderOptions.Value.RetryDownloadImageDelayInMinutes :
                                               1;

        // Folder under the program data path where image files are saved; InitializeAsync creates
        // it if it is absent.
        this.productImagesPath = Path.Combine(constantsOptions.Value.ProgramDataPath, Helpers.DeviceImageBackgroundServiceConst.PRODUCT_IMAGES_FOLDER);

        // Attach, update and enumeration events all go through QueueDeviceImagesToDownload, while
        // the setting read handler queues through UpdateDeviceProperties.
        this.subscription.RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated);
        this.subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        this.subscription.RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated);
        this.subscription.RegisterNonBlocking<DeviceSettingValueRead>(HandleGetDeviceImage);
    }

    protected override void Dispose(bool disposing)
    {
        // Repeated Dispose calls return here without touching the queue or the task again.
        if (this.isDisposed)
        {
            return;
        }

        this.isDisposed = true;

        if (disposing)
        {
            // Dispose resources owned by this background service instance
            this.imagesDownloads.Dispose();

            // Wait for background image download processing to complete
            this.downloadDeviceImageTask?.Wait();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// LongRunning asks for a dedicated thread, because the loop blocks on the queue. Unwrap makes
    /// the stored task complete when the async loop itself ends rather than at its first await, and
    /// that task is the one Dispose waits on.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Start image download task first before loading cached images.
        this.downloadDeviceImageTask = Task.Factory.StartNew(
            async () => { await DownloadDeviceImagesProcessAsync(); },
            TaskCreationOptions.LongRunning).Unwrap();

        if (!this.fileSystem.DirectoryExists(this.productImagesPath))
        {
            this.fileSystem.CreateDirectory(this.productImagesPath);
        }

        // Keep only cached product images whose files exist in the filesystem
        IDictionary<string, IEnumerable<ProductImageData>> dataFromCache = await this.deviceProductImageDataIO.LoadDataAsync(gracefulShutdownToken);

        // Entries with a null or empty list, or with any file failing FileExists, stay out of the
        // dictionary, so the next event for that device passes ShouldDownloadDeviceImage. Example:
        // a cached device with three images, one of them deleted from disk, is logged with a count
        // of 1 and is not restored.
        foreach (KeyValuePair<string, IEnumerable<ProductImageData>> keyValuePair in dataFromCache)
        {
            if (keyValuePair.Value is not null && keyValuePair.Value.Any())
            {
                // Validate ALL images against filesystem
                var allMissingOrCorrupted = keyValuePair.Value.Where(img => !this.FileExists(img.Url)).ToList();

                if (allMissingOrCorrupted.Any())
                {
                    // Cache is corrupted - files are missing or invalid
                    this.logger.LogWarning(
                        "[{DeviceId}] Found {Count} corrupted/missing cached images (URLs: {Urls}), will re-download",
                        keyValuePair.Key,
                        allMissingOrCorrupted.Count,
                        string.Join(", ", allMissingOrCorrupted.Select(i => i.Url)));
                }
                else
                {
                    // All cached images exist and are valid
                    this.deviceImageDownloaded[keyValuePair.Key] = keyValuePair.Value;
                }
            }
        }
    }

    private void HandleDevicesEnumerated(DevicesEnumerated device)
    {
        // Each enumerated device is queued on its own; devices already complete on disk are
        // filtered out inside QueueDeviceImagesToDownload.
        foreach (DeviceData device_properties in device.DevicesProperties)
        {
            this.QueueDeviceImagesToDownload(device_properties);
        }
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        this.QueueDeviceImagesToDownload(deviceAttached.Properties);
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        this.QueueDeviceImagesToDownload(deviceUpdated.Properties);
    }

    /// <summary>
    /// Only a read of the setting named exactly "Ear Cushion Type" that has a ValueEnum does any
    /// work; every other read completes at once.
    /// </summary>
    private Task HandleGetDeviceImage(DeviceSettingValueRead read)
    {
        if (!IsEarCushionSetting(read.Setting.Name))
        {
            return Task.CompletedTask;
        }

        if (read.Setting.ValueEnum is not null)
        {
            this.UpdateDeviceProperties(read);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a state from the device's properties with RetryCount 0 and no resolved image list, so
    /// the consumer loop starts at the ProductImages or cloud step.
    /// </summary>
    private void QueueDeviceImagesToDownload(DeviceData deviceData)
    {
        if (!this.ShouldDownloadDeviceImage(deviceData))
        {
            return;
        }

        try
        {
            var downloadState = new DeviceImageDownloadState
            {
                DeviceId = deviceData.DeviceId,
                Pid = deviceData.LensProductId,
                ProductImages = deviceData.ProductImages,
                ColorCode = deviceData.ColorCode,
                EarCushionType = deviceData.EarCushionType,
            };
            
            // Add throws once the queue is disposed or marked complete; the catch turns that into
            // a log entry instead of an exception in the event handler.
            this.imagesDownloads.Add(downloadState);
            this.logger.LogDebug("[{DeviceId}] Added to download images queue", deviceData.DeviceId);
        }
        catch (Exception error)
        {
            this.logger.LogError(error, "[{DeviceId}] Failed to queue device images", deviceData.DeviceId);
        }
    }

    private async Task DownloadDeviceImagesProcessAsync()
    {
        try
        {
            // Blocks until items arrive. Cancelling the shutdown token ends the enumeration with
            // OperationCanceledException, which the outer handler catches.
            var imageDownloads = this.imagesDownloads.GetConsumingEnumerable(this.gracefulShutdownToken);
            foreach (var download in imageDownloads)
            {
                this.gracefulShutdownToken.ThrowIfCancellationRequested();

                // Kept apart from download so that state resolved by
                // GetDeviceImagesToDownloadAsync travels into a retry and the next attempt skips
                // resolution. If resolution itself throws, the retry carries the original state
                // and resolves again.
                var currentDownload = download;

                try
                {
                    currentDownload = await this.GetDeviceImagesToDownloadAsync(currentDownload);

                    var downloadedImages = await this.DownloadImagesAndGetImagesDataAsync(currentDownload.ProductImageData!);
                    // An empty result also covers a missing Pid, no cloud data or only blank URLs;
                    // these take the retry path just like a thrown error.
                    if (downloadedImages is null || !downloadedImages.Any())
                    {
                        // No images downloaded - try again
                        this.TrySchedulingForRetry(currentDownload);
                        continue;
                    }

                    this.logger.LogDebug("[{DeviceId}] Downloaded images: \"{Images}\"", currentDownload.DeviceId, System.Text.Json.JsonSerializer.Serialize(downloadedImages));

                    // Replaces any earlier entry for the device, and the save below writes the
                    // whole dictionary, not only this device.
                    this.deviceImageDownloaded[currentDownload.DeviceId] = downloadedImages;

                    await this.deviceProductImageDataIO.SaveDataAsync(this.deviceImageDownloaded, this.gracefulShutdownToken);

                    this.subscription.Publish(new DownloadedImages
                    {
                        DeviceId = currentDownload.DeviceId,
                        ProductImageData = downloadedImages,
                        Success = true,
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a download leaves the loop at once, and this item is not
                    // retried.
                    this.logger.LogDebug("[{DeviceId}] Image download cancelled for PID = {Pid} during shutdown", download.DeviceId, download.Pid);
                    break;
                }
                catch (Exception error)
                {
                    // RetryCount is zero-based, so the attempt number is logged as RetryCount + 1.
                    this.logger.LogError(error,
                        "[{DeviceId}] Try number {RetryCount} of {MaxRetryCount}, Failed to download images for device Pid = {Pid}",
                        download.DeviceId,
                        currentDownload.RetryCount + 1,
                        this.maxRetryDownloadImageCount,
                        download.Pid);
                    this.TrySchedulingForRetry(currentDownload);
                }
            }
        }
        catch (OperationCanceledException)
        {
            this.logger.LogDebug("Image download loop cancelled during shutdown");
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Unexpected error in image download loop");
        }
    }

    private void TrySchedulingForRetry(DeviceImageDownloadState download)
    {
        // Example with a limit of 3: states with RetryCount 0, 1 and 2 are requeued as 1, 2 and 3,
        // and a failure at RetryCount 3 publishes Success false with an empty list.
        if (download.RetryCount >= this.maxRetryDownloadImageCount)
        {
            // No more retries - publish failure event and move on
            this.subscription.Publish(new DownloadedImages
            {
                DeviceId = download.DeviceId,
                ProductImageData = Array.Empty<ProductImageData>(),
                Success = false,
            });
            return;
        }

        // Schedule retry with delay and if scheduling fails due to shutdown, just log and exit - no fallback
        var retryDownload = download with { RetryCount = download.RetryCount + 1 };

        // The delay runs in a tracked task, so the consumer loop goes on with other devices. The
        // requeued copy carries the resolved image list and the incremented count.
        this.tasksTracker.Run(async () =>
        {
            try
            {
                // Cancellation during the wait throws OperationCanceledException, which is caught
                // below, so the retry is dropped.
                await Task.Delay(TimeSpan.FromMinutes(this.retryDownloadImageDelayInMinutes), this.gracefulShutdownToken);
                
                // Only add to queue if not shutting down
                if (!this.gracefulShutdownToken.IsCancellationRequested)
                {
                    this.imagesDownloads.Add(retryDownload);
                }
            }
            catch (OperationCanceledException)
            {
                this.logger.LogDebug("[{DeviceId}] Retry scheduling cancelled during shutdown", download.DeviceId);
            }
        });
    }

    /// <summary>
    /// Each step returns a copy made with a with-expression, leaving the dequeued state unchanged.
    /// The cloud step is reached only when ProductImages is null or has no edges.
    /// </summary>
    private async Task<DeviceImageDownloadState> GetDeviceImagesToDownloadAsync(DeviceImageDownloadState imageDownloadItem)
    {
        // First: images to download are already known, use them directly
        if (imageDownloadItem.ProductImageData is not null && imageDownloadItem.ProductImageData.Any())
        {
            return imageDownloadItem;
        }

        // Second: have raw ProductImages - extract the images from them
        if (imageDownloadItem.ProductImages is not null && imageDownloadItem.ProductImages.Edges.Count > 0)
        {
            var productImagesData = GetImagesFromProductImages(new ProductImageParam
            {
                ProductImages = imageDownloadItem.ProductImages,
                ColorCode = imageDownloadItem.ColorCode.ToColorEnum(),
                EarCushionType = imageDownloadItem.EarCushionType,
            });
            return imageDownloadItem with { ProductImageData = productImagesData };
        }

        // Third: fetch from cloud only as last resort
        var imagesFromCloud = await this.GetDeviceImagesFromCloud(imageDownloadItem);
        return imageDownloadItem with { ProductImageData = imagesFromCloud };
    }

    private static IEnumerable<ProductImageData> GetImagesFromProductImages(ProductImageParam param)
    {
        return param.ProductImages is null ?
               Array.Empty<ProductImageData>() :
               ProductImageServiceHelper.GetImagesWithTags(param);
    }

    private async Task<IEnumerable<ProductImageData>> GetDeviceImagesFromCloud(DeviceImageDownloadState deviceData)
    {
        // With no Pid, no query is made, and the empty result sends the state to the retry path.
        if (string.IsNullOrWhiteSpace(deviceData.Pid))
        {
            return Array.Empty<ProductImageData>();
        }

        var response = await this.graphQlProductImagesQuery.GetProductImagesDataAsync(deviceData.Pid, this.gracefulShutdownToken);
        // A missing response, product or image collection is treated as no data.
        if (response?.HardwareProduct?.ProductImages is null)
        {
            this.logger.LogDebug("[{DeviceId}] No product images data received from cloud for PID: {Pid}", deviceData.DeviceId, deviceData.Pid);
            return Array.Empty<ProductImageData>();
        }

        return GetImagesFromProductImages(new ProductImageParam
        {
            ProductImages = response.HardwareProduct.ProductImages,
            ColorCode = deviceData.ColorCode.ToColorEnum(),
            EarCushionType = deviceData.EarCushionType,
        });
    }

    private async Task<IEnumerable<ProductImageData>?> DownloadImagesAndGetImagesDataAsync(IEnumerable<ProductImageData> imagesData)
    {
        // Entries with a blank Url are skipped, so the result can be empty even when the input is
        // not.
        var downloadedImages = new List<ProductImageData>();

        foreach (var image in imagesData)
        {
            if (string.IsNullOrWhiteSpace(image.Url))
            {
                continue;
            }

            string fileName = Path.GetFileName(image.Url);
            string localFilePath = Path.Combine(this.productImagesPath, fileName);
            string mediaUrl = DeviceImageBackgroundServiceConst.MEDIA_PREFIX + localFilePath.Replace("\\", "/");

            // Download if file doesn't exist OR if it exists but is corrupted/invalid
            if (!this.fileSystem.FileExists(localFilePath) || !this.FileExists(mediaUrl))
            {
                this.logger.LogDebug("[FileValidation] Downloading image: {FileName} (File missing or corrupted)", fileName);
                // The downloader gets only the folder, so the media URL built above matches the
                // saved file only if the download is stored under the URL's file name.
                await this.webFileDownloader.DownloadAsync(image.Url, this.productImagesPath, this.gracefulShutdownToken);
            }

            // An existing file that passes both checks is reused without a download. Url points at
            // the local media URL and OriginUrl keeps the remote address.
            downloadedImages.Add(new ProductImageData
            {
                Key = image.Key,
                Url = mediaUrl,
                OriginUrl = image.Url,
            });
        }

        return downloadedImages;
    }

    /// <summary>
    /// True for an unknown device, and for a known one where any stored media URL now fails
    /// FileExists.
    /// </summary>
    private bool ShouldDownloadDeviceImage(DeviceData deviceData)
    {
        return !this.deviceImageDownloaded.ContainsKey(deviceData.DeviceId) ||
               this.deviceImageDownloaded[deviceData.DeviceId].Any(file => !this.FileExists(file.Url));
    }

    /// <summary>
    /// An ordinal, case-sensitive match on the whole name.
    /// </summary>
    private static bool IsEarCushionSetting(string settingName) =>
        settingName.Equals("Ear Cushion Type");

    /// <summary>
    /// Queues without the ShouldDownloadDeviceImage check, so a device whose images are all on disk
    /// is still processed again with its new cushion type.
    /// </summary>
    private void UpdateDeviceProperties(DeviceSettingValueRead read)
    {
        if (read.Setting.ValueEnum is null)
        {
            this.logger.LogWarning("[{DeviceId}] Device setting {SettingName} has no value", read.DeviceId, read.Setting.Name);
            return;
        }

        // The converted ValueEnum is written to the properties object returned by the repository,
        // and those values are then copied into the queued state.
        var device = this.devicesRepository.GetAttachedDevice(read.DeviceId).Properties;
        device.EarCushionType = read.Setting.ValueEnum.ToEarCushionType();

        this.logger.LogInformation("[{DeviceId}] Device setting {SettingName} changed to {Value}", read.DeviceId, read.Setting.Name, read.Setting.ValueEnum);

        // Queue downloading the device images since EarCushion Type has change and may return another image.
        this.imagesDownloads.Add(new DeviceImageDownloadState 
        { 
            DeviceId = read.DeviceId,
            Pid = device.Pid,
            ColorCode = device.ColorCode,
            EarCushionType = device.EarCushionType,
            ProductImages = device.ProductImages,
        });
    }
}
