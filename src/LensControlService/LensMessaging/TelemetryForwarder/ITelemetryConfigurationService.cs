/*
 * Contract with a parameterless initializer, a method taking a DevicePolicyUpdateReceived policy,
 * and getters for a telemetry flag and server string.
 */
using LensControlService.Events;

namespace LensControlService.LensMessaging.TelemetryForwarder
{
    public interface ITelemetryConfigurationService
    {
        void InitializeFromSavedConfiguration();
        void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy);
        bool GetCurrentTelemetryEnabled();
        string GetCurrentTelemetryServer();
    }
}
