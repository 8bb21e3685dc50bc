/*
 * Defines the remote control's small value sets: arrow and face buttons, drive moves, motor roles,
 * run modes, stop behaviours and the six ports A through F.
 */
namespace MelreVan.Remote.Models;

public enum ArrowKey
{
    Up,
    Down,
    Left,
    Right
}

public enum DriveMove
{
    Forward,
    Backward,
    SpinLeft,
    SpinRight,
    ArcLeft,
    ArcRight
}

public enum FaceButton
{
    Triangle,
    Circle,
    Cross,
    Square
}

public enum MotorRole
{
    Unused,
    DriveLeft,
    DriveRight,
    Action
}

public enum RunMode
{
    Rotations,
    Degrees,
    Seconds,
    Continuous,
    Stop
}

public enum SpikePort
{
    A,
    B,
    C,
    D,
    E,
    F
}

public enum StopBehavior
{
    Brake,
    Coast
}
