using LensControlService.Utilities.Device;
using Serilog;

namespace LensControlService.Utilities;

/// <summary>
///     Details about the type of connection used by <seealso cref="IDevice" />s and which service
///     manages the lifetime of the connection.
/// </summary>
public record ConnectionDetails
{
    /// <summary>
    ///     The type of resource provider that initiated this connection, or <seealso cref="DeviceConnection.Unknown" />
    ///     if the connection instigator is unknown.
    /// </summary>
    public DeviceConnection Type { get; init; } = DeviceConnection.Unknown;

    /// <summary>
    ///     The class name of the <seealso cref="IDevice" /> implementation handling this connection.
    /// </summary>
    public string HandledBy { get; init; } = string.Empty;
}
