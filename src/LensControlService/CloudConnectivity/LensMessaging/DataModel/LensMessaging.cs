/*
 * Message contract: a non-nullable type plus a nullable name and frame id, all init-only.
 */
using Destructurama.Attributed;
using GraphQL;
using LensControlService.Events;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public interface ILensMessage
{
    string Type { get; init; }

    string? Name { get; init; }

    string? FrameId { get; init; }
}
