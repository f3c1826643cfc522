/*
 * Answers GetCallUsageRequested events by fetching per-app call durations for a tenant over the
 * last seven whole UTC days and publishing them as a CallUsageRetrieved event. The handler
 * validates credentials and tenant id, gets a JWT from the loginless auth service when only a
 * tenant token is given, then runs the GraphQL query and maps the response into immutable event
 * data. Each exit path publishes a CallUsageRetrieved, with IsSuccess false on invalid input or
 * any exception.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.LensMessaging.Authentication;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.CallControl.CallStatistics;

public sealed class CallStatisticsBackgroundService : EventHandlingBackgroundService
{
    private readonly IGraphQlQuery graphQlQuery;
    private readonly ILensAuthLoginless lensAuthLoginless;

    public CallStatisticsBackgroundService(ILogger<CallStatisticsBackgroundService> logger, IBus eventBus, IGraphQlQuery graphQlQuery, ILensAuthLoginless lensAuthLoginless)
        : base(logger, nameof(CallStatisticsBackgroundService), eventBus)
    {
        subscription.RegisterNonBlocking<GetCallUsageRequested>(HandleGetCallUsageRequested);
        this.graphQlQuery = graphQlQuery;
        this.lensAuthLoginless = lensAuthLoginless;
    }

    private async Task HandleGetCallUsageRequested(GetCallUsageRequested requestEvent)
    {
        // Either credential is enough, because a missing JWT is exchanged for one from the tenant
        // token below, so only both being blank is rejected.
        if (string.IsNullOrWhiteSpace(requestEvent.JwtToken) && string.IsNullOrWhiteSpace(requestEvent.TenantToken))
        {
            logger.LogError("Request for call usage could not be handled because credentials were not provided. Provide either JWT token or TenantToken.");
            subscription.Publish(new CallUsageRetrieved(){IsSuccess = false});
            return;
        }
        if (string.IsNullOrWhiteSpace(requestEvent.TenantId))
        {
            logger.LogError("Request for call usage could not be handled because tenantId is empty.");
            subscription.Publish(new CallUsageRetrieved(){IsSuccess = false});
            return;
        }

        logger.LogDebug("Requesting for call duration statistics, for tenant with id: {TenantId}", requestEvent.TenantId);
        try
        {
            // Linking to the shutdown token and adding a 30-second limit lets host shutdown or a
            // slow token exchange or query cancel the work; the resulting exception is caught
            // below and reported as a failure.
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(30));

            var jwtToken = requestEvent.JwtToken;
            // A supplied JWT takes priority, and the tenant token is used only when the JWT is
            // blank.
            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                logger.LogDebug("Loginless logon - getting jwtToken for specified TenantToken (TenantId: {TenantId})", requestEvent.TenantId);
                jwtToken = await lensAuthLoginless.GetJWTForTenantTokenAsync(requestEvent.TenantToken, cancellationTokenSource.Token);
            }

            // The window covers seven whole UTC days ending before today: on day D it runs from
            // D-7 at 00:00:00 to D-1 at 23:59:59, so today's partial usage is left out.
            var startTimestamp = DateTime.UtcNow.Date.AddDays(-7);
            var endTimestamp = DateTime.UtcNow.Date.AddSeconds(-1);
            var callDurationResponse = await graphQlQuery.GetCallUsageAsync(jwtToken, requestEvent.TenantId, startTimestamp, endTimestamp, cancellationTokenSource.Token);
            logger.LogDebug("Got call duration statistics, for tenant with id: {RequesteventTenantid}", requestEvent.TenantId);
            // Each app entry and its per-day series are copied into immutable lists on the
            // published event.
            var result = callDurationResponse.Tenant.Analytics.CallDuration.ByApp;
            subscription.Publish(new CallUsageRetrieved()
            {
                CallDurationByApp = result.Select(x => new LensControlService.Events.Data.CallDurationForApp()
                {
                    AppName = x.AppName,
                    TimeSeries = x.TimeSeries.Select(y => new CallDurationOnDay()
                    {
                        TotalSeconds = y.TotalSeconds,
                        DateTime = y.DateTime
                    }).ToImmutableList(),
                    TotalSeconds = x.TotalSeconds
                }).ToImmutableList(),
                IsSuccess = true
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not handle GetCallUsage, exception occurred.");
            subscription.Publish(new CallUsageRetrieved()
            {
                IsSuccess = false
            });
        }
    }
}
