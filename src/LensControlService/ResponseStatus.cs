/// <summary>
/// Record whose numeric Code can be set only during object initialization.
/// </summary>
public record ResponseStatus
{
    public int Code { get; init; }
}
