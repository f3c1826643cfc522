/*
 * Checks what the service reports about this machine and how it reacts to settings, signals and a
 * plist settings file. Each test starts its own ServiceProcess and is judged by received messages
 * or by lines in the output. The first test restarts the service on the same program data folder
 * to show that a saved DeviceId is reused.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Tests;

using SystemInformation = LensControlService.LensServiceApi.Messages.SystemInformation;

public class SystemInformationTests
{
    [Fact]
    public void ARegisteredClientGetsThisMachinesInformationWithADeviceIdKeptAcrossRestarts()
    {
        using var service = new ServiceProcess();
        using (var client = service.Connect())
        {
            var systemInformation = new Received<SystemInformation>(client);
            var networkInformation = new Received<NetworkInformation>(client);
            service.WaitUntil(() => client.IsConnected);
            // Registration waits until the service has logged its DeviceId, so the id compared
            // below is already in the database.
            service.WaitUntil(() => service.Output.Contains("Application DeviceId"));
            client.Send(new RegisterClient { Name = "Test client" });

            var system = systemInformation.Next(service);
            Assert.Equal(Environment.MachineName, system.SystemName);
            // The expected version is VERSION_ID from /etc/os-release with the quotes removed, so
            // VERSION_ID="x" gives x.
            Assert.Equal(File.ReadAllLines("/etc/os-release").Single(line => line.StartsWith("VERSION_ID=")).Split('=')[1].Trim('"'), system.Version);
            Assert.NotEmpty(system.SystemModel);
            Assert.Equal(service.Database.Read("DeviceId"), system.OperatingSystemSerialNumber);
            Assert.NotEmpty(system.OperatingSystemSerialNumber);
            var network = networkInformation.Next(service);
            // Passes if any local interface carries the reported IPv4 address.
            Assert.Contains(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces(),
                i => i.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == network.Ipv4Address));
        }
        // The client is disposed first, and then the service must stop with exit code 0.
        Assert.Equal(0, service.Shutdown());

        // A device id kept from an earlier install is the one reported, not a new one
        service.Database.Save("DeviceId", "lens-device-id-of-an-earlier-run");
        // Removed so that the restarted constructor waits for the new port, not the stale one from
        // the first run.
        service.Database.Delete("SocketPortNumber");
        // The restart does not own the folder passed in. The first instance deletes it, being
        // disposed last.
        using var restarted = new ServiceProcess(service.ProgramDataPath);
        using var secondClient = restarted.Connect();
        var secondSystemInformation = new Received<SystemInformation>(secondClient);
        restarted.WaitUntil(() => secondClient.IsConnected);
        restarted.WaitUntil(() => restarted.Output.Contains("Application DeviceId"));
        secondClient.Send(new RegisterClient { Name = "Test client" });
        Assert.Equal("lens-device-id-of-an-earlier-run", secondSystemInformation.Next(restarted).OperatingSystemSerialNumber);
    }

    [Fact]
    public void TheSystemsSleepAndWakeMessagesArePublished()
    {
        // A double underscore separates configuration sections in environment variable names.
        // Verbose logging for the bus makes each published event show in the output.
        using var service = new ServiceProcess(settings: new() { ["Serilog__MinimumLevel__Override__LensControlService.Events.Implementation.ConcurrentBus"] = "Verbose" });
        service.WaitUntil(() => service.Output.Contains("Successfully registered for system power notifications"));

        // Each signal is followed by a wait for its event, so sleep is seen before wake.
        service.Signal("USR1");
        service.WaitUntil(() => service.Output.Contains("[SystemEventsBackgroundService] -> MachineIsAboutToGoToSleep"));
        service.Signal("USR2");
        service.WaitUntil(() => service.Output.Contains("[SystemEventsBackgroundService] -> MachineHasResumedFromSleep"));
    }

    [Fact]
    public void TheConfiguredProxyBecomesTheDefaultProxyExceptForBypassedAddresses()
    {
        // The indexed keys __0 and __1 build the VerificationUrls list.
        using var service = new ServiceProcess(settings: new()
        {
            ["Proxy__ProxyServer"] = "http://127.0.0.1:3128",
            ["Proxy__BypassList"] = "*.lens.local",
            ["Proxy__VerificationUrls__0"] = "https://api.lens.example/",
            ["Proxy__VerificationUrls__1"] = "https://updates.lens.local/",
        });

        // Waits for the line about the second URL, then expects the lines before it to be present
        // already.
        service.WaitUntil(() => service.Output.Contains("Proxy to 'https://updates.lens.local/'"));
        Assert.Contains("Proxy configuration read", service.Output);
        Assert.Contains("Proxy to 'https://api.lens.example/': 'http://127.0.0.1:3128/'", service.Output);
        // updates.lens.local matches *.lens.local in the bypass list, while api.lens.example does
        // not.
        Assert.Contains("Proxy to 'https://updates.lens.local/': direct access (no proxy)", service.Output);
    }

    [Fact]
    public void TheMacSettingsFileIsReadPastARepeatedKeyAndItsTenantTokenIsNotLogged()
    {
        var plist = Path.Combine(Directory.CreateTempSubdirectory("lcs-test-").FullName, "settings.plist");
        // Tenant Token appears twice, and reading must carry on past the repeat to reach
        // Oem-Tracing.
        File.WriteAllText(plist, "<plist><dict><key>Tenant Token</key><string>secret-tenant-token</string><key>Tenant Token</key><string>again</string><key>Oem-Tracing</key><string>on</string></dict></plist>");
        using var service = new ServiceProcess(settings: new() { ["MacRegistryPlistFiles__0"] = plist });
        service.WaitUntil(() => service.Output.Contains("Loaded registry plist data"));
        Assert.Contains("Oem-Tracing", service.Output);
        Assert.DoesNotContain("secret-tenant-token", service.Output);
    }
}
