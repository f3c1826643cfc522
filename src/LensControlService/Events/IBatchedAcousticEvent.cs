namespace LensControlService.Events;

/// <summary>Interface for a batch of several events.</summary>
/// <typeparam name="T">The type of the event.</typeparam>
public interface IBatchedAcousticEvent<T>
{
    /// <summary>Gets a collection of the batched data.</summary>
    IEnumerable<T> BatchedData { get; init; }

    /// <summary>Gets the records device id.</summary>
    string LensDeviceId { get; init; }
}
