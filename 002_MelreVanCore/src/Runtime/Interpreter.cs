/*
 * Runs a block program cooperatively on the engine's hub. Start spawns a thread for each start
 * script. Each Tick first spawns button scripts on press or release edges, then advances every
 * live thread by one MoveNext. A thread is a chain of nested iterators from Run and Exec, and a
 * statement yields whenever it must wait for time, motors, scrolling text or receivers. Reporter
 * inputs are evaluated on demand through Arg and Eval. Any exception during a tick becomes a
 * ProgramError, which stops everything, while Program, Variables and Error survive the stop.
 */
using MelreVan.Core.Blocks;

namespace MelreVan.Core.Runtime;

/// <summary>
/// Runs a block program on the engine's hub: one cooperative thread per started script, one
/// round per <see cref="Tick"/>. A thread runs until it yields at a loop end or a wait.
/// </summary>
public sealed class Interpreter
{
    private readonly PrimeEngine _engine;
    /// <summary>
    /// Live threads in spawn order; Tick walks them by index, so a thread appended mid-round by a
    /// broadcast still runs in that round.
    /// </summary>
    private readonly List<Thread> _threads = new();
    private readonly Dictionary<string, object> _vars = new();
    /// <summary>
    /// FireButtons compares against these to find edges; Start seeds them so a button already held
    /// at start does not count as a press.
    /// </summary>
    private bool _left, _right;        // button states at the previous tick
    /// <summary>
    /// Engine time at start or at the last sensor_reset_timer; Timer subtracts it.
    /// </summary>
    private double _timerZero;

    public Interpreter(PrimeEngine engine) { _engine = engine; }

    public PrimeProgram Program { get; private set; } = new();
    public bool IsRunning { get; private set; }
    public ProgramError? Error { get; private set; }
    public IReadOnlyDictionary<string, object> Variables => _vars;
    /// <summary>Seconds since the program started or the timer was last reset.</summary>
    public double Timer => _engine.Time - _timerZero;
    /// <summary>Ids of the blocks the live threads are at.</summary>
    public IReadOnlyList<string> ActiveBlockIds
        => _threads.Where(t => t.Current?.Id != null).Select(t => t.Current!.Id!).ToList();
    /// <summary>
    /// Raised by Fail only after Error is set and outputs are stopped, so handlers see a stopped
    /// interpreter.
    /// </summary>
    public event Action<ProgramError>? ErrorRaised;

    private PrimeHub Hub => _engine.Hub;

    /// <summary>Stops anything running and keeps the program; the nodes are never changed.</summary>
    public void Load(PrimeProgram p)
    {
        // Stopping first drops threads whose enumerators still walk the previous program's nodes.
        Stop();
        Program = p;
    }

    public void Start()
    {
        _threads.Clear();
        _vars.Clear();
        Error = null;
        _timerZero = _engine.Time;
        _engine.Drive.ResetSettings();
        (_left, _right) = (Hub.LeftButton, Hub.RightButton);
        // Only start scripts are spawned here; button scripts spawn from FireButtons and receivers
        // from Broadcast.
        foreach (var s in Program.Scripts.Where(s => s.Op == "event_start")) Spawn(s);
        // Spawn runs nothing, so the first statements execute on the next Tick.
        IsRunning = true;
    }

    /// <summary>Drops every thread and stops the outputs; Program, Variables and Error stay for the checks.</summary>
    public void Stop()
    {
        // Clearing the list abandons each enumerator at its last yield; its pending waits never
        // resume.
        _threads.Clear();
        IsRunning = false;
        _engine.StopOutputs();
    }

    public void Tick()
    {
        if (!IsRunning) return;
        Thread? t = null;
        try
        {
            // Edges are checked before stepping, so a new button thread takes its first step in
            // this same round.
            FireButtons();
            // الخيوط الجديدة (الرسائل) تُضاف في آخر القائمة فتعمل في نفس الجولة.
            for (int i = 0; i < _threads.Count; i++)
            {
                // t lives outside the loop so the catch can blame the block this thread was
                // running.
                t = _threads[i];
                // One MoveNext runs the thread to its next yield; false means its script ended.
                // Threads already marked Done by a broadcast restart are skipped.
                if (!t.Done && !t.Steps.MoveNext()) t.Done = true;
            }
        }
        catch (Exception ex)
        {
            // A PrimeRuntimeException carries its own block id; any other exception is pinned to
            // the stepping thread's current block, or an empty id if there is none.
            Fail(ex is PrimeRuntimeException p ? new ProgramError(p.BlockId, p.Message)
                : new ProgramError(t?.Current?.Id ?? "", "خطأ في البلوك: " + ex.Message));
            // Fail has already cleared the threads, so cleanup below is skipped.
            return;
        }
        // Removal waits until after the loop so indices stay valid while stepping.
        _threads.RemoveAll(x => x.Done);
        // A program with button scripts keeps waiting for presses until it is stopped.
        if (_threads.Count == 0 && !Program.Scripts.Any(s => s.Op == "event_button")) Stop();
    }

    private void Fail(ProgramError error)
    {
        Error = error;
        Stop();
        ErrorRaised?.Invoke(error);
    }

    private Thread Spawn(Node hat)
    {
        var t = new Thread(hat);
        // Run is an iterator, so nothing of the script executes until Tick calls MoveNext.
        t.Steps = Run(t, hat.Body).GetEnumerator();
        _threads.Add(t);
        return t;
    }

    private void FireButtons()
    {
        var (left, right) = (Hub.LeftButton, Hub.RightButton);
        foreach (var s in Program.Scripts.Where(s => s.Op == "event_button"))
        {
            // Any BUTTON value other than left means the right button.
            bool isLeft = Word(s, "BUTTON") == "left";
            var (was, now) = isLeft ? (_left, left) : (_right, right);
            // A released script fires on a down-to-up edge, anything else on up-to-down; e.g. left
            // was false and is now true fires a left pressed script.
            bool fire = Word(s, "EVENT") == "released" ? was && !now : !was && now;
            // A script still running is not restarted, so rapid presses never stack copies.
            if (fire && !_threads.Any(t => t.Hat == s && !t.Done)) Spawn(s);
        }
        (_left, _right) = (left, right);
    }

    /// <summary>Starts (or restarts) every receiver of the message.</summary>
    private List<Thread> Broadcast(string message)
    {
        var started = new List<Thread>();
        // Messages match case-insensitively, so "Go" reaches a "go" receiver.
        foreach (var s in Program.Scripts.Where(s => s.Op == "event_broadcast"
                     && string.Equals(Str(s, "MESSAGE"), message, StringComparison.OrdinalIgnoreCase)))
        {
            // Old copies are marked Done rather than removed because Tick may be iterating the
            // list; they are skipped and removed at the end of the tick.
            foreach (var old in _threads.Where(t => t.Hat == s)) old.Done = true;
            // The new thread is appended, so when spawned during Tick it runs later in the same
            // round.
            started.Add(Spawn(s));
        }
        return started;
    }

    // ---- statements ----

    private IEnumerable<bool> Run(Thread t, List<Node> stack)
    {
        foreach (var n in stack)
        {
            // Set before each statement so ActiveBlockIds and error reports point at the running
            // block.
            t.Current = n;
            foreach (var y in Exec(t, n)) yield return y;
        }
    }

    private IEnumerable<bool> Exec(Thread t, Node n)
    {
        switch (n.Op)
        {
            case "control_repeat":
                // TIMES is rounded once, to even: 2.5 runs twice, and zero or a negative count
                // runs no pass.
                for (double i = 0, times = Math.Round(Num(n, "TIMES")); i < times; i++)
                {
                    foreach (var y in Run(t, n.Body)) yield return y;
                    // After the body, Current returns to the loop block and the thread yields once
                    // per pass, so even an empty body takes a tick and cannot starve other
                    // threads.
                    t.Current = n;
                    yield return true;
                }
                break;
            case "control_forever":
                // Never finishes by itself; the thread ends only through Stop, a broadcast restart
                // or an error.
                while (true)
                {
                    foreach (var y in Run(t, n.Body)) yield return y;
                    t.Current = n;
                    yield return true;
                }
            case "control_repeat_until":
                // Checked before each pass, so a condition already true skips the body without
                // yielding.
                while (!Bool(n, "CONDITION"))
                {
                    foreach (var y in Run(t, n.Body)) yield return y;
                    t.Current = n;
                    yield return true;
                }
                break;
            case "control_wait_until":
                while (!Bool(n, "CONDITION")) yield return true;
                break;
            case "control_wait":
                foreach (var y in WaitFor(Num(n, "SECONDS"))) yield return y;
                break;
            case "control_if":
            case "control_if_else":
                // A false control_if runs an empty list, which spends no tick.
                var branch = Bool(n, "CONDITION") ? n.Body : n.Op == "control_if_else" ? n.Else : new List<Node>();
                foreach (var y in Run(t, branch)) yield return y;
                break;

            case "move_move":
            {
                // Back flips the sign of the drive speed, so back with a negative SpeedPercent
                // drives forward.
                double p = _engine.Drive.SpeedPercent * (Word(n, "DIRECTION") == "back" ? -1 : 1);
                foreach (var y in MoveFor(n, p, p)) yield return y;
                break;
            }
            case "move_steer":
            {
                var (l, r) = DriveBase.Steer(Num(n, "STEERING"), _engine.Drive.SpeedPercent);
                foreach (var y in MoveFor(n, l, r)) yield return y;
                break;
            }
            // Starts the wheels without waiting; the thread continues in the same tick.
            case "move_start":
            {
                var (l, r) = DriveBase.Steer(Num(n, "STEERING"), _engine.Drive.SpeedPercent);
                var (left, right) = Wheels(n);
                _engine.Drive.Start(left, right, l, r);
                break;
            }
            case "move_stop":
            {
                var (left, right) = Wheels(n);
                _engine.Drive.Stop(left, right);
                break;
            }
            case "move_set_speed":
                // Out-of-range speeds are clamped, e.g. 150 becomes 100.
                _engine.Drive.SpeedPercent = Math.Clamp(Num(n, "SPEED"), -100, 100);
                break;
            case "motor_run_for":
            {
                // Every port letter gets a motor; a port without a motor throws before any motor
                // starts.
                var motors = Ports(n).Select(p => Dev<Motor>(n, p, "موتور")).ToList();
                double value = Num(n, "VALUE"), sign = Word(n, "DIRECTION") == "ccw" ? -1 : 1;
                string unit = Word(n, "UNIT");
                foreach (var m in motors)
                {
                    double speed = sign * m.PercentToSpeed(m.DefaultSpeedPercent);
                    // Rotations become degrees, e.g. 2 rotations is 720; any unit other than
                    // seconds or rotations is taken as degrees.
                    if (unit == "seconds") m.RunForTime(value, speed);
                    else m.RunForDegrees(unit == "rotations" ? value * 360 : value, speed);
                }
                // All motors start first, then the thread waits on each in turn.
                foreach (var y in WhileBusy(motors)) yield return y;
                break;
            }

            case "light_image":
                Hub.Matrix.ShowPattern(Str(n, "PATTERN"));
                break;
            case "light_image_for":
                Hub.Matrix.ShowPattern(Str(n, "PATTERN"));
                foreach (var y in WaitFor(Num(n, "SECONDS"))) yield return y;
                // The image is cleared only after the wait ends.
                Hub.Matrix.Clear();
                break;
            case "light_write":
                Hub.Matrix.Write(Str(n, "TEXT"), _engine.Time);
                while (Hub.Matrix.IsWriting(_engine.Time)) yield return true;
                break;
            case "light_center_button":
                Hub.CenterLight = LegoColors.Parse(Str(n, "COLOR"));
                break;
            case "sound_beep":
                // The note is rounded to an int, e.g. 60.4 plays 60; this beep does not wait.
                Hub.Speaker.Beep((int)Math.Round(Num(n, "NOTE")), _engine.Time);
                break;
            case "sound_beep_for":
            {
                double secs = Num(n, "SECONDS");
                Hub.Speaker.Beep((int)Math.Round(Num(n, "NOTE")), _engine.Time, secs);
                // The tone and the wait share the same seconds, so the thread resumes as the tone
                // ends.
                foreach (var y in WaitFor(secs)) yield return y;
                break;
            }
            case "hub_reset_yaw":
                Hub.Imu.ResetYaw(0);
                break;
            case "sensor_reset_timer":
                _timerZero = _engine.Time;
                break;

            case "data_set":
                // Store keeps numbers and numeric text as double, and text or bools as they are.
                _vars[Str(n, "VAR")] = Store(Arg(n, "VALUE"));
                break;
            case "data_change":
            {
                var name = Str(n, "VAR");
                // The stored value, looked up as null if the variable is unset, goes through V.Num
                // before the addition.
                _vars[name] = V.Num(_vars.GetValueOrDefault(name)) + Num(n, "VALUE");
                break;
            }

            case "event_broadcast_send":
                Broadcast(Str(n, "MESSAGE"));
                break;
            case "event_broadcast_wait":
            {
                var receivers = Broadcast(Str(n, "MESSAGE"));
                while (receivers.Any(r => !r.Done)) yield return true;
                break;
            }
            default:
                // Thrown into Tick's catch, which reports it with this block's id.
                throw new PrimeRuntimeException(n.Id ?? "", $"بلوك غير معروف: {n.Op}");
        }
    }

    /// <summary>Starts a move of both drive wheels and waits until a wheel's command is done or replaced.</summary>
    private IEnumerable<bool> MoveFor(Node n, double leftPercent, double rightPercent)
    {
        var (left, right) = Wheels(n);
        // Case-insensitive; an unknown unit throws, and Tick reports it against the current block.
        var unit = Enum.Parse<MoveUnit>(Str(n, "UNIT"), ignoreCase: true);
        _engine.Drive.MoveFor(left, right, leftPercent, rightPercent, Num(n, "VALUE"), unit);
        return WhileBusy(new[] { left, right });
    }

    private static IEnumerable<bool> WhileBusy(IReadOnlyList<Motor> motors)
    {
        // الأمر ينتهي إذا وصل الموتور أو إذا جاء أمر أحدث (مثل «أوقف الحركة» من برنامج آخر).
        var ids = motors.Select(m => m.CommandId).ToList();
        // Motors are waited in order, and each wait ends when that motor is idle or its CommandId
        // changes because a newer command took over.
        for (int i = 0; i < motors.Count; i++)
            while (motors[i].IsBusy && motors[i].CommandId == ids[i]) yield return true;
    }

    private IEnumerable<bool> WaitFor(double seconds)
    {
        // The 1e-9 margin ends a wait when floating-point time lands a hair short of end; zero or
        // negative seconds never yield.
        double end = _engine.Time + seconds;
        while (_engine.Time < end - 1e-9) yield return true;
    }

    /// <summary>
    /// Both drive ports must hold motors, or Dev throws naming the port.
    /// </summary>
    private (Motor left, Motor right) Wheels(Node n)
        => (Dev<Motor>(n, _engine.Drive.LeftPort, "موتور"), Dev<Motor>(n, _engine.Drive.RightPort, "موتور"));

    /// <summary>
    /// An empty port and a device of another type both throw the same runtime error.
    /// </summary>
    private T Dev<T>(Node n, Port p, string what) where T : Device
        => Hub[p] as T ?? throw new PrimeRuntimeException(n.Id ?? "", $"لا يوجد {what} على المنفذ {p}");

    private IEnumerable<Port> Ports(Node n)
    {
        // Only letters A to F count, after uppercasing: "a, c" gives A and C, and other characters
        // are ignored.
        var letters = Str(n, "PORT").ToUpperInvariant().Where(c => c is >= 'A' and <= 'F').ToList();
        if (letters.Count == 0) throw new PrimeRuntimeException(n.Id ?? "", "اختر منفذاً من A إلى F");
        // Maps A..F to port values 0..5.
        return letters.Select(c => (Port)(c - 'A'));
    }

    // ---- reporters ----

    private object? Eval(Node n) => n.Op switch
    {
        "math_number" => V.Num(n.Fields.GetValueOrDefault("NUM")),
        "text" => n.Fields.GetValueOrDefault("TEXT") ?? "",
        "data_variable" => _vars.TryGetValue(Str(n, "VAR"), out var v) ? v : 0d,
        "operator_subtract" => Num(n, "NUM1") - Num(n, "NUM2"),
        "operator_multiply" => Num(n, "NUM1") * Num(n, "NUM2"),
        "operator_divide" => Num(n, "NUM1") / Num(n, "NUM2"),
        "operator_lt" => V.Compare(Arg(n, "OPERAND1"), Arg(n, "OPERAND2")) < 0,
        "operator_gt" => V.Compare(Arg(n, "OPERAND1"), Arg(n, "OPERAND2")) > 0,
        "operator_equals" => V.Compare(Arg(n, "OPERAND1"), Arg(n, "OPERAND2")) == 0,
        "operator_or" => Bool(n, "OPERAND1") || Bool(n, "OPERAND2"),
        "sensor_timer" => Timer,
        "hub_angle" => Word(n, "AXIS") switch
        {
            "pitch" => Hub.Imu.Pitch,
            "roll" => Hub.Imu.Roll,
            _ => Hub.Imu.Yaw,
        },
        "color_sensor_is_color" => Dev<ColorSensor>(n, Ports(n).First(), "حساس لون").Color == LegoColors.Parse(Str(n, "COLOR")),
        "color_sensor_reflection" => Dev<ColorSensor>(n, Ports(n).First(), "حساس لون").Reflection,
        "distance_sensor_is" => Closer(Dev<DistanceSensor>(n, Ports(n).First(), "حساس مسافة").DistanceCm, n),
        _ => throw new PrimeRuntimeException(n.Id ?? "", $"بلوك غير معروف: {n.Op}"),
    };

    /// <summary>−1 means nothing in range: never closer, always farther.</summary>
    private bool Closer(double cm, Node n)
    {
        double limit = Num(n, "VALUE");
        // With a limit of 10: 5 cm is closer; −1 is farther and never closer.
        return Word(n, "OP") == "farther" ? cm < 0 || cm > limit : cm >= 0 && cm < limit;
    }

    /// <summary>An input block if there is one, else the field's raw text, else null.</summary>
    private object? Arg(Node n, string name)
        => n.Inputs.TryGetValue(name, out var child) ? Eval(child)
            : n.Fields.TryGetValue(name, out var text) ? text : null;

    private double Num(Node n, string name) => V.Num(Arg(n, name));
    private bool Bool(Node n, string name) => V.Bool(Arg(n, name));
    private string Str(Node n, string name) => V.Str(Arg(n, name));
    /// <summary>
    /// Choice fields compare trimmed and lower-case, e.g. " Left " matches "left".
    /// </summary>
    private string Word(Node n, string name) => Str(n, name).Trim().ToLowerInvariant();

    /// <summary>Numbers and numeric text are kept as double.</summary>
    private static object Store(object? v)
        => v is string s && V.TryNum(s, out var d) ? d : v is string or bool ? v : V.Num(v);

    private sealed class Thread(Node hat)
    {
        /// <summary>
        /// FireButtons and Broadcast use it to find running copies of a script.
        /// </summary>
        public Node Hat { get; } = hat;
        public IEnumerator<bool> Steps { get; set; } = Enumerable.Empty<bool>().GetEnumerator();
        /// <summary>
        /// Null until the first step, so a new thread is left out of ActiveBlockIds.
        /// </summary>
        public Node? Current { get; set; }
        public bool Done { get; set; }
    }
}
