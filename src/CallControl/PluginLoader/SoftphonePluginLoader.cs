/*
 * Asks each factory in order and lets the first whose CanCreate accepts the PluginInfo create the
 * plugin, or returns null when none accepts.
 */
using CallControl.Plugins;

namespace CallControl.PluginLoader;

public class SoftphonePluginLoader : IPluginLoader
{
    private readonly IEnumerable<IPluginFactory> pluginFactories;

    public SoftphonePluginLoader(IEnumerable<IPluginFactory> pluginFactories)
    {
        this.pluginFactories = pluginFactories;
    }

    public IPlugin? LoadPlugin(PluginInfo pluginInfo) => pluginFactories
        .FirstOrDefault(f => f.CanCreate(pluginInfo))?
        .Create(pluginInfo);
}
