/*
 * Lessons pair a start arena and a robot design with a solution program and a check delegate that
 * grades a finished run. A session is given an engine through Begin and is then polled through
 * Observe. Each poll records motor ranges and the robot path into a LessonRun at most every 0.05
 * engine seconds. The run ends when the interpreter stops or the lesson's time limit passes, and
 * the result is then the interpreter's error or the check's verdict.
 */
using MelreVan.Core.Blocks;
using MelreVan.Core.Build;
using MelreVan.Core.Runtime;
using MelreVan.Core.World;

namespace MelreVan.Core.Lessons;

public sealed record LessonResult(bool Passed, string Message);

// درس: ملعب + تحدي. البرنامج الحل يحل الملعب، والتحقق يقارن اللي صار
// مع اللي لازم. لازم البرنامج يشتغل.
public sealed class Lesson
{
    public required string Id { get; init; }
    public required int Number { get; init; }
    public required string Title { get; init; }
    public required string Concept { get; init; }       // الفكرة العلمية
    public required string Goal { get; init; }          // الهدف
    public required string[] Steps { get; init; }        // الخطوات بالترتيب
    public required Func<Arena> Arena { get; init; }
    public required PrimeProgram Solution { get; init; }
    public required Func<LessonRun, LessonResult> Check { get; init; }
    /// <summary>
    /// Compared against LessonRun.Elapsed, so it is measured in engine time from the moment Begin
    /// was called.
    /// </summary>
    public double TimeLimit { get; init; } = 20;
    public string? Guide { get; init; }                 // شرح

    public Func<RobotDesign> Robot { get; init; } = RobotDesign.DrivingBase;
}

// تتبّع تشغيل الدرس عشان نقيّم: مسار الروبوت، مدى حركة كل محرك،
// والاصطدامات.
public sealed class LessonRun
{
    public PrimeEngine Engine { get; }
    public PrimeProgram Program { get; }
    public PrimeWorld World => Engine.World;
    public double StartTime { get; }
    /// <summary>
    /// Each entry holds the body position and heading, then the point mounted on port C, then the
    /// engine time of the sample. If port C has no mount, the body centre is stored instead.
    /// </summary>
    public List<(double x, double y, double h, double cx, double cy, double t)> Path { get; } = new();
    public RobotBody Body => World.Body;
    public double Elapsed => Engine.Time - StartTime;
    public bool Collided => World.Collisions > 0;
    /// <summary>
    /// Widened on every Sample, so each motor port holds the lowest and highest position seen.
    /// Ports without a motor never get an entry.
    /// </summary>
    public Dictionary<Port, (double min, double max)> MotorRange { get; } = new();

    public LessonRun(PrimeEngine engine, PrimeProgram program)
    {
        Engine = engine; Program = program; StartTime = engine.Time;
    }

    public double Position(Port port) => Engine.Hub[port] is Motor m ? m.Position : 0;

    internal void Sample()
    {
        // Example: a motor sampled first at 30 and later at 10 ends with the range (10, 30).
        foreach (Port p in Enum.GetValues<Port>())
            if (Engine.Hub[p] is Motor m)
                MotorRange[p] = MotorRange.TryGetValue(p, out var r)
                    ? (Math.Min(r.min, m.Position), Math.Max(r.max, m.Position))
                    : (m.Position, m.Position);
        var b = World.Body;
        var (cx, cy) = World.Config.Mounts.TryGetValue(Port.C, out var mount)
            ? World.MountPoint(mount) : (b.X, b.Y);
        Path.Add((b.X, b.Y, b.HeadingDeg, cx, cy, Engine.Time));
    }

    /// <summary>
    /// Straight-line distance from the arena's start point to the body's current position.
    /// </summary>
    public double DistanceFromStart
        => Math.Sqrt(Sq(Body.X - World.Arena.StartX) + Sq(Body.Y - World.Arena.StartY));

    public bool Uses(string op) => Program.Scripts.Any(s => Uses(s, op));

    /// <summary>
    /// Searches the block tree depth-first through inputs, body and else branches. An op counts as
    /// used even if it is nested deep inside a loop or condition.
    /// </summary>
    private static bool Uses(Node n, string op)
        => n.Op == op || n.Inputs.Values.Any(i => Uses(i, op))
           || n.Body.Any(b => Uses(b, op)) || n.Else.Any(b => Uses(b, op));

    internal static double Sq(double v) => v * v;
}

public sealed class LessonSession
{
    private LessonRun? _run;
    private bool _sawRunning;
    private double _nextSample;

    public Lesson Lesson { get; }
    public LessonResult? Result { get; private set; }

    public LessonSession(Lesson lesson) => Lesson = lesson;

    /// <summary>
    /// Always returns the driving base and ignores the lesson's own Robot factory.
    /// </summary>
    public static RobotDesign Robot() => RobotDesign.DrivingBase();

    /// <summary>
    /// Must be called before Observe, which does nothing while no run exists. Calling it again
    /// starts a fresh run and clears any earlier result.
    /// </summary>
    public void Begin(PrimeEngine engine)
    {
        _run = new LessonRun(engine, engine.Interpreter.Program);
        _sawRunning = true;
        _nextSample = engine.Time;
        Result = null;
    }

    /// <summary>
    /// Returns null on every poll until the run finishes. It then returns the result exactly once,
    /// and later calls return null because Result is already set.
    /// </summary>
    public LessonResult? Observe()
    {
        if (_run is null || Result is not null) return null;
        var engine = _run.Engine;
        // The next sample time is set from the current time rather than the old target, so slow
        // polling never causes a burst of catch-up samples.
        if (engine.Time >= _nextSample) { _run.Sample(); _nextSample = engine.Time + 0.05; }

        bool done = (_sawRunning && !engine.Interpreter.IsRunning)
                    || _run.Elapsed >= Lesson.TimeLimit;
        if (!done) return null;

        // A final sample is taken after stopping on timeout, so checks see the robot's end state.
        if (engine.Interpreter.IsRunning) engine.Stop();
        _run.Sample();

        // لو توقف البرنامج بخطأ نعرض الخطأ بدل التحقق.
        if (engine.Interpreter.Error is { } err)
            Result = new LessonResult(false, $"توقف البرنامج بخطأ: {err.Message}");
        else Result = Lesson.Check(_run);
        return Result;
    }
}
