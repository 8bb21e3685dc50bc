using MelreVan.Core.Blocks;
using MelreVan.Core.Runtime;
using MelreVan.Core.World;

namespace MelreVan.Core;

/// <summary>
/// Runs a loaded program and advances the simulated hardware.
/// </summary>
public sealed class PrimeEngine
{
    public const double Dt = 0.01;

    public PrimeEngine() { Interpreter = new Interpreter(this); }

    public PrimeHub Hub { get; } = new();
    public Interpreter Interpreter { get; }
    public DriveBase Drive { get; } = new();
    public PrimeWorld? World { get; set; }
    public double Time { get; private set; }

    public void Load(PrimeProgram program) => Interpreter.Load(program);

    public void Run()
    {
        World?.Reset();
        World?.UpdateSensors(Hub);
        if (World != null)
        {
            // Start every run with the heading at zero.
            Hub.Imu.RawYaw = 0;
            Hub.Imu.ResetYaw(0);
        }
        Interpreter.Start();
    }

    public void Stop() => Interpreter.Stop();

    /// <summary>Advance one tick: program, actuators, and mechanical sensors.</summary>
    public void Step()
    {
        // The program runs first, so this tick's motor update applies its commands. The world then
        // sees the motors after they have moved.
        Time += Dt;
        Interpreter.Tick();
        Hub.Update(Time, Dt);
        World?.Step(Hub, Dt);
    }

    /// <summary>Advance the given number of simulated seconds (for tests and batch runs).</summary>
    public void RunFor(double seconds, bool untilFinished = false)
    {
        // Rounding to whole ticks turns 1.0 s into 100 steps. Anything under 0.005 s runs no
        // steps.
        int steps = (int)Math.Round(seconds / Dt);
        for (int i = 0; i < steps; i++)
        {
            Step();
            if (untilFinished && !Interpreter.IsRunning) break;
        }
    }

    internal void StopOutputs()
    {
        // Each motor stops by its own StopMode, so coasting motors keep rolling.
        foreach (var m in Hub.Motors) m.Stop();
        Hub.Speaker.Stop();
    }
}
