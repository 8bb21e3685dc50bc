/*
 * Simulates the hub's control program on the PC, turning text commands into motor state. FeedStdin
 * frames incoming bytes into lines, and Execute parses each line by its first letter. That letter
 * chooses among drive both sides, stop the drive, configure the sides, command one motor, stop
 * everything, and ping. Tick is called periodically to integrate motor positions, finish degree
 * and time jobs, and apply the drive watchdog and the idle cutoff. All of this state sits behind
 * _gate, so ticks and commands from different threads see consistent motors, sides and jobs.
 */
using System.Globalization;
using System.Text;

namespace MelreVan.Remote.Simulation;

/// <summary>
/// The behaviour of the hub's control program, executed on the PC side because there is no hub to run it.
///
/// One command per newline-terminated line, <c>ERR</c> for what it cannot parse. Ticking, command
/// arrival and console output all contend for one lock.
/// </summary>
public sealed class HubProgramRuntime
{
    /// <summary>Drive commands must refresh within this time or the drivetrain stops.</summary>
    private const int WatchdogMs = 4000;

    /// <summary>With no input for this long, everything stops.</summary>
    private const int IdleMs = 15000;

    /// <summary>Six motor ports, A through F.</summary>
    private const int PortCount = 6;

    /// <summary>Degree moves slow down near the target rather than hitting it at drive speed.</summary>
    private const double EaseAt = 0.05;

    /// <summary>
    /// A degree move eases once it is within 5% of its commanded speed of the target, then drops to
    /// 30% of that speed; at 500 deg/s it eases inside 25 degrees and continues at 150.
    /// </summary>
    private const double EaseTo = 0.3;

    /// <summary>Simulated ports, indexed 0..5.</summary>
    public VirtualMotor[] Motors { get; } = Enumerable.Range(0, PortCount).Select(i => new VirtualMotor(i)).ToArray();

    /// <summary>
    /// Drive sides are lists of port and polarity; the polarity multiplies the drive velocity, so
    /// -1 reverses a mirrored motor.
    /// </summary>
    private readonly List<(int Port, int Polarity)> _left = new();
    private readonly List<(int Port, int Polarity)> _right = new();
    /// <summary>
    /// At most one job per port, keyed by port index; a new m command for a port replaces its job.
    /// </summary>
    private readonly Dictionary<int, Job> _jobs = new();
    private readonly StringBuilder _inputBuffer = new();
    private readonly object _gate = new();

    private bool _driving;
    private long _lastDrive;
    private long _lastRx;
    /// <summary>
    /// Makes the idle stop fire once per silent period; Execute clears it on the next command.
    /// </summary>
    private bool _idleTripped;
    /// <summary>
    /// Tick uses this to measure elapsed time since its previous call.
    /// </summary>
    private long _lastTick;

    /// <summary>Console text as the program writes it.</summary>
    public event EventHandler<string>? ConsoleOutput;

    /// <summary>Every executed command line.</summary>
    public event EventHandler<string>? CommandExecuted;

    /// <summary>Resets the program to boot state and announces <c>RDY</c>.</summary>
    public void Start(long nowMs)
    {
        lock (_gate)
        {
            _left.Clear();
            _right.Clear();
            _jobs.Clear();
            _inputBuffer.Clear();
            foreach (var motor in Motors)
            {
                motor.Reset();
            }

            _driving = false;
            _idleTripped = false;
            _lastRx = nowMs;
            _lastDrive = nowMs;
            _lastTick = nowMs;
        }

        // RDY is raised after the lock is released.
        ConsoleOutput?.Invoke(this, "RDY\n");
    }

    /// <summary>
    /// Assembles STDIN bytes into lines, with CR dropped and LF terminating, over a 120-character line cap.
    /// </summary>
    public void FeedStdin(ReadOnlySpan<byte> data, long nowMs)
    {
        // Completed lines are collected under the lock and executed afterwards; Execute takes the
        // lock itself for each line.
        var ready = new List<string>();
        lock (_gate)
        {
            foreach (var b in data)
            {
                // Each byte becomes one char, so multi-byte UTF-8 sequences are not decoded into
                // single characters.
                var c = (char)b;
                if (c == '\n')
                {
                    ready.Add(_inputBuffer.ToString());
                    _inputBuffer.Clear();
                }
                else if (c != '\r' && _inputBuffer.Length < 120)
                {
                    // Characters past 120 are dropped, but the following LF still ends the line; a
                    // line without LF stays buffered for the next call.
                    _inputBuffer.Append(c);
                }
            }
        }

        foreach (var line in ready)
        {
            Execute(line, nowMs);
        }
    }

    /// <summary>Executes one already-framed command line.</summary>
    public void Execute(string line, long nowMs)
    {
        // Empty lines neither refresh the idle timer nor raise CommandExecuted.
        if (string.IsNullOrEmpty(line))
        {
            return;
        }

        lock (_gate)
        {
            _lastRx = nowMs;
            _idleTripped = false;
            // The command is the first character and the arguments follow it, so "d 200 -200"
            // gives ["200", "-200"].
            var args = line[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Missing arguments or bad numbers throw and are answered with ERR; an unknown command
            // letter produces no output.
            try
            {
                switch (line[0])
                {
                    case 'd':
                        // d left right sets every motor on each side to its side's velocity times
                        // its polarity.
                        var left = int.Parse(args[0], CultureInfo.InvariantCulture);
                        var right = int.Parse(args[1], CultureInfo.InvariantCulture);
                        foreach (var (p, polarity) in _left)
                        {
                            Run(p, left * polarity);
                        }

                        foreach (var (p, polarity) in _right)
                        {
                            Run(p, right * polarity);
                        }

                        // Arms the watchdog; another d must arrive within 4 s or the drivetrain
                        // stops.
                        _driving = true;
                        _lastDrive = nowMs;
                        break;

                    case 's':
                        StopDrive();
                        break;

                    // c takes two side specs such as "0:1,1:-1" and "-" for an empty side; the
                    // drive is stopped before the sides change.
                    case 'c':
                        StopDrive();
                        _left.Clear();
                        _left.AddRange(ParseSide(args[0]));
                        _right.Clear();
                        _right.AddRange(ParseSide(args[1]));
                        ConsoleOutput?.Invoke(this, "CFG\n");
                        break;

                    case 'm':
                        var port = int.Parse(args[0], CultureInfo.InvariantCulture);
                        var velocity = int.Parse(args[1], CultureInfo.InvariantCulture);
                        var mode = int.Parse(args[2], CultureInfo.InvariantCulture);
                        var amount = int.Parse(args[3], CultureInfo.InvariantCulture);
                        var brake = int.Parse(args[4], CultureInfo.InvariantCulture);
                        // Any existing job on this port is dropped first, whatever the new mode
                        // is.
                        _jobs.Remove(port);
                        switch (mode)
                        {
                            case 3:
                                Stop(port, brake);
                                break;
                            case 2: // run-forever
                                Run(port, velocity);
                                break;
                            case 0: // run-for-degrees
                                // Position restarts at zero so the target is measured from here;
                                // Tick compares its absolute value, so either direction counts.
                                Motors[port].Position = 0;
                                Run(port, velocity);
                                _jobs[port] = new Job { Kind = 0, Target = amount, Brake = brake, SlowVelocity = velocity };
                                break;
                            // Every mode other than 0, 2 and 3 is treated as run-for-time.
                            default: // run-for-time
                                Run(port, velocity);
                                // For run-for-time, amount is milliseconds, stored as an absolute
                                // deadline.
                                _jobs[port] = new Job { Kind = 1, Target = nowMs + amount, Brake = brake, SlowVelocity = velocity };
                                break;
                        }

                        break;

                    case 'x':
                        StopEverything();
                        break;

                    case 'p':
                        ConsoleOutput?.Invoke(this, "P\n");
                        break;
                }
            }
            catch (Exception)
            {
                // A failed command still raises CommandExecuted below, after the lock is released.
                ConsoleOutput?.Invoke(this, "ERR\n");
            }
        }

        CommandExecuted?.Invoke(this, line);
    }

    /// <summary>Advances the motors over the time since the last call. Drive it from one timer.</summary>
    public void Tick(long nowMs)
    {
        lock (_gate)
        {
            // Negative elapsed time is clamped to zero; dt is in seconds, so 500 deg/s over a 20
            // ms tick moves 10 degrees.
            var dt = Math.Max(0, nowMs - _lastTick) / 1000.0;
            _lastTick = nowMs;

            foreach (var motor in Motors)
            {
                if (motor.Velocity != 0)
                {
                    var step = motor.Velocity * dt;
                    motor.Position += step;
                    motor.TotalDegrees += Math.Abs(step);
                }
            }

            if (_jobs.Count > 0)
            {
                // Finished ports are collected first and removed after the loop, because removing
                // from _jobs while enumerating it would throw.
                var done = new List<int>();
                foreach (var (port, job) in _jobs)
                {
                    if (job.Kind == 0)
                    {
                        // For example, a target of 360 with Position at -350 leaves 10 degrees.
                        var remaining = job.Target - Math.Abs(Motors[port].Position);
                        if (remaining <= 0)
                        {
                            done.Add(port);
                        }
                        else if (job.SlowVelocity != 0 && remaining < Math.Abs(job.SlowVelocity) * EaseAt)
                        {
                            // SlowVelocity is zeroed so easing happens only once; the cast
                            // truncates, so 333 becomes 99.
                            var before = job.SlowVelocity;
                            job.SlowVelocity = 0;
                            Run(port, (int)(before * EaseTo));
                        }
                    }
                    else if (job.Target - nowMs <= 0)
                    {
                        done.Add(port);
                    }
                }

                foreach (var port in done)
                {
                    // A degree job stops on the first tick at or past its target, so it can
                    // overshoot by up to one tick's travel.
                    Stop(port, _jobs[port].Brake);
                    _jobs.Remove(port);
                }
            }

            // The watchdog fires only while driving and only after more than 4000 ms without a d
            // command.
            if (_driving && nowMs - _lastDrive > WatchdogMs)
            {
                StopDrive();
            }

            // The idle cutoff stops drive, jobs and every port after more than 15000 ms without
            // any command.
            if (!_idleTripped && nowMs - _lastRx > IdleMs)
            {
                _idleTripped = true;
                StopEverything();
            }
        }
    }

    /// <summary>Compact one-line summary of the drive sides and pending jobs.</summary>
    public string DescribeState()
    {
        lock (_gate)
        {
            // Each entry is the port letter plus the sign of its polarity, so 0:-1 shows "A-"; an
            // empty side shows "-".
            string Side(List<(int Port, int Polarity)> s) =>
                s.Count == 0 ? "-" : string.Join(',', s.Select(p => $"{(char)('A' + p.Port)}{(p.Polarity < 0 ? "-" : "+")}"));
            return $"يسار={Side(_left)} يمين={Side(_right)} مهام={_jobs.Count}";
        }
    }

    /// <summary>
    /// Lazy iterator, so parse errors surface while the caller enumerates it; ports are not
    /// range-checked here.
    /// </summary>
    private static IEnumerable<(int Port, int Polarity)> ParseSide(string spec)
    {
        if (spec == "-")
        {
            yield break;
        }

        foreach (var item in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split(':');
            yield return (int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Out-of-range or detached ports are ignored; velocity is clamped to ±1100, so 1500 becomes
    /// 1100.
    /// </summary>
    private void Run(int index, int velocity)
    {
        if (index is < 0 or >= PortCount)
        {
            return;
        }

        var motor = Motors[index];
        if (!motor.Attached)
        {
            return;
        }

        motor.Velocity = Math.Clamp(velocity, -1100, 1100);
        if (motor.Velocity != 0)
        {
            // LastStop is cleared only when the motor actually moves.
            motor.LastStop = "-";
        }
    }

    /// <summary>
    /// Unlike Run, this does not check Attached; brake chooses which of the two stop labels is
    /// recorded.
    /// </summary>
    private void Stop(int index, int brake)
    {
        if (index is < 0 or >= PortCount)
        {
            return;
        }

        Motors[index].Velocity = 0;
        Motors[index].LastStop = brake != 0 ? "فرملة" : "انزلاق";
    }

    /// <summary>
    /// Drive motors always stop with the brake flag set, and the watchdog is disarmed.
    /// </summary>
    private void StopDrive()
    {
        foreach (var (p, _) in _left)
        {
            Stop(p, 1);
        }

        foreach (var (p, _) in _right)
        {
            Stop(p, 1);
        }

        _driving = false;
    }

    /// <summary>
    /// Jobs are cleared and all six ports are stopped with the brake flag, including ports that
    /// belong to neither side.
    /// </summary>
    private void StopEverything()
    {
        StopDrive();
        _jobs.Clear();
        for (var i = 0; i < PortCount; i++)
        {
            Stop(i, 1);
        }
    }

    /// <summary>
    /// Target holds degrees for run-for-degrees and an absolute millisecond deadline for
    /// run-for-time; SlowVelocity only matters for degree jobs.
    /// </summary>
    private sealed class Job
    {
        public int Kind; // 0 = run-for-degrees, 1 = run-for-time
        public double Target;
        public int Brake;
        public int SlowVelocity;
    }
}
