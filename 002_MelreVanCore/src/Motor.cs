/*
 * Simulates one hub motor as a small state machine driven by commands and advanced by Update(dt).
 * The command methods set a mode and a signed target and bump CommandId. Update then ramps Speed
 * toward the target at a bounded acceleration and integrates Angle. Position and Timed modes fall
 * back to Idle by themselves. Angle is never wrapped; Position and AbsolutePosition are derived
 * from it.
 */
namespace MelreVan.Core;

public sealed class Motor : Device
{
    public MotorType Type { get; }
    /// <summary>
    /// PercentToSpeed scales by this, so 50% on a large motor gives 525 deg/s.
    /// </summary>
    public double MaxSpeed => Type == MotorType.Large ? 1050 : 1110;   // deg/s at 100%

    public double Angle { get; private set; }   // absolute position, never wraps
    public double Speed { get; private set; }
    /// <summary>Position relative to the last reset.</summary>
    public double Position => Angle - _relativeZero;
    /// <summary>Absolute position wrapped to −180..179 degrees.</summary>
    public int AbsolutePosition => WrapAbs(Angle);
    public double SpeedPercent => Speed / MaxSpeed * 100;
    public double DefaultSpeedPercent { get; set; } = 75;

    public StopMode StopMode { get; set; }
    /// <summary>
    /// Incremented by RunAt, RunForDegrees, RunForTime and Stop; RunToAbsolute increments it
    /// through RunForDegrees.
    /// </summary>
    public int CommandId { get; private set; }
    public bool IsBusy => _mode is Mode.Position or Mode.Timed;
    public bool IsRunning => _mode != Mode.Idle;

    private Mode _mode = Mode.Idle;
    private double _targetSpeed;       // signed, deg/s
    private double _targetAngle;
    private double _timeLeft;
    private double _relativeZero;

    public const double Acceleration = 2000;     // deg/s², shared approximation
    private const double CoastDeceleration = 600;  // deg/s², free rolling

    public Motor(MotorType type = MotorType.Large) { Type = type; }

    public double PercentToSpeed(double percent) => Math.Clamp(percent, -100, 100) / 100 * MaxSpeed;

    public void RunAt(double speed)
    {
        CommandId++;
        _mode = Mode.Velocity;
        _targetSpeed = Clamp(speed);
    }

    public void RunForDegrees(double degrees, double speed)
    {
        CommandId++;
        // Direction comes from both signs: degrees −90 with speed 300 gives sd −1, so the target
        // is Angle − 90. A zero in either argument makes the motor idle without moving.
        int sd = Math.Sign(degrees) * Math.Sign(speed);
        if (sd == 0) { _mode = Mode.Idle; return; }
        _mode = Mode.Position;
        _targetAngle = Angle + sd * Math.Abs(degrees);
        // Only the magnitude is kept, because the direction already lies in _targetAngle.
        _targetSpeed = Math.Abs(Clamp(speed));
    }

    public void RunForTime(double seconds, double speed)
    {
        CommandId++;
        if (seconds <= 0) { _mode = Mode.Idle; return; }
        _mode = Mode.Timed;
        _timeLeft = seconds;
        _targetSpeed = Clamp(speed);
    }

    public void RunToAbsolute(double position, MotorDirection direction, double speed)
    {
        // deg is the clockwise distance 0–359. For target 90 from −170 it is 260: Clockwise keeps
        // 260, CounterClockwise gives −100, and any other direction takes the shorter way, −100.
        double deg = Mod(position - AbsolutePosition, 360);
        deg = direction switch
        {
            MotorDirection.Clockwise => deg,
            MotorDirection.CounterClockwise => deg == 0 ? 0 : deg - 360,
            _ => deg > 180 ? deg - 360 : deg,
        };
        RunForDegrees(deg, Math.Abs(speed));
    }

    public void Stop()
    {
        CommandId++;
        _mode = Mode.Idle;
        if (StopMode != StopMode.Coast) Speed = 0;   // Coast lets Update roll it down
    }

    public void ResetRelative(double position = 0) => _relativeZero = Angle - position;

    /// <summary>Turn the motor by hand; only effective when it is idle.</summary>
    public void TurnByHand(double degrees)
    {
        if (_mode == Mode.Idle) Angle += degrees;
    }

    /// <summary>Advance the motor by <paramref name="dt"/> seconds.</summary>
    public void Update(double dt)
    {
        double target;
        double accel = Acceleration;
        switch (_mode)
        {
            case Mode.Velocity:
                target = _targetSpeed;
                break;
            case Mode.Timed:
                target = _targetSpeed;
                _timeLeft -= dt;
                // The tolerance absorbs rounding from repeatedly subtracting dt; this last tick
                // still ramps toward the target.
                if (_timeLeft <= 1e-9) _mode = Mode.Idle;
                break;
            case Mode.Position:
            {
                double d = _targetAngle - Angle;
                // Decelerate smoothly so the motor arrives at the target instead of overshooting.
                double stopping = Math.Sqrt(2 * Acceleration * Math.Abs(d));
                // The cap is sqrt(2·a·d); with d = 10 it is 200 deg/s. The 20 deg/s floor keeps a
                // small remaining distance from stalling.
                target = Math.Sign(d) * Math.Min(_targetSpeed, Math.Max(stopping, 20));
                // The target snaps when it lies within one tick of travel or 0.5°, so the motor
                // does not oscillate around it.
                if (Math.Abs(d) <= Math.Max(Math.Abs(target) * dt, 0.5))
                {
                    Angle = _targetAngle;
                    Speed = 0;
                    _mode = Mode.Idle;
                    return;
                }
                break;
            }
            default:
                // Hold stops at once; Coast rolls down more slowly than braking.
                if (StopMode == StopMode.Hold) { Speed = 0; return; }
                target = 0;
                if (StopMode == StopMode.Coast) accel = CoastDeceleration;
                break;
        }

        // At Dt 0.01, Speed changes by at most 20 deg/s per tick, or 6 when coasting.
        double maxChange = accel * dt;
        double change = Math.Clamp(target - Speed, -maxChange, maxChange);
        Speed += change;
        // Angle uses the speed already updated in this tick.
        Angle += Speed * dt;
    }

    private double Clamp(double speed) => Math.Clamp(speed, -MaxSpeed, MaxSpeed);

    /// <summary>
    /// The result is non-negative even for negative input, so −30 gives 330.
    /// </summary>
    private static double Mod(double a, double m) => ((a % m) + m) % m;

    private static int WrapAbs(double angle)
    {
        // Rounding happens before wrapping, so 190 gives −170 and 179.6 gives −180.
        int a = (int)Math.Round(Mod(angle, 360));
        return a < 180 ? a : a - 360;
    }

    private enum Mode { Idle, Velocity, Position, Timed }
}
