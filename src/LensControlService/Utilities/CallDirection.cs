namespace LensControlService.Utilities;

/// <summary>
/// This enum represent call direction.
/// </summary>
public enum CallDirection
{
  /// <summary>
  /// Unknown comes first, so it is the implicit 0 and the default value.
  /// </summary>
  Unknown,
  Incoming,
  Outgoing
}
