/*
 * Builds Galdevia Workplace plugins for the host, handing each one the logger and IPC factories it
 * was given; it accepts only plugin info whose GUID is the Galdevia Workplace GUID.
 */
using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.GaldeviaWorkplace;

/// <summary>
/// Factory for creating <see cref="GaldeviaWorkplacePlugin"/> instances.
/// </summary>
public class GaldeviaWorkplacePluginFactory : IPluginFactory
{
    private readonly ILoggerFactory loggerFactory;
    private readonly IGaldeviaIpcFactory galdeviaIpcFactory;

    public GaldeviaWorkplacePluginFactory(ILoggerFactory loggerFactory, IGaldeviaIpcFactory galdeviaIpcFactory)
    {
        this.loggerFactory = loggerFactory;
        this.galdeviaIpcFactory = galdeviaIpcFactory;
    }

    public bool CanCreate(PluginInfo info)
    {
        return info.Guid == PluginGuid.GALDEVIA_WORKPLACE;
    }

    public IPlugin Create(PluginInfo info)
    {
        if (!CanCreate(info))
        {
            // Create repeats the CanCreate check and throws on a mismatch rather than returning
            // null.
            throw new InvalidOperationException($"Cannot create plugin {info.Name} with guid {info.Guid}");
        }

        return new GaldeviaWorkplacePlugin(loggerFactory, info.Guid, info.PluginId, info.Name, galdeviaIpcFactory);
    }
}
