/*
 * Draws a simulated hub face from a fixed 220 by 170 design, scaled to fit and centred, and maps
 * pointer positions back onto that design. Draw stores the scale and origin it used, and HitTest
 * divides by them, so hit results follow the latest Draw. Before the first Draw, hit tests use
 * scale 1 at origin 0,0. Ports and HitTest read the same Slots table, so moving a slot moves its
 * picture and its hit box together.
 */
using MelreVan.Core;

namespace MelreVan.Canvas;

/// <summary>The hub's top face, scaled to fit and centred in the rectangle it is drawn into.</summary>
public sealed class HubFaceDrawable : IDrawable
{
    // Port slots down both sides of the face.
    private static readonly (Port Port, float X, float Y)[] Slots =
    {
        (Port.A, 20f, 36f), (Port.C, 20f, 76f), (Port.E, 20f, 116f),
        (Port.B, 196f, 36f), (Port.D, 196f, 76f), (Port.F, 196f, 116f),
    };

    private PrimeHub _hub;
    private float _s = 1f, _ox, _oy;                  // the scale the face is drawn at, and its origin

    public HubFaceDrawable(PrimeHub hub) => _hub = hub;
    public Port? Hover { get; set; }

    /// <summary>Which part of the face a point is over, or <c>None</c>.</summary>
    public HubPart HitTest(PointF p)
    {
        // Undoes Draw's translate and scale so the tests below work in design units. Example:
        // drawn into a 440 x 340 rectangle at 0,0, the scale is 2 and the origin is 0,0, so a tap
        // at 216,288 becomes 108,144, the centre light.
        float x = (p.X - _ox) / _s, y = (p.Y - _oy) / _s;
        // Port boxes are tested first and reach 13 units either side of the slot and from 13 above
        // to 21 below it. A hit returns PortA offset by the port's enum value. The order of the
        // tests decides overlaps, with Body as the fallback.
        foreach (var slot in Slots)
            if (x >= slot.X - 13 && x <= slot.X + 13 && y >= slot.Y - 13 && y <= slot.Y + 21)
                return HubPart.PortA + (int)slot.Port;
        if (Dist(x, y, 108, 144) <= 15) return HubPart.Center;
        if (x is >= 58 and <= 88 && y is >= 130 and <= 158) return HubPart.Left;
        if (x is >= 128 and <= 158 && y is >= 130 and <= 158) return HubPart.Right;
        if (x is >= 20 and <= 196 && y is >= 4 and <= 164) return HubPart.Body;
        return HubPart.None;
    }

    /// <summary>The scale the face was last drawn at.</summary>
    public float DesignScale => _s;

    public void Draw(ICanvas c, RectF r)
    {
        // The 220 x 170 design is scaled to fit the rectangle and centred in it.
        _s = Math.Min(r.Width / 220f, r.Height / 170f);
        // Example: a 440 x 170 rectangle gives scale min(2, 1) = 1, and the 220 spare units put
        // the origin 110 in from r.X.
        _ox = r.X + (r.Width - 220 * _s) / 2;
        _oy = r.Y + (r.Height - 170 * _s) / 2;
        c.SaveState();
        c.Translate(_ox, _oy);
        c.Scale(_s, _s);
        c.Antialias = true;
        // The shadow and the body shift with the hub's roll and pitch.
        float roll = (float)Math.Clamp(_hub.Imu.Roll / 90, -1, 1), pitch = (float)Math.Clamp(-_hub.Imu.Pitch / 90, -1, 1);
        // Roll and pitch map to -1..1 over plus or minus 90 degrees, with pitch negated. At 45
        // degrees of roll the shadow moves 5 units left, and after the translate below the body
        // moves 2 units right.
        c.FillColor = Colors.Black.WithAlpha(.25f);
        c.FillRoundedRectangle(24 - roll * 10, 8 - pitch * 10, 176, 160, 22);
        // This offset stays in force for everything drawn after it, so ports, matrix, buttons and
        // text shift with the body.
        c.Translate(roll * 4, pitch * 4);
        c.FillColor = LegoPalette.HubWhite;
        c.FillRoundedRectangle(20, 4, 176, 160, 22);
        c.FillColor = LegoPalette.Yellow;
        c.FillRoundedRectangle(20, 4, 176, 14, 7);
        c.FillRectangle(20, 11, 176, 7);

        Ports(c);

        // The 5x5 matrix, brightness 0-100.
        c.FillColor = Color.FromArgb("#2E3338"); c.FillRoundedRectangle(60, 28, 96, 96, 8);
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 5; x++)
            {
                // The matrix is indexed column first. For brightness v = 50, the halo alpha is
                // 0.09 and the LED alpha is 0.65. A v of 0 draws an unlit grey cell with no halo.
                int v = _hub.Matrix[x, y];
                float px = 66 + x * 17.6f, py = 34 + y * 17.6f;
                if (v > 0) { c.FillColor = Color.FromArgb("#FFF3CC").WithAlpha(0.18f * v / 100); c.FillRoundedRectangle(px - 3, py - 3, 19, 19, 5); }
                c.FillColor = v > 0 ? Color.FromArgb("#FFF8E6").WithAlpha(0.3f + 0.7f * v / 100) : Color.FromArgb("#454B51");
                c.FillRoundedRectangle(px, py, 13, 13, 3);
            }

        // The two buttons, the centre light and a small sound indicator.
        c.FillColor = _hub.LeftButton ? LegoPalette.Azure : LegoPalette.LightGray; c.FillRoundedRectangle(62, 134, 22, 20, 6);
        c.FillColor = _hub.RightButton ? LegoPalette.Azure : LegoPalette.LightGray; c.FillRoundedRectangle(132, 134, 22, 20, 6);
        c.FillColor = _hub.LeftButton ? Colors.White : LegoPalette.DarkGray; Chevron(c, 77, 144, -1);
        c.FillColor = _hub.RightButton ? Colors.White : LegoPalette.DarkGray; Chevron(c, 139, 144, 1);
        var lightColor = LegoPalette.Of(_hub.CenterLight);
        c.FillColor = lightColor.WithAlpha(.3f); c.FillCircle(108, 144, 15);
        c.FillColor = Colors.White; c.FillCircle(108, 144, 11);
        c.StrokeColor = lightColor; c.StrokeSize = 3; c.DrawCircle(108, 144, 11);
        if (_hub.Speaker.Note is { } tone)
        {
            c.StrokeColor = LegoPalette.Azure; c.StrokeSize = 2;
            for (int i = 0; i < 3; i++) c.DrawArc(168 + i * 4, 136 - i * 3, 8 + i * 6, 16 + i * 6, -60, 60, false, false);
            c.FontColor = LegoPalette.DarkGray; c.FontSize = 9;
            c.DrawString(tone.ToString(), 160, 150, 30, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        // Rounded pitch and roll appear over the yellow top stripe only once either reaches 1
        // degree in magnitude.
        if (Math.Abs(_hub.Imu.Pitch) >= 1 || Math.Abs(_hub.Imu.Roll) >= 1)
        { c.FontColor = LegoPalette.Ink; c.FontSize = 10; c.Font = new Microsoft.Maui.Graphics.Font("Mono", weight: 700); c.DrawString($"P {_hub.Imu.Pitch:0}°  R {_hub.Imu.Roll:0}°", 20, 4, 176, 14, HorizontalAlignment.Center, VerticalAlignment.Center); }
        c.RestoreState();
    }

    private void Ports(ICanvas c)
    {
        foreach (var s in Slots)
        {
            var dev = _hub[s.Port];
            c.FillColor = dev is null ? Color.FromArgb("#2E3338") : DeviceColor(dev);
            c.FillRoundedRectangle(s.X - 9, s.Y - 9, 18, 26, 4);
            if (Hover == s.Port) { c.StrokeColor = LegoPalette.Yellow; c.StrokeSize = 2.5f; c.DrawRoundedRectangle(s.X - 11, s.Y - 11, 22, 30, 5); }
            c.FontColor = dev is null ? LegoPalette.LightGray : Colors.White; c.FontSize = 11; c.Font = new Microsoft.Maui.Graphics.Font("Mono", weight: 700);
            c.DrawString(s.Port.ToString(), s.X - 9, s.Y - 7, 18, 22, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    /// <summary>
    /// Type patterns are tried in order, so the first matching device type wins. Any other device
    /// is dark grey.
    /// </summary>
    public static Color DeviceColor(Core.Device d) => d switch
    {
        Motor => LegoPalette.Azure,
        Core.ColorSensor => Color.FromArgb("#237841"),
        Core.DistanceSensor => Color.FromArgb("#8320B7"),
        Core.ForceSensor => Color.FromArgb("#FE8A18"),
        _ => LegoPalette.DarkGray,
    };

    private static float Dist(float x, float y, float cx, float cy) => MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
    private static void Chevron(ICanvas c, float x, float y, int dir)
    {
        var p = new PathF(); p.MoveTo(x, y - 5); p.LineTo(x + dir * 6, y); p.LineTo(x, y + 5); p.Close();
        c.FillPath(p);
    }
}

/// <summary>A dark blue baseplate with studs every 22 units.</summary>
public sealed class BaseplateDrawable : IDrawable
{
    /// <summary>
    /// Fills r, then places stud centres from 11,11 every 22 units while they stay below r.Width
    /// and r.Height. A width of 100 gives columns at 11, 33, 55, 77 and 99.
    /// </summary>
    public void Draw(ICanvas c, RectF r)
    {
        c.FillColor = LegoPalette.Plate; c.FillRectangle(r);
        c.FillColor = LegoPalette.PlateStud;
        for (float y = 11; y < r.Height; y += 22)
            for (float x = 11; x < r.Width; x += 22) c.FillCircle(x, y, 6.5f);
    }
}

/// <summary>A row of shaded studs across the rectangle.</summary>
public sealed class StudStripDrawable : IDrawable
{
    private Color _plastic;
    private int _count;
    public StudStripDrawable(Color plastic, int count) { _plastic = plastic; _count = count; }
    public void Draw(ICanvas c, RectF r)
    {
        // Each stud gets an equal share of the width and a radius capped by that share and by the
        // height. Four studs over 200 x 20 give a step of 50 and a radius of min(14, 8.4) = 8.4,
        // with centres at 25, 75, 125 and 175 from r.X.
        float step = r.Width / _count, rad = Math.Min(step * .28f, r.Height * .42f);
        for (int i = 0; i < _count; i++) LegoPalette.Stud(c, r.X + step * (i + .5f), r.Y + r.Height / 2, rad, _plastic);
    }
}
