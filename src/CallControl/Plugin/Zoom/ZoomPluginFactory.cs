/*
 * Creates Zoom plugins for the plugin host: CanCreate matches a PluginInfo by its GUID, and Create
 * builds a ZoomPlugin from that info, handing on the logger factory and the optional SDK wrapper.
 */
using System;
using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Zoom
{
    public class ZoomPluginFactory : IPluginFactory
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly IZoomSdkDll zoomSdkDll;

        /// <summary>
        /// zoomSdkDll defaults to null and is passed to every created ZoomPlugin unchanged.
        /// </summary>
        public ZoomPluginFactory(ILoggerFactory loggerFactory, IZoomSdkDll zoomSdkDll = null)
        {
            this.loggerFactory = loggerFactory;
            this.zoomSdkDll = zoomSdkDll;

        }

        public bool CanCreate(PluginInfo info)
        {
            return info.Guid == PluginGuid.ZOOM;
        }

        public IPlugin Create(PluginInfo info)
        {
            // The GUID is checked again so that a mismatched info throws InvalidOperationException
            // instead of producing a plugin.
            if (!CanCreate(info))
                throw new InvalidOperationException($"Cannot create plugin {info.Name} with guid {info.Guid}");

            return new ZoomPlugin(loggerFactory, info.Guid, info.PluginId, info.Name, zoomSdkDll);
        }
    }
}
