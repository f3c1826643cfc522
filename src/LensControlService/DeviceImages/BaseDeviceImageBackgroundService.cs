/*
 * Gives the device image background services a shared check that a product image stored on disk
 * exists and holds a valid image. FileExists strips the media prefix and asks the file system
 * abstraction whether the file exists. It then opens the file and runs the image validator,
 * logging why a file is rejected.
 */
namespace LensControlService.DeviceImages;

using Microsoft.Extensions.Logging;
using LensControlService.Events;
using LensControlService.DeviceImages.Data;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using LensControlService.DeviceImages.Helpers;

/// <summary>Base of the device image services: checks the downloaded product images they refer to.</summary>
public abstract class BaseDeviceImageBackgroundService : EventHandlingBackgroundService
{
    private readonly IFileSystem fileSystem;

    protected BaseDeviceImageBackgroundService(
        IDeviceProductImageDataIO deviceProductImageDataIO,
        IFileSystem fileSystem,
        ILogger logger,
        string name,
        IBus eventBus,
        TimeSpan? taskCompletionTimeout = null)
        : base(logger, name, eventBus, taskCompletionTimeout)
    {
        this.fileSystem = fileSystem;
    }

    /// <summary>Whether the local image a media URL (media:///path) points to exists and is a complete image.</summary>
    protected bool FileExists(string mediaUrl)
    {
        // The prefix is matched case-insensitively; a URL without the prefix is used unchanged as
        // the path.
        string path = mediaUrl.StartsWith(DeviceImageBackgroundServiceConst.MEDIA_PREFIX, StringComparison.OrdinalIgnoreCase)
            ? mediaUrl[DeviceImageBackgroundServiceConst.MEDIA_PREFIX.Length..]
            : mediaUrl;
        // A missing file returns false without logging; only unreadable or invalid files are
        // logged.
        if (!this.fileSystem.FileExists(path))
        {
            return false;
        }

        // Only IOException is caught, so a file that vanishes or is locked between the existence
        // check and the open counts as missing. Other exceptions from opening or validating the
        // file reach the caller.
        try
        {
            using Stream stream = this.fileSystem.OpenRead(path);
            ImageValidationResult result = ImageValidator.ValidateImageFormat(stream, path);
            if (!result.IsValid)
            {
                this.logger.LogWarning("[FileValidation] {Path} is not a valid image: {Reason}", path, result.FailureReason);
            }

            return result.IsValid;
        }
        catch (IOException ex)
        {
            this.logger.LogWarning(ex, "[FileValidation] {Path} cannot be read", path);
            return false;
        }
    }
}
