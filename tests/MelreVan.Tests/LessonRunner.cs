using MelreVan.Core;
using MelreVan.Core.Blocks;
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;
using MelreVan.Core.World;

namespace MelreVan.Tests;

/// <summary>Runs programs the way the studio does (SimHost.ApplyDesign / UseArena / Run, one Observe per frame).</summary>
public static class LessonRunner
{
    /// <summary>An engine with the design's devices on their ports, standing at the arena's start.</summary>
    public static PrimeEngine Engine(RobotDesign design, Arena arena)
    {
        var robot = design.Derive();
        var engine = new PrimeEngine();
        foreach (var (port, def) in robot.Devices)
            engine.Hub.Attach(port, def.Kind switch
            {
                PartKind.Motor => new Motor(def.MotorType),
                PartKind.ColorSensor => new ColorSensor(),
                PartKind.DistanceSensor => (Device)new DistanceSensor(),
                _ => new ForceSensor(),
            });
        var config = robot.Config;
        config.Drivable = robot.Check.CanDrive;
        engine.World = new PrimeWorld(arena, config);
        engine.Drive.DefaultLeft = config.LeftWheel;
        engine.Drive.DefaultRight = config.RightWheel;
        return engine;
    }

    /// <summary>
    /// Runs the program (default: the lesson's solution) on the lesson's robot and arena and observes
    /// once per 16 ms frame at the given speed factor until the session has a result.
    /// </summary>
    public static LessonSession Run(Lesson lesson, PrimeProgram? program = null, double speed = 1)
    {
        var engine = Engine(lesson.Robot(), lesson.Arena());
        var session = new LessonSession(lesson);
        engine.Load(program ?? lesson.Solution);
        engine.Run();
        session.Begin(engine);
        double carry = 0;
        while (session.Result is null)
        {
            for (carry += 0.016 * speed; carry >= 0.01; carry -= 0.01) engine.Step();
            session.Observe();
        }
        return session;
    }
}
