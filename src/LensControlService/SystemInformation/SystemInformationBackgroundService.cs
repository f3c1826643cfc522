/*
 * Gathers host facts and publishes them as events on the bus: system information, battery state,
 * the public IP address and per-interface network data. InitializeAsync attaches an
 * internet-availability handler and queues one tracked background task for the initial collection,
 * so startup returns before any data is gathered. Later, each internet-availability event fetches
 * and republishes the public IP. Each SystemPowerStatusChanged event re-reads the battery state
 * and publishes only when it differs from the value kept in the onBattery field. Shutdown detaches
 * the network handler.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using LensControlService.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;

namespace LensControlService.SystemInformation;

public sealed class SystemInformationBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Last battery state published; it starts false, which is why the first reading is forced out
    /// rather than compared.
    /// </summary>
    private bool onBattery = false;

    private readonly IConfiguration configuration;
    private readonly ISystemInformation systemInformation = default!;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IDeviceIdResolver deviceIdResolver;
    private readonly global::SystemEventMonitor.INetworkChangeEvents networkChangeEvents;

    public SystemInformationBackgroundService(
        ILogger<SystemInformationBackgroundService> logger,
        IConfiguration configuration,
        IBus eventBus,
        ISystemInformation systemInformation,
        IGraphQlQuery graphQlQuery,
        IEnvironmentProvider environmentProvider,
        global::SystemEventMonitor.INetworkChangeEvents networkChangeEvents,
        IDeviceIdResolver deviceIdResolver) : base(logger, nameof(SystemInformationBackgroundService), eventBus)
    {
        this.configuration = configuration;
        this.systemInformation = systemInformation;
        this.graphQlQuery = graphQlQuery;
        this.environmentProvider = environmentProvider;
        this.deviceIdResolver = deviceIdResolver;
        this.networkChangeEvents = networkChangeEvents;

        // SystemInformation Background Service is a data service which publishes events when
        // power status changes and after receiving it we handle it synchronously so we can filter
        // out multiple events overwriting the same data
        subscription.RegisterBlocking<SystemPowerStatusChanged>(HandleSystemPowerStatusChanged);
    }

    /// <summary>
    /// The handler is attached before the initial task starts, so an availability change during
    /// startup triggers its own fetch and may publish a second PublicIpAddressCollected.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        networkChangeEvents.InternetAvailable += NetworkAvailabilityChanged;

        tasksTracker.Add(Task.Run(async () =>
        {
            var deviceId = deviceIdResolver.DeviceId;

            logger.LogInformation("Application DeviceId: {DeviceId}", deviceId);

            // System information goes first, then a forced battery event, so subscribers get a
            // value even when the reading is false and equals the field's initial value.
            CollectAndPublishSystemInformation();
            UpdateSystemBatteryState(force: true);

            // At startup the public IP is fetched only when a network is already available;
            // otherwise the first value comes from NetworkAvailabilityChanged.
            if (networkChangeEvents.IsNetworkAvailable())
            {
                var subscription = this.subscription;
                var publicIpAddressCollected = new PublicIpAddressCollected
                {
                    PublicIp = await GetPublicIpAsync()
                };
                subscription.Publish(publicIpAddressCollected);
            }

            var networkInterfaces = systemInformation.GetNetworkInterfaceData();
            // Interfaces is a deferred Select, so the mapping to NetworkInterfaceData runs
            // whenever a subscriber enumerates it, not here.
            subscription.Publish(new NetworkInformationCollected
            {
                Interfaces = networkInterfaces.Select(i => new NetworkInterfaceData
                {
                    ConnectionMode = i.ConnectionMode,
                    ConnectionSpeed = i.ConnectionSpeed,
                    ConnectionType = i.ConnectionType,
                    DnsPrimaryAddress = i.DnsPrimaryAddress,
                    DnsAlternativeAddress = i.DnsAlternativeAddress,
                    DnsDomain = i.DnsDomain,

                    Ipv4AddressSource = i.Ipv4AddressSource,
                    Ipv4Address = i.Ipv4Address,
                    Ipv4Gateway = i.Ipv4Gateway,
                    Ipv4Subnet = i.Ipv4Subnet,
                    Ipv4Vlan = i.Ipv4Vlan,

                    Ipv6AddressSource = i.Ipv6AddressSource,
                    Ipv6GlobalAddress = i.Ipv6GlobalAddress,
                    Ipv6LinkLocalAddress = i.Ipv6LinkLocalAddress,
                    Ipv6ULA = i.Ipv6ULA,

                    Status802 = i.Status802,

                    EapMethod = i.EapMethod,
                    NtpServer = i.NtpServer
                })
            });
        }));

        await Task.CompletedTask;
    }

    /// <summary>
    /// Bounds the GraphQL call to 30 seconds and returns an empty string for a null or whitespace
    /// result or for any exception; callers publish that empty string as the public IP.
    /// </summary>
    private async Task<string> GetPublicIpAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            var myIpData = await graphQlQuery.GetMyPublicIpAsync(cts.Token);
            var publicIp = myIpData?.GetMyIp?.Ip?.ToString();

            if (!string.IsNullOrWhiteSpace(publicIp))
            {
                logger.LogInformation("Public IP {PublicIp} address collected", publicIp);
                return publicIp;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not retrieve public IP address");
        }

        return string.Empty;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        networkChangeEvents.InternetAvailable -= NetworkAvailabilityChanged;
    }

    /// <summary>
    /// Outside Development the real value is always returned. In Development a non-null
    /// configuration value under the key replaces it, so setting SimulatedHostDevice:SystemModel
    /// makes SystemModel report that configured text.
    /// </summary>
    private string GetRealOrSimulated(string real, string key)
    {
        if (environmentProvider.Application != Environments.Development)
        {
            // Use simulated device properties only in development
            return real;
        }

        var simulated = configuration[key];

        if (simulated == null)
        {
            return real;
        }

        logger.LogDebug("Simulating different host device by replacing \"{Real}\" with \"{Simulated}\"", real, simulated);

        return simulated;
    }

    private void CollectAndPublishSystemInformation()
    {
        var deviceId = deviceIdResolver.DeviceId;

        logger.LogInformation("Application DeviceId: {DeviceId}", deviceId);

        var info = systemInformation.GetSystemInformation();

        // The with expression copies the record and replaces only the three hardware identity
        // fields, each resolved through GetRealOrSimulated.
        subscription.Publish(new SystemInformationCollected
        {
            SystemInformation = info with
            {
                SystemModel = GetRealOrSimulated(info.SystemModel, "SimulatedHostDevice:SystemModel"),
                BaseBoardManufacturer = GetRealOrSimulated(info.BaseBoardManufacturer, "SimulatedHostDevice:BaseBoardManufacturer"),
                BaseBoardProduct = GetRealOrSimulated(info.BaseBoardProduct, "SimulatedHostDevice:BaseBoardProduct")
            }
        });
    }

    /// <summary>
    /// Each event queues a new tracked task, so rapid events can run several fetches at once, and
    /// their results may be published in whatever order they complete.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, EventArgs e)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            var subscription = this.subscription;
            var publicIpAddressCollected = new PublicIpAddressCollected
            {
                PublicIp = await GetPublicIpAsync()
            };
            subscription.Publish(publicIpAddressCollected);
        }));
    }

    private void HandleSystemPowerStatusChanged(SystemPowerStatusChanged powerStatusChanged)
    {
        UpdateSystemBatteryState();
    }

    /// <summary>
    /// Publishes when forced or when the reading changed: with the field true, a reading of false
    /// publishes and updates it, while another true is dropped. NotImplementedException is
    /// swallowed so platforms without battery data publish nothing; other exceptions propagate to
    /// the caller.
    /// </summary>
    private void UpdateSystemBatteryState(bool force = false)
    {
        try
        {

            var onBattery = systemInformation.GetOnBattery();
            if (force || this.onBattery != onBattery)
            {
                this.onBattery = onBattery;
                subscription.Publish(new SystemBatteryStateChanged
                {
                    OnBattery = this.onBattery
                });
            }
        }
        catch (NotImplementedException)
        {
            // Battery state is not available on this platform
        }
    }
}
