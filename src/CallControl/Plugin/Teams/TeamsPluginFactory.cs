/*
 * Builds TeamsPlugin instances, but only for plugin info whose Guid is the Teams GUID. Every
 * plugin it creates gets its own logger while sharing the factory's Teams API.
 */
using Microsoft.Extensions.Logging;

using CallControl.Plugins;
using CallControl.Softphones;

namespace CallControl.Plugin.Teams;

public class TeamsPluginFactory(ILoggerFactory loggerFactory, ITeamsApi teamsApi) : IPluginFactory
{
    private readonly ILoggerFactory loggerFactory = loggerFactory;
    private readonly ITeamsApi teamsApi = teamsApi;

    public bool CanCreate(PluginInfo info)
    {
        return info.Guid == PluginGuid.TEAMS;
    }

    public IPlugin Create(PluginInfo info)
    {
        // Any other GUID throws InvalidOperationException, so check CanCreate first.
        if (!CanCreate(info))
        {
            throw new InvalidOperationException($"Cannot create plugin {info.Name} with guid {info.Guid}");
        }

        return new TeamsPlugin(loggerFactory.CreateLogger<TeamsPlugin>(), info.Guid, info.PluginId, info.Name, teamsApi);
    }
}
