using System.Text.Json;
using System.Text.Json.Serialization;
using MelreVan.Core.World;

namespace MelreVan.Core.Build;

/// <summary>تصميم الروبوت: لوح بناء شبكي تُوضع عليه القطع.</summary>
public sealed class RobotDesign
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public const int Half = 12;
    private const double StudInPlates = 2.5;
    public List<PlacedPart> Parts { get; set; } = new();
    /// <summary>
    /// Ids grow from the current maximum and start at 1 when the board is empty. Ids of removed
    /// parts are only reused when the part with the highest Id was removed.
    /// </summary>
    private int NextId => Parts.Count == 0 ? 1 : Parts.Max(p => p.Id) + 1;

    public PlacedPart? Find(int id) => Parts.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Returns the highest Top among parts whose footprint overlaps this piece, or 0 on an empty
    /// board. The piece's own Id and any ids in ignore are skipped, so a moving group never lands
    /// on itself.
    /// </summary>
    public int DropLevel(PlacedPart piece, IReadOnlyCollection<int>? ignore = null)
    {
        var ground = 0;
        foreach (var c in Parts.Where(c => c.Id != piece.Id))
        {
            if (ignore is not null && ignore.Contains(c.Id)) continue;
            if (Overlaps(c, piece)) ground = Math.Max(ground, c.Top);
        }
        return ground;
    }
    public string? CannotPlace(string key, int x, int z, int rot)
    {
        if (!PartCatalog.TryGet(key, out var def)) return "قطعة غير معروفة";
        if (def.Kind == PartKind.Gear) return "الترس يُركّب على موتور: اختر الموتور ثم الترس";
        if (def.IsConnector && HoleUnder(x, z) is { } blocked) return blocked;
        // Odd quarter turns swap width and depth. A 2x4 part at rot 1 takes 4 columns in X and 2
        // in Z.
        var width = rot % 2 == 0 ? def.W : def.D;
        var depth = rot % 2 == 0 ? def.D : def.W;
        // The board spans -12 to 12 in both axes. A part starts at X and covers up to X+width, so
        // X=10 with width 2 just fits.
        if (x < -Half || z < -Half || x + width > Half || z + depth > Half) return "خارج لوح البناء";
        if (def.Kind == PartKind.Hub && Parts.Any(p => p.Def.Kind == PartKind.Hub))
            return "الروبوت له وحدة تحكم واحدة فقط";
        if (def.NeedsPort && FreePort() is null) return "كل المنافذ الستة مستخدمة";
        // The rotation is normalised into 0..3 so that negative turns work. -1 becomes 3 and 5
        // becomes 1.
        var preview = new PlacedPart { Id = -1, Key = key, X = x, Z = z, Rot = ((rot % 4) + 4) % 4 };
        preview.Y = DropLevel(preview);
        // A wheel is assumed only for a motor that lies on the ground with its axle along X. This
        // keeps the wheel clash check in step with what Place will do.
        preview.Wheel = def.Kind == PartKind.Motor && preview.Facing.dz == 0 && preview.Y == 0;
        // The preview is added to Parts for a moment so that WheelClash can see it under Id -1.
        // The finally block removes it again, even if the check throws.
        Parts.Add(preview);
        try { return WheelClash(new[] { -1 }); } finally { Parts.Remove(preview); }
    }

    public PlacedPart? Place(string key, int x, int z, int rot, string? color = null)
    {
        // All rules are checked first, so Place either adds a complete part or changes nothing and
        // returns null.
        if (CannotPlace(key, x, z, rot) is not null) return null;
        var def = PartCatalog.Get(key);
        rot = ((rot % 4) + 4) % 4;
        var part = new PlacedPart { Id = NextId, Key = key, X = x, Z = z, Rot = rot };
        part.Color = def.Colorable && !string.IsNullOrEmpty(color) ? color : def.Color;

        // Motors take the first free port from A and other port users take it from C. CannotPlace
        // has already made sure that a port is free.
        part.Port = def.NeedsPort ? FreePort(def.Kind == PartKind.Motor) : null;
        part.Y = DropLevel(part);
        if (def.Kind == PartKind.Motor && part.Facing.dz == 0 && part.Y == 0)
            part.Wheel = true;
        Parts.Add(part);
        return part;
    }

    public bool Remove(int id) => Parts.RemoveAll(p => p.Id == id) > 0;

    /// <summary>الوصلات والمحاور لا توضع إلا في ثقب عارضة أو إطار، لا على سطح حجارة وستائر البناء.</summary>
    string? HoleUnder(int x, int z)
    {
        // The support is the highest non-connector part covering this cell. A connector is only
        // accepted when that part is a beam or a frame.
        var supportBelow = Parts.Where(p => !p.Def.IsConnector && p.Covers(x, z))
                                .OrderByDescending(p => p.Top).FirstOrDefault();
        if (supportBelow is null
            || supportBelow.Def.Kind is not (PartKind.Beam or PartKind.Frame))
            return "الوصلات والمحاور تُركّب في ثقب عارضة أو إطار: اختر ثقباً أعلى عارضة";
        // A hole counts as taken only when a connector sits in the same cell at exactly the
        // support's top level.
        var full = Parts.Any(p => p.Def.IsConnector && p.X == x && p.Z == z && p.Y == supportBelow.Top);
        return full ? "في هذا الثقب وصلة بالفعل" : null;
    }

    /// <summary>
    /// Collects the part and, transitively, every part resting directly on its Top with an
    /// overlapping footprint. Parts beside it or further below are not included. An unknown id
    /// gives an empty set.
    /// </summary>
    public HashSet<int> StackOf(int id)
    {
        var group = new HashSet<int>();
        if (Find(id) is null) return group;
        var queue = new Queue<PlacedPart>(new[] { Find(id)! });
        group.Add(id);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            foreach (var other in Parts)
            {
                if (group.Contains(other.Id)) continue;
                if (other.Y != cur.Top) continue;
                if (!Overlaps(other, cur)) continue;
                group.Add(other.Id);
                queue.Enqueue(other);
            }
        }
        return group;
    }

    /// <summary>القطعة التي تحمل هذه القطعة مباشرة، أكبرها تغطية.</summary>
    public PlacedPart? Below(int id)
    {
        var part = Find(id);
        if (part is null) return null;
        // When several parts carry this one, the one with the largest footprint wins.
        return Parts.Where(p => p.Id != id && p.Top == part.Y && Overlaps(p, part))
                   .OrderByDescending(p => p.SizeX * p.SizeZ).FirstOrDefault();
    }

    /// <summary>تحذف القطعة ومركبتها. للحذف البسيط استخدم Remove.</summary>
    public int RemoveStack(int id)
    {
        var group = StackOf(id);
        return Parts.RemoveAll(p => group.Contains(p.Id));
    }

    /// <summary>withAbove: true تحمل معها ما فوقها، false تنقل القطعة وحدها وتترك ما فوقها مكانه.</summary>
    public string? Move(int id, int dx, int dz, bool withAbove = true)
    {
        var part = Find(id);
        if (part is null) return "قطعة غير موجودة";
        var moving = withAbove ? StackOf(id) : new HashSet<int> { id };
        var group = Parts.Where(p => moving.Contains(p.Id)).ToList();
        var dy = 0;
        // Undo reads dy through the closure. It is only called after dy has been set, so the X, Z
        // and Y shifts are all reversed. The bounds failure returns before anything has moved, so
        // it skips Undo.
        void Undo() { foreach (var p in group) { p.X -= dx; p.Z -= dz; p.Y -= dy; } }
        foreach (var p in group)
            if (p.X + dx < -Half || p.Z + dz < -Half || p.X + p.SizeX + dx > Half || p.Z + p.SizeZ + dz > Half) return "خارج لوح البناء";
        foreach (var p in group) { p.X += dx; p.Z += dz; }
        // The group settles by the dragged part alone, with the moving parts ignored as supports.
        // Everything in the group keeps its height relative to that part.
        dy = DropLevel(part, moving) - part.Y;
        foreach (var p in group) p.Y += dy;
        foreach (var p in group)
            foreach (var other in Parts)
            {
                if (moving.Contains(other.Id) || !Overlaps(other, p)) continue;
                // Parts that overlap in plan but touch only face to face, where one Top equals the
                // other's Y, are allowed.
                if (other.Y < p.Top && p.Y < other.Top) { Undo(); return "القطع ستتداخل هنا"; }
            }
        if (WheelClash(moving) is { } clash) { Undo(); return clash; }
        return null;
    }

    static bool Overlaps(PlacedPart a, PlacedPart b)
    {
        var x0 = Math.Max(a.X, b.X);
        var x1 = Math.Min(a.X + a.SizeX, b.X + b.SizeX);
        var z0 = Math.Max(a.Z, b.Z);
        var z1 = Math.Min(a.Z + a.SizeZ, b.Z + b.SizeZ);
        // The first test is on bounding rectangles. Only when one of the parts is Shaped is a
        // cell-by-cell check done on the shared area.
        if (x0 >= x1 || z0 >= z1) return false;
        if (!a.Def.Shaped && !b.Def.Shaped) return true;
        for (var x = x0; x < x1; x++)
            for (var z = z0; z < z1; z++)
                if (a.Covers(x, z) && b.Covers(x, z)) return true;
        return false;
    }

    static IEnumerable<(double X0, double X1, double Z0, double Z1, double Y0, double Y1)> BoxesOf(PlacedPart p)
    {
        // Part cells are centred on integer coordinates, so a cell at X spans to X+0.5.
        if (!p.Def.Shaped)
            yield return (p.X - 0.5, p.X + p.SizeX - 0.5, p.Z - 0.5, p.Z + p.SizeZ - 0.5, p.Y, p.Top);
        else
            foreach (var (x0, x1, row) in p.Runs())
                yield return (x0 - 0.5, x1 + 0.5, row - 0.5, row + 0.5, p.Y, p.Top);
    }

    /// <summary>علبة امتداد عجلة الموتور نحو المحور: فتحتها عند حافة برج المحرك ثم العجلة نفسها.</summary>
    static (double X0, double X1, double Z0, double Z1, double Y0, double Y1)? WheelBoxOf(PlacedPart m)
    {
        if (m.Def.Kind != PartKind.Motor || !m.Wheel || m.Facing.dz != 0) return null;
        // The wheel starts at the motor face on the axle side. Gears push it 0.6 studs further
        // out.
        var cx = m.CenterX + m.Facing.dx * (m.SizeX / 2.0 + (m.Geared ? 0.6 : 0));
        var width = Wheels.WidthStuds(m.WheelSize);
        var minX = m.Facing.dx > 0 ? cx : cx - width;
        var maxX = minX + width;
        var radius = Wheels.RadiusStuds(m.WheelSize) - 0.1;
        var centerY = m.Y + m.Def.H / 2.0;
        var wz = WheelZ(m);
        // The radius is in studs and heights are in plates. The vertical extent is therefore
        // scaled by StudInPlates, while X and Z use studs directly.
        return (minX, maxX, wz - radius, wz + radius,
            centerY - radius * StudInPlates, centerY + radius * StudInPlates);
    }

    static bool Intersect((double X0, double X1, double Z0, double Z1, double Y0, double Y1) a,
                          (double X0, double X1, double Z0, double Z1, double Y0, double Y1) b)
        => a.X0 < b.X1 && b.X0 < a.X1 && a.Z0 < b.Z1 && b.Z0 < a.Z1 && a.Y0 < b.Y1 && b.Y0 < a.Y1;

    /// <summary>يلقط تصادم علبة امتداد العجلة مع قطعة أخرى أو مع عجلة أخرى.</summary>
    public string? WheelClash(IReadOnlyCollection<int> changed)
    {
        foreach (var motor in Parts)
        {
            if (WheelBoxOf(motor) is not { } wheel) continue;
            foreach (var other in Parts)
            {
                if (other.Id == motor.Id) continue;
                // Only pairs in which the motor or the other part was just changed are checked.
                // Clashes that already existed on the board are not reported again.
                if (!changed.Contains(motor.Id) && !changed.Contains(other.Id)) continue;
                if (BoxesOf(other).Any(box => Intersect(wheel, box)))
                    return changed.Contains(motor.Id) ? "لا مكان لعجلة الموتور هنا: ستدخل في قطعة أخرى" : "هذا مكان العجلة؛ القطعة ستدخل فيها";
                if (WheelBoxOf(other) is { } otherWheel && Intersect(wheel, otherWheel))
                    return "العجلتان ستتداخلان";
            }
        }
        return null;
    }

    public string? Rotate(int id, int quarterTurns = 1, bool withAbove = true)
    {
        var part = Find(id);
        if (part is null) return null;
        // Turns are reduced to 0..3, so 4 or -4 do nothing and -1 acts as three clockwise quarter
        // turns.
        quarterTurns = ((quarterTurns % 4) + 4) % 4;
        if (quarterTurns == 0) return null;
        var moving = withAbove ? StackOf(id) : new HashSet<int> { id };
        var group = Parts.Where(p => moving.Contains(p.Id)).ToList();
        // Wheel and gear state are saved too, because the loop below may strip them and Undo has
        // to bring them back.
        var saved = group.Select(p => (p, p.X, p.Y, p.Z, p.Rot, p.Wheel, p.DriveGear, p.DrivenGear)).ToList();
        double cx = part.CenterX, cz = part.CenterZ;
        for (int q = 0; q < quarterTurns; q++)
            foreach (var p in group)
            {
                var dx = p.CenterX - cx;
                var dz = p.CenterZ - cz;
                // Each centre is turned a quarter about the pivot part's centre. A part 2 studs to
                // the +X side (dx=2, dz=0) ends up 2 studs towards -Z.
                double nx = cx + dz, nz = cz - dx;
                p.Rot = (p.Rot + 1) % 4;
                // Converts the new centre back to a cell origin, rounding to the nearest whole
                // cell. This is needed because an even size has a centre on a half cell.
                p.X = (int)Math.Floor(nx - ((p.SizeX - 1) / 2.0) + 0.5);
                p.Z = (int)Math.Floor(nz - ((p.SizeZ - 1) / 2.0) + 0.5);
            }
        int fixX = 0, fixZ = 0;
        foreach (var p in group)
        {
            // A single shift for the whole group that pulls it back inside the board. If the group
            // is wider than the board, the check below still fails.
            fixX = Math.Max(fixX, -Half - p.X);
            fixX = Math.Min(fixX, Half - (p.X + p.SizeX));
            fixZ = Math.Max(fixZ, -Half - p.Z);
            fixZ = Math.Min(fixZ, Half - (p.Z + p.SizeZ));
        }
        foreach (var p in group) { p.X += fixX; p.Z += fixZ; }
        foreach (var p in group)
            if (p.X < -Half || p.Z < -Half || p.X + p.SizeX > Half || p.Z + p.SizeZ > Half)
            { Undo(); return "لا مكان لتدويرها هنا"; }
        // As in Move, the group drops to rest on whatever is now under the pivot part.
        var dy = DropLevel(part, moving) - part.Y;
        foreach (var p in group) p.Y += dy;
        foreach (var p in group)
            foreach (var other in Parts)
            {
                if (moving.Contains(other.Id) || !Overlaps(other, p)) continue;
                if (other.Y < p.Top && p.Y < other.Top) { Undo(); return "القطعة ستدخل في قطعة أخرى إذا دارت هنا"; }
            }

        // الموتور الذي صار محوره للأمام أو الخلف (dz≠0) تُنزع عنه عجلته وتروسه.
        foreach (var wheel in group.Where(m => m.Def.Kind == PartKind.Motor && m.Wheel && m.Facing.dz != 0))
        {
            wheel.Wheel = false;
            wheel.DriveGear = null;
            wheel.DrivenGear = null;
        }

        // العجلة ذات علبة الامتداد: دوران الموتور ينقل مكان عجلته أيضاً، فتصطدم
        // بجسمه أو بقطعة أخرى وإن لم تتداخل أجسامهما. يلقط WheelClash هذا بعلبة الامتداد.
        if (WheelClash(moving) is { } clash)
        {
            Undo();
            return clash;
        }
        return null;

        void Undo()
        {
            foreach (var (p, x, y, z, rot, wheel, driveGear, drivenGear) in saved)
            {
                p.X = x;
                p.Y = y;
                p.Z = z;
                p.Rot = rot;
                p.Wheel = wheel;
                p.DriveGear = driveGear;
                p.DrivenGear = drivenGear;
            }
        }
    }
    /// <summary>يركّب ترساً على محور الموتور ليضاعف سرعته أو قوته.</summary>
    public string? AddGear(int motorId, int teeth)
    {
        // The motor must have a wheel before any gear is added. A new pair always starts with a
        // drive gear, and a second call adds the driven gear.
        if (Find(motorId) is not { Def.Kind: PartKind.Motor } m) return "اختر موتوراً أولاً ثم الترس";
        if (!m.Wheel) return "ركّب عجلة على الموتور أولاً؛ التروس تنقل الحركة إليها";
        var oldDrive = m.DriveGear;
        var oldDriven = m.DrivenGear;
        // A third gear, or a drive gear when the pair is already complete, starts a new pair
        // instead of adding to the old one.
        if (m.DriveGear is null || m.DrivenGear is not null) { m.DriveGear = teeth; m.DrivenGear = null; }
        else m.DrivenGear = teeth;
        // التروس تُبعد العجلة عن الموتور، فيُعاد التحقق من التصادم.
        var clash = WheelClash(new[] { motorId });
        if (clash is not null) { m.DriveGear = oldDrive; m.DrivenGear = oldDriven; return clash; }
        return null;
    }

    /// <summary>ينزع تروس الموتور.</summary>
    public void ClearGears(int motorId)
    {
        if (Find(motorId) is { } m) { m.DriveGear = null; m.DrivenGear = null; }
    }

    public string? SetWheel(int id, bool on, int size = Wheels.Large)
    {
        if (Find(id) is not { Def.Kind: PartKind.Motor } m) return null;
        // العجلة تُركّب فقط على موتور محوره لليمين أو اليسار.
        if (on && m.Facing.dz != 0) return "دوّر الموتور ليكون محوره لليمين أو اليسار";
        var wasOn = m.Wheel;
        var oldSize = m.WheelSize;
        m.Wheel = on;
        // Any size other than 24 is stored as 56.
        if (on) m.WheelSize = size == Wheels.Small ? Wheels.Small : Wheels.Large;
        // Taking the wheel off also drops the gears, since they only drive the wheel.
        if (!on) { m.DriveGear = null; m.DrivenGear = null; }
        if (on && WheelClash(new[] { id }) is { } clash) { m.Wheel = wasOn; m.WheelSize = oldSize; return clash; }
        return null;
    }

    public string? CycleWheel(int id)
    {
        if (Find(id) is not { Def.Kind: PartKind.Motor }) return null;
        // بلا عجلة → 56 مم → مصغّرة 24 مم → بلا عجلة.
        if (!Find(id)!.Wheel) return SetWheel(id, true, Wheels.Large);
        return Find(id)!.WheelSize == Wheels.Large ? SetWheel(id, true, Wheels.Small) : SetWheel(id, false);
    }

    /// <summary>يضبط منفذ القطعة، ويعطي منفذها القديم للقطعة التي كانت تستخدم المنفذ الجديد.</summary>
    public void SetPort(int id, Port port)
    {
        if (Find(id) is not { Def.NeedsPort: true } part) return;
        var holder = Parts.FirstOrDefault(p => p.Id != id && p.Port == port);
        // The two parts swap ports. If this part had no port, the previous holder ends up with
        // none.
        if (holder is not null) holder.Port = part.Port;
        part.Port = port;
    }

    public Port? FreePort(bool preferDrive = false)
    {
        var used = Parts.Where(p => p.Port is not null).Select(p => p.Port!.Value).ToHashSet();
        // المحركات تبدأ من A، والمستشعرات من C.
        var order = preferDrive
            ? new[] { Port.A, Port.B, Port.C, Port.D, Port.E, Port.F }
            : new[] { Port.C, Port.D, Port.E, Port.F, Port.A, Port.B };
        foreach (var p in order)
            if (!used.Contains(p)) return p;
        return null;
    }

    /// <summary>يشتقّ الروبوت القابل للهندسة: محرّكان بعجلتين متتاليتين على محور واحد، وما بينهما الجسم.</summary>
    public DerivedRobot Derive()
    {
        var errors = new List<string>();
        var notes = new List<string>();
        if (!Parts.Any(p => p.Def.Kind == PartKind.Hub)) errors.Add("ضع وحدة التحكم (Hub) على الروبوت");
        var wheels = Parts.Where(p => p.Def.Kind == PartKind.Motor && p.Wheel && p.Port is not null).ToList();
        PlacedPart? left = null, right = null;
        if (wheels.Count < 2) errors.Add("الروبوت يحتاج عجلتين، كل واحدة على موتور");
        else if (wheels.Count > 2) errors.Add("ضع عجلتين فقط على موتورين");
        else
        {
            // Left and right are decided by X position alone. The facing check that follows then
            // demands that both axles point outward.
            var sorted = wheels.OrderBy(w => w.CenterX).ToList();
            left = sorted[0];
            right = sorted[1];
            if (left.Facing != (-1, 0) || right.Facing != (1, 0))
                errors.Add("وجّه محور كل موتور للخارج: الأيسر لليسار والأيمن لليمين");
            else if (Math.Abs(WheelZ(left) - WheelZ(right)) > 0.01)
                errors.Add("العجلتان يجب أن تكونا على نفس المحور (نفس الصف)");
            else if (left.WheelSize != right.WheelSize)
                errors.Add("العجلتان يجب أن تكونا بنفس الحجم");
            else if (!Reaches(left) || !Reaches(right))
                errors.Add(Wheels.Name(left.WheelSize) + " أصغر من أن ترفع الروبوت: جسمه سيلمس الأرض. استخدم عجلة 56 ملم");
        }

        double cx, cz;
        if (left is not null && right is not null)
        {
            // The robot frame is centred on the midpoint of the wheel axle. Without a valid pair,
            // the mean of all part centres is used, or 0 on an empty board.
            cx = (WheelX(left) + WheelX(right)) / 2;
            cz = (WheelZ(left) + WheelZ(right)) / 2;
        }
        else
        {
            cx = Parts.Count > 0 ? Parts.Average(p => p.CenterX) : 0;
            cz = Parts.Count > 0 ? Parts.Average(p => p.CenterZ) : 0;
        }

        RobotConfig config = new() { Mounts = new Dictionary<Port, Mount>() };
        if (left is not null && right is not null && errors.Count == 0)
        {
            config.LeftWheel = left.Port!.Value;
            config.RightWheel = right.Port!.Value;
            // A geared wheel turns the other way. The left side is mirrored by default, and a gear
            // train on either side flips its mirroring.
            config.LeftMirrored = !left.Geared;
            config.RightMirrored = right.Geared;
            // The wheel size is in millimetres, so 56 gives 5.6 cm.
            config.WheelDiameterCm = left.WheelSize / 10.0;
            config.LeftRatio = left.GearRatio;
            config.RightRatio = right.GearRatio;
            foreach (var (wheel, side) in new[] { (left, "اليسرى"), (right, "اليمنى") }
                         .Where(item => item.Item1.Geared))
            {
                var ratio = wheel.GearRatio;
                var speed = ratio < 1 ? $"أبطأ {1 / ratio:0.#} مرة وأقوى" : ratio > 1 ? $"أسرع {ratio:0.#} مرة وأضعف" : "بنفس السرعة";
                notes.Add($"تروس العجلة {side} {wheel.DriveGear}:{wheel.DrivenGear}: {speed}، والاتجاه معكوس");
            }
            // One stud is 0.8 cm. Wheel centres at X -5 and 5 give a track of 10 studs, or 8 cm.
            config.TrackCm = (WheelX(right) - WheelX(left)) * PartCatalog.StudCm;
            notes.Add($"عرض المحور {config.TrackCm:0.0} سم");
        }

        // The body radius is at least 3 cm. Force sensors are left out because they stick out as
        // bumpers.
        double contact = 3;
        foreach (var p in Parts.Where(p => p.Def.Kind != PartKind.ForceSensor))
            foreach (var (x, z) in Corners(p))
                contact = Math.Max(contact, Math.Sqrt(Sz(z) * Sz(z) + Sx(x) * Sx(x)));
        var wheelCentres = new List<(double z, double x)>();
        foreach (var w in new[] { left, right }.OfType<PlacedPart>())
        {
            var wz = Sz(WheelZ(w));
            var wx = Sx(WheelX(w));
            wheelCentres.Add((wz, wx));
            // The wheel size in mm divided by 20 gives the radius in cm, so 56 gives 2.8. The
            // wheel is taken to be 0.7 cm thick on each side of its centre.
            var r = w.WheelSize / 20.0;
            contact = Math.Max(contact, Math.Sqrt((Math.Abs(wz) + r) * (Math.Abs(wz) + r) + (Math.Abs(wx) + 0.7) * (Math.Abs(wx) + 0.7)));
        }
        config.BodyRadiusCm = Math.Round(contact, 2);

        const double scale = PartCatalog.StudCm;  // سم لكل نتوء
        // The X axis is flipped so that the top side of the design becomes the front. Z becomes
        // the forward axis of the robot frame.
        double Sx(double x) => -(x - cx) * scale;   // الجهة العلوية من التصميم = الأمام
        double Sz(double z) => -(z - cz) * scale;
        double wheelR = (left?.WheelSize ?? Wheels.Large) / 20.0;
        FootRect ToRect((double X0, double X1, double Z0, double Z1, double Y0, double Y1) b)
            => new(Sz(b.Z1), Sz(b.Z0), Sx(b.X1), Sx(b.X0));
        config.Footprint = Parts.Where(p => p.Def.Kind != PartKind.ForceSensor && !p.Def.IsConnector)
            .SelectMany(p => BoxesOf(p).Select(ToRect))
            .Concat(wheelCentres.Select(w => new FootRect(w.z - wheelR, w.z + wheelR, w.x - 0.7, w.x + 0.7)))
            .ToList();

        foreach (var part in Parts.Where(p => p.Port is not null))
        {
            var angle = part.Facing switch { (-1, 0) => -90, (0, -1) => 0, (0, 1) => 180, _ => 90 };
            var faceX = part.CenterX + part.Facing.dx * part.SizeX / 2.0;
            var faceZ = part.CenterZ + part.Facing.dz * part.SizeZ / 2.0;
            switch (part.Def.Kind)
            {
                case PartKind.ColorSensor:
                    config.Mounts[part.Port!.Value] = new Mount(Sz(part.CenterZ), Sx(part.CenterX), 0);
                    // A colour sensor is always mounted at height 0. This note only warns when it
                    // sits above the third plate.
                    if (part.Y > 3)
                        notes.Add($"حساس اللون {part.Port} مرتفع عن الأرض؛ ضعه في الطبقة السفلى");
                    break;
                case PartKind.DistanceSensor:
                    config.Mounts[part.Port!.Value] = new Mount(Sz(faceZ), Sx(faceX), angle);
                    break;
                case PartKind.ForceSensor:
                    // The force sensor's contact point is 0.6 studs beyond the face it points
                    // along.
                    config.Mounts[part.Port!.Value] = new Mount(Sz(faceZ + part.Facing.dz * 0.6), Sx(faceX + part.Facing.dx * 0.6), angle);
                    break;
            }
        }

        var devices = Parts.Where(p => p.Port is not null).Select(p => (p.Port!.Value, p.Def)).ToList();

        // Arms: beams mounted on the side of a motor without a wheel; the motor's Z-center is the pivot.
        var arms = new List<ArmInfo>();
        var armOf = new Dictionary<int, Port>();
        foreach (var m in Parts.Where(p => p.Def.Kind == PartKind.Motor && !p.Wheel && p.Port is not null && p.Facing.dz == 0))
        {
            // The cell column just past the motor's axle face. A beam covering it within the
            // motor's height becomes an arm.
            var sideX = m.Facing.dx > 0 ? m.X + m.SizeX : m.X - 1;
            // armOf keeps one beam from being claimed by two motors. The first motor in Parts
            // order wins.
            var attached = Parts.Where(b => b.Def.Kind == PartKind.Beam && !armOf.ContainsKey(b.Id) &&
                b.Y >= m.Y && b.Y < m.Top && Enumerable.Range(m.Z, m.SizeZ).Any(z => b.Covers(sideX, z))).ToList();
            if (attached.Count == 0) continue;
            var stack = attached.SelectMany(b => StackOf(b.Id)).ToHashSet();
            foreach (var id in stack) armOf[id] = m.Port!.Value;
            double pivot = Sz(m.CenterZ);
            var reach = stack.Select(Find).OfType<PlacedPart>().SelectMany(p => new[] { Sz(p.Z - 0.5), Sz(p.Z + p.SizeZ - 0.5) });
            // The arm's half width is the largest forward or back distance of any part in the arm
            // stacks from the pivot.
            double halfWidth = reach.Max(f => Math.Abs(f - pivot));
            arms.Add(new ArmInfo(m.Port!.Value, pivot, (m.Y + m.Def.H / 2.0) * PartCatalog.PlateCm, halfWidth));
        }

        // View data for the renderer: parts ordered by height, with footprint and color in centered coordinates.
        Port? ArmPort(PlacedPart p) => armOf.TryGetValue(p.Id, out var arm) ? arm : null;
        TopPiece ToTop(PlacedPart p, (double X0, double X1, double Z0, double Z1, double Y0, double Y1) b)
            => new(p.Def.Kind, ColorOf(p), p.Top, Sz(b.Z1), Sz(b.Z0), Sx(b.X1), Sx(b.X0),
                p.Port, ArmPort(p));
        // Connectors are drawn only when they belong to an arm. Parts are sorted by Top so that
        // higher pieces draw over lower ones.
        var topView = Parts.Where(p => !p.Def.IsConnector || armOf.ContainsKey(p.Id))
            .OrderBy(p => p.Top)
            .SelectMany(p => p.Def.Kind != PartKind.Frame && p.Def.Shaped
                ? BoxesOf(p).Select(b => ToTop(p, b))
                : [ToTop(p, (p.X - 0.5, p.X + p.SizeX - 0.5, p.Z - 0.5, p.Z + p.SizeZ - 0.5, p.Y, p.Top))])
            .ToList();

        return new DerivedRobot
        {
            Config = config,
            Devices = devices,
            TopView = topView,
            Arms = arms,
            Wheels = wheelCentres,
            Check = new BuildCheck(errors.Count == 0, errors, notes),
        };
    }

    /// <summary>مركز العجلة على محور X: خارج جسم الموتور، وأبعد إن كانت عليه تروس.</summary>
    static double WheelX(PlacedPart m) => m.CenterX + m.Facing.dx * (m.SizeX / 2.0 + Wheels.WidthStuds(m.WheelSize) / 2.0 - 0.05 + (m.Geared ? 0.6 : 0));

    bool Reaches(PlacedPart m)
    {
        // ما عدا العجلة الكروية، لا تنزل قطعة تحت أسفل العجلة.
        double bottom = m.Y + m.Def.H / 2.0 - Wheels.RadiusStuds(m.WheelSize) * StudInPlates;
        // Casters are ignored. Any other part whose base lies below the bottom of the wheel would
        // touch the ground.
        return !Parts.Any(p => p.Def.Kind != PartKind.Caster && p.Y < bottom - 0.01);
    }

    /// <summary>القطعة غير القابلة للتلوين تبقى بلونها الثابت، وغيرها بلون يختاره الطفل.</summary>
    static string ColorOf(PlacedPart p) => p.Def.Paintable ? p.Color : p.Def.Color;

    /// <summary>مركز محور العجلة على محور Z، تزيحه التروس بمقدار امتدادها.</summary>
    static double WheelZ(PlacedPart m) => m.CenterZ - m.GearSpan;

    static IEnumerable<(double x, double z)> Corners(PlacedPart p)
    {
        double x0 = p.X - 0.5, x1 = p.X + p.SizeX - 0.5, z0 = p.Z - 0.5, z1 = p.Z + p.SizeZ - 0.5;
        yield return (x0, z0);
        yield return (x1, z0);
        yield return (x0, z1);
        yield return (x1, z1);
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static RobotDesign FromJson(string json)
        => JsonSerializer.Deserialize<RobotDesign>(json, Json) ?? new RobotDesign();

    /// <summary>البناء المحفوظ: تصميم العربة القابلة للهندسة في نقطة البداية.</summary>
    public static RobotDesign DrivingBase() => BuildGuides.Get("sensors").Result();
}
