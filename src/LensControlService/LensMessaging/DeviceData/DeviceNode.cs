/*
 * Record pairing device state data with its node type and optional parent identifier.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.DeviceData;

/// <summary>
/// ParentId is null when the caller omits it.
/// </summary>
internal record DeviceNode(DeviceInfoStateEntityData Data, DeviceNodeType Type, string? ParentId = null);
