using System;
namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Modes in which a monitored application is started.
    /// </summary>
    [Flags]
    public enum ApplicationStartMode
    {
        /// <summary>
        /// No start mode.
        /// </summary>
        None = 0,

        /// <summary>
        /// Start in the kiosk session.
        /// </summary>
        OnKiosk = 1,

        /// <summary>
        /// Start in the admin session.
        /// </summary>
        OnAdmin = 2,

        /// <summary>
        /// Run a single instance only.
        /// </summary>
        SingleInstance = 4,

        /// <summary>
        /// Start in the system context.
        /// </summary>
        System = 8,
    }
}
