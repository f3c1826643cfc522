using System.Collections.Immutable;

namespace LensControlService.GoogleAnalytics;

/// <summary>
/// Interface for sending analytics events to Google Analytics
/// </summary>
public interface IAnalyticsEventSender
{
    /// <summary>
    /// Sends an event to Google Analytics Measurement Protocol
    /// </summary>
    /// <param name="eventName">Name of the analytics event (e.g., "page_view", "user_login")</param>
    /// <param name="parameters">Optional event parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task SendEventAsync(string eventName, ImmutableDictionary<string, object> parameters, CancellationToken cancellationToken = default);
}
