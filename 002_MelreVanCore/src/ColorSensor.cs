namespace MelreVan.Core;

public sealed class ColorSensor : Device
{
    /// <summary>Detected Lego color.</summary>
    public LegoColor Color { get; set; } = LegoColor.None;
    /// <summary>Reflected light, 0–100.</summary>
    public double Reflection { get; set; }
}

public sealed class DistanceSensor : Device
{
    public const double MinCm = 4;
    public const double MaxCm = 200;
    /// <summary>Measured distance in cm; −1 when nothing is in range.</summary>
    public double DistanceCm { get; set; } = -1;
    /// <summary>Brightness of the four lights, 0–100.</summary>
    public int[] Lights { get; } = new int[4];
}

public sealed class ForceSensor : Device
{
    public const double MaxNewtons = 10;
    public const double HardPressNewtons = 8;

    public double Newtons { get; set; }
    /// <summary>
    /// Pressing at 0.5 N or more counts as pressed, and 8 N or more as a hard press. A hard press
    /// is always also pressed.
    /// </summary>
    public bool IsPressed => Newtons >= 0.5;
    public bool IsHardPressed => Newtons >= HardPressNewtons;
}
