/*
 * Relays analytics requests from the event bus to the injected IAnalyticsEventSender. The
 * constructor registers the handler on the subscription inherited from
 * EventHandlingBackgroundService. Each SendingGoogleAnalyticsEventRequested is logged, forwarded
 * by name and parameters, and then answered with a GoogleAnalyticsEventSent that carries the same
 * data.
 */
using LensControlService.Events;

namespace LensControlService.GoogleAnalytics;

/// <summary>
/// Background service that listens for SendingGoogleAnalyticsEventRequested events
/// and sends them to Google Analytics.
/// </summary>
public class GoogleAnalyticsBackgroundService : EventHandlingBackgroundService
{
    private readonly IAnalyticsEventSender analyticsEventSender;

    public GoogleAnalyticsBackgroundService(
        ILogger<GoogleAnalyticsBackgroundService> logger,
        IBus eventBus,
        IAnalyticsEventSender analyticsEventSender
        ) : base(logger, nameof(GoogleAnalyticsBackgroundService), eventBus)
    {
        this.analyticsEventSender = analyticsEventSender;

        // Subscribe to GAnalytics events
        subscription.RegisterNonBlocking<SendingGoogleAnalyticsEventRequested>(HandleGoogleAnalyticsEventAsync);
    }

    private async Task HandleGoogleAnalyticsEventAsync(SendingGoogleAnalyticsEventRequested googleAnalyticsEvent)
    {
        logger.LogInformation(
            "GAnalytics event received: {EventName} with parameters: {Parameters}",
            googleAnalyticsEvent.Name, string.Join(", ", googleAnalyticsEvent.Parameters.Select(kvp => $"{kvp.Key}: {kvp.Value}")));

        // Any exception from the sender is logged and swallowed, so the handler always goes on to
        // publish the confirmation below.
        try
        {
            await analyticsEventSender.SendEventAsync(
                googleAnalyticsEvent.Name,
                googleAnalyticsEvent.Parameters);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send analytics event to Google");
        }

        // This is published after the try/catch, so it reports that the request was handled, not
        // that Google received it; it also follows sends that the sender skipped or that failed.
        subscription.Publish(new GoogleAnalyticsEventSent
        {
            Name = googleAnalyticsEvent.Name,
            Parameters = googleAnalyticsEvent.Parameters
        });
    }
}
