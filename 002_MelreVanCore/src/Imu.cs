namespace MelreVan.Core;

/// <summary>
/// The hub's attitude sensor, with a yaw reference that can be zeroed at any time.
/// </summary>
public sealed class Imu
{
    /// <summary>Yaw angle in degrees (−180–180) since the last reset.</summary>
    public double Yaw => Mod(RawYaw - _yawZero);

    /// <summary>Absolute yaw in degrees, as the simulation sets it.</summary>
    public double RawYaw { get; set; }

    /// <summary>Pitch (nose up/down) in degrees, −180–180.</summary>
    public double Pitch { get; set; }
    /// <summary>Roll (tilt left/right) in degrees, −180–180.</summary>
    public double Roll { get; set; }

    /// <summary>
    /// ResetYaw(90) at RawYaw 30 stores −60, so Yaw reads 90 until the heading changes.
    /// </summary>
    private double _yawZero;

    /// <summary>Make the current heading read as <paramref name="value"/>.</summary>
    public void ResetYaw(double value = 0) => _yawZero = RawYaw - value;

    private static double Mod(double a)
    {
        double m = (a % 360 + 360) % 360;
        // Results lie in (−180, 180]. A raw 190 reads −170 and 180 stays 180, so −180 never
        // appears.
        return m > 180 ? m - 360 : m;
    }
}
