/*
 * An event requesting silent app and device update settings, each false unless given.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;
public record SilentUpdateModeChangeRequested(bool SilentAppUpdate = false, bool SilentDevicesUpdate = false) : IEvent;
