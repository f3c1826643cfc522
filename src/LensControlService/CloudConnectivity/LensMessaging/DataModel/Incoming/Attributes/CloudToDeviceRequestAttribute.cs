namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming.Attributes;

/// <summary>Marks a message that Lens Cloud sends to the device as a request.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class CloudToDeviceRequestAttribute : Attribute
{
}
