/*
 * Builds WebexPlugin instances for the plugin host. CanCreate accepts only descriptors whose Guid
 * equals PluginGuid.WEBEX, and Create passes the stored logger factory and the descriptor's guid,
 * id and name.
 */
using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using System;

namespace CallControl.Plugin.Webex
{
    public class WebexPluginFactory : IPluginFactory
    {
        private readonly ILoggerFactory loggerFactory;

        public WebexPluginFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public bool CanCreate(PluginInfo info)
        {
            return info.Guid == PluginGuid.WEBEX;
        }

        public IPlugin Create(PluginInfo info)
        {
            // Create rejects any descriptor that CanCreate refuses, so a mismatched guid never
            // produces a plugin.
            if (!CanCreate(info))
                throw new InvalidOperationException($"Cannot create plugin {info.Name} with guid {info.Guid}");

            return new WebexPlugin(loggerFactory, info.Guid, info.PluginId, info.Name);
        }
    }
}
