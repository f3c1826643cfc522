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

    private static readonly HttpClient HttpClient = new();

    private readonly ILogger<WebFileDownloader> logger;

    public WebFileDownloader(ILogger<WebFileDownloader> logger)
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
        var target = Path.Combine(directory, Path.GetFileName(new Uri(url).LocalPath));
        try
        {
            Directory.CreateDirectory(directory);
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            await using var output = File.Create(target);
            Started?.Invoke(response.Content.Headers.ContentLength ?? 0);
            var buffer = new byte[ChunkSize];
            long copied = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                copied += read;
                ProgressChanged?.Invoke(copied);
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Downloading {Url} was canceled", url);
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

        Succeeded?.Invoke(target);
    }
}
