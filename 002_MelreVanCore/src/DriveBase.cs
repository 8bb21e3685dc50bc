namespace MelreVan.Core;

/// <summary>
/// Two-wheel drive base with steering.
/// </summary>
public sealed class DriveBase
{
    /// <summary>
    /// Defaults to the first Port value, while RightPort and DefaultRight start at Port.B.
    /// </summary>
    public Port LeftPort { get; set; }
    public Port RightPort { get; set; } = Port.B;
    public double CmPerRotation { get; set; } = 17.5;
    public double SpeedPercent { get; set; } = 50;

    public Port DefaultLeft { get; set; }
    public Port DefaultRight { get; set; } = Port.B;

    /// <summary>
    /// Restores every setting except DefaultLeft and DefaultRight, which decide which ports the
    /// reset returns to.
    /// </summary>
    public void ResetSettings()
    {
        LeftPort = DefaultLeft;
        RightPort = DefaultRight;
        CmPerRotation = 17.5;
        SpeedPercent = 50;
    }

    /// <summary>Map a steering angle to left/right wheel speeds (positive = right).</summary>
    public static (double left, double right) Steer(double steering, double speed)
    {
        // Beyond ±50 the slower wheel reverses. Steering 100 at speed 50 gives (50, −50), which
        // turns on the spot.
        double s = Math.Clamp(steering, -100, 100);
        // A positive steering value slows the right wheel, a negative one the left wheel.
        return s >= 0
            ? (speed, speed * (1 - s / 50))
            : (speed * (1 + s / 50), speed);
    }

    /// <summary>Start driving continuously; positive percentages move both wheels forward.</summary>
    public void Start(Motor left, Motor right, double leftPercent, double rightPercent)
    {
        left.RunAt(-left.PercentToSpeed(leftPercent));  // left motor is mounted mirrored
        right.RunAt(right.PercentToSpeed(rightPercent));
    }

    /// <summary>Drive a distance; each wheel turns in proportion to its share of the fastest speed.</summary>
    public void MoveFor(Motor left, Motor right, double leftPercent, double rightPercent, double amount, MoveUnit unit)
    {
        double fastest = Math.Max(Math.Abs(leftPercent), Math.Abs(rightPercent));
        // Stopping here also keeps fastest out of the divisions below, where zero would divide by
        // zero.
        if (fastest < 1e-9 || amount == 0)
        {
            left.Stop();
            right.Stop();
            return;
        }
        if (unit == MoveUnit.Seconds)
        {
            left.RunForTime(amount, -left.PercentToSpeed(leftPercent));
            right.RunForTime(amount, right.PercentToSpeed(rightPercent));
            return;
        }
        // With the default 17.5 cm per rotation, 35 cm becomes 720 degrees. Any unit not listed is
        // taken as degrees.
        double wheelDegrees = unit switch
        {
            MoveUnit.Cm => amount / CmPerRotation * 360.0,
            MoveUnit.Inches => amount * 2.54 / CmPerRotation * 360.0,
            MoveUnit.Rotations => amount * 360.0,
            _ => amount,
        };
        // Wheels turn in proportion to their speeds so both finish together. At 50%/25% over 720°,
        // left turns 720° and right turns 360°.
        double tLeft = wheelDegrees * Math.Abs(leftPercent) / fastest;
        double tRight = wheelDegrees * Math.Abs(rightPercent) / fastest;
        left.RunForDegrees(tLeft, -left.PercentToSpeed(leftPercent));
        right.RunForDegrees(tRight, right.PercentToSpeed(rightPercent));
    }

    public void Stop(Motor left, Motor right)
    {
        left.Stop();
        right.Stop();
    }
}
