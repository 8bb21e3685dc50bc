/*
 * Holds a fixed, ordered list of eighteen lessons for a simulated robot. Each lesson bundles its
 * texts, an arena factory, a reference program built from `B` block helpers, a time limit and a
 * `Check` delegate. `Check` receives a `LessonRun` after the student's program has run and returns
 * a pass flag with a feedback message. The checks read the robot body, the recorded path, sensor
 * and motor state, interpreter variables and which block ops the program contains. Shared helpers
 * (`InZone`, `Uses`, `NearLine`, `SquareCheck`) and static zones are reused across several
 * lessons. The fields declared after `All` are only read inside lambdas, so they are initialised
 * before any of those lambdas runs.
 */
using MelreVan.Core.Blocks;
using MelreVan.Core.Build;
using MelreVan.Core.World;

namespace MelreVan.Core.Lessons;

/// <summary>
/// Static catalogue with no instances; all state is static and shared by every caller in the
/// process.
/// </summary>
public static class LessonCatalog
{
    /// <summary>
    /// Pattern strings passed unchanged as the `PATTERN` input of the light-matrix blocks in the
    /// reference solutions.
    /// </summary>
    private const string HappyFace = "0000009090000009000909990";
    private const string SadFace = "0000009090000000999090009";

    /// <summary>
    /// Counts how many times lesson 14's arena factory has run, so that successive builds alternate
    /// the card colour.
    /// </summary>
    static int _cardRuns;

    /// <summary>
    /// Builds an arena with the given size and start pose; the heading defaults to 0 degrees when
    /// omitted.
    /// </summary>
    private static Arena Mat(string name, double w, double h, double sx, double sy, double heading = 0) =>
        new() { Name = name, Width = w, Height = h, StartX = sx, StartY = sy, StartHeadingDeg = heading };

    /// <summary>
    /// Wraps the given blocks under an `event_start` hat, the entry script used by most of the
    /// reference programs.
    /// </summary>
    private static Node Start(params Node[] body) => B.With(new Node("event_start"), body);

    /// <summary>
    /// Shared position check. It fails on any collision first, passes when the body point lies
    /// inside the zone with edges inclusive, and otherwise reports the straight-line distance to
    /// the zone centre. Example: `L1Zone` spans x 72–88 and y 48–72, so its centre is (80,60); a
    /// body stopped at (70,60) is outside and gets a 10 cm message.
    /// </summary>
    private static LessonResult InZone(LessonRun r, FloorRect zone, string what)
    {
        var b = r.Body;
        // Collision is checked before position, so a robot that crashed inside the zone still
        // fails.
        if (r.Collided) return new(false, "اصطدم الروبوت. جرّب مرة أخرى بمسافة أقصر");
        if (b.X >= zone.X && b.X <= zone.X + zone.W && b.Y >= zone.Y && b.Y <= zone.Y + zone.H)
            return new(true, "أحسنت! وقف الروبوت داخل " + what);
        // The centre is used only to size the hint; it plays no part in deciding pass or fail.
        var cx = zone.X + zone.W / 2;
        var cy = zone.Y + zone.H / 2;
        var d = Math.Sqrt(LessonRun.Sq(b.X - cx) + LessonRun.Sq(b.Y - cy));
        return new(false, $"الروبوت وقف على بعد {d:0} سم من مركز {what}. عدّل الأرقام وجرّب");
    }

    /// <summary>
    /// Recursive search of one node tree. It returns true when this node's op, or the op of any
    /// input, body or else-branch node below it, is in `ops`. Lesson 16 uses it to look only under
    /// the receiving script, not the whole program.
    /// </summary>
    private static bool Uses(Node n, params string[] ops) =>
        ops.Contains(n.Op)
        || n.Inputs.Values.Any(i => Uses(i, ops))
        || n.Body.Any(b => Uses(b, ops))
        || n.Else.Any(b => Uses(b, ops));

    /// <summary>
    /// Tests whether a point lies within half the line width plus `tol` of any segment of a
    /// polyline. `Points` holds flattened x,y pairs.
    /// </summary>
    private static bool NearLine(FloorLine line, double x, double y, double tol)
    {
        // Squared reach, so distances can be compared without a square root. With `Width` 2.5 and
        // `tol` 3 the reach is 4.25 cm and `reach2` is about 18.06.
        var reach2 = (line.Width / 2 + tol) * (line.Width / 2 + tol);
        // Steps one point at a time, two values per point; `i + 3` keeps a full segment in range,
        // so fewer than four values give no segment and a false result.
        for (var i = 0; i + 3 < line.Points.Length; i += 2)
        {
            double x1 = line.Points[i], y1 = line.Points[i + 1], x2 = line.Points[i + 2], y2 = line.Points[i + 3];
            double dx = x2 - x1, dy = y2 - y1;
            var len2 = dx * dx + dy * dy;
            // Projects the point onto the segment and clamps it to the segment's ends. When both
            // end points coincide, the length is 0 and t stays 0, which measures to that single
            // point and avoids dividing by zero.
            var t = len2 == 0 ? 0 : Math.Clamp(((x - x1) * dx + (y - y1) * dy) / len2, 0, 1);
            // Returns at the first segment within reach; the remaining segments are not examined.
            if (LessonRun.Sq(x1 + t * dx - x) + LessonRun.Sq(y1 + t * dy - y) <= reach2) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the square reference program for lessons 3 and 4: four side-and-turn pairs written
    /// out in full, or one pair inside a four-times repeat.
    /// </summary>
    private static PrimeProgram SquareProgram(bool repeat)
    {
        // Local factories, so each place in the program gets its own `B.Op` call instead of
        // reusing one value. A side is 30 cm; a turn is steering 100 for 190 motor degrees, the
        // amount the lesson texts treat as a quarter turn.
        Node Side() => B.Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 30));
        Node Turn() => B.Op("move_steer", ("STEERING", 100), ("UNIT", "degrees"), ("VALUE", 190));
        if (!repeat) return B.Program(Start(Side(), Turn(), Side(), Turn(), Side(), Turn(), Side(), Turn()));
        return B.Program(Start(B.With(B.Op("control_repeat", ("TIMES", 4)), Side(), Turn())));
    }

    /// <summary>
    /// Shared square check. The order matters: a missing repeat block is reported before collision,
    /// and progress is checked before closure. Without the progress step, a robot that never left
    /// the start would count as a closed square.
    /// </summary>
    private static LessonResult SquareCheck(LessonRun r, bool needRepeat)
    {
        if (needRepeat && !r.Uses("control_repeat")) return new(false, "استخدم بلوك «كرّر» من التحكم بدل تكرار البلوكات");
        if (r.Collided) return new(false, "اصطدم الروبوت. المربع أكبر من اللازم؟");
        // Farthest distance any path point reached from the arena start; 0 for an empty path. For
        // a 30 cm square the far corner is about 42.4 cm away, well above the 25 cm threshold.
        var reach = r.Path.Count == 0 ? 0 : r.Path.Max(p => Math.Sqrt(LessonRun.Sq(p.x - r.World.Arena.StartX) + LessonRun.Sq(p.y - r.World.Arena.StartY)));
        // The four 30 cm sides add up to 120 cm, so at least 100 cm of travel plus 25 cm of reach
        // rules out short or on-the-spot runs.
        if (r.Body.TravelledCm < 100 || reach < 25) return new(false, "الروبوت لم يرسم أربعة أضلاع بعد");
        // Closure rule: the run passes when it ends within 6 cm of the start point.
        return r.DistanceFromStart <= 6 ? new(true, $"أحسنت! عاد الروبوت إلى البداية (الفرق {r.DistanceFromStart:0.0} سم)")
            : new(false, $"المربع لم يُغلق: الروبوت على بعد {r.DistanceFromStart:0} سم من البداية. هل الاستدارة ربع دورة بالضبط؟");
    }

    /// <summary>
    /// The zone is centred at x 80; with lesson 1's start at x 40 that is 40 cm ahead. The same
    /// instance is added to the arena of lesson 16 as well.
    /// </summary>
    private static readonly FloorRect L1Zone = new() { X = 72, Y = 48, W = 16, H = 24, Color = LegoColor.Green };
    /// <summary>
    /// The zone is centred at x 80; lesson 11 starts at x 50, so the target is 30 cm ahead, and it
    /// is slightly wider than `L1Zone`.
    /// </summary>
    private static readonly FloorRect GearZone = new() { X = 70, Y = 48, W = 20, H = 24, Color = LegoColor.Green };
    /// <summary>
    /// Zone centre (70,70); lesson 2 starts at (40,40), so 30 cm forward plus a quarter turn and
    /// another 30 cm reaches it.
    /// </summary>
    private static readonly FloorRect L2Zone = new() { X = 60, Y = 60, W = 20, H = 20, Color = LegoColor.Green };

    /// <summary>
    /// The lessons in display order. `Solution` values are built once, when the type is
    /// initialised. The `Samples.All.First` lookup in lesson 8 throws during that initialisation if
    /// no sample has the key "line".
    /// </summary>
    public static IReadOnlyList<Lesson> All { get; } = new Lesson[]
    {
        new()
        {
            // Lesson shape: `Arena` is a factory producing a fresh arena, while the zone and goal
            // rectangles added to it are the shared static instances. `Check` maps a finished
            // `LessonRun` to a result, and `TimeLimit` is in the same units as the lesson's run
            // time.
            Id = "move", Number = 1, Title = "أول حركة", Concept = "الحركة",
            Goal = "حرّك الروبوت للأمام ليقف داخل المربع الأخضر.",
            Steps = new[]
            {
                "من «الأحداث» ضع «عند بدء البرنامج».",
                "من «الحركة» أضف تحته «تحرّك للأمام 10 سم».",
                "المربع على بعد 40 سم تقريباً: غيّر الرقم.",
                "اضغط «تشغيل» وراقب أين يقف الروبوت.",
            },
            Arena = () => { var a = Mat("الدرس 1", 200, 120, 40, 60); a.Floor.Add(L1Zone); return a; },
            Solution = B.Program(Start(B.Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 40)))),
            Check = r => InZone(r, L1Zone, "المربع الأخضر"),
            TimeLimit = 10,
        },
        new()
        {
            Id = "turn", Number = 2, Title = "استدر يميناً", Concept = "التوجيه",
            Goal = "تقدّم 30 سم، ثم استدر يميناً ربع دورة، ثم تقدّم 30 سم إلى المربع الأخضر.",
            Steps = new[]
            {
                "تحرّك للأمام 30 سم.",
                "«تحرّك بتوجيه 100» يجعل الروبوت يدور حول نفسه. استخدم وحدة «درجات».",
                "حوالي 190 درجة من الموتور = ربع دورة للروبوت. جرّب وعدّل.",
                "ثم تحرّك للأمام 30 سم مرة أخرى.",
            },
            Arena = () => { var a = Mat("الدرس 2", 200, 120, 40, 40); a.Floor.Add(L2Zone); return a; },
            Solution = B.Program(Start(
                B.Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 30)),
                B.Op("move_steer", ("STEERING", 100), ("UNIT", "degrees"), ("VALUE", 190)),
                B.Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 30)))),
            Check = r => InZone(r, L2Zone, "المربع الأخضر"),
            TimeLimit = 12,
        },
        new()
        {
            Id = "square", Number = 3, Title = "ارسم مربعاً", Concept = "التسلسل",
            Goal = "اجعل الروبوت يرسم مربعاً ضلعه 30 سم ويعود إلى مكان البداية.",
            Steps = new[]
            {
                "المربع = تقدّم ثم استدر، أربع مرات.",
                "ركّب «تحرّك للأمام 30 سم» ثم «تحرّك بتوجيه 100 لمسافة 190 درجة».",
                "كرّر الزوج أربع مرات تحت بعض.",
                "الخط الأزرق في الساحة يرسم المسار. هل أغلق المربع؟",
            },
            Arena = () => Mat("الدرس 3", 200, 140, 60, 50),
            Solution = SquareProgram(repeat: false),
            Check = r => SquareCheck(r, false),
            TimeLimit = 25,
        },
        new()
        {
            Id = "repeat", Number = 4, Title = "كرّر بذكاء", Concept = "الحلقات",
            Goal = "ارسم المربع نفسه، لكن ببلوكين فقط داخل «كرّر 4 مرات».",
            Steps = new[]
            {
                "من «التحكم» اسحب «كرّر 10 مرة» وغيّر 10 إلى 4.",
                "ضع داخله «تحرّك 30 سم» و«تحرّك بتوجيه 100 لمسافة 190 درجة».",
                "البرنامج صار أقصر بكثير ويعمل نفس العمل.",
            },
            Arena = () => Mat("الدرس 4", 200, 140, 60, 50),
            Solution = SquareProgram(repeat: true),
            Check = r => SquareCheck(r, true),
            TimeLimit = 25,
        },
        new()
        {
            Id = "wall", Number = 5, Title = "قف قبل الحائط", Concept = "حساس المسافة",
            Goal = "تقدّم نحو الحائط وقف قبله بمسافة بين 4 و15 سم دون أن تلمسه.",
            Steps = new[]
            {
                "«ابدأ الحركة بتوجيه 0» يجعل الروبوت يتحرك بلا توقف.",
                "من «التحكم» أضف «انتظر حتى…».",
                "داخلها ضع من «الحساسات»: «مسافة D أقرب من 10 سم؟».",
                "ثم «أوقف الحركة».",
            },
            Arena = () => { var a = Mat("الدرس 5", 200, 120, 40, 60); a.Obstacles.Add(new BoxObstacle { X = 150, Y = 25, W = 12, H = 70 }); return a; },
            Solution = B.Program(Start(
                B.Op("move_start", ("STEERING", 0)),
                B.Op("control_wait_until", ("CONDITION", B.Op("distance_sensor_is", ("PORT", "D"), ("OP", "closer"), ("VALUE", 10)))),
                B.Op("move_stop"))),
            Check = r =>
            {
                // Collision first: the distance reading near a wall would otherwise look like a
                // success.
                if (r.Collided) return new(false, "اصطدم الروبوت بالحائط. أوقفه أبكر");
                // Falls back to -1 when port D holds no `DistanceSensor` or yields no value; the
                // messages below treat a negative value as too far.
                var d = (r.Engine.Hub[Port.D] as DistanceSensor)?.DistanceCm ?? -1;
                // Requires the body to be at least 40 cm beyond the start x before the distance is
                // judged, so a robot that never left the start fails here.
                if (r.Body.X - r.World.Arena.StartX < 40) return new(false, "الروبوت لم يقترب من الحائط بعد");
                // Inclusive range from 4 to 15 cm; for example, a reading of 10 passes and 16
                // fails with the measured value in the message.
                return d is >= 4 and <= 15 ? new(true, $"أحسنت! وقف الروبوت على بعد {d:0} سم من الحائط")
                                           : new(false, d < 0 ? "الروبوت بعيد جداً عن الحائط" : $"وقف على بعد {d:0} سم. المطلوب بين 4 و15 سم");
            },
            TimeLimit = 15,
        },
        new()
        {
            Id = "color", Number = 6, Title = "قف على الأحمر", Concept = "حساس اللون",
            Goal = "تقدّم حتى يرى حساس اللون (C) الشريط الأحمر، وقف فوقه.",
            Steps = new[]
            {
                "ابدأ الحركة للأمام.",
                "«انتظر حتى» + من «الحساسات»: «حساس اللون C يرى الأحمر؟».",
                "ثم أوقف الحركة.",
                "تحدٍّ: أضئ المصفوفة بابتسامة عند الوصول.",
            },
            Arena = () =>
            {
                // Start at x 30 facing the stripes.
                var a = Mat("الدرس 6", 200, 120, 30, 60);
                // The red target stripe spans x 110–118.
                a.Floor.Add(new FloorRect { X = 110, Y = 15, W = 8, H = 90, Color = LegoColor.Red });
                // The blue stripe at x 70–76 lies before the red one, so a program that stops on
                // the first colour seen halts on blue; the check below gives that case its own
                // message.
                a.Floor.Add(new FloorRect { X = 70, Y = 15, W = 6, H = 90, Color = LegoColor.Blue });
                return a;
            },
            Solution = B.Program(Start(
                B.Op("move_start", ("STEERING", 0)),
                B.Op("control_wait_until", ("CONDITION", B.Op("color_sensor_is_color", ("PORT", "C"), ("COLOR", "red")))),
                B.Op("move_stop"))),
            Check = r =>
            {
                // Only the final colour under sensor C decides the result; how the robot got there
                // is not checked.
                var c = (r.Engine.Hub[Port.C] as ColorSensor)?.Color ?? LegoColor.None;
                return c == LegoColor.Red ? new(true, "أحسنت! حساس اللون فوق الشريط الأحمر")
                     : c == LegoColor.Blue ? new(false, "وقف الروبوت على الأزرق. تأكد أن الشرط يسأل عن الأحمر")
                     : new(false, "حساس اللون ليس فوق الأحمر. هل أوقفت الحركة عند رؤيته؟");
            },
            TimeLimit = 15,
        },
        new()
        {
            Id = "gyro", Number = 7, Title = "ربع دورة دقيقة", Concept = "الجيروسكوب",
            Goal = "استدر يميناً ربع دورة بدقة (90° ± 3) باستخدام زاوية الانعطاف بدل عدّ الدرجات.",
            Steps = new[]
            {
                "ابدأ بـ «صفّر زاوية الانعطاف».",
                "اضبط «سرعة الحركة» على 25 % لتدور ببطء ودقة.",
                "«ابدأ الحركة بتوجيه 100» ثم «انتظر حتى زاوية الانعطاف أصغر من -89».",
                "أوقف الحركة. الاستدارة يميناً تجعل الزاوية سالبة.",
            },
            Arena = () => Mat("الدرس 7", 160, 120, 80, 60),
            Solution = B.Program(Start(
                B.Op("hub_reset_yaw"),
                B.Op("move_set_speed", ("SPEED", 25)),
                B.Op("move_start", ("STEERING", 100)),
                B.Op("control_wait_until", ("CONDITION",
                    B.Op("operator_lt", ("OPERAND1", B.Op("hub_angle", ("AXIS", "yaw"))), ("OPERAND2", -89)))),
                B.Op("move_stop"))),
            Check = r =>
            {
                // The `hub_angle` block must be present, so timing or degree-counting solutions
                // fail even with a good angle.
                if (!r.Uses("hub_angle")) return new(false, "استخدم بلوك «زاوية الانعطاف» من الحساسات");
                // A right turn drives yaw negative, so the required turn is yaw near -90.
                var yaw = r.Engine.Hub.Imu.Yaw;
                // Pass band is yaw from -93 to -87. Example: yaw -91 gives |91 - 90| = 1, which
                // passes.
                if (Math.Abs(-yaw - 90) <= 3) return new(true, $"أحسنت! استدار الروبوت {-yaw:0}° بالضبط تقريباً");
                // Positive yaw is reported as a left turn; other negative misses fall through to
                // the generic angle message.
                if (yaw > 0) return new(false, $"الروبوت استدار يساراً ({yaw:0}°). المطلوب يميناً");
                return new(false, $"الروبوت استدار {-yaw:0}°. المطلوب 90° (±3)");
            },
            TimeLimit = 15,
        },
        new()
        {
            Id = "line", Number = 8, Title = "تتبّع الخط", Concept = "التحكم التناسبي",
            Goal = "اجعل الروبوت يتبع حافة الخط الأسود 20 ثانية دون أن يضيع.",
            Steps = new[]
            {
                "الضوء المنعكس على الأبيض ~98 وعلى الأسود ~8، وعلى حافة الخط ~53.",
                "الخطأ = الضوء المنعكس C − 53.",
                "التوجيه = الخطأ × −1.2. ضع ذلك في «ابدأ الحركة بتوجيه» داخل «كرّر للأبد».",
                "اجعل سرعة الحركة 35 %. جرّب أرقاماً أخرى وراقب المسار الأزرق.",
            },
            Arena = () =>
            {
                // Start at (60,116), on the lower part of the loop drawn below.
                var a = Mat("الدرس 8", 220, 140, 60, 116);
                // Width 2.5 cm; `Check` uses this width, with a 3 cm tolerance, in `NearLine`.
                a.Floor.Add(new FloorLine { Points = Samples.RoundedLoop(25, 25, 195, 115, 35), Width = 2.5 });
                return a;
            },
            Solution = Samples.All.First(s => s.Key == "line").Program,
            Check = r =>
            {
                // A collision fails regardless of how well the line was followed.
                if (r.Collided) return new(false, "اصطدم الروبوت. ابقَ على الخط");
                // Takes the first floor line, the one added by this lesson's arena factory.
                var line = r.World.Arena.Floor.OfType<FloorLine>().First();
                // Skips the first 21 path samples (indices 0–20) so start-up settling is not
                // scored; a path of 21 samples or fewer leaves nothing and fails as not moving.
                var steady = r.Path.Where((_, i) => i > 20).ToList();
                if (steady.Count == 0) return new(false, "لم يتحرك الروبوت");
                // cx/cy are the point tested against the line. A point counts when it lies
                // on the line or within 3 cm of its edge.
                var on = steady.Count(p => line.Contains(p.cx, p.cy) || NearLine(line, p.cx, p.cy, 3)) / (double)steady.Count;
                // Travel is checked after the on-line ratio is computed but before it is judged,
                // so a short run fails even with a perfect ratio.
                if (r.Body.TravelledCm < 150) return new(false, $"قطع الروبوت {r.Body.TravelledCm:0} سم فقط. المطلوب 150 سم على الأقل");
                // Threshold 0.85. Example: 172 of 200 steady samples on or near the line gives
                // 0.86, which passes.
                return on >= 0.85 ? new(true, $"أحسنت! بقي الحساس على الخط {on * 100:0}% من الوقت")
                                  : new(false, $"بقي الحساس قرب الخط {on * 100:0}% من الوقت فقط. المطلوب 85%");
            },
            TimeLimit = 20,
        },
        new()
        {
            Id = "arm_lift", Number = 9, Title = "ارفع الذراع", Concept = "موتور الذراع",
            Guide = "arm", Robot = () => BuildGuides.Get("arm").Result(),
            Goal = "ارفع الذراع ربع دورة (90 درجة) بالموتور F، ثم أنزلها إلى مكانها.",
            Steps = new[]
            {
                "هذا الدرس يستخدم روبوت «الذراع الرافعة» (تعليمات البناء 3).",
                "من «الموتورات»: «الموتور F يدور مع عقارب الساعة لمدة 90 درجات».",
                "ثم البلوك نفسه عكس عقارب الساعة 90 درجة لتعود الذراع.",
                "راقب زاوية F في لوحة القراءات تحت الهب.",
            },
            Arena = () => Mat("الدرس 9", 160, 120, 80, 60),
            Solution = B.Program(Start(
                B.Op("motor_run_for", ("PORT", "F"), ("DIRECTION", "cw"), ("VALUE", 90), ("UNIT", "degrees")),
                B.Op("motor_run_for", ("PORT", "F"), ("DIRECTION", "ccw"), ("VALUE", 90), ("UNIT", "degrees")))),
            Check = r =>
            {
                // `GetValueOrDefault` yields (0,0) when port F has no recorded range, so reach is
                // 0 and the run fails as not having moved.
                var (lo, hi) = r.MotorRange.GetValueOrDefault(Port.F);
                // Largest excursion in either direction, so turning the arm to -90 counts the same
                // as +90.
                var reach = Math.Max(Math.Abs(lo), Math.Abs(hi));
                var end = r.Position(Port.F);
                // At least 80° must be reached, then the final angle must be within ±10° of 0.
                // Example: range (0,90) with end 2 passes, and end 85 fails as not returned.
                if (reach < 80) return new(false, $"الذراع تحركت {reach:0}° فقط. المطلوب 90° تقريباً");
                if (Math.Abs(end) > 10) return new(false, $"ارتفعت الذراع، لكنها بقيت عند {end:0}°. أعدها إلى 0");
                return new(true, "أحسنت! ارتفعت الذراع ثم عادت إلى مكانها");
            },
            TimeLimit = 10,
        },
        new()
        {
            Id = "arm_wall", Number = 10, Title = "الرافعة الشوكية", Concept = "حساس + موتور",
            Guide = "arm", Robot = () => BuildGuides.Get("arm").Result(),
            Goal = "تقدّم نحو الصندوق، قف قبله بين 4 و15 سم، ثم ارفع الذراع 90 درجة.",
            Steps = new[]
            {
                "ابدأ الحركة بتوجيه 0.",
                "«انتظر حتى» مسافة D أقرب من 10 سم، ثم «أوقف الحركة».",
                "بعدها: الموتور F يدور 90 درجة لترتفع الذراع.",
            },
            Arena = () => { var a = Mat("الدرس 10", 200, 120, 40, 60); a.Obstacles.Add(new BoxObstacle { X = 150, Y = 40, W = 14, H = 40 }); return a; },
            Solution = B.Program(Start(
                B.Op("move_start", ("STEERING", 0)),
                B.Op("control_wait_until", ("CONDITION", B.Op("distance_sensor_is", ("PORT", "D"), ("OP", "closer"), ("VALUE", 10)))),
                B.Op("move_stop"),
                B.Op("motor_run_for", ("PORT", "F"), ("DIRECTION", "cw"), ("VALUE", 90), ("UNIT", "degrees")))),
            Check = r =>
            {
                // Same structure as lesson 5, but the reading is checked before the arm, and the
                // arm only needs the reach, not a return to 0.
                if (r.Collided) return new(false, "اصطدم الروبوت بالصندوق. أوقفه أبكر");
                var d = (r.Engine.Hub[Port.D] as DistanceSensor)?.DistanceCm ?? -1;
                // A fallback -1 also lands in this branch and gets the too-far message.
                if (d is < 4 or > 15) return new(false, d < 0 ? "الروبوت بعيد جداً عن الصندوق" : $"وقف على بعد {d:0} سم. المطلوب بين 4 و15 سم");
                // Same reach rule as lesson 9: at least 80° in either direction on port F.
                var (lo, hi) = r.MotorRange.GetValueOrDefault(Port.F);
                var reach = Math.Max(Math.Abs(lo), Math.Abs(hi));
                return reach < 80 ? new(false, "وقف الروبوت في مكانه، لكن الذراع لم ترتفع 90°")
                                 : new(true, $"أحسنت! وقف على بعد {d:0} سم ورفع الذراع");
            },
            TimeLimit = 15,
        },
        new()
        {
            Id = "gears_far", Number = 11, Title = "التروس والمسافة", Concept = "نسبة التروس",
            Guide = "gears", Robot = () => BuildGuides.Get("gears").Result(),
            Goal = "روبوت التروس: كل دورة موتور = ثلث دورة عجلة، وبالاتجاه المعاكس. أوصله إلى المربع الأخضر 30 سم أمامه.",
            Steps = new[]
            {
                "هذا الدرس يستخدم «روبوت التروس» (تعليمات البناء 4).",
                "جرّب أولاً «تحرّك للأمام 30 سم» وراقب: أين ذهب الروبوت؟ وكم قطع؟",
                "الترس 12 يدير الترس 36: العجلة أبطأ 3 مرات، وتدور بعكس الموتور.",
                "إذن: اطلب ثلاثة أضعاف المسافة، وبالاتجاه الآخر.",
            },
            Arena = () => { var a = Mat("الدرس 11", 200, 120, 50, 60); a.Floor.Add(GearZone); return a; },
            Solution = B.Program(Start(B.Op("move_move", ("DIRECTION", "back"), ("UNIT", "cm"), ("VALUE", 90)))),
            Check = r => InZone(r, GearZone, "المربع الأخضر"),
            TimeLimit = 20,
        },
        new()
        {
            Id = "gears_turn", Number = 12, Title = "الدوران بالتروس", Concept = "نسبة التروس",
            Guide = "gears", Robot = () => BuildGuides.Get("gears").Result(),
            Goal = "استدر يميناً ربع دورة في مكانك بروبوت التروس.",
            Steps = new[]
            {
                "بلا تروس كان «تحرّك بتوجيه 100 لمسافة 190 درجة» يدير الروبوت ربع دورة يميناً.",
                "التروس تجعل العجلات أبطأ 3 مرات: كم درجة تحتاج الآن؟",
                "وهي تعكس الاتجاه: جرّب التوجيه −100 بدل 100.",
            },
            Arena = () => Mat("الدرس 12", 160, 120, 80, 60),
            Solution = B.Program(Start(
                B.Op("move_steer", ("STEERING", -100), ("UNIT", "degrees"), ("VALUE", 570)))),
            Check = r =>
            {
                // Normalises the heading change to the range -180 to 180. C# `%` keeps the
                // dividend's sign, so adding 540 before the second `%` makes it non-negative.
                // Example: change 450 gives 90, 630, 270, then 90; change -270 gives -270, 270,
                // 270, then 90.
                var turned = ((r.Body.HeadingDeg - r.World.Arena.StartHeadingDeg) % 360 + 540) % 360 - 180;
                // Moving more than 4 cm from the start fails first, since the task is an
                // on-the-spot turn.
                if (r.DistanceFromStart > 4) return new(false, "الروبوت تحرّك من مكانه. المطلوب أن يدور حول نفسه");
                // The code treats +90 as the required right turn, within ±8°. The wider ±20° band
                // around -90 is recognised as a left turn caused by the gear reversal.
                if (Math.Abs(turned - 90) <= 8) return new(true, $"أحسنت! استدار {turned:0}° يميناً");
                if (Math.Abs(turned + 90) <= 20) return new(false, "استدار يساراً: التروس تعكس الاتجاه، جرّب الإشارة الأخرى للتوجيه");
                return new(false, $"استدار {turned:0}°. المطلوب 90° يميناً: عدّل عدد الدرجات");
            },
            TimeLimit = 15,
        },
        new()
        {
            Id = "count", Number = 13, Title = "عُدّ الخطوط", Concept = "المتغيرات",
            Goal = "تقدّم فوق الخطوط السوداء، عُدّها في متغير، وقف بعد الخط الرابع، ثم اكتب العدد على الشاشة.",
            Steps = new[]
            {
                "من «المتغيرات» أنشئ متغيراً اسمه «عدد» واجعله 0.",
                "ابدأ الحركة، ثم «كرّر حتى عدد = 4».",
                "داخلها: انتظر حتى يرى C الأسود، غيّر «عدد» بمقدار 1، ثم انتظر حتى يرى الأبيض.",
                "بعد الحلقة أوقف الحركة واكتب «عدد» على المصفوفة.",
            },
            Arena = () =>
            {
                // Start at x 25, before the first stripe at x 60.
                var a = Mat("الدرس 13", 220, 120, 25, 60);
                foreach (var x in Stripes)
                    a.Floor.Add(new FloorRect { X = x, Y = 15, W = 4, H = 90, Color = LegoColor.Black });
                return a;
            },
            Solution = B.Program(Start(
                B.Op("data_set", ("VAR", "عدد"), ("VALUE", 0)),
                B.Op("move_start", ("STEERING", 0)),
                B.With(B.Op("control_repeat_until", ("CONDITION", B.Op("operator_equals", ("OPERAND1", B.Op("data_variable", ("VAR", "عدد"))), ("OPERAND2", 4)))),
                        B.Op("control_wait_until", ("CONDITION", B.Op("color_sensor_is_color", ("PORT", "C"), ("COLOR", "black")))),
                        B.Op("data_change", ("VAR", "عدد"), ("VALUE", 1)),
                        B.Op("control_wait_until", ("CONDITION", B.Op("color_sensor_is_color", ("PORT", "C"), ("COLOR", "white"))))),
                B.Op("move_stop"),
                B.Op("light_write", ("TEXT", B.Op("data_variable", ("VAR", "عدد")))))),
            Check = r =>
            {
                // Order of checks: the increment block, then stop position, then a variable equal
                // to 4, then the display block.
                if (!r.Uses("data_change")) return new(false, "استخدم متغيراً وزِده بـ «غيّر … بمقدار 1» عند كل خط");
                // cx of the last sample is taken as the x reached. An empty path gives 0, so no
                // stripe counts as crossed.
                var end = r.Path.Count > 0 ? r.Path[^1].cx : 0;
                // A stripe counts as crossed when the end x is strictly past its far edge, x + 4.
                // Example: end 135 clears 64, 84, 104 and 124 but not 144, so 4 stripes are
                // crossed; the stop must fall after 124 and at or before 144.
                var crossed = Stripes.Count(x => end > x + 4);
                // Exactly 4 is required; six stripes exist so that overshooting by one or two is
                // detected.
                if (crossed != 4) return new(false, crossed < 4 ? $"وقف الروبوت بعد {crossed} خطوط فقط. المطلوب أن يتجاوز الخط الرابع"
                    : $"تجاوز الروبوت {crossed} خطوط. أوقفه بعد الرابع مباشرة");
                // Any interpreter variable holding a double within 1e-9 of 4 is accepted; the
                // variable's name is not checked.
                var hasFour = r.Engine.Interpreter.Variables.Values.Any(v => v is double d && Math.Abs(d - 4) < 1e-9);
                if (!hasFour) return new(false, "وقف في المكان الصحيح، لكن لا يوجد متغير قيمته 4. هل تزيده عند كل خط؟");
                return !r.Uses("light_write") ? new(false, "اكتب قيمة المتغير على المصفوفة بـ «اكتب»")
                                              : new(true, "أحسنت! عدّ الروبوت 4 خطوط وكتب العدد");
            },
            TimeLimit = 20,
        },
        new()
        {
            Id = "if_card", Number = 14, Title = "الإشارة الملوّنة", Concept = "إذا… وإلا",
            Goal = "أمامك بطاقة تتغير في كل محاولة: إن كانت حمراء فقف عليها، وإن كانت خضراء فتابع إلى المنطقة الصفراء.",
            Steps = new[]
            {
                "ابدأ الحركة، ثم «انتظر حتى» C يرى الأحمر «أو» الأخضر، ثم أوقف الحركة.",
                "من «التحكم» ضع «إذا … وإلا».",
                "الشرط: حساس اللون C يرى الأخضر؟ عندها تحرّك 50 سم للأمام.",
                "وإلا (أحمر): ابقَ مكانك واعرض وجهاً حزيناً. شغّل مرتين لترى اللونين.",
            },
            Arena = () =>
            {
                // Start at x 25; the card lies at x 90–100 and the yellow goal beyond it.
                var a = Mat("الدرس 14", 220, 120, 25, 60);
                // Post-increment: the first build (count 0) gives red, the second green, and so
                // on. The count is static, so it alternates across all runs in the process, not
                // per student.
                a.Floor.Add(new FloorRect { X = 90, Y = 30, W = 10, H = 60, Color = _cardRuns++ % 2 == 0 ? LegoColor.Red : LegoColor.Green });
                a.Floor.Add(CardGoal);
                return a;
            },
            Solution = B.Program(Start(
                B.Op("move_start", ("STEERING", 0)),
                B.Op("control_wait_until", ("CONDITION", B.Op("operator_or",
                    ("OPERAND1", B.Op("color_sensor_is_color", ("PORT", "C"), ("COLOR", "red"))),
                    ("OPERAND2", B.Op("color_sensor_is_color", ("PORT", "C"), ("COLOR", "green")))))),
                B.Op("move_stop"),
                B.Otherwise(
                    B.With(B.Op("control_if_else", ("CONDITION", B.Op("color_sensor_is_color", ("PORT", "C"), ("COLOR", "green")))),
                            B.Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 50))),
                    B.Op("light_image_for", ("PATTERN", SadFace), ("SECONDS", 1))))),
            Check = r =>
            {
                // Collision fails before either colour branch is judged.
                if (r.Collided) return new(false, "اصطدم الروبوت. جرّب مرة أخرى");
                // Finds the card by colour; the yellow goal is skipped because it is neither green
                // nor red.
                var card = r.World.Arena.Floor.OfType<FloorRect>().First(f => f.Color is LegoColor.Green or LegoColor.Red);
                // End x from the last path sample, or 0 for an empty path, which falls short of
                // the card.
                var end = r.Path.Count > 0 ? r.Path[^1].cx : 0;
                // Red card: the end x must lie on the card within a 1 cm margin, so for the card
                // at 90–100 the accepted range is 89–101.
                if (card.Color == LegoColor.Red)
                    return end >= card.X - 1 && end <= card.X + card.W + 1
                        ? new(true, "أحسنت! البطاقة حمراء فوقف الروبوت عليها. شغّل مرة أخرى لترى الخضراء")
                        : new(false, end > card.X + card.W ? "البطاقة حمراء لكن الروبوت تجاوزها. استخدم «إذا … وإلا»" : "الروبوت لم يصل إلى البطاقة الحمراء");
                // Green card: success is judged by the body point inside the yellow goal, not by
                // the path end used for red.
                var b = r.Body;
                var inGoal = b.X >= CardGoal.X && b.X <= CardGoal.X + CardGoal.W && b.Y >= CardGoal.Y && b.Y <= CardGoal.Y + CardGoal.H;
                // On failure, an end at or before the card's far edge plus 1 means the robot
                // stopped at the card instead of continuing.
                return inGoal ? new(true, "أحسنت! البطاقة خضراء فتابع الروبوت إلى المنطقة الصفراء. شغّل مرة أخرى لترى الحمراء")
                    : new(false, end <= card.X + card.W + 1 ? "البطاقة خضراء لكن الروبوت وقف عندها. إذا كانت خضراء فتابع 50 سم"
                      : "البطاقة خضراء، لكن الروبوت لم يقف داخل المنطقة الصفراء");
            },
            TimeLimit = 15,
        },
        new()
        {
            Id = "timer", Number = 15, Title = "ثلاث ثوانٍ بالضبط", Concept = "المؤقت",
            Goal = "تحرّك للأمام 3 ثوانٍ بالضبط مستخدماً مؤقت الهب، ثم قف.",
            Steps = new[]
            {
                "من «الحساسات» ضع «صفّر المؤقت».",
                "ابدأ الحركة بتوجيه 0.",
                "«انتظر حتى» المؤقت «أكبر من» 3.",
                "أوقف الحركة. المؤقت يعدّ الثواني منذ آخر تصفير.",
            },
            Arena = () => Mat("الدرس 15", 240, 120, 25, 60),
            Solution = B.Program(Start(
                B.Op("sensor_reset_timer"),
                B.Op("move_start", ("STEERING", 0)),
                B.Op("control_wait_until", ("CONDITION", B.Op("operator_gt", ("OPERAND1", B.Op("sensor_timer")), ("OPERAND2", 3)))),
                B.Op("move_stop"))),
            Check = r =>
            {
                // The `sensor_timer` block must be used, so a plain timed wait fails even if the
                // motion lasts 3 seconds.
                if (!r.Uses("sensor_timer")) return new(false, "استخدم بلوك «المؤقت» من الحساسات بدل «انتظر ثوانٍ»");
                if (r.Collided) return new(false, "اصطدم الروبوت بحافة الساحة");
                // Moving time is measured from the path. Each interval between samples in which the
                // body moved more than 0.02 cm (x plus y change) adds its own length in time.
                double secs = 0;
                // Intervals with movement of 0.02 cm or less (x plus y change) are treated as
                // standing still and add no time.
                for (var i = 1; i < r.Path.Count; i++)
                    if (Math.Abs(r.Path[i].x - r.Path[i - 1].x) + Math.Abs(r.Path[i].y - r.Path[i - 1].y) > 0.02) secs += r.Path[i].t - r.Path[i - 1].t;
                // Pass band from 2.7 to 3.4 seconds. Example: 60 moving intervals of 0.05 s each
                // give 3.0 s.
                if (secs >= 2.7 && secs <= 3.4) return new(true, $"أحسنت! تحرّك الروبوت {secs:0.0} ثانية وقطع {r.Body.TravelledCm:0} سم");
                // Under 0.1 s of motion is reported as not moving at all.
                return new(false, secs < 0.1 ? "لم يتحرك الروبوت" : $"تحرّك الروبوت {secs:0.0} ثانية. المطلوب 3 ثوانٍ");
            },
            TimeLimit = 10,
        },
        new()
        {
            Id = "message", Number = 16, Title = "رسالة الوصول", Concept = "الرسائل",
            Goal = "برنامج يقود الروبوت 40 سم إلى المربع، ثم يرسل رسالة «وصلت». برنامج ثانٍ يستقبلها فيبتسم ويصفّر.",
            Steps = new[]
            {
                "البرنامج الأول: «عند بدء البرنامج» ← تحرّك 40 سم ← «أرسل وصلت».",
                "البرنامج الثاني منفصل: من «الأحداث» «عند استقبال وصلت».",
                "تحته: اعرض وجهاً مبتسماً على المصفوفة، ثم صفّر نصف ثانية.",
                "الرسائل تجعل أجزاء البرنامج تتعاون دون أن تُكتب تحت بعضها.",
            },
            Arena = () => { var a = Mat("الدرس 16", 200, 120, 40, 60); a.Floor.Add(L1Zone); return a; },
            Solution = B.Program(
                Start(B.Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 40)),
                      B.Op("event_broadcast_wait", ("MESSAGE", "وصلت"))),
                B.With(B.Op("event_broadcast", ("MESSAGE", "وصلت")),
                       B.Op("light_image", ("PATTERN", HappyFace)),
                       B.Op("sound_beep_for", ("NOTE", 72), ("SECONDS", 0.5)))),
            Check = r =>
            {
                // Position first: `InZone`'s result, including its collision message, is returned
                // unchanged when it fails.
                var pos = InZone(r, L1Zone, "المربع الأخضر");
                if (!pos.Passed) return pos;
                // Passes if either of the two named sending ops appears anywhere in the program.
                if (!r.Uses("event_broadcast_send") && !r.Uses("event_broadcast_wait")) return new(false, "وصل الروبوت. الآن أرسل رسالة «وصلت» من «الأحداث»");
                // The receiving script is the first top-level script whose op is
                // `event_broadcast`; its message text is not compared.
                var handler = r.Program.Scripts.FirstOrDefault(s => s.Op == "event_broadcast");
                if (handler == null) return new(false, "أُرسلت الرسالة لكن لا أحد يستقبلها. أضف «عند استقبال وصلت»");
                // Display and sound are searched only within the receiving script's tree, so
                // blocks placed under the start script do not count.
                if (!Uses(handler, "light_image", "light_image_for", "light_write")) return new(false, "اعرض شيئاً على المصفوفة تحت «عند استقبال»");
                if (!Uses(handler, "sound_beep_for", "sound_beep")) return new(false, "أضف صفيراً تحت «عند استقبال»");
                return new(true, "أحسنت! وصل الروبوت وأخبر البرنامج الثاني فاحتفل");
            },
            TimeLimit = 12,
        },
        new()
        {
            Id = "avoid", Number = 17, Title = "تجنّب العائق", Concept = "إذا داخل حلقة",
            Goal = "الروبوت يسير وحده: كلما اقترب من حائط استدار يميناً، حتى يصل إلى المربع الأخضر.",
            Steps = new[]
            {
                "«كرّر حتى» حساس اللون C يرى الأخضر.",
                "داخلها «إذا … وإلا»: إذا كانت مسافة D أقرب من 12 سم…",
                "…أوقف الحركة واستدر يميناً «تحرّك بتوجيه 100 لمسافة 190 درجة».",
                "وإلا: ابدأ الحركة بتوجيه 0. وبعد الحلقة أوقف الحركة.",
            },
            Arena = () =>
            {
                // Start at (30,30), level with the wall at x 150–164, y 0–80.
                var a = Mat("الدرس 17", 200, 150, 30, 30);
                a.Obstacles.Add(new BoxObstacle { X = 150, Y = 0, W = 14, H = 80 });
                // The goal at x 115–145, y 105–135 lies beside the wall, so a straight run ends
                // against the wall instead of reaching it.
                a.Floor.Add(AvoidGoal);
                return a;
            },
            Solution = B.Program(Start(
                B.With(B.Op("control_repeat_until", ("CONDITION", B.Op("color_sensor_is_color", ("PORT", "C"), ("COLOR", "green")))),
                    B.Otherwise(
                        B.With(B.Op("control_if_else", ("CONDITION", B.Op("distance_sensor_is", ("PORT", "D"), ("OP", "closer"), ("VALUE", 12)))),
                            B.Op("move_stop"), B.Op("move_steer", ("STEERING", 100), ("UNIT", "degrees"), ("VALUE", 190))),
                        B.Op("move_start", ("STEERING", 0)))),
                B.Op("move_stop"))),
            Check = r =>
            {
                // Either if-block form is accepted; the check comes before collision so a missing
                // decision is reported first.
                if (!r.Uses("control_if") && !r.Uses("control_if_else")) return new(false, "استخدم «إذا» ليقرر الروبوت وحده متى يستدير");
                if (r.Collided) return new(false, "اصطدم الروبوت بالحائط. استدر قبل أن تلمسه");
                // Success is the final colour under sensor C only, so the route taken is not
                // checked.
                var c = (r.Engine.Hub[Port.C] as ColorSensor)?.Color ?? LegoColor.None;
                // If the colour is not green, the progress test uses 60 cm beyond the start x to
                // tell not having reached the wall from missing the goal.
                return c == LegoColor.Green ? new(true, "أحسنت! تجنّب الروبوت الحائط ووصل وحده إلى المربع الأخضر")
                    : r.Body.X - r.World.Arena.StartX < 60 ? new(false, "الروبوت لم يصل إلى الحائط بعد")
                    : new(false, "حساس اللون ليس فوق المربع الأخضر. هل تكرّر حتى يراه؟");
            },
            TimeLimit = 20,
        },
        new()
        {
            Id = "triangle", Number = 18, Title = "ارسم مثلثاً", Concept = "العمليات الحسابية",
            Goal = "ارسم مثلثاً متساوي الأضلاع ضلعه 30 سم وعُد إلى البداية. احسب درجات الاستدارة بالعمليات.",
            Steps = new[]
            {
                "ربع دورة (90°) = 190 درجة موتور. المثلث يستدير 120° عند كل زاوية.",
                "أنشئ متغيراً «استدارة» = 190 × 120 ÷ 90 من «العمليات».",
                "«كرّر 3 مرات»: تحرّك 30 سم، ثم «تحرّك بتوجيه 100» لمسافة «استدارة» درجة.",
                "هل أُغلق المثلث؟ لماذا 120° وليس 60°؟",
            },
            Arena = () => Mat("الدرس 18", 200, 140, 60, 100),
            Solution = B.Program(Start(
                B.Op("data_set", ("VAR", "استدارة"), ("VALUE",
                    B.Op("operator_divide", ("NUM1", B.Op("operator_multiply", ("NUM1", 190), ("NUM2", 120))), ("NUM2", 90)))),
                B.With(B.Op("control_repeat", ("TIMES", 3)),
                    B.Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 30)),
                    B.Op("move_steer", ("STEERING", 100), ("UNIT", "degrees"), ("VALUE", B.Op("data_variable", ("VAR", "استدارة"))))))),
            Check = r =>
            {
                // At least one of multiply or divide must appear; the solution computes 190 × 120
                // ÷ 90, about 253.3 motor degrees per corner.
                if (!r.Uses("operator_multiply") && !r.Uses("operator_divide")) return new(false, "احسب الاستدارة بـ «×» و«÷» من العمليات بدل رقم جاهز");
                // Collision is checked after the arithmetic requirement, as in the square check.
                if (r.Collided) return new(false, "اصطدم الروبوت. هل الاستدارة إلى اليمين؟");
                // Same reach measure as `SquareCheck`; 0 for an empty path.
                var reach = r.Path.Count == 0 ? 0 : r.Path.Max(p => Math.Sqrt(LessonRun.Sq(p.x - r.World.Arena.StartX) + LessonRun.Sq(p.y - r.World.Arena.StartY)));
                // Three 30 cm sides total 90 cm, so 75 cm of travel and 20 cm of reach rule out a
                // run that barely left the start.
                if (r.Body.TravelledCm < 75 || reach < 20) return new(false, "الروبوت لم يرسم ثلاثة أضلاع بعد");
                // Same 6 cm closure rule as the square lessons.
                return r.DistanceFromStart <= 6 ? new(true, $"أحسنت! أُغلق المثلث (الفرق {r.DistanceFromStart:0.0} سم)")
                    : new(false, $"المثلث لم يُغلق: الروبوت على بعد {r.DistanceFromStart:0} سم من البداية. راجع حساب الاستدارة");
            },
            TimeLimit = 25,
        },
    };

    /// <summary>
    /// Left edges of six black 4 cm stripes, 20 cm apart. Like the two fields below, it is
    /// initialised after `All`, and lesson code reads it only inside lambdas, which run later.
    /// </summary>
    private static readonly double[] Stripes = { 60, 80, 100, 120, 140, 160 };
    /// <summary>
    /// Yellow goal for lesson 14, from x 135 to 165 and y 40 to 80. It sits 35 cm past the card's
    /// left edge, reached by the 50 cm move after the stop.
    /// </summary>
    private static readonly FloorRect CardGoal = new() { X = 135, Y = 40, W = 30, H = 40, Color = LegoColor.Yellow };
    /// <summary>
    /// Green goal for lesson 17, placed beside the wall, not straight ahead of the start.
    /// </summary>
    private static readonly FloorRect AvoidGoal = new() { X = 115, Y = 105, W = 30, H = 30, Color = LegoColor.Green };
}
