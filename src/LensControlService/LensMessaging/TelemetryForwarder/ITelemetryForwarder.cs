using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.TelemetryForwarder
{
    /// <summary>
    /// Forwards telemetry messages to an external ingestion endpoint.
    /// </summary>
    public interface ITelemetryForwarder
    {
        /// <summary>
        /// Callers can await the returned task to see completion and failures.
        /// </summary>
        Task ForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns void, so callers cannot await completion or observe failures; use
        /// ForwardTelemetryAsync when the outcome matters.
        /// </summary>
        void BeginForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// Re-evaluates the forwarding configuration.
        /// </summary>
        void Configure(bool? enabled, string serverUrl);
    }
}
