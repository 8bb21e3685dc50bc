using System.Diagnostics;
using Microsoft.Maui.Dispatching;
using MelreVan.Core;
using Microsoft.Maui.Graphics;
using MelreVan.Core.Blocks;
using MelreVan.Core.Build;
using MelreVan.Core.World;

namespace MelreVan.Simulation;

/// <summary>
/// Owns the simulation and plays it back on the main thread at a fixed real-time rate.
/// The timer ticks every frame, but time comes from a stopwatch and is spent in 10 ms
/// chunks - so the simulated clock assumes nothing about how smooth the timer is.
/// </summary>
public sealed class SimHost
{
    // 10 ms of simulated time per step; the pacing loop catches up after any frame hitch.
    private const int MaxStepsPerFrame = 40;   // ceiling is one frame, 0.4 s of sim time
    private const int MaxTrail = 4000;          // keep memory steady on long programs

    public PrimeWorld World => Engine.World;
    public PrimeEngine Engine { get; } = new();
    public DerivedRobot Robot { get; private set; } = new();
    /// <summary>Where the robot has been since the program last started - drawn as a trail.</summary>
    public List<PointF> Trail { get; } = new();
    public bool IsRunning => Engine.Interpreter.IsRunning;

    /// <summary>1.0 is real time.</summary>
    public double SpeedFactor { get; set; } = 1.0;

    private IDispatcherTimer? _timer;
    private readonly Stopwatch _clock = new();  // real time since the timer last started
    private double _lastSeconds;   // reading at the previous frame
    private double _carry;          // real time not yet spent on simulation

    public event Action? Frame;    // raised after every step

    public SimHost(RobotDesign design)
    {
        Engine.World = new PrimeWorld(Samples.TrainingMat(), null);
        ApplyDesign(design);
    }

    public void Start(IDispatcher dispatcher)
    {
        // Start does nothing while a timer already exists, so calling it twice never adds a second
        // tick handler.
        if (_timer is not null) return;
        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.Tick += (_, _) => OnTick();
        _clock.Start();
        _timer.Start();
    }

    public void Pause()
    {
        _timer?.Stop();
        _timer = null;
        // Pause drops the timer and zeroes both readings, so the next Start creates a fresh timer
        // and counts from zero.
        _clock.Reset();     // the next Start counts from zero
        _lastSeconds = 0;
    }

    // -------- commands --------

    public void Run(PrimeProgram program)
    {
        Trail.Clear();
        Engine.Load(program);
        Engine.Run();
        // This records the starting position at once, so the trail has a first point before any
        // tick.
        AddTrailPoint();
        Frame?.Invoke();
    }

    public void StopProgram()
    {
        Engine.Stop();
        Frame?.Invoke();
    }

    public void ResetRobot()
    {
        Engine.Stop();
        World.Reset();
        World.UpdateSensors(Engine.Hub);
        Engine.Hub.Matrix.Clear();
        Trail.Clear();
        Frame?.Invoke();
    }

    public void PlaceRobot(double x, double y)
    {
        if (IsRunning) return;
        var a = World.Arena;
        var r = World.Config.BodyRadiusCm;
        // Clamping by the body radius keeps the whole robot inside the arena. This assumes the
        // arena is at least 2r wide and high.
        a.StartX = Math.Clamp(x, r, a.Width - r);
        a.StartY = Math.Clamp(y, r, a.Height - r);
        ResetRobot();
    }

    public void RotateStart(double degrees)
    {
        if (IsRunning) return;
        // The modulo keeps a positive heading below 360. A negative turn can leave it negative,
        // down to just above -360.
        World.Arena.StartHeadingDeg = (World.Arena.StartHeadingDeg + degrees) % 360;
        ResetRobot();
    }

    public void UseArena(Arena arena)
    {
        Engine.Stop();
        // The new world keeps the current robot config and only swaps the arena.
        Engine.World = new PrimeWorld(arena, World.Config);
        ResetRobot();
    }

    public void ApplyDesign(RobotDesign design)
    {
        Engine.Stop();
        Robot = design.Derive();

        // Every port is cleared before the new devices are attached, so no device from the
        // previous design is left behind.
        foreach (Port p in Enum.GetValues<Port>()) Engine.Hub.Detach(p);
        foreach (var (port, def) in Robot.Devices)
        {
            MelreVan.Core.Device device = def.Kind switch
            {
                PartKind.Motor => new Motor(def.MotorType),
                PartKind.ColorSensor => new ColorSensor(),
                PartKind.DistanceSensor => new DistanceSensor(),
                _ => new ForceSensor()
            };
            Engine.Hub.Attach(port, device);
        }

        var config = Robot.Config;
        config.Drivable = Robot.Check.CanDrive;
        World.Config = config;
        Engine.Drive.DefaultLeft = config.LeftWheel;
        Engine.Drive.DefaultRight = config.RightWheel;

        ResetRobot();   // drops the old run, repositions, refreshes sensors
    }

    // -------- the clock --------

    private void OnTick()
    {
        double now = _clock.Elapsed.TotalSeconds;
        // Cap the gap so resuming from background can't simulate seconds
        // of robot time in one burst.
        double dt = Math.Min(now - _lastSeconds, 0.1);
        _lastSeconds = now;

        _carry += dt * SpeedFactor;
        int steps = 0;
        // Each pass spends 10 ms of carried real time on one engine step. With one 16 ms frame at
        // speed 1, that is one step and 6 ms carried on to the next frame.
        while (_carry >= PrimeEngine.Dt && steps < MaxStepsPerFrame)
        {
            Engine.Step();
            _carry -= PrimeEngine.Dt;
            steps++;
        }
        // Reaching the cap means real time outran the simulation. Dropping the leftover keeps the
        // robot from sprinting later to catch up.
        if (steps == MaxStepsPerFrame) _carry = 0;   // fell behind; drop the backlog

        AddTrailPoint();
        Frame?.Invoke();
    }

    private void AddTrailPoint()
    {
        var b = World.Body;
        var p = new PointF((float)b.X, (float)b.Y);
        // Points closer than 0.4 to the last one are skipped, so a robot standing still adds
        // nothing to the trail.
        if (Trail.Count > 0 && Trail[^1].Distance(p) < 0.4f) return;   // nearly still
        Trail.Add(p);
        // Only the oldest points are dropped, so the trail keeps its most recent 4000 positions.
        if (Trail.Count > MaxTrail) Trail.RemoveRange(0, Trail.Count - MaxTrail);
    }
}
