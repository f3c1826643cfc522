/*
 * String constants naming three connection kinds: peer, proxy and adapter.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public static class ConnectionType
{
    public const string Peer = "peer";
    public const string Proxy = "proxy";
    public const string Adapter = "adapter";
}
