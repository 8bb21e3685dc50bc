namespace MelreVan.Core.Build;

/// <summary>One instruction of a prebuilt-car guide.  It names the part and where to place
/// it; the checker accepts the car once those parts are where the instructions say.</summary>
public sealed record BuildStep(string Key, int X, int Z, int Rot, string Text,
    Port? Port = null)
{
    /// <summary>Whether this step adds a gear rather than a brick: a plain gear is not a
    /// part of the instance list, it belongs to the motor at <see cref="Port"/>.</summary>
    public bool IsGear => PartCatalog.Get(Key).Kind == PartKind.Gear;

    /// <summary>A gear step: the key and the port of the motor it goes on.</summary>
    public static BuildStep Gear(string key, Port motor, string text) => new(key, 0, 0, 0, text, motor);
}

/// <summary>A prebuilt-car guide of the separate building module: some instructions to
/// follow and a checker that accepts the car once it looks like that.</summary>
/// <remarks>A guide either stands on its own, when <paramref name="BaseId"/> is null and
/// <paramref name="Steps"/> lists every part of the car, or builds on another guide, when
/// <paramref name="Steps"/> adds the parts on top of that guide's finished car.</remarks>
public sealed record BuildGuide(string Id, int Number, string Title, string Goal,
    string? BaseId, IReadOnlyList<BuildStep> Steps, bool InStory = false)
{
    /// <summary>The design the child is given to start from: the guide the car builds on,
    /// or no design at all for a guide on its own.</summary>
    public RobotDesign Start() =>
        BaseId is null ? new RobotDesign() : BuildGuides.Get(BaseId).Result();

    /// <summary>The design with the guide's first <paramref name="steps"/> steps on the
    /// start, or all of them when no count is given.  A step that cannot be placed throws,
    /// so a mistake in a guide flags itself.  A gear step finds the motor at its port,
    /// which the parts before it put there.</summary>
    public RobotDesign Result(int? steps = null)
    {
        // Start rebuilds the base guide from scratch each time, so chained guides recurse through
        // BaseId and give back a new design on every call.
        var d = Start();
        // A count above the number of steps is cut down to the full list by Take; zero leaves the
        // start design as it is.
        foreach (var s in Steps.Take(steps ?? Steps.Count))
        {
            if (s.IsGear)
            {
                // The motor has to come from an earlier step or the base guide; for the gears
                // guide both motors come from the base car, which reaches it through the sensor
                // chassis.
                var motor = MotorOn(d, s.Port) ??
                    throw new InvalidOperationException($"guide {Id}: no motor on {s.Port}");
                var error = d.AddGear(motor.Id, PartCatalog.Get(s.Key).Teeth);
                // A non-null result from AddGear is the reason the gear could not be added, and it
                // is carried into the exception message.
                if (error is not null)
                    throw new InvalidOperationException($"guide {Id}: {error}");
                continue;
            }

            // A null result from Place means the part does not fit; the message asks CannotPlace
            // for the reason so the faulty guide step can be told apart.
            var placed = d.Place(s.Key, s.X, s.Z, s.Rot) ??
                throw new InvalidOperationException(
                    $"guide {Id}: {s.Key} at ({s.X},{s.Z}) does not fit: {d.CannotPlace(s.Key, s.X, s.Z, s.Rot)}");
            // Setting the port is part of the step, so later gear steps and the checker can find
            // this motor by its port.
            if (s.Port is { } port)
                d.SetPort(placed.Id, port);
        }
        return d;
    }

    /// <summary>The part step <paramref name="index"/> adds, read off the result of the
    /// guide up to it: exactly where the checker looks for the part, so the picture and the
    /// checker cannot disagree.</summary>
    public PlacedPart Expected(int index)
    {
        // Index plus one makes the result include step index itself, so the last part is the one
        // this step placed.
        var d = Result(index + 1);
        // For a gear step the expected part is the motor at the step's port, since a gear adds no
        // instance; for any other step it is the last placed part, which is the one this step just
        // added.
        return Steps[index].IsGear ? MotorOn(d, Steps[index].Port)! : d.Parts[^1];
    }

    /// <summary>The motor with this port, if any: a gear belongs to a motor, not to a cell.</summary>
    public static PlacedPart? MotorOn(RobotDesign d, Port? port) =>
        d.Parts.FirstOrDefault(p => p.Def.Kind == PartKind.Motor && p.Port == port);

    /// <summary>The part the child has the inspected step built as, or null when it has
    /// none yet.  Position and orientation, not the type of the instance: one long pin is
    /// as good as another, and only the catalog entry matters.</summary>
    public PlacedPart? Match(RobotDesign design, int index)
    {
        var want = Expected(index);
        if (Steps[index].IsGear)
        {
            var motor = MotorOn(design, Steps[index].Port);
            var teeth = PartCatalog.Get(Steps[index].Key).Teeth;
            // A first gear on a motor (no driven gear yet in the expected design) passes when the
            // drive gear has the step's teeth; a second gear passes only when the drive gear
            // matches the guide's and the driven gear has the step's teeth. With g12 then g36, the
            // second step wants drive 12 and driven 36.
            return motor is not null &&
                   (want.DrivenGear is null
                       ? motor.DriveGear == teeth
                       : motor.DriveGear == want.DriveGear && motor.DrivenGear == teeth)
                ? motor
                : null;
        }

        // Matching ignores instance ids and placement order: any part with the same key, height
        // and covered cells counts, so a child may build the steps in any order.
        return design.Parts.FirstOrDefault(p =>
            p.Key == want.Key && p.Y == want.Y && SameCells(p, want) &&
            (!want.Def.IsDevice || want.Def.Kind == PartKind.Hub || p.Facing == want.Facing));
    }

    /// <summary>How many of the guide's steps the child has built: the index of the first
    /// step not yet matched, or the step count when all are.</summary>
    public int Progress(RobotDesign design)
    {
        // Progress stops at the first unmatched step, so a later step already built counts for
        // nothing until every step before it matches as well.
        for (var i = 0; i < Steps.Count; i++)
            if (Match(design, i) is null) return i;
        return Steps.Count;
    }

    private static bool SameCells(PlacedPart a, PlacedPart b)
    {
        // Equal footprint and origin come first; only then does the cell-by-cell check below
        // settle shapes that fill the same box differently, such as a frame with an open middle.
        if (a.SizeX != b.SizeX || a.SizeZ != b.SizeZ || a.X != b.X || a.Z != b.Z)
            return false;
        for (var x = a.X; x < a.X + a.SizeX; x++)
            for (var z = a.Z; z < a.Z + a.SizeZ; z++)
                if (a.Covers(x, z) != b.Covers(x, z))
                    return false;
        return true;
    }
}

/// <summary>The building module's own catalog: every guide, in one place so all readers
/// agree on what a guide means.</summary>
public static class BuildGuides
{
    /// <summary>A guide by id; the ids are fixed, so a missing one is a bug, not input.</summary>
    public static BuildGuide Get(string id) => All.First(g => g.Id == id);

    /// <summary>The chapters the child works through, in order.  After the base car and
    /// its sensors, every car builds on the sensor chassis, so an instruction says only
    /// what it adds.</summary>
    public static readonly IReadOnlyList<BuildGuide> All = new[]
    {
        new BuildGuide("base", 1, "قاعدة القيادة",
            "روبوت بعجلتين وعجلة كروية، تقوده وحدة التحكم: أساس كل الدروس.", null, new[]
        {
            new BuildStep("f7x11", -3, -5, 0, "ابدأ بالإطار الوردي 7×11 في وسط اللوح: هو هيكل الروبوت."),
            new BuildStep("pin2", -3, 4, 0, "أدخل وصلة سوداء في ثقب الإطار الخلفي الأيسر: بها تُمسَك الوحدة فوقه."),
            new BuildStep("pin2", 3, 4, 0, "ووصلة سوداء ثانية في الثقب المقابل على اليمين."),
            new BuildStep("motor_m", -6, -2, 2, "ركّب موتوراً متوسطاً على يسار الإطار، ومحوره للخارج. تأتي معه عجلة 56 ملم، وكابله في المنفذ A.", Port.A),
            new BuildStep("motor_m", 4, -2, 0, "والموتور الثاني على اليمين، محوره للخارج أيضاً، وكابله في المنفذ B.", Port.B),
            new BuildStep("hub", -3, -5, 0, "ضع وحدة التحكم الصفراء فوق الإطار، بين الموتورين."),
            new BuildStep("tb13", -6, -2, 1, "عارضة 13 بالعرض فوق الوحدة تشدّ الموتورين معاً."),
            new BuildStep("tb13", -6, 2, 1, "وعارضة 13 أخرى خلفها، لتثبيت أقوى."),
            new BuildStep("caster", -1, 6, 0, "أخيراً العجلة الكروية خلف الإطار: الروبوت الآن يقف على ثلاث نقاط."),
        }),

        new BuildGuide("sensors", 2, "عيون الروبوت",
            "أضف حساسات المقدمة الثلاثة: اللون والمسافة والقوة، لتعمل كل الدروس.", "base", new[]
        {
            new BuildStep("color", -1, -7, 0, "حساس اللون أمام الإطار، منخفضاً لينظر إلى الأرض. كابله في المنفذ C.", Port.C),
            new BuildStep("distance", -2, -9, 0, "حساس المسافة أمامه، عيناه للأمام. كابله في المنفذ D.", Port.D),
            new BuildStep("force", -1, -11, 0, "حساس القوة في المقدمة كمصدّ: يشعر حين يصطدم الروبوت. كابله في المنفذ E.", Port.E),
        }),

        new BuildGuide("arm", 3, "الذراع الرافعة",
            "موتور كبير يحرّك ذراعاً فوق الروبوت: يرفع ويُنزل، كرافعة شوكية صغيرة.", "sensors", new[]
        {
            new BuildStep("pin2", -1, -2, 0, "وصلة سوداء في ثقب العارضة الأمامية، يسار المنتصف بثقب."),
            new BuildStep("pin2", -1, 2, 0, "ووصلة سوداء في الثقب المقابل من العارضة الخلفية."),
            new BuildStep("motor_l", 0, -1, 2, "الموتور الكبير السماوي فوق الوحدة، محوره لليسار. كابله في المنفذ F.", Port.F),
            new BuildStep("tb11", -1, -8, 0, "عارضة 11 بجانب محور الموتور، فوق الوصلتين وممتدة للأمام: هذه هي الذراع، يرفعها الموتور ويُنزلها."),
            new BuildStep("ax5", -1, -8, 0, "محور 5 في ثقب طرف الذراع: خطّاف ترفع به الأشياء."),
        }),

        new BuildGuide("gears", 4, "روبوت التروس",
            "ترسان على كل عجلة: الموتور يدير ترساً صغيراً يدير ترساً كبيراً. الروبوت يصبح أبطأ وأقوى.", "sensors", new[]
        {
            BuildStep.Gear("g12", Port.A, "ترس 12 على محور الموتور الأيسر (A)."),
            BuildStep.Gear("g36", Port.A, "ترس 36 يعشّق معه، والعجلة تنتقل إلى محوره."),
            BuildStep.Gear("g12", Port.B, "ترس 12 على محور الموتور الأيمن (B)."),
            BuildStep.Gear("g36", Port.B, "وترس 36 يعشّق معه. 36 ÷ 12 = 3: العجلة تدور ثلث دورة لكل دورة موتور."),
        }),

        new BuildGuide("rover", 5, "مستكشف المريخ",
            "ألواح شمسية للطاقة، وهوائي وطبق اتصال ليرسل ما يجده إلى الأرض.", "sensors", new[]
        {
            new BuildStep("pt2x8", -4, -1, 1, "لوح شمسي: بلاطة 2×8 بثقوب فوق الوحدة، أمام العارضة الخلفية."),
            new BuildStep("pt2x8", -4, 3, 1, "ولوح شمسي ثانٍ خلف العارضة الخلفية."),
            new BuildStep("ax8", 3, -2, 0, "الهوائي: محور 8 في ثقب طرف العارضة الأمامية."),
            new BuildStep("pr2x2", -6, 2, 0, "طبق الاتصال: البلاطة الدائرية فوق طرف العارضة الخلفية."),
        }, InStory: true),

        new BuildGuide("cleaner", 6, "حارس النهر",
            "سلة لجمع النفايات، وفيها صندوق أزرق لإعادة التدوير.", "sensors", new[]
        {
            new BuildStep("f5x7", -2, 0, 0, "السلة: الإطار الأسود 5×7 فوق الوحدة، يرتكز على العارضة الخلفية."),
            new BuildStep("bt2x4", -1, 1, 0, "صندوق إعادة التدوير: طوبة التكنيك الزرقاء داخل فتحة السلة."),
        }, InStory: true),

        new BuildGuide("sub", 7, "الغوّاصة الآلية",
            "برج مراقبة ومنظار وزعنفة ذيل: غوّاصة صغيرة تستكشف الشعاب.", "sensors", new[]
        {
            new BuildStep("br2x2", -1, -1, 0, "برج الغوّاصة: الطوبة الدائرية البيضاء فوق وسط الوحدة."),
            new BuildStep("pr2x2", -1, -1, 0, "غطاء البرج: البلاطة الدائرية فوقه."),
            new BuildStep("ax5", 2, -2, 0, "المنظار: محور 5 في ثقب العارضة الأمامية."),
            new BuildStep("tb7", -3, 4, 1, "زعنفة الذيل: عارضة 7 بالعرض في مؤخرة الوحدة."),
        }, InStory: true),

        new BuildGuide("taxi", 8, "سيارة المدينة",
            "سقف وإشارة تاكسي وهوائي: سيارة ذاتية القيادة في شوارع المدينة.", "sensors", new[]
        {
            new BuildStep("f3x3", -1, -1, 0, "السقف: الإطار الوردي 3×3 فوق وسط الوحدة."),
            new BuildStep("tb3", -1, 3, 1, "إشارة التاكسي: العارضة الصفراء 3 بالعرض خلف السقف."),
            new BuildStep("pin3", -1, -1, 0, "الهوائي: الوصلة الزرقاء الطويلة في ثقب زاوية السقف."),
        }, InStory: true),

        new BuildGuide("station", 9, "محطة الطاقة المتنقلة",
            "لوح شمسي وبرج توربين رياح فوق الروبوت.", "sensors", new[]
        {
            new BuildStep("pt2x8", -4, -1, 1, "اللوح الشمسي: بلاطة 2×8 بثقوب بالعرض فوق الوحدة."),
            new BuildStep("f3x3", -1, 3, 0, "قاعدة البرج: الإطار 3×3 في مؤخرة الوحدة."),
            new BuildStep("ax8", 0, 3, 0, "عمود التوربين: محور 8 في ثقب القاعدة الأمامي."),
        }, InStory: true),

        new BuildGuide("nano", 10, "روبوت النانو الطبي",
            "روبوت صغير جداً يسبح في الدم: قلب أحمر وحقيبة دواء.", "sensors", new[]
        {
            new BuildStep("br2x2", -1, -1, 0, "الكبسولة: الطوبة الدائرية البيضاء فوق وسط الوحدة."),
            new BuildStep("pr2x2", -1, -1, 0, "ضوء التشخيص: البلاطة الدائرية فوقها."),
            new BuildStep("tb5", -2, 4, 1, "حقيبة الدواء: العارضة الوردية 5 بالعرض في المؤخرة."),
        }, InStory: true),

        new BuildGuide("explorer", 11, "مستكشف الهرم",
            "خريطة الممرات ومصباح طويل وحقيبة أدوات: روبوت صغير يدخل حيث لا يدخل الإنسان.", "sensors", new[]
        {
            new BuildStep("pt2x8", -4, -1, 1, "الخريطة: بلاطة 2×8 بثقوب بالعرض فوق الوحدة."),
            new BuildStep("ax8", 3, -2, 0, "عمود المصباح: محور 8 في ثقب طرف العارضة الأمامية، يضيء الممرات العالية."),
            new BuildStep("tb3", -1, 3, 1, "حقيبة الأدوات: العارضة الصفراء 3 بالعرض في المؤخرة."),
        }, InStory: true),

        new BuildGuide("rescue", 12, "روبوت الإنقاذ",
            "مقصورة وصفارة إنذار وضوء طوارئ: روبوت يدخل بين الأنقاض بحثاً عن الناجين.", "sensors", new[]
        {
            new BuildStep("f3x3", -1, -1, 0, "المقصورة: الإطار 3×3 فوق وسط الوحدة."),
            new BuildStep("pin3", -1, -1, 0, "صفارة الإنذار: الوصلة الزرقاء الطويلة في ثقب زاوية المقصورة."),
            new BuildStep("pr2x2", -6, 2, 0, "ضوء الطوارئ: البلاطة الدائرية فوق طرف العارضة الخلفية."),
        }, InStory: true),

        new BuildGuide("artist", 13, "الروبوت الفنان",
            "قلم في المقدمة ولوحة ألوان وفرشاة: روبوت يرسم أشكالاً هندسية.", "sensors", new[]
        {
            new BuildStep("ax5", 2, -2, 0, "القلم: محور 5 في ثقب العارضة الأمامية، يلمس الورقة ويرسم خلف الروبوت."),
            new BuildStep("f3x3", -1, 3, 0, "لوحة الألوان: الإطار 3×3 في مؤخرة الوحدة."),
            new BuildStep("ax8", 0, 3, 0, "الفرشاة: محور 8 في ثقب لوحة الألوان."),
        }, InStory: true),

        new BuildGuide("bee", 14, "النحلة الآلية",
            "جناحان وقرن استشعار وإبرة: نحلة آلية تلقّح الأزهار.", "sensors", new[]
        {
            new BuildStep("pt2x8", -4, -1, 1, "الجناحان: بلاطة 2×8 بثقوب بالعرض فوق الوحدة، تبرز من الجانبين."),
            new BuildStep("ax5", 2, -2, 0, "قرن الاستشعار: محور 5 في ثقب العارضة الأمامية."),
            new BuildStep("tb5", -2, 4, 1, "الإبرة: العارضة 5 بالعرض في المؤخرة."),
        }, InStory: true),
    };
}
