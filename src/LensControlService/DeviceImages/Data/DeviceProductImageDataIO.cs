/*
 * Stores and loads one dictionary of product image lists in the object database, under a fixed
 * entry name and a directory taken from configuration. Loads and saves on the same instance share
 * one single-permit semaphore, so they run one at a time. Dispose releases the semaphore.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceImages.Data;

/// <summary>
/// Inputs for building image lists: the images to choose from, plus an optional color and ear
/// cushion type that narrow the choice.
/// </summary>
public class ProductImageParam
{
    public ProductImages? ProductImages { get; set; }
    public Color? ColorCode { get; set; }
    public EarCushionType? EarCushionType { get; set; }
}

/// <summary>
/// Provides methods to load and save device product image data asynchronously.
/// </summary>
public interface IDeviceProductImageDataIO : IDisposable
{
    /// <summary>
    /// Loads the device product image data asynchronously.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A dictionary containing the loaded device product image data.</returns>
    Task<IDictionary<string, IEnumerable<ProductImageData>>> LoadDataAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// Saves the device product image data asynchronously.
    /// </summary>
    /// <param name="deviceProductImageData">The device product image data to be saved.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task SaveDataAsync(
        IDictionary<string, IEnumerable<ProductImageData>> deviceProductImageData,
        CancellationToken cancellationToken);
}

public class DeviceProductImageDataIO : IDeviceProductImageDataIO
{
    private bool disposed;
    private readonly IObjectDatabase database;
    /// <summary>
    /// One permit, so it works as an async lock around every database call.
    /// </summary>
    private readonly SemaphoreSlim fileAccessSemaphore;
    private readonly string deviceProductImages;
    private readonly string databaseKeyDirectory;

    public DeviceProductImageDataIO(
        IObjectDatabase database,
        IOptions<ConstantsOptions> constantsOptions)
    {
        this.database = database;
        deviceProductImages = "DeviceProductImages";
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
        fileAccessSemaphore = new SemaphoreSlim(1, 1);
    }

    public async Task<IDictionary<string, IEnumerable<ProductImageData>>> LoadDataAsync(CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait never releases a permit it did not
        // get.
        await fileAccessSemaphore.WaitAsync(cancellationToken);

        try
        {
            // Reads into a ConcurrentDictionary so callers can change the result from several
            // threads; if the read yields null, an empty dictionary is returned instead.
            return await database.ReadAsync<ConcurrentDictionary<string, IEnumerable<ProductImageData>>>(deviceProductImages, cancellationToken, databaseKeyDirectory)
                   ?? new ConcurrentDictionary<string, IEnumerable<ProductImageData>>();
        }
        finally
        {
            fileAccessSemaphore.Release();
        }
    }

    public async Task SaveDataAsync(IDictionary<string, IEnumerable<ProductImageData>> deviceProductImageData, CancellationToken cancellationToken)
    {
        await fileAccessSemaphore.WaitAsync(cancellationToken);

        try
        {
            // Writes the whole dictionary under the same name and directory that LoadDataAsync
            // reads from.
            await database.SaveAsync(deviceProductImageData, deviceProductImages, cancellationToken, databaseKeyDirectory);
        }
        finally
        {
            fileAccessSemaphore.Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // A second Dispose call returns here, so the semaphore is disposed at most once.
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            fileAccessSemaphore.Dispose();
        }

        disposed = true;
    }
}
