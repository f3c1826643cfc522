/*
 * RootGetMyIp wraps GetMyIp, which carries one Ip string; both properties start null.
 */
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

[SuppressMessage("ReSharper", "StyleCop.SA1402")]
public class GetMyIp
{
    public string Ip { get; set; }
}

[SuppressMessage("ReSharper", "StyleCop.SA1402")]
public class RootGetMyIp
{
    public GetMyIp GetMyIp { get; set; }
}
