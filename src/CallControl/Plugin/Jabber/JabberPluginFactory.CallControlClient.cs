/*
 * Builds JabberPlugin instances, but only for plugin info whose Guid is the Jabber GUID. Every
 * plugin it creates gets its own logger while sharing the factory's Jabber API and poll interval.
 */
using Microsoft.Extensions.Logging;

using CallControl.Plugins;
using CallControl.Softphones;

namespace CallControl.Plugin.Jabber;

public class JabberPluginFactory(ILoggerFactory loggerFactory, IJabberApi jabberApi, int timeoutSeconds) : IPluginFactory
{
    private readonly ILoggerFactory loggerFactory = loggerFactory;
    private readonly IJabberApi jabberApi = jabberApi;
    private readonly int timeoutSeconds = timeoutSeconds;

    public bool CanCreate(PluginInfo info)
    {
        return info.Guid == PluginGuid.JABBER;
    }

    public IPlugin Create(PluginInfo info)
    {
        // Create refuses any other GUID with InvalidOperationException, so callers should check
        // CanCreate first.
        if (!CanCreate(info))
        {
            throw new InvalidOperationException($"Cannot create plugin {info.Name} with guid {info.Guid}");
        }

        return new JabberPlugin(loggerFactory.CreateLogger<JabberPlugin>(), info.Guid, info.PluginId, info.Name, jabberApi, timeoutSeconds);
    }
}
