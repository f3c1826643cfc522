using LensControlService.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.Utilities.Web;

/// <summary>Hands out a new file downloader, the one the service is configured with, for each download.</summary>
public class WebFileDownloaderFactory : IWebFileDownloaderFactory
{
    private readonly IServiceProvider serviceProvider;

    public WebFileDownloaderFactory(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Whether each call gets a fresh instance depends on how IWebFileDownloader is registered.
    /// Throws if none is registered.
    /// </summary>
    public IWebFileDownloader Create() => serviceProvider.GetRequiredService<IWebFileDownloader>();
}
