/*
 * Persists objects as JSON files, one file per object, under a given directory or the configured
 * program data path. Save and SaveAsync serialize first and then write while holding a per-path
 * SemaphoreSlim; SaveAsync writes to a uniquely named temp file and moves it over the target. Read
 * and ReadAsync return a new T when the file is absent, hold the same per-path lock only for the
 * raw text read, and deserialize afterwards. When deserialization fails, the file is copied to a
 * timestamped .bak name and deleted, and a new T is returned, so callers never get a parse
 * exception.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Database;

public class JsonObjectDatabase : IObjectDatabase
{
    /// <summary>
    /// Fallback directory for every method when the directory argument is null, empty or
    /// whitespace; read once from ConstantsOptions at construction.
    /// </summary>
    private readonly string programDataPath;
    private readonly ILogger<JsonObjectDatabase> logger;
    private readonly IFileSystem fileSystem;
    /// <summary>
    /// One single-slot semaphore per combined path string, shared by the sync and async methods, so
    /// a Save and a ReadAsync on the same path exclude each other. Paths that differ as strings get
    /// separate semaphores even if they name the same file.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> fileLockSemaphores = new();

    public JsonObjectDatabase(ILogger<JsonObjectDatabase> logger, IOptions<ConstantsOptions> constantsOptions, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.fileSystem = fileSystem;
        programDataPath = constantsOptions.Value.ProgramDataPath;
    }
    
    private SemaphoreSlim GetOrCreateFileLock(string filePath)
    {
        // GetOrAdd may run the factory more than once under contention, but only one semaphore is
        // stored and returned for a given path.
        return fileLockSemaphores.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
    }

    public void Save<T>(T instance, string fileName, string directory = "") where T : class
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        // The directory is created before writing, so a first save into a new folder succeeds;
        // Read and ReadAsync do not create it.
        if (!fileSystem.DirectoryExists(directory))
        {
            fileSystem.CreateDirectory(directory);
        }

        // Only non-blank names are passed through GetFileName; a null or whitespace name reaches
        // Combine unchanged.
        var sanitizedFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        var filePath = fileSystem.Combine(directory, sanitizedFileName);
        // Serialization runs before the lock is taken, so a type that fails to serialize throws
        // without touching the file or the lock.
        var value = JsonSerializer.Serialize(instance);
        
        var fileLock = GetOrCreateFileLock(filePath);
        fileLock.Wait();
        try
        {
            logger.LogTrace("Saving {Name} to {FilePath}", typeof(T).Name, filePath);
            fileSystem.WriteAllText(filePath, value);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// Asynchronously saves an instance of type T to disk using JSON serialization and thread-safe access with atomic write operations.
    /// </summary>
    /// <typeparam name="T">The type of object to save. Must be a reference type.</typeparam>
    /// <param name="instance">The instance to save to disk.</param>
    /// <param name="fileName">The name of the file to save the instance to.</param>
    /// <param name="directory">The directory to save the file in. If null or empty, uses the default program data path.</param>
    /// <param name="cancellationToken">Cancellation token that can be used to cancel the save operation.</param>
    /// <returns>A task that represents the asynchronous save operation.</returns>
    public async Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken, string directory = "") where T : class
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        if (!fileSystem.DirectoryExists(directory))
        {
            fileSystem.CreateDirectory(directory);
        }

        var sanitizedFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        var filePath = fileSystem.Combine(directory, sanitizedFileName);
        // A fresh GUID in N format (32 hex digits, no dashes) makes each temp name unique, e.g.
        // settings.json becomes settings.json.<32 hex digits>.tmp in the same directory, so
        // concurrent writers never share a temp file.
        var tempFilePath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        var data = JsonSerializer.Serialize(instance);
        
        var fileLock = GetOrCreateFileLock(filePath);
        await fileLock.WaitAsync();
        try
        {
            logger.LogTrace("Asynchronously saving {TypeName} to {FilePath}", typeof(T).Name, filePath);
            await fileSystem.WriteAllTextAsync(tempFilePath, data, cancellationToken);
            
            // The existing target is removed first and the temp file is then moved into its place;
            // between these two calls no file exists at filePath.
            if (fileSystem.FileExists(filePath))
            {
                fileSystem.DeleteFile(filePath);
            }
            
            fileSystem.MoveFile(tempFilePath, filePath);
            
            logger.LogTrace("Successfully saved {TypeName} to {FilePath}", typeof(T).Name, filePath);
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation during the write, is logged, the temp file is
            // removed if present, and the original exception is rethrown; a cleanup failure is
            // swallowed so it cannot replace that exception.
            logger.LogError(ex, "Failed to save {TypeName} to {FilePath}", typeof(T).Name, filePath);
            
            // Clean up temp file if it exists
            if (fileSystem.FileExists(tempFilePath))
            {
                try
                {
                    fileSystem.DeleteFile(tempFilePath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
            
            throw;
        }
        finally
        {
            fileLock.Release();
        }
    }

    public T Read<T>(string fileName, string directory = "") where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        var sanitizedFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        var fullName = fileSystem.Combine(directory, sanitizedFileName);

        // A missing file is not an error: a new T is returned without taking the lock or logging.
        if (!fileSystem.FileExists(fullName))
        {
            return new T();
        }

        string content;
        var fileLock = GetOrCreateFileLock(fullName);
        fileLock.Wait();
        try
        {
            // An I/O error here is not caught below; it propagates to the caller once the finally
            // has released the lock.
            content = fileSystem.ReadAllText(fullName);
        }
        finally
        {
            fileLock.Release();
        }
        
        logger.LogTrace("Reading {Name} from {FilePath}", typeof(T).Name, fullName);
            
        try
        {
            // A document that deserializes to null, such as the literal null, yields a new T
            // instead.
            return JsonSerializer.Deserialize<T>(content) ?? new T();
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "JSON deserialization error reading {Name} from {FilePath}. File may be corrupted. Backing up and returning empty instance.", 
                typeof(T).Name, fullName);
            // Both catch blocks recover the same way: the unreadable file is moved aside, so the
            // next Read finds no file and starts from a new T.
            BackupCorruptedFile(fullName);
            return new T();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading {Name} from {FilePath}. Backing up and returning empty instance.", 
                typeof(T).Name, fullName);
            BackupCorruptedFile(fullName);
            return new T();
        }
    }

    /// <summary>
    /// Same flow as Read, but the text read and the backup take the cancellation token; the lock
    /// wait does not.
    /// </summary>
    public async Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory = "") where T : new()
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = programDataPath;
        }

        var sanitizedFileName = !string.IsNullOrWhiteSpace(fileName) ? fileSystem.GetFileName(fileName) : fileName;
        var filePath = fileSystem.Combine(directory, sanitizedFileName);

        if (!fileSystem.FileExists(filePath))
        {
            return new T();
        }

        string content;
        var fileLock = GetOrCreateFileLock(filePath);
        await fileLock.WaitAsync();
        try
        {
            content = await fileSystem.ReadAllTextAsync(filePath, cancellationToken);
            logger.LogTrace("Reading {Name} from {FilePath}", typeof(T).Name, filePath);
        }
        finally
        {
            fileLock.Release();
        }
            
        try
        {
            return JsonSerializer.Deserialize<T>(content) ?? new T();
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "JSON deserialization error reading {Name} from {FilePath}. File may be corrupted. Backing up and returning empty instance.", 
                typeof(T).Name, filePath);
            // A cancellation during the backup is caught inside BackupCorruptedFileAsync, so this
            // still returns a new T.
            await BackupCorruptedFileAsync(filePath, cancellationToken);
            return new T();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading {Name} from {FilePath}. Backing up and returning empty instance.", 
                typeof(T).Name, filePath);
            await BackupCorruptedFileAsync(filePath, cancellationToken);
            return new T();
        }
    }

    /// <summary>
    /// Backs up a corrupted file by moving it with a timestamp extension (async version).
    /// </summary>
    private async Task BackupCorruptedFileAsync(string filePath, CancellationToken cancellationToken)
    {
        try
        {
            if (!fileSystem.FileExists(filePath))
            {
                return;
            }

            // Local time in yyyyMMdd_HHmmss form, so the backup sits next to the file as
            // name.corrupted.<timestamp>.bak. Two backups of one file within the same second get
            // the same name; CopyFile with overwrite false then throws, the catch logs it, and the
            // corrupted file stays.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = filePath + ".corrupted." + timestamp + ".bak";
            
            logger.LogWarning("Backing up corrupted file from {FilePath} to {BackupPath}", filePath, backupPath);
            
            // Only the copy runs on the thread pool; the delete below runs on the calling thread
            // and only if the copy returned without throwing.
            await Task.Run(() =>
            {
                fileSystem.CopyFile(filePath, backupPath, overwrite: false);
            }, cancellationToken);
            fileSystem.DeleteFile(filePath);
            
            logger.LogInformation("Successfully backed up and removed corrupted file. Backup: {BackupPath}", backupPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to backup corrupted file {FilePath}. File will remain but may cause issues.", filePath);
            // Don't throw - we still want to return empty instance
        }
    }
    
    /// <summary>
    /// Backs up a corrupted file by moving it with a timestamp extension (sync version).
    /// </summary>
    private void BackupCorruptedFile(string filePath)
    {
        try
        {
            if (!fileSystem.FileExists(filePath))
            {
                return;
            }

            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = filePath + ".corrupted." + timestamp + ".bak";
            
            logger.LogWarning("Backing up corrupted file from {FilePath} to {BackupPath}", filePath, backupPath);
            
            // Copy first, then delete: if the copy throws, the delete is skipped and the original
            // file remains.
            fileSystem.CopyFile(filePath, backupPath, overwrite: false);
            fileSystem.DeleteFile(filePath);
            
            logger.LogInformation("Successfully backed up and removed corrupted file. Backup: {BackupPath}", backupPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to backup corrupted file {FilePath}. File will remain but may cause issues.", filePath);
            // Don't throw - we still want to return empty instance
        }
    }
}
