using Interfaces;

namespace LensControlService.Events
{
    public class DeviceLibraryLogRequested : IEvent
    {
    }
}
