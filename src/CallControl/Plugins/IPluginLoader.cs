/*
 * Single entry point that turns a PluginInfo into an IPlugin.
 */
namespace CallControl.Plugins
{
    public interface IPluginLoader
    {
        IPlugin LoadPlugin(PluginInfo pluginInfo);
    }
}
