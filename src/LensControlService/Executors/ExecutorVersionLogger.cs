/*
 * Logs each executor's version, reusing a cache from the object database when it was written for
 * the same service version and covers every requested executor. Otherwise it starts an unawaited
 * background task, so the caller returns immediately. That task runs each executor with --version
 * one after another, logs the output, and saves a fresh cache. The cache read itself happens on
 * the caller's thread.
 */
using System.Diagnostics;
using System.IO;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Executors;

public sealed class ExecutorVersionLogger : IExecutorVersionLogger
{
  /// <summary>
  /// Name under which the cache object is read from and saved to the cache directory.
  /// </summary>
  internal const string CacheFileName = "ExecutorVersionCache";

  private readonly ILogger<ExecutorVersionLogger> logger;
  private readonly IObjectDatabase objectDatabase;
  private readonly IFileSystem fileSystem;
  private readonly string cacheDirectory;

  public ExecutorVersionLogger(
    ILogger<ExecutorVersionLogger> logger,
    IObjectDatabase objectDatabase,
    IFileSystem fileSystem,
    IOptions<ConstantsOptions> constantsOptions)
  {
    this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    this.objectDatabase = objectDatabase ?? throw new ArgumentNullException(nameof(objectDatabase));
    this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    
    ArgumentNullException.ThrowIfNull(constantsOptions, nameof(constantsOptions));
    // A blank data path becomes empty, and that empty string is what the object database receives
    // as the directory.
    cacheDirectory = string.IsNullOrWhiteSpace(constantsOptions.Value.ServiceProgramDataPath) ? string.Empty : constantsOptions.Value.ServiceProgramDataPath;
  }

  public void LogVersionsInBackground(IReadOnlyList<string> executorFileNames, string executorDirectory, string serviceVersion)
  {
    var currentVersion = serviceVersion;

    var cachedData = objectDatabase.Read<ExecutorVersionCache>(CacheFileName, cacheDirectory);
    if (IsCacheValid(cachedData, currentVersion, executorFileNames))
    {
      LogFromCache(cachedData!);
      return;
    }

    // The task is not awaited. Save failures are caught inside DetectAndCacheVersionsAsync, and
    // process failures inside GetExecutorVersionAsync.
    _ = Task.Run(() => DetectAndCacheVersionsAsync(executorFileNames, executorDirectory, currentVersion));
  }

  /// <summary>
  /// Valid only when the cache has entries, its ServiceVersion equals the current one, and it holds
  /// a key for every requested file. Extra keys are allowed, so cache {a, b} serves a request for
  /// [a].
  /// </summary>
  internal static bool IsCacheValid(ExecutorVersionCache? cache, string? currentVersion, IReadOnlyList<string> executorFileNames)
  {
    if (cache?.Versions == null || cache.Versions.Count == 0)
    {
      return false;
    }

    if (cache.ServiceVersion != currentVersion)
    {
      return false;
    }

    foreach (var fileName in executorFileNames)
    {
      if (!cache.Versions.ContainsKey(fileName))
      {
        return false;
      }
    }

    return true;
  }

  internal void LogFromCache(ExecutorVersionCache cache)
  {
    logger.LogDebug("Logging executor versions from cache (service version: {ServiceVersion})", cache.ServiceVersion);
    
    // Logs every cached entry, including ones for executors no longer requested.
    foreach (var kvp in cache.Versions)
    {
      logger.LogInformation("Executor {ExecutorFileName} version: {Version} (cached)", kvp.Key, kvp.Value);
    }
  }

  internal async Task DetectAndCacheVersionsAsync(IReadOnlyList<string> executorFileNames, string executorDirectory, string? currentVersion)
  {
    logger.LogDebug("Detecting executor versions in background (service version: {ServiceVersion})", currentVersion);

    var versions = new Dictionary<string, string>();

    // Executors run one at a time, so each slow executor can add up to the 5-second timeout.
    foreach (var fileName in executorFileNames)
    {
      var version = await GetExecutorVersionAsync(fileName, executorDirectory).ConfigureAwait(false);
      // A failed lookup leaves the file out of the cache, so IsCacheValid rejects the cache next
      // time and detection reruns.
      if (version != null)
      {
        versions[fileName] = version;
        logger.LogInformation("Executor {ExecutorFileName} version: {Version}", fileName, version);
      }
    }

    var cache = new ExecutorVersionCache
    {
      ServiceVersion = currentVersion!,
      Versions = versions
    };

    try
    {
      // The cache is saved even when some or all versions were not found.
      objectDatabase.Save(cache, CacheFileName, cacheDirectory);
      logger.LogDebug("Executor version cache saved with {Count} entries", versions.Count);
    }
    catch (Exception ex)
    {
      logger.LogWarning(ex, "Failed to save executor version cache");
    }
  }

  internal async Task<string?> GetExecutorVersionAsync(string executorFileName, string executorDirectory)
  {
    try
    {
      var fullPath = Path.Combine(executorDirectory, executorFileName);

      if (!fileSystem.FileExists(fullPath))
      {
        logger.LogWarning("Executor {ExecutorFileName} not found at {ExecutorPath}", executorFileName, fullPath);
        return null;
      }

      // The process is disposed when the method exits, after any kill.
      using var process = new Process();
      process.StartInfo.FileName = fullPath;
      process.StartInfo.Arguments = "--version";
      process.StartInfo.UseShellExecute = false;
      process.StartInfo.RedirectStandardOutput = true;
      process.StartInfo.RedirectStandardError = true;
      process.StartInfo.CreateNoWindow = true;

      process.Start();

      // Both streams are read before waiting, so a full output pipe cannot block the child while
      // the wait runs.
      var outputTask = process.StandardOutput.ReadToEndAsync();
      var errorTask = process.StandardError.ReadToEndAsync();

      // The five-second limit covers only the wait for exit. On timeout no version is recorded for
      // this executor.
      using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
      try
      {
        await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
        logger.LogWarning("Executor {ExecutorFileName} version check timed out after 5 seconds, killing process", executorFileName);
        // A failed kill is only logged at debug level, and null is returned either way.
        try
        {
          process.Kill();
        }
        catch (Exception killEx)
        {
          logger.LogDebug(killEx, "Failed to kill executor process {ExecutorFileName}", executorFileName);
        }
        return null;
      }

      var output = await outputTask.ConfigureAwait(false);
      var error = await errorTask.ConfigureAwait(false);

      // Trimmed stdout is the version. Stderr is consulted only when stdout is blank, and even
      // then it yields null.
      if (!string.IsNullOrWhiteSpace(output))
      {
        return output.Trim();
      }

      if (!string.IsNullOrWhiteSpace(error))
      {
        logger.LogWarning("Executor {ExecutorFileName} version check returned error: {Error}", executorFileName, error.Trim());
        return null;
      }

      logger.LogDebug("Executor {ExecutorFileName} returned no version information", executorFileName);
      return null;
    }
    catch (Exception ex)
    {
      // Any other failure, such as the process failing to start, is logged at debug level and
      // yields null.
      logger.LogDebug(ex, "Failed to get version for executor {ExecutorFileName}", executorFileName);
      return null;
    }
  }

}
