/*
 * Builds a JabberPlugin only from a PluginInfo whose Guid equals PluginGuid.JABBER, passing along
 * the shared ILoggerFactory and the info's Guid, PluginId and Name.
 */
using System;
using Microsoft.Extensions.Logging;
using CallControl.Plugins;

namespace CallControl.Plugin.Jabber
{
    public class JabberPluginFactory : IPluginFactory
    {
        private readonly ILoggerFactory loggerFactory;

        public JabberPluginFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public bool CanCreate(PluginInfo info)
        {
            return info.Guid == PluginGuid.JABBER;
        }

        public IPlugin Create(PluginInfo info)
        {
            // Create repeats the check, so a caller that skips CanCreate gets an
            // InvalidOperationException instead of a mismatched plugin.
            if (!CanCreate(info))
            {
                throw new InvalidOperationException($"Cannot create plugin {info.Name} with guid {info.Guid}");
            }

            return new JabberPlugin(loggerFactory, info.Guid, info.PluginId, info.Name);
        }
    }
}
