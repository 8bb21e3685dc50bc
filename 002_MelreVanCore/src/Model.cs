/*
 * Declares the shared enums for ports, colors and motor motion settings.
 */
namespace MelreVan.Core;

public enum Port { A, B, C, D, E, F }

public enum LegoColor
{
    /// <summary>
    /// None is -1, so Black starts at 0.
    /// </summary>
    None = -1, Black, Magenta, Purple, Blue, Azure, Turquoise, Green, Yellow, Orange, Red, White,
}

public enum MotorDirection { Shortest, Clockwise, CounterClockwise }
public enum MotorType { Large, Medium }
public enum StopMode { Brake, Coast, Hold }
public enum MoveUnit { Cm, Inches, Rotations, Degrees, Seconds }
