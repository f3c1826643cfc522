using static HP.ExternalDisplayControl.Utilities.EventWindowHandler;

namespace DisplayManagerCore
{
    /// <summary>
    /// A device connection change; two events of the same device type and status are equal.
    /// </summary>
    public sealed class DeviceStateChangeEvent
    {
        public DeviceType Type { get; }
        public ConnectionStatus Status { get; }

        public DeviceStateChangeEvent(DeviceType type, ConnectionStatus status)
        {
            Type = type;
            Status = status;
        }

        public override bool Equals(object obj)
        {
            return obj is DeviceStateChangeEvent other && other.Type == Type && other.Status == Status;
        }

        public override int GetHashCode()
        {
            // Equal events give equal hashes, as Equals requires. For example, Type 2 and Status 1
            // give 2*397 ^ 1 = 795.
            return ((int)Type * 397) ^ (int)Status;
        }
    }
}
