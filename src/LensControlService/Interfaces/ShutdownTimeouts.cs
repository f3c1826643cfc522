using System;

namespace LensControlService.Interfaces
{
    /// <summary>
    /// Collects all of the shutdown timeout values in one place.
    /// </summary>
    public class ShutdownTimeouts
    {
        /// <summary>
        /// Provides the amount of time that the service host will wait before forcing a shutdown.
        /// 65,000 milliseconds is equal to 65 seconds.
        /// </summary>
        /// <remarks>
        /// After the host waits the shutdown amount of time, it will be killed off.
        /// </remarks>
        public static TimeSpan ServiceHost = TimeSpan.FromSeconds(65);

        /// <summary>
        /// Provides the amount of time that a default background service will wait before shutting down in
        /// an orderly fashion.
        /// 10,000 milliseconds is equal to 10 seconds.
        /// </summary>
        public static TimeSpan DefaultBackgroundService = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Provides the amount of time that the devices background service will wait before forcing a shutdown.
        /// 10,000 milliseconds is equal to 10 seconds.
        /// </summary>
        public static TimeSpan DevicesBackgroundService = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Provides the amount of time that the socket server background service will wait before shutting down in
        /// an orderly fashion.
        /// 10,000 milliseconds is equal to 10 seconds.
        /// </summary>
        public static TimeSpan SocketServerBackgroundService = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Provides the amount of time that the Dfu Execution background service will wait before shutting down in
        /// an orderly fashion.  This value is self-imposed.  In order to allow the Asynchronous Dfu
        /// Execution operation time to complete, this timer cannot be set until the Asynchronous Dfu
        /// Execution operation completes.
        /// 60,000 milliseconds is equal to 60 seconds.
        /// </summary>
        public static TimeSpan DfuExecutionBackgroundService = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Provides the amount of time that the Lens Messaging background service will wait for:
        /// - ongoing transactions in progress.
        /// - for the signal to stop queuing requests to arrive to the queues.
        /// 10,000 milliseconds is equal to 10 seconds.
        /// </summary>
        public static TimeSpan LensMessagingBackgroundService = TimeSpan.FromSeconds(10);
    }
}
