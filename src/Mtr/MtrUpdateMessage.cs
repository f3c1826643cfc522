/*
 * Immutable records pairing a notification name with optional parameters: a type, a name and an
 * untyped new value.
 */
namespace Mtr;

public record MtrUpdateMessage
{
    public string? Notification { get; init; }
    public Parameters? Parameters { get; init; }
}

public record Parameters
{
    public string? Type { get; init; }
    public string? Name { get; init; }
    public object? NewValue { get; init; }
}
