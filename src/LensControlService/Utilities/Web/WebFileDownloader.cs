/*
 * Copies a remote file into a local directory in 80 KB chunks and reports start, progress,
 * success, failure or cancellation through events rather than through return values or exceptions.
 * DownloadAsync builds the target path from FileName, opens the source through OpenAsync and
 * streams it into a newly created file. Subclasses override those two hooks to read from another
 * source. On cancellation, or on an HTTP, I/O or access error, the partial file is deleted and
 * Canceled or Failed fires; any other exception propagates.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Web;

/// <summary>
/// Downloads the files the cloud's product catalog hands out (software and firmware archives) over HTTP into the
/// target directory, under the last segment of their URL.
/// </summary>
public class WebFileDownloader : IWebFileDownloader
{
    private const int ChunkSize = 81920;

    /// <summary>
    /// A single HttpClient is shared by every instance for the life of the process, so connections
    /// are reused instead of being opened for each download.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly ILogger logger;

    public WebFileDownloader(ILogger<WebFileDownloader> logger)
        : this((ILogger)logger)
    {
    }

    /// <summary>
    /// Lets a subclass pass a logger of its own category, because an ILogger&lt;T&gt; of a subclass
    /// is not an ILogger&lt;WebFileDownloader&gt;.
    /// </summary>
    protected WebFileDownloader(ILogger logger)
    {
        this.logger = logger;
    }

    public event Action<long>? ProgressChanged;
    public event Action<long>? Started;
    public event Action<string>? Succeeded;
    public event Action<string>? Failed;
    public event Action? Canceled;

    public async Task DownloadAsync(string url, string directory, CancellationToken cancellation)
    {
        // Computed before the try so that both catch blocks can delete the file. A URL that
        // FileName cannot parse throws here, outside the handlers, and then no event fires.
        var target = Path.Combine(directory, FileName(url));
        try
        {
            Directory.CreateDirectory(directory);
            var (content, length) = await OpenAsync(url, cancellation);
            await using var input = content;
            await using var output = File.Create(target);
            // The length comes from OpenAsync and is 0 when the HTTP response carries no
            // Content-Length, so listeners cannot always compute a percentage.
            Started?.Invoke(length);
            var buffer = new byte[ChunkSize];
            long copied = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                copied += read;
                // Reports the running total, not the chunk size. For example, a 200000-byte file
                // read in full buffers reports 81920, 163840 and then 200000.
                ProgressChanged?.Invoke(copied);
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Downloading {Url} was canceled", url);
            // The streams are disposed when control leaves the try block, so the file is closed by
            // now. File.Delete does nothing if cancellation came before the file was created.
            File.Delete(target);
            Canceled?.Invoke();
            return;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            logger.LogError(e, "Downloading {Url} failed", url);
            File.Delete(target);
            Failed?.Invoke(e.Message);
            return;
        }

        // Raised after the try, so an exception thrown by a Succeeded handler reaches the caller
        // instead of being reported as Failed or deleting the file.
        Succeeded?.Invoke(target);
    }

    /// <summary>The name the file is saved under: the last segment of its URL.</summary>
    protected virtual string FileName(string url) => Path.GetFileName(new Uri(url).LocalPath);

    /// <summary>Opens the file to download, with its length (0 where unknown).</summary>
    protected virtual async Task<(Stream Content, long Length)> OpenAsync(string url, CancellationToken cancellation)
    {
        // ResponseHeadersRead makes the call return once the headers arrive, so the copy loop
        // streams the body instead of it being buffered in memory first.
        var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // A non-success status throws HttpRequestException, which DownloadAsync reports through
        // Failed.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadAsStreamAsync(cancellation), response.Content.Headers.ContentLength ?? 0);
    }
}
