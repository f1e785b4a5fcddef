using UnityEngine;

/// <summary>
/// Our falloff types
/// </summary>
public enum MegaFallOff
{
  /// <summary>
  /// Gauss is value 0 and so is the default for new fields.
  /// </summary>
  Gauss,
  Linear,
  Point,
}
