/*
 * Snapshot consent states; Undefined is declared first, so it is the enum's default value.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public enum SnapshotEvent
{
    Undefined,
    ConsentRequested,
    ConsentGranted,
    ConsentDenied,
    WithinConsentWindow,
    ConsentWindowClosed
}
