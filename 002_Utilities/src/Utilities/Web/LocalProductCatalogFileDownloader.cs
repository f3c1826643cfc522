using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Web;

/// <summary>
/// Downloads the files of the local product catalog: the "URL" the catalog hands out is the path of a file in the
/// catalog folder, copied in chunks into the target directory under its own name.
/// </summary>
public class LocalProductCatalogFileDownloader : IWebFileDownloader
{
    private const int ChunkSize = 81920;

    private readonly ILogger<LocalProductCatalogFileDownloader> logger;

    public LocalProductCatalogFileDownloader(ILogger<LocalProductCatalogFileDownloader> logger)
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
        var source = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : url;
        var target = Path.Combine(directory, Path.GetFileName(source));
        try
        {
            Directory.CreateDirectory(directory);
            await using var input = File.OpenRead(source);
            await using var output = File.Create(target);
            Started?.Invoke(input.Length);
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
            logger.LogInformation("Copying {Source} from the local product catalog was canceled", source);
            File.Delete(target);
            Canceled?.Invoke();
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            logger.LogError(e, "Copying {Source} from the local product catalog failed", source);
            Failed?.Invoke(e.Message);
            return;
        }

        Succeeded?.Invoke(target);
    }
}
