/*
 * Queued message carrying a plugin's mute state and its origin.
 */
using System;

namespace CallControl.Softphones
{
    public class MuteEvent
    {
        public Guid PluginGuid { get; set; }
        public bool IsMuted { get; set; }
        public MuteEventSource Source { get; set; }
    }
}
