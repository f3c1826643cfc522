using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Web;

/// <summary>
/// Downloads the files of the local product catalog: the "URL" the catalog hands out is the path of a file in the
/// catalog folder, copied in chunks into the target directory under its own name.
/// </summary>
public class LocalProductCatalogFileDownloader : WebFileDownloader
{
    public LocalProductCatalogFileDownloader(ILogger<LocalProductCatalogFileDownloader> logger)
        : base(logger)
    {
    }

    protected override string FileName(string url) => Path.GetFileName(SourcePath(url));

    protected override Task<(Stream Content, long Length)> OpenAsync(string url, CancellationToken cancellation)
    {
        Stream input = File.OpenRead(SourcePath(url));
        // The length of a local file is known up front, so Started reports the real size.
        return Task.FromResult((input, input.Length));
    }

    /// <summary>
    /// Takes a file URI or a plain path. Anything that isn't an absolute file URI is used as a path
    /// as it stands.
    /// </summary>
    private static string SourcePath(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : url;
}
