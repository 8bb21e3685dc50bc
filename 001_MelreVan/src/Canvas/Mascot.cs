/*
 * Draws a small robot in its own unit space, 86 units to a given height, translated so that local
 * y 33 lands on the ground line. Draw paints back to front: shadow, antenna, arms, body, base and
 * wheels, head and face, optional headgear, and the hands last so they sit over everything. HandAt
 * and ToScene repeat the same placement maths, so callers can find where a hand or head point
 * lands in the scene.
 */
namespace MelreVan.Canvas;

/// <summary>The 4My mascot: a small wheeled robot that can wear headgear.</summary>
public static class Mascot
{
    public static readonly Color Accent = Color.FromArgb("#F0BB5C");
    private static readonly Color Body = Color.FromArgb("#2A3A4A"), Screen = Color.FromArgb("#0D1B2A"),
        Arm = Color.FromArgb("#405060"), Hand = Color.FromArgb("#506070"), Metal = Color.FromArgb("#607080"),
        Base = Color.FromArgb("#354555"), Tyre = Color.FromArgb("#202830"), Star = Color.FromArgb("#E0A030");

    /// <summary>Where an arm's hand ends, in mascot-local units at scale 1.</summary>
    public static PointF HandAt(int side, float angle) =>
        new(side * (13 + 17 * MathF.Sin(angle)), 2 + 17 * MathF.Cos(angle));

    /// <summary>Draws the mascot standing on <paramref name="ground"/>, centred on <paramref name="x"/>; returns the scale used, so callers can position overlays over the head.</summary>
    public static float Draw(ICanvas c, float x, float ground, float height,
        float armLeft, float armRight, MascotGear gear = MascotGear.None, bool starEyes = false,
        float tilt = 0)
    {
        // Example: a height of 172 gives s = 2 and puts the local origin at ground - 66. The
        // tyres' lower edge at local y 32 then sits 2 pixels above the ground, and the shadow
        // ellipse straddles it.
        float s = height / 86;
        c.SaveState();
        c.Translate(x, ground - 33 * s);
        c.Scale(s, s);
        // Tilt rotates in degrees about the local origin near the top of the body, after scaling.
        // A tilt of 0 skips the call.
        if (tilt != 0) c.Rotate(tilt);
        c.FillColor = Colors.Black.WithAlpha(.3f); c.FillEllipse(-16, 31, 32, 8);

        // Antenna with a glowing tip.
        c.StrokeColor = Metal; c.StrokeSize = 1.5f; c.DrawLine(0, -28, 0, -38);
        c.FillColor = Accent.WithAlpha(.3f); c.FillCircle(0, -38, 6);
        c.FillColor = Accent; c.FillCircle(0, -38, 3);

        // Arms.
        c.StrokeColor = Arm; c.StrokeSize = 3; c.StrokeLineCap = LineCap.Round;
        // Each arm is a 17-unit line from a shoulder at plus or minus 13, 2. An angle of 0 hangs
        // the hand straight down at 19, and pi/2 swings it level out to plus or minus 30. Side -1
        // mirrors to the left. Arms go down before the body so it covers their shoulder ends, and
        // the round cap set above stays in force for later strokes.
        var handLeft = HandAt(-1, armLeft);
        var handRight = HandAt(1, armRight);
        c.DrawLine(-13, 2, handLeft.X, handLeft.Y);
        c.DrawLine(13, 2, handRight.X, handRight.Y);

        // Body with its screen.
        c.FillColor = Body; c.FillRoundedRectangle(-13, -3, 26, 20, 4);
        c.StrokeColor = Accent.WithAlpha(.7f); c.StrokeSize = 1; c.DrawRoundedRectangle(-13, -3, 26, 20, 4);
        c.FillColor = Screen; c.FillRoundedRectangle(-9, 0, 18, 10, 2);
        c.FontColor = Accent; c.FontSize = 6;
        c.DrawString("4My", -9, 1, 18, 9, HorizontalAlignment.Center, VerticalAlignment.Center);
        c.FillColor = Accent; c.FillCircle(0, 14, 3);

        // Base and wheels.
        c.FillColor = Base; c.FillRoundedRectangle(-14, 17, 28, 7, 2);
        c.StrokeColor = Hand; c.StrokeSize = .8f; c.DrawRoundedRectangle(-14, 17, 28, 7, 2);
        foreach (float wx in new[] { -11f, 11f })
        {
            c.FillColor = Tyre; c.FillEllipse(wx - 6, 22, 12, 10);
            c.StrokeColor = Metal; c.DrawEllipse(wx - 6, 22, 12, 10);
            c.FillColor = Metal; c.FillCircle(wx, 27, 1.5f);
        }

        // Head.
        c.FillColor = Body; c.FillRoundedRectangle(-13, -28, 26, 22, 5);
        c.StrokeColor = Accent.WithAlpha(.6f); c.StrokeSize = 1; c.DrawRoundedRectangle(-13, -28, 26, 22, 5);
        foreach (float ex in new[] { -5f, 5f })
        {
            c.FillColor = Colors.White; c.FillCircle(ex, -16, 4);
            // Star eyes replace the pupils with four 5-unit strokes crossing at the eye centre:
            // level, upright and both diagonals.
            if (starEyes)
            {
                c.StrokeColor = Star; c.StrokeSize = 1.4f;
                c.DrawLine(ex - 2.5f, -16, ex + 2.5f, -16);
                c.DrawLine(ex, -18.5f, ex, -13.5f);
                c.DrawLine(ex - 2.5f, -18.5f, ex + 2.5f, -13.5f);
                c.DrawLine(ex + 2.5f, -18.5f, ex - 2.5f, -13.5f);
            }
            else
            {
                c.FillColor = Screen; c.FillCircle(ex + .8f, -15.5f, 2);
                c.FillColor = Colors.White; c.FillCircle(ex + 1.5f, -16.3f, .6f);
            }
        }
        c.StrokeColor = Accent; c.StrokeSize = 1.6f;
        c.DrawLine(-9, -23, -3, -23.5f); c.DrawLine(3, -23.5f, 9, -23);
        var mouth = new PathF();
        mouth.MoveTo(-6, -9); mouth.LineTo(-3, -7); mouth.LineTo(3, -7); mouth.LineTo(6, -9);
        c.DrawPath(mouth);

        // Gear is drawn after the face so hats and visors cover it, but before the hands.
        DrawGear(c, gear);

        c.FillColor = Hand; c.FillCircle(handLeft.X, handLeft.Y, 3.5f); c.FillCircle(handRight.X, handRight.Y, 3.5f);
        c.RestoreState();
        // Returning s lets callers size overlays in mascot units without recomputing height / 86.
        return s;
    }

    /// <summary>Converts a point in mascot-local units to scene coordinates for a mascot drawn with the same placement.</summary>
    public static PointF ToScene(float x, float ground, float height, PointF local)
    {
        // Repeats Draw's translate and scale but not its tilt, so a HandAt point matches the drawn
        // hand exactly only when tilt is 0. Example: x 100, ground 200, height 86 and a hanging
        // left hand at -13, 19 give 87, 186.
        float s = height / 86;
        return new(x + local.X * s, ground - 33 * s + local.Y * s);
    }

    private static void DrawGear(ICanvas c, MascotGear gear)
    {
        // MascotGear.None, and any value without a case, draws nothing.
        switch (gear)
        {
            case MascotGear.Helmet:
                // The circle of radius 19 about 0, -17 encloses the head box, whose corners lie
                // about 17 units from that point, so the whole head shows through the translucent
                // fill.
                c.FillColor = Colors.White.WithAlpha(.14f); c.FillCircle(0, -17, 19);
                c.StrokeColor = Colors.White.WithAlpha(.85f); c.StrokeSize = 1.6f; c.DrawCircle(0, -17, 19);
                c.StrokeColor = Colors.White.WithAlpha(.7f); c.StrokeSize = 2; c.DrawArc(-14, -32, 16, 16, 100, 170, false, false);
                c.FillColor = Color.FromArgb("#C9CED3"); c.FillRoundedRectangle(-15, -3.5f, 30, 4, 2);
                break;
            case MascotGear.Mask:
                c.FillColor = Color.FromArgb("#36AEBF").WithAlpha(.45f); c.FillRoundedRectangle(-11.5f, -21.5f, 23, 11, 4);
                c.StrokeColor = Color.FromArgb("#FE8A18"); c.StrokeSize = 2; c.DrawRoundedRectangle(-11.5f, -21.5f, 23, 11, 4);
                c.StrokeColor = Color.FromArgb("#FE8A18"); c.StrokeSize = 2.6f; c.StrokeLineCap = LineCap.Round;
                c.DrawLine(15, -14, 15, -36);
                c.DrawLine(15, -14, 11, -10);
                break;
            case MascotGear.StrawHat:
                c.FillColor = Color.FromArgb("#E9C46A"); c.FillEllipse(-21, -31, 42, 8);
                c.FillColor = Color.FromArgb("#E4B84E"); c.FillRoundedRectangle(-10, -38, 20, 9, 4);
                c.FillColor = Color.FromArgb("#C91A09"); c.FillRectangle(-10, -32.5f, 20, 2.5f);
                break;
            case MascotGear.Cap:
                c.FillColor = Color.FromArgb("#1B2A6B"); c.FillRoundedRectangle(-14, -35, 28, 9, 4);
                c.FillColor = Color.FromArgb("#111A40"); c.FillEllipse(-15, -28.5f, 30, 5);
                c.FillColor = Color.FromArgb("#F2CD37"); c.FillCircle(0, -31, 2.6f);
                break;
            case MascotGear.HardHat:
            {
                c.FillColor = Color.FromArgb("#F2CD37"); c.FillEllipse(-16, -30, 32, 6);
                // The dome is a closed cubic from -12, -27 to 12, -27 that peaks at y -37.5
                // midway. It is filled with the brim's yellow because FillColor is left unchanged.
                var hat = new PathF(); hat.MoveTo(-12, -27); hat.CurveTo(-12, -41, 12, -41, 12, -27); hat.Close();
                c.FillPath(hat);
                c.StrokeColor = Color.FromArgb("#C9A61F"); c.StrokeSize = 1.4f; c.DrawLine(0, -38, 0, -28);
                break;
            }
            case MascotGear.PithHelmet:
            {
                c.FillColor = Color.FromArgb("#C8A96A"); c.FillEllipse(-19, -31, 38, 7);
                // With control points at -42, this dome peaks at y -38.5, just above the brim
                // ellipse.
                var dome = new PathF(); dome.MoveTo(-12, -28); dome.CurveTo(-12, -42, 12, -42, 12, -28); dome.Close();
                c.FillColor = Color.FromArgb("#D9BE80"); c.FillPath(dome);
                c.FillColor = Color.FromArgb("#6B4226"); c.FillRectangle(-12, -31, 24, 2.5f);
                break;
            }
            case MascotGear.RescueHelmet:
            {
                var dome = new PathF(); dome.MoveTo(-13, -27); dome.CurveTo(-13, -42, 13, -42, 13, -27); dome.Close();
                c.FillColor = Color.FromArgb("#FE8A18"); c.FillPath(dome);
                c.FillColor = Color.FromArgb("#E07010"); c.FillEllipse(-16, -30, 32, 5);
                c.StrokeColor = Colors.White; c.StrokeSize = 1.6f; c.DrawLine(0, -38, 0, -30);
                // A translucent disc behind a solid one gives the front lamp the same glow as the
                // antenna tip.
                c.FillColor = Color.FromArgb("#FFE98A").WithAlpha(.4f); c.FillCircle(0, -31.5f, 4.5f);
                c.FillColor = Color.FromArgb("#FFE98A"); c.FillCircle(0, -31.5f, 2.4f);
                break;
            }
            case MascotGear.Beret:
                c.FillColor = Color.FromArgb("#C91A09"); c.FillEllipse(-15, -35, 30, 10);
                c.FillColor = Color.FromArgb("#A01407"); c.FillEllipse(-13, -29.5f, 24, 3.5f);
                c.FillColor = Color.FromArgb("#C91A09"); c.FillCircle(3, -35.5f, 1.8f);
                break;
            case MascotGear.Antennae:
                c.StrokeColor = Color.FromArgb("#1B2A34"); c.StrokeSize = 1.6f; c.StrokeLineCap = LineCap.Round;
                c.DrawLine(-7, -27, -13, -38); c.DrawLine(7, -27, 13, -38);
                c.FillColor = Color.FromArgb("#F2CD37"); c.FillCircle(-13, -38, 2.6f); c.FillCircle(13, -38, 2.6f);
                c.FillColor = Color.FromArgb("#F2CD37").WithAlpha(.85f); c.FillRectangle(-12.5f, -27.5f, 25, 3);
                break;
            case MascotGear.HeadMirror:
                // A white band from y -27 to -24 across the head's top edge carries a grey disc
                // centred at -28 with a small white shine.
                c.FillColor = Colors.White; c.FillRectangle(-13.5f, -27, 27, 3);
                c.FillColor = Color.FromArgb("#D8DCE0"); c.FillCircle(0, -28, 5);
                c.FillColor = Colors.White.WithAlpha(.9f); c.FillCircle(-1.3f, -29.3f, 1.6f);
                break;
        }
    }
}
