namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public enum SnapshotEvent
{
    ConsentRequested,
    ConsentGranted,
    ConsentDenied,
    WithinConsentWindow,
    ConsentWindowClosed
}
