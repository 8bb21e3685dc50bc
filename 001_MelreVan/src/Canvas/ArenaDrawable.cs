/*
 * Draws the simulated arena and robot top-down on a MAUI canvas, in arena centimetres. Draw first
 * calls Fit to compute a scale and offset from the view rectangle, the arena size and Zoom, then
 * transforms the canvas. It paints the wall, mat and floor shapes, obstacles, trail, distance rays
 * and the robot in that order, so later layers cover earlier ones. The robot is drawn in its own
 * rotated frame from the derived robot's top-view pieces, with live sensor, motor and matrix state
 * read from the host's hub. Arm angle gauges are drawn last in screen pixels, after the arena
 * transform is restored.
 */
using Microsoft.Maui.Graphics;
using MelreVan.Core;
using MelreVan.Core.Build;
using MelreVan.Core.World;
using MelreVan.Simulation;

namespace MelreVan.Canvas;

/// <summary>
/// رسم الملعب بأسلوب LEGO: لوحة بشبكة، عوائق بنتوءات، والروبوت من قطعه
/// نفسها — العجلات، أذرعٌ تدور مع محرّكاتها، مستشعرات في مواضعها من المصمّم،
/// ومصفوفة المركز.
/// </summary>
public sealed class ArenaDrawable : IDrawable
{
    /// <summary>سماكة الجدار حول الملعب.</summary>
    private const float Wall = 4;

    /// <summary>
    /// Spacing of studs on walls and obstacles, in cm; the mat grid uses 2.5 times this, which is
    /// 10 cm.
    /// </summary>
    private const float StudPitch = 4;

    /// <summary>
    /// Scale starts at 1 and offsets at 0, so ToArena is an identity mapping until the first Draw
    /// runs Fit.
    /// </summary>
    public ArenaDrawable(SimHost host)
    {
        this._host = host;
        this._scale = 1f;
        Zoom = 1f;
    }

    /// <summary>
    /// Scale and offsets are rewritten by Fit on every Draw and read by ToArena. Screen equals
    /// arena times _scale plus (_ox, _oy).
    /// </summary>
    private SimHost _host;
    private float _scale;
    private float _ox, _oy;

    /// <summary>تكبير الملعب حول الروبوت: 1 يرى الملعب كله، وأكثر يتبع الروبوت.</summary>
    public float Zoom { get; set; }

    /// <summary>يحوّل إحداثيّات الشاشة إلى سنتيمترات الملعب.</summary>
    public PointF ToArena(PointF screen) =>
        new((screen.X - this._ox) / this._scale, (screen.Y - this._oy) / this._scale);

    /// <summary>
    /// The arena transform is saved and restored around the world layers, so DrawArmGauge works in
    /// screen units. Layer order matters: the trail and rays sit above obstacles, and the robot
    /// sits above everything.
    /// </summary>
    public void Draw(ICanvas c, RectF r)
    {
        PrimeWorld world = _host.World;
        Arena a = world.Arena;
        // Fit must run before Translate and Scale, because those calls use the values it stores.
        Fit(r, a);
        c.SaveState();
        c.ClipRectangle(r);
        c.Translate(this._ox, this._oy);
        c.Scale(this._scale, this._scale);
        c.Antialias = true;

        DrawWall(c, a);
        DrawMat(c, a);
        foreach (Obstacle o in a.Obstacles)
            DrawObstacle(c, o);
        DrawTrail(c);
        DrawDistanceRay(c, world);
        DrawRobot(c, world);

        c.RestoreState();
        DrawArmGauge(c, r);
    }

    /// <summary>
    /// Leaves a 12 px screen margin on each side and 4 cm of arena padding for the wall. Example: a
    /// 640×480 view and a 200×100 arena give min(616/208, 456/108) ≈ 2.96 px per cm at Zoom 1.
    /// </summary>
    private void Fit(RectF r, Arena a)
    {
        float pad = 4;
        float aw = r.Width - 24, ah = r.Height - 24;
        _scale = Math.Min(aw / ((float)a.Width + pad * 2),
            ah / ((float)a.Height + pad * 2)) * Zoom;

        float w = (float)a.Width * _scale, h = (float)a.Height * _scale;
        _ox = r.X + (r.Width - w) / 2;
        _oy = r.Y + (r.Height - h) / 2;

        // At Zoom 1 or below, the centred offsets stand; only larger zooms track the robot.
        if (Zoom <= 1f) return;
        // عند التكبير الملعب يتحرّك تحت الروبوت: نُبقي جسمه في مركز اللوحة
        // ما أمكن.
        RobotBody body = _host.World.Body;
        // Robot position is converted to pixels relative to the arena origin, which is the form
        // Follow expects as its target.
        float tx = (float)body.X * _scale, ty = (float)body.Y * _scale;
        float pd = pad * _scale;
        _ox = Follow(r.X, r.Width, w, pd, tx);
        _oy = Follow(r.Y, r.Height, h, pd, ty);
    }

    /// <summary>موضع إحداثيّةٍ تتبع الروبوت: يتوسّط المحتوى إن اتّسعت له
    /// اللوحة، وإلّا يتوسّط الروبوت ضمن حدود الملعب.</summary>
    private static float Follow(float start, float view, float content,
        float pad, float target) =>
        content + 2 * pad <= view
            ? start + (view - content) / 2
            : Math.Clamp(start + view / 2 - target,
                start + view - content - pad, start + pad);

    /// <summary>
    /// The dark slab extends Wall (4 cm) past every edge. Studs are drawn only when BorderWalls is
    /// set, along rows at −2 and h+2, the middle of the wall band.
    /// </summary>
    private static void DrawWall(ICanvas c, Arena a)
    {
        float w = (float)a.Width, h = (float)a.Height;
        c.FillColor = LegoPalette.DarkGray;
        c.FillRoundedRectangle(-Wall, -Wall, w + Wall * 2, h + Wall * 2, 1.2f);
        if (!a.BorderWalls) return;
        // Top and bottom rows span past both corners; the side columns start at y = 4 and stop
        // before h, so corners are not drawn twice.
        for (float x = -2; x < w + 4; x += StudPitch)
        {
            LegoPalette.Stud(c, x, -2, 1.2f, LegoPalette.DarkGray);
            LegoPalette.Stud(c, x, h + 2, 1.2f, LegoPalette.DarkGray);
        }
        for (float y = 4; y < h; y += StudPitch)
        {
            LegoPalette.Stud(c, -2, y, 1.2f, LegoPalette.DarkGray);
            LegoPalette.Stud(c, w + 2, y, 1.2f, LegoPalette.DarkGray);
        }
    }

    /// <summary>
    /// A white floor uses the dedicated mat colour instead of plain white. Floor shapes are painted
    /// after the grid, so they hide it where they lie.
    /// </summary>
    private static void DrawMat(ICanvas c, Arena a)
    {
        float w = (float)a.Width, h = (float)a.Height;
        c.FillColor = a.FloorColor == Core.LegoColor.White
            ? LegoPalette.Mat
            : LegoPalette.Of(a.FloorColor);
        c.FillRectangle(0, 0, w, h);
        c.StrokeColor = LegoPalette.MatGrid;
        c.StrokeSize = .15f;
        // شبكة كلّ 10 سم.
        for (float x = StudPitch * 2.5f; x < w; x += StudPitch * 2.5f)
            c.DrawLine(x, 0, x, h);
        for (float y = StudPitch * 2.5f; y < h; y += StudPitch * 2.5f)
            c.DrawLine(0, y, w, y);
        foreach (FloorShape s in a.Floor)
        {
            Color col = LegoPalette.Of(s.Color);
            switch (s)
            {
                case FloorRect f:
                    c.FillColor = col;
                    c.FillRectangle((float)f.X, (float)f.Y, (float)f.W, (float)f.H);
                    break;
                case FloorCircle ci:
                    c.FillColor = col;
                    c.FillCircle((float)ci.X, (float)ci.Y, (float)ci.R);
                    break;
                // Points is a flat x,y list, so at least 4 values are needed for one segment. The
                // i + 1 bound ignores a trailing odd value.
                case FloorLine li when li.Points.Length >= 4:
                {
                    PathF path = new((float)li.Points[0], (float)li.Points[1]);
                    for (int i = 2; i + 1 < li.Points.Length; i += 2)
                        path.LineTo((float)li.Points[i], (float)li.Points[i + 1]);
                    c.StrokeColor = col;
                    c.StrokeSize = (float)li.Width;
                    c.StrokeLineCap = LineCap.Round;
                    c.StrokeLineJoin = LineJoin.Round;
                    c.DrawPath(path);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Boxes get an offset translucent shadow, then studs every 4 cm starting 2 cm in. Cylinders
    /// show a single stud 0.55 times their radius.
    /// </summary>
    private static void DrawObstacle(ICanvas c, Obstacle o)
    {
        Color col = Color.FromArgb(o.Color);
        switch (o)
        {
            case BoxObstacle b:
            {
                float x = (float)b.X, y = (float)b.Y,
                    w = (float)b.W, h = (float)b.H;
                c.FillColor = Colors.Black.WithAlpha(.18f);
                c.FillRoundedRectangle(x + .8f, y + 1.1f, w, h, .6f);
                c.FillColor = col;
                c.FillRoundedRectangle(x, y, w, h, .6f);
                for (float px = x + 2; px < x + w; px += StudPitch)
                    for (float py = y + 2; py < y + h; py += StudPitch)
                        LegoPalette.Stud(c, px, py, 1.2f, col);
                break;
            }
            case CylinderObstacle cy:
                c.FillColor = col;
                c.FillCircle((float)cy.X, (float)cy.Y, (float)cy.R);
                LegoPalette.Stud(c, (float)cy.X, (float)cy.Y, (float)cy.R * .55f, col);
                break;
        }
    }

    /// <summary>
    /// At least two points are needed to form a path; shorter trails draw nothing.
    /// </summary>
    private void DrawTrail(ICanvas c)
    {
        IReadOnlyList<PointF> trail = _host.Trail;
        if (trail.Count < 2) return;
        PathF p = new(trail[0]);
        for (int i = 1; i < trail.Count; i++) p.LineTo(trail[i]);
        c.StrokeColor = LegoPalette.Azure.WithAlpha(.7f);
        c.StrokeSize = .6f;
        c.StrokeLineJoin = LineJoin.Round;
        c.DrawPath(p);
    }

    /// <summary>
    /// For each mounted port whose device is a DistanceSensor with a non-negative reading, draws a
    /// dashed ray from the mount point. The ray runs along body heading plus mount angle and is as
    /// long as the reading in cm.
    /// </summary>
    private void DrawDistanceRay(ICanvas c, PrimeWorld world)
    {
        foreach ((Port port, Mount m) in world.Config.Mounts)
        {
            if (_host.Engine.Hub[port] is not DistanceSensor d || d.DistanceCm < 0) continue;
            (double ox, double oy) = world.MountPoint(m);
            double r = (world.Body.HeadingDeg + m.AngleDeg) * Math.PI / 180;
            float ex = (float)(ox + d.DistanceCm * Math.Cos(r));
            float ey = (float)(oy + d.DistanceCm * Math.Sin(r));
            c.StrokeColor = LegoPalette.Amber.WithAlpha(.85f);
            c.StrokeSize = .35f;
            c.StrokeDashPattern = new float[] { 3, 2 };
            c.DrawLine((float)ox, (float)oy, ex, ey);
            // The dash pattern is cleared so later strokes, such as the robot outlines, stay
            // solid.
            c.StrokeDashPattern = null;
            c.FillColor = LegoPalette.Amber;
            c.FillCircle(ex, ey, 0.9f);
        }
    }

    /// <summary>
    /// After Translate and Rotate, x points forward and y equals minus Left, so a piece spanning
    /// Left0..Left1 starts at y = −Left1. Shadows come first, then wheels, then the fixed pieces,
    /// arms and heading arrow.
    /// </summary>
    private void DrawRobot(ICanvas c, PrimeWorld world)
    {
        RobotBody b = world.Body;
        Core.PrimeHub hub = _host.Engine.Hub;
        DerivedRobot rb = _host.Robot;
        c.SaveState();
        c.Translate((float)b.X, (float)b.Y);
        c.Rotate((float)b.HeadingDeg);

        // كلّ شيء يُحسَب من مخطّط الروبوت المشتقّ: تركيبة القطع ومواضع
        // المستشعرات وقياسات المحرّكات وأبعاد العجلات.
        c.FillColor = Colors.Black.WithAlpha(.18f);
        // Arm pieces are excluded here; DrawArms gives them their own angle-dependent shadows.
        foreach (TopPiece p in rb.TopView.Where(p => p.Arm is null))
            c.FillRoundedRectangle((float)p.Forward0 + .4f, (float)(-p.Left1) + .6f,
                (float)(p.Forward1 - p.Forward0), (float)(p.Left1 - p.Left0), .5f);

        float d = (float)world.Config.WheelDiameterCm;
        foreach ((double fwd, double left) in rb.Wheels)
        {
            // Each wheel is centred on its forward position and on a 1.4 cm strip around −left.
            float wx = (float)fwd - d / 2, wy = (float)(-left) - .7f;
            // Wheels 4 cm or wider show a tyre with a darker hub; smaller ones show only a dark
            // strip.
            if (d >= 4)
            {
                c.FillColor = Color.FromArgb("#3EB4D6");
                c.FillRoundedRectangle(wx, wy, d, 1.4f, .6f);
                c.FillColor = Color.FromArgb("#33383D");
                c.FillRoundedRectangle(wx + d * .23f, wy + .35f, d * .54f, .7f, .25f);
            }
            else
            {
                c.FillColor = Color.FromArgb("#24282C");
                c.FillRoundedRectangle(wx, wy + .35f, d, .7f, .3f);
            }
        }

        // القطع الثابتة؛ قطع الأذرع تُرسَم بعدها مع زاوية محرّكاتها.
        foreach (TopPiece p in rb.TopView)
        {
            if (p.Arm is not null)
                continue;
            float x = (float)p.Forward0, y = (float)(-p.Left1);
            float len = (float)(p.Forward1 - p.Forward0), wid = (float)(p.Left1 - p.Left0);
            Color col = Color.FromArgb(p.Color);
            // Hollow pieces are drawn as a frame of four 0.8 cm strips with outer and inner
            // outlines, and skip the device decorations below.
            if (p.Hollow)
            {
                c.FillColor = col;
                c.FillRectangle(x, y, len, .8f);
                c.FillRectangle(x, y + wid - .8f, len, .8f);
                c.FillRectangle(x, y, .8f, wid);
                c.FillRectangle(x + len - .8f, y, .8f, wid);
                c.StrokeColor = Colors.Black.WithAlpha(.22f);
                c.StrokeSize = .12f;
                c.DrawRectangle(x, y, len, wid);
                c.DrawRectangle(x + .8f, y + .8f, len - 1.6f, wid - 1.6f);
                continue;
            }
            c.FillColor = col;
            c.FillRoundedRectangle(x, y, len, wid,
                p.Kind == PartKind.Hub ? 1.2f : .35f);
            c.StrokeColor = Colors.Black.WithAlpha(.22f);
            c.StrokeSize = .12f;
            c.DrawRoundedRectangle(x, y, len, wid,
                p.Kind == PartKind.Hub ? 1.2f : .35f);
            // Only pieces bound to a port look up a device. The sensor cases then show live state
            // only when the device has the matching type.
            MelreVan.Core.Device? dev = p.Port is Port port ? hub[port] : null;
            switch (p.Kind)
            {
                case PartKind.Hub: // مصفوفة المركز
                    DrawHubTop(c, hub, x, y, len, wid);
                    break;
                case PartKind.ColorSensor when dev is ColorSensor cs:
                    c.FillColor = cs.Color == MelreVan.Core.LegoColor.None
                        ? Color.FromArgb("#55606A") : LegoPalette.Of(cs.Color);
                    c.FillCircle(x + len / 2, y + wid / 2, Math.Min(len, wid) * .3f);
                    break;
                case PartKind.DistanceSensor: // عدستان
                    c.FillColor = Color.FromArgb("#0B0F12");
                    // The two lenses sit along the piece's longer side, at ±25% of that side from
                    // its centre.
                    bool across = wid > len;
                    for (int s = -1; s <= 1; s += 2)
                        c.FillCircle(x + len / 2 + (across ? 0 : s * len * .25f),
                            y + wid / 2 + (across ? s * wid * .25f : 0),
                            Math.Min(len, wid) * .35f);
                    break;
                case PartKind.ForceSensor when dev is ForceSensor fs:
                    c.FillColor = fs.IsPressed ? LegoPalette.Amber : LegoPalette.Ink;
                    c.FillCircle(x + len / 2, y + wid / 2, Math.Min(len, wid) * .3f);
                    break;
                case PartKind.Caster:
                    c.FillColor = LegoPalette.LightGray;
                    c.FillCircle(x + len / 2, y + wid / 2, Math.Min(len, wid) * .25f);
                    break;
            }
        }
        // Arms are drawn after the fixed pieces so they lie on top. The azure triangle, placed
        // just past BodyRadiusCm on +x, marks the forward direction.
        DrawArms(c, rb);
        c.FillColor = LegoPalette.Azure.WithAlpha(.9f);
        float cx = (float)world.Config.BodyRadiusCm + 1.2f;
        PathF tri = new();
        tri.MoveTo(cx, 0);
        tri.LineTo(cx - 1.6f, -1.1f);
        tri.LineTo(cx - 1.6f, 1.1f);
        tri.Close();
        c.FillPath(tri);
        c.RestoreState();
    }

    /// <summary>
    /// Reads the motor's Position as degrees. Any non-motor device on the port gives a flat angle
    /// of 0.
    /// </summary>
    private double ArmAngle(Port port) =>
        _host.Engine.Hub[port] is Motor m ? m.Position : 0;

    /// <summary>الذراع في زاويةٍ ما هو مسطّحها الأصليّ منكمشاً نحو نقطة الوصل
    /// بمعامل cos هذه الزاوية.</summary>
    private void DrawArms(ICanvas c, DerivedRobot robot)
    {
        foreach (ArmInfo arm in robot.Arms)
        {
            double theta = ArmAngle(arm.Port) * Math.PI / 180;
            float k = (float)Math.Cos(theta);
            float ap = (float)Math.Abs(Math.Sin(theta)); // يكبّر إزاحة الظلّ مع الارتفاع
            List<TopPiece> mine = robot.TopView
                .Where(p => p.Arm == arm.Port).ToList();
            float pv = (float)arm.PivotForward;

            // الظلّ: مسطّحٌ أسود بالانكماش نفسه مع إزاحةٍ تكبر مع ارتفاع
            // الذراع، فيبتعد عنه كلّما ارتفع.
            foreach (TopPiece p in mine)
            {
                (float x0, float x1) = Squash(p.Forward0, p.Forward1);
                // ex is the piece's farthest forward distance from the pivot. Example: ex = 8 at θ
                // = 90° gives a shadow offset of 0.5 + 8·1·0.35 = 3.3 cm.
                float ex = (float)Math.Max(Math.Abs(p.Forward0 - pv),
                    Math.Abs(p.Forward1 - pv));
                float sh = .5f + ex * ap * .35f;
                c.FillColor = Colors.Black.WithAlpha(.2f);
                c.FillRoundedRectangle(x0 + sh, (float)(-p.Left1) + sh,
                    Math.Max(.6f, x1 - x0), (float)(p.Left1 - p.Left0), .35f);
            }

            // الذراع نفسه، مجموعةً واحدة: مسطّحه الأصليّ مضروباً في cos
            // زاويته بالنسبة إلى نقطة الوصل.
            foreach (TopPiece p in mine)
            {
                (float x, float x1) = Squash(p.Forward0, p.Forward1);
                float y = (float)(-p.Left1);
                float h = (float)(p.Left1 - p.Left0);
                // The 0.6 cm minimum keeps pieces visible near 90°, where cos θ is about 0 and the
                // extent collapses.
                float w = Math.Max(.6f, x1 - x);
                c.FillColor = Color.FromArgb(p.Color);
                c.FillRoundedRectangle(x, y, w, h, .35f);
                c.StrokeColor = Colors.Black.WithAlpha(.3f);
                c.StrokeSize = .12f;
                c.DrawRoundedRectangle(x, y, w, h, .35f);
            }

            // حدّا القطعة بعد انكماشهما نحو نقطة الوصل، مرتّبين.
            (float Min, float Max) Squash(double f0, double f1)
            {
                // Example: pivot 2, piece 4..10 at 60° (k = 0.5) becomes 3..6. At 120° (k = −0.5)
                // it becomes −2..1, which puts the arm behind the pivot. The min/max sort keeps
                // the width positive.
                float a = pv + ((float)f0 - pv) * k;
                float b = pv + ((float)f1 - pv) * k;
                return (Math.Min(a, b), Math.Max(a, b));
            }
        }
    }

    /// <summary>لوحةٌ صغيرة لزاوية كلّ ذراع في أعلى يمين الشاشة، واحدةً تحت
    /// الأخرى.</summary>
    private void DrawArmGauge(ICanvas c, RectF r)
    {
        IReadOnlyList<ArmInfo> arms = _host.Robot.Arms;
        if (arms.Count == 0)
            return;
        float sc = Math.Clamp(r.Width / 640f, .6f, 1f);
        float gx = r.Right - 150 * sc - 10;
        float gy = r.Y + 10;
        foreach (ArmInfo arm in arms)
        {
            double a = ArmAngle(arm.Port);
            c.SaveState();
            c.Translate(gx, gy);
            c.Scale(sc, sc);
            // After Translate and Scale, coordinates are local to the panel, so the origin resets
            // to 0. The literal text positions below rely on this.
            gx = 0;
            gy = 0;
            c.FillColor = Color.FromArgb("#2A2D31").WithAlpha(.92f);
            c.FillRoundedRectangle(gx, gy, 150, 96, 8);
            float baseY = gy + 96 - 14;
            float lx = gx + 18, rx = gx + 78, top = baseY - 26;
            c.StrokeColor = LegoPalette.DarkGray;
            c.StrokeSize = 2;
            c.DrawLine(gx + 8, baseY, gx + 150 - 8, baseY);
            c.FillColor = LegoPalette.Yellow;
            c.FillRoundedRectangle(lx, top, rx - lx, baseY - 6 - top, 3);
            c.FillColor = Color.FromArgb("#3EB4D6");
            c.FillCircle(lx + 16, baseY - 7, 7);
            float ex = rx - 12, ey = top - 4;
            float len = 52;
            double rad = a * Math.PI / 180;
            // Screen y grows downward, so subtracting the sine makes positive angles swing the arm
            // upward. At 0° the arm points right.
            float px = ex + len * (float)Math.Cos(rad), py = ey - len * (float)Math.Sin(rad);
            c.StrokeColor = Color.FromArgb("#D0368F");
            c.StrokeSize = 6;
            c.StrokeLineCap = LineCap.Round;
            c.DrawLine(ex, ey, px, py);
            c.FillColor = LegoPalette.Azure;
            c.FillCircle(ex, ey, 6);
            c.FillColor = Colors.White;
            c.FillCircle(ex, ey, 2);
            c.FontColor = Colors.White;
            c.FontSize = 11;
            c.DrawString($"الذراع {arm.Port}", 72, 5, 70, 16,
                HorizontalAlignment.Center, VerticalAlignment.Top);
            c.FontColor = LegoPalette.Amber;
            c.FontSize = 15;
            c.DrawString($"{a:0}°", 8, 4, 56, 18,
                HorizontalAlignment.Center, VerticalAlignment.Top);
            c.RestoreState();
            // Sets the origin for the next panel. The index comes from IndexOf, which finds the
            // first arm equal to the current one.
            gx = r.Right - 150 * sc - 10;
            gy = r.Y + 10 + (104 * sc * (arms.ToList().IndexOf(arm) + 1));
        }
    }

    /// <summary>سطح المركز: أبيض مستدير، عليه مصفوفة الشاشة 5×5 وضوء
    /// الزرّ.</summary>
    private static void DrawHubTop(ICanvas c, MelreVan.Core.PrimeHub hub,
        float x, float y, float w, float h)
    {
        c.FillColor = LegoPalette.HubWhite;
        c.FillRoundedRectangle(x + .25f, y + .25f, w - .5f, h - .5f, 1f);
        float cell = Math.Min(w, h) / 7.5f;
        float left = x + w * .62f, midY = y + h / 2;
        for (int col = 0; col < 5; col++)
        for (int row = 0; row < 5; row++)
        {
            int v = hub.Matrix[row, col];
            float px = left + (2 - col) * cell - cell * .4f;
            float py = midY + (row - 2) * cell - cell * .4f;
            c.FillColor = v > 0
                ? Color.FromArgb("#FFC21A").WithAlpha(.45f + .55f * v / 100f)
                : Color.FromArgb("#DADDE0");
            c.FillRoundedRectangle(px, py, cell * .8f, cell * .8f, .12f);
        }
        c.FillColor = LegoPalette.Of(hub.CenterLight);
        c.FillCircle(x + w * .2f, midY, cell * .6f);
    }
}
