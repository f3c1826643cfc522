/*
 * Builds a GaldeviaOneXAgentPlugin for any plugin descriptor whose Guid is
 * PluginGuid.GALDEVIA_ONE_X_AGENT.
 */
using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.GaldeviaOneXAgent;

public class GaldeviaOneXAgentPluginFactory(ILoggerFactory loggerFactory)
  : IPluginFactory
{
  public bool CanCreate(PluginInfo info)
  {
    return info.Guid == PluginGuid.GALDEVIA_ONE_X_AGENT;
  }

  public IPlugin Create(PluginInfo info)
  {
    if (CanCreate(info))
    {
      return new GaldeviaOneXAgentPlugin(loggerFactory, info.Guid, info.PluginId, info.Name);
    }

    // Create throws for any other descriptor, so callers check CanCreate first.
    throw new InvalidOperationException($"Cannot create plugin {info.Name} with guid {info.Guid}");
  }
}
