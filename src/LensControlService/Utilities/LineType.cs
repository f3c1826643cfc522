namespace LensControlService.Utilities;

/// <summary>
/// Specifies representation of the type of phone line
/// </summary>
public enum CallLineType
{
  /// <summary>
  /// Unknown is 0, so an unset line type reads as Unknown rather than VOIP.
  /// </summary>
  Unknown = 0,

  /// <summary>
  /// The line represents a VOIP extension.
  /// </summary>
  VOIP = 1,

  /// <summary>
  /// The line represents a service provider operated by a mobile service provider.
  /// </summary>
  Mobile = 2,

  /// <summary>
  /// The line represents an analog line.
  /// </summary>
  PSTN = 3
}
