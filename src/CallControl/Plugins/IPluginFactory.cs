/*
 * CanCreate lets callers test whether this factory handles a PluginInfo before calling Create.
 */
namespace CallControl.Plugins
{
    public interface IPluginFactory
    {
        bool CanCreate(PluginInfo info);
        IPlugin Create(PluginInfo info);
    }
}
