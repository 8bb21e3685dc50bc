namespace MelreVan.Core.World;

/// <summary>
/// Build-time mounting of a sensor on the Prime, as the white platform at the front shows.
/// Forward is positive X, left is positive Y. Sensors read *through* these offsets, so a robot
/// built with projects that account for the mounting works and one that ignores it misses by the
/// same amount the real robot would.
/// </summary>
public sealed record Mount(double ForwardCm, double LeftCm = 0, double AngleDeg = 0);
