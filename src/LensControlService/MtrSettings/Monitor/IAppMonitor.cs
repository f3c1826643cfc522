using System;
using System.Collections.Generic;
namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Interface to monitor stand alone windows application process.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public interface IAppMonitor : IDisposable
    {
        /// <summary>
        /// Occurs when [EVT application started].
        /// </summary>
        event Action<AppDetails> EvtAppStarted;

        /// <summary>
        /// Occurs when [EVT application stopped].
        /// </summary>
        event Action<AppDetails> EvtAppStopped;

        /// <summary>
        /// Initializes the AppMonitor.
        /// Application details must be unique.
        /// </summary>
        /// <param name="appDetailsCollection">The application details collection.</param>
        void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection);

        /// <summary>
        /// Starts the monitoring.
        /// </summary>
        void StartMonitoring();

        /// <summary>
        /// Application Monitor Stop.
        /// </summary>
        void Stop();

        /// <summary>
        /// Starts the applications in scope of AppMonitor, if not yet started.
        /// </summary>
        void StartApplications();

        /// <summary>
        /// Terminates the applications in scope of AppMonitor, if not already exited.
        /// </summary>
        void StopApplications();

        /// <summary>
        /// Stop the application by exe process name. 
        /// This is useful when application monitor is used with single instance mode where application restart is not required.
        /// </summary> 
        /// <param name="filename">File name of exe to terminate.</param>
        void StopApplication(string filename);
    }
}
