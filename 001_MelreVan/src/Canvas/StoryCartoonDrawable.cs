/*
 * Paints a themed cartoon scene with Microsoft.Maui.Graphics. The StoryTheme given at construction
 * makes Draw pick one of eleven scene methods, and each scene paints back to front on a clipped,
 * translated canvas sized w by h. Scenes share helpers for the sky gradient, sun and clouds. Most
 * positions are fractions of w and h, so layouts stretch with the view, while many small details
 * use fixed pixel sizes. Every scene draws the mascot through Mascot.Draw, and most place held
 * props at points from Mascot.ToScene for the same anchor and height. Scatter effects use Random
 * with a fixed seed, so every redraw gives the same picture.
 */
using Microsoft.Maui.Graphics;
using MelreVan.Core.Lessons;
namespace MelreVan.Canvas;

/// <summary>Procedural mini-cartoon per story, Duolingo-feel (smooth shapes, gradients, soft
/// clouds and ground on every scene).</summary>
public sealed class StoryCartoonDrawable : IDrawable
{
    /// <summary>
    /// Assigned only in the constructor here; Draw reads it on every call to choose the scene.
    /// </summary>
    private StoryTheme _theme;
    public StoryCartoonDrawable(StoryTheme theme) { _theme = theme; }

    /// <summary>
    /// Parses a hex string through Color.FromArgb; nearly every literal colour in the scenes goes
    /// through this.
    /// </summary>
    private static Color C(string hex) => Color.FromArgb(hex);

    public void Draw(ICanvas c, RectF r)
    {
        // The outer SaveState/RestoreState pair also undoes the fill, stroke and font settings
        // that scene methods set and never reset, so the caller's canvas is unchanged afterwards.
        c.SaveState();
        // Shapes that overrun on purpose, such as the oversized sand and hill ellipses or the last
        // skyline building, are trimmed to r here.
        c.ClipRectangle(r);
        // After this translate, each scene works in local coordinates from (0,0) to (w,h) and
        // never sees r's offset.
        c.Translate(r.X, r.Y);
        float w = r.Width, h = r.Height;
        // There is no default branch, so a theme without a case draws nothing inside the clip.
        switch (_theme)
        {
            case StoryTheme.Space: Space(c, w, h); break;
            case StoryTheme.Environment: River(c, w, h); break;
            case StoryTheme.Farm: Farm(c, w, h); break;
            case StoryTheme.Ocean: Ocean(c, w, h); break;
            case StoryTheme.City: City(c, w, h); break;
            case StoryTheme.Energy: Energy(c, w, h); break;
            case StoryTheme.Body: Body(c, w, h); break;
            case StoryTheme.History: History(c, w, h); break;
            case StoryTheme.Rescue: Rescue(c, w, h); break;
            case StoryTheme.Art: Art(c, w, h); break;
            case StoryTheme.Bees: Bees(c, w, h); break;
        }
        c.RestoreState();
    }

    /// <summary>
    /// Fills the horizontal band from y0 to y1 with a vertical blend from the top colour to the
    /// bottom colour.
    /// </summary>
    private static void Gradient(ICanvas c, float w, float h, string top, string bottom,
        float y0 = 0, float y1 = -1)
    {
        // Any negative y1, including the default -1, means the bottom edge. Example: Ocean passes
        // neither bound and gets 0..h. River passes y1 = 0.55h and leaves the lower part for its
        // hills to cover.
        if (y1 < 0) y1 = h;
        // StartPoint (0,0) and EndPoint (0,1) are relative to the rectangle given to SetFillPaint.
        // The blend therefore runs top to bottom across the band alone, whatever its height.
        var p = new LinearGradientPaint
        { StartColor = C(top), EndColor = C(bottom),
          StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // Scoping the paint keeps the gradient from becoming the fill of shapes drawn later.
        c.SaveState();
        c.SetFillPaint(p, new RectF(0, y0, w, y1 - y0));
        c.FillRectangle(0, y0, w, y1 - y0);
        c.RestoreState();
    }

    /// <summary>
    /// Draws the sun centred on (x, y) with radius rad.
    /// </summary>
    private static void Sun(ICanvas c, float x, float y, float rad)
    {
        // Ray width is 12% of the radius but never under 2 px. For example, rad 8 gives 0.96,
        // raised to 2, while rad 20 gives 2.4.
        c.StrokeColor = C("#FFD54A"); c.StrokeSize = MathF.Max(2, rad * 0.12f);
        c.StrokeLineCap = LineCap.Round;
        // Twelve rays sit 30° apart and run from 1.3 to 1.65 times the radius, so a gap stays
        // between the rays and the disc.
        for (int i = 0; i < 12; i++)
        {
            float a = i * MathF.Tau / 12f;
            c.DrawLine(x + MathF.Cos(a) * rad * 1.3f, y + MathF.Sin(a) * rad * 1.3f,
                x + MathF.Cos(a) * rad * 1.65f, y + MathF.Sin(a) * rad * 1.65f);
        }
        c.FillColor = C("#FFD54A"); c.FillCircle(x, y, rad);
        // The pale highlight is offset up and left by a quarter radius and is 55% of the disc's
        // size.
        c.FillColor = C("#FFE98A"); c.FillCircle(x - rad * 0.25f, y - rad * 0.25f, rad * 0.55f);
    }

    /// <summary>
    /// FillEllipse takes a top-left corner while FillCircle takes a centre, so (x, y) is the
    /// ellipse's corner. For s = 30, the base is 48 × 21 and the bumps are centred at x+15 (r 12.6)
    /// and x+30 (r 9.6).
    /// </summary>
    private static void Cloud(ICanvas c, float x, float y, float s)
    {
        // All three shapes share one slightly translucent white.
        c.FillColor = Colors.White.WithAlpha(0.92f);
        c.FillEllipse(x, y, s * 1.6f, s * 0.7f);
        c.FillCircle(x + s * 0.5f, y + s * 0.05f, s * 0.42f);
        c.FillCircle(x + s * 1.0f, y + s * 0.1f, s * 0.32f);
    }

    // Standard mascot height used across scenes.
    private static float Mh(float h) => h * 0.72f;

    // scenes
    static void Space(ICanvas c, float w, float h)
    {
        // Night sky covers the full height.
        Gradient(c, w, h, "#060B1E", "#1E2F5C");
        // The fixed seed 7 makes the star field identical on every redraw and in every instance.
        var rnd = new Random(7);
        // Seventy stars stay in the top 70% of the height, above the ground line at 0.8h. Alpha
        // ranges 0.4 to 1.0 and radius 0.6 to 2.0 px.
        for (int i = 0; i < 70; i++)
        {
            c.FillColor = Colors.White.WithAlpha(0.4f + (float)rnd.NextDouble() * 0.6f);
            c.FillCircle((float)rnd.NextDouble() * w, (float)rnd.NextDouble() * h * 0.7f,
                0.6f + (float)rnd.NextDouble() * 1.4f);
        }
        // blue planet top-right + green land
        c.FillColor = C("#1F6FD1"); c.FillCircle(w * 0.84f, h * 0.22f, h * 0.11f);
        // The green patches are drawn over the blue disc centred at (0.84w, 0.22h).
        c.FillColor = C("#3FA34D");
        c.FillEllipse(w * 0.82f, h * 0.15f, h * 0.09f, h * 0.06f);
        c.FillEllipse(w * 0.85f, h * 0.24f, h * 0.06f, h * 0.05f);
        // A translucent white circle with a larger radius (0.13h) is drawn last, so it tints the
        // whole disc and leaves a faint rim around it.
        c.FillColor = Colors.White.WithAlpha(0.25f); c.FillCircle(w * 0.84f, h * 0.22f, h * 0.13f);
        // rocket
        c.SaveState(); c.Translate(w * 0.62f, h * 0.2f); c.Rotate(35);
        // After translating and rotating by 35°, the rocket is drawn in fixed pixels around its
        // own origin, so it does not scale with the view.
        c.FillColor = Colors.White; c.FillRoundedRectangle(-5, -16, 10, 26, 5);
        c.FillColor = C("#C91A09"); c.FillCircle(0, -6, 2.5f);
        c.FillColor = C("#FE8A18"); c.FillEllipse(-3.5f, 9, 7, 12);
        // Restoring here removes the rotation before the ground is drawn.
        c.RestoreState();
        // red planet ground at the bottom
        float gt = h * 0.8f;
        // The crust starts at 0.8h on the left and ends 0.03h higher on the right. It is closed
        // through the bottom corners, so it fills everything below the curve.
        var crust = new PathF();
        crust.MoveTo(0, gt);
        crust.CurveTo(w * 0.3f, gt - h * 0.06f, w * 0.6f, gt + h * 0.04f, w, gt - h * 0.03f);
        crust.LineTo(w, h); crust.LineTo(0, h); crust.Close();
        c.FillColor = C("#C2502A"); c.FillPath(crust);
        c.FillColor = C("#9B3A1C");
        c.FillEllipse(w * 0.12f, h * 0.88f, w * 0.10f, h * 0.04f);
        c.FillEllipse(w * 0.72f, h * 0.90f, w * 0.14f, h * 0.05f);
        c.FillColor = C("#E0703C"); c.FillEllipse(w * 0.58f, gt - h * 0.02f, w * 0.05f, h * 0.05f);
        // Prim stands on the ground with his helmet and a flag
        PointF cp = new(w * 0.32f, h * 0.93f);
        // The mascot's anchor at 0.93h lies below the crust line, so he stands inside the ground
        // area.
        Mascot.Draw(c, cp.X, cp.Y, Mh(h), 2.2f, 2.7f, MascotGear.Helmet);
        // HandAt repeats one of the two numbers passed to Draw: side -1 pairs with the first and
        // side 1 with the second, as in every scene here. Changing one without the other detaches
        // the prop from the arm.
        PointF rh = Mascot.ToScene(cp.X, cp.Y, Mh(h), Mascot.HandAt(-1, 2.2f));
        c.StrokeColor = C("#C9CED3"); c.StrokeSize = 2.4f;
        // The pole runs from 0.18h above the hand point to 0.12h below it.
        c.DrawLine(rh.X, rh.Y - h * 0.18f, rh.X, rh.Y + h * 0.12f);
        c.FillColor = C("#36AEBF");
        // The pennant points left from the pole top, reaching 0.16h out, with its tip 0.05h lower
        // than the top.
        var flag = new PathF();
        flag.MoveTo(rh.X, rh.Y - h * 0.18f);
        flag.LineTo(rh.X - h * 0.16f, rh.Y - h * 0.13f);
        flag.LineTo(rh.X, rh.Y - h * 0.08f);
        flag.Close(); c.FillPath(flag);
    }

    static void River(ICanvas c, float w, float h)
    {
        // The sky band ends at 0.55h, which is where the hill path begins.
        Gradient(c, w, h, "#7FD3EA", "#C9EEF7", 0, h * 0.55f);
        Sun(c, w * 0.12f, h * 0.20f, h * 0.08f);
        Cloud(c, w * 0.55f, h * 0.10f, h * 0.18f);
        Cloud(c, w * 0.80f, h * 0.22f, h * 0.13f);
        c.FillColor = C("#4B9F4A"); // hills (back)
        // The hill runs from 0.55h at the left to 0.45h at the right edge. It closes along the
        // bottom, covering everything below the sky gradient.
        var hill = new PathF(); hill.MoveTo(0, h * 0.55f);
        hill.CurveTo(w * 0.25f, h * 0.32f, w * 0.5f, h * 0.60f, w * 0.75f, h * 0.38f);
        hill.CurveTo(w * 0.88f, h * 0.30f, w, h * 0.45f, w, h * 0.45f);
        hill.LineTo(w, h); hill.LineTo(0, h); hill.Close(); c.FillPath(hill);
        // trees on the hills
        foreach (var t in new[] { (0.08f, 0.5f, 1f), (0.16f, 0.46f, 0.8f), (0.86f, 0.42f, 1.1f), (0.94f, 0.47f, 0.8f) })
        {
            // Each tuple holds x fraction, y fraction and scale. The trunk is 6·scale px wide,
            // centred on x, and 0.1h·scale tall downward from the crown centre.
            c.FillColor = C("#6B4226");
            c.FillRectangle(w * t.Item1 - 3 * t.Item3, h * t.Item2, 6 * t.Item3, h * 0.1f * t.Item3);
            c.FillColor = C("#237841");
            // The crown is drawn after the trunk, so it hides the trunk's top.
            c.FillCircle(w * t.Item1, h * t.Item2, h * 0.08f * t.Item3);
        }
        // smooth flowing river
        c.FillColor = C("#2B7BD6");
        // The water surface runs from 0.74h on the left to 0.70h on the right, drawn over the
        // lower hill.
        var riv = new PathF(); riv.MoveTo(0, h * 0.74f);
        riv.CurveTo(w * 0.3f, h * 0.68f, w * 0.6f, h * 0.80f, w, h * 0.70f);
        riv.LineTo(w, h); riv.LineTo(0, h); riv.Close(); c.FillPath(riv);
        c.StrokeColor = Colors.White.WithAlpha(0.6f); c.StrokeSize = 2;
        c.StrokeLineCap = LineCap.Round;
        // Six ripples step 0.15w apart from 0.10w to 0.85w. Their height alternates between 0.86h
        // and 0.91h with i % 2.
        for (int i = 0; i < 6; i++)
        {
            float x = w * (0.10f + i * 0.15f), y = h * (0.86f + (i % 2) * 0.05f);
            c.DrawArc(x, y, 18, 8, 0, 180, false, false);
        }
        // fish in the river
        c.FillColor = C("#FE8A18");
        // The fish body is 18 × 9 px from its top-left corner.
        c.FillEllipse(w * 0.70f, h * 0.88f, 18, 9);
        // The tail's point starts at x+17 at half the body height (4.5 px) and widens to the full
        // 9 px at x+24.
        var tail = new PathF(); tail.MoveTo(w * 0.70f + 17, h * 0.88f + 4.5f);
        tail.LineTo(w * 0.70f + 24, h * 0.88f); tail.LineTo(w * 0.70f + 24, h * 0.88f + 9); tail.Close();
        c.FillPath(tail);
        // Prim on the river bank with a recycling bin and a plastic bottle
        float bx = w * 0.45f, by = h * 0.72f;
        // The mascot is 85% of the standard height. Every hand lookup below reuses the same anchor
        // and height.
        Mascot.Draw(c, bx, by, Mh(h) * 0.85f, 0.5f, 2.3f, MascotGear.None, false);
        // The bin hangs from the left hand. It is 22 px wide, centred on the hand's x, with its
        // top at the hand's y.
        PointF lhand = Mascot.ToScene(bx, by, Mh(h) * 0.85f, Mascot.HandAt(-1, 0.5f));
        c.FillColor = C("#237841"); c.FillRoundedRectangle(lhand.X - 11, lhand.Y, 22, 24, 6);
        c.FontColor = Colors.White; c.FontSize = 13;
        // The recycling glyph is centred as text in a 22 × 20 box inside the bin, using the font
        // colour and size set just above.
        c.DrawString("♻", lhand.X - 11, lhand.Y + 2, 22, 20,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        PointF rhand = Mascot.ToScene(bx, by, Mh(h) * 0.85f, Mascot.HandAt(1, 2.3f));
        c.FillColor = C("#9ED8F0").WithAlpha(0.9f);
        // The bottle rises above the right hand, with its body from 18 to 2 px above it and a 5 ×
        // 4 cap from 22 to 18 px above.
        c.FillRoundedRectangle(rhand.X - 4, rhand.Y - 18, 8, 16, 3);
        c.FillColor = C("#1F6FD1"); c.FillRectangle(rhand.X - 2.5f, rhand.Y - 22, 5, 4);
    }

    static void Farm(ICanvas c, float w, float h)
    {
        // The sky covers the top half; the field rectangle from 0.5h fills the rest.
        Gradient(c, w, h, "#86D2F0", "#D8F2FA", 0, h * 0.5f);
        Sun(c, w * 0.88f, h * 0.18f, h * 0.09f);
        Cloud(c, w * 0.2f, h * 0.1f, h * 0.15f);
        // barn
        c.FillColor = C("#C91A09"); c.FillRectangle(w * 0.04f, h * 0.24f, w * 0.15f, h * 0.28f);
        // The roof's eaves stick out 0.02w past each side of the barn body (0.04w..0.19w), with
        // the apex centred at 0.115w.
        var roof = new PathF(); roof.MoveTo(w * 0.02f, h * 0.26f); roof.LineTo(w * 0.115f, h * 0.10f);
        roof.LineTo(w * 0.21f, h * 0.26f); roof.Close();
        c.FillColor = C("#8A1206"); c.FillPath(roof);
        c.FillColor = Colors.White; c.FillRectangle(w * 0.09f, h * 0.34f, w * 0.05f, h * 0.18f);
        // field (ground + rows of tomatoes)
        c.FillColor = C("#C8A165"); c.FillRectangle(0, h * 0.5f, w, h * 0.5f);
        // Plant rows sit at 0.58h, 0.72h and 0.86h, each with a darker furrow stripe 0.05h below
        // it.
        for (int row = 0; row < 3; row++)
        {
            float y = h * (0.58f + row * 0.14f);
            c.FillColor = C("#8C6A3C"); c.FillRectangle(0, y + h * 0.05f, w, h * 0.03f);
            // Each row starts 14 px further right than the row above to stagger the plants.
            // Spacing is 0.09w.
            for (float x = w * 0.05f + row * 14; x < w; x += w * 0.09f)
            {
                // A plant within 0.09w of the centre is skipped in the top two rows. With w = 400,
                // row 0 has plants at 20, 56, …, so only the one at x = 200 is dropped, while 164
                // and 236 stay.
                if (MathF.Abs(x - w * 0.5f) < w * 0.09f && row < 2) continue; // room for Prim
                // The leaf disc is drawn first, then two small fruits overlap it.
                c.FillColor = C("#2E8B3E"); c.FillCircle(x, y, h * 0.045f);
                c.FillColor = C("#E03A1E");
                c.FillCircle(x - h * 0.015f, y + h * 0.01f, h * 0.015f);
                c.FillCircle(x + h * 0.02f, y - h * 0.01f, h * 0.013f);
            }
        }
        // Prim with straw hat and a watering can
        float mx = w * 0.50f, my = h * 0.86f;
        // The mascot's feet are at 0.86h, the third row's height. That row is drawn earlier, so
        // its plants stay behind him.
        Mascot.Draw(c, mx, my, Mh(h), 0.6f, 1.6f, MascotGear.StrawHat, false);
        PointF sh = Mascot.ToScene(mx, my, Mh(h), Mascot.HandAt(1, 1.6f));
        // The can body is 20 × 15 px, starting 2 px left of the hand. The spout runs 12 px out and
        // up from its right side.
        c.FillColor = C("#36AEBF"); c.FillRoundedRectangle(sh.X - 2f, sh.Y - 9, 20, 15, 3); // can body
        c.StrokeColor = C("#36AEBF"); c.StrokeSize = 3;
        c.DrawLine(sh.X + 16, sh.Y - 4, sh.X + 28, sh.Y - 12);                              // spout
        c.FillColor = C("#5BC0EB");                                                          // water drops
        // Five drops step 3 px right and 7 px down from the spout tip.
        for (int i = 0; i < 5; i++)
            c.FillEllipse(sh.X + 28 + i * 3, sh.Y - 8 + i * 7, 3, 5);
    }

    static void Ocean(ICanvas c, float w, float h)
    {
        // The gradient covers the full height.
        Gradient(c, w, h, "#3FB6E0", "#0A3A82"); // from surface to deep sea
        // All beams share one very faint white (alpha 0.08), so overlaps barely show.
        c.FillColor = Colors.White.WithAlpha(0.08f);
        for (int i = 0; i < 4; i++) // sunbeams
        {
            var beam = new PathF();
            // Beam tops start at 0.15w, 0.37w, 0.59w and 0.81w. Each is 0.06w wide at the top and
            // 0.12w at the bottom, slanting right as it descends.
            float bx = w * (0.15f + i * 0.22f);
            beam.MoveTo(bx, 0); beam.LineTo(bx + w * 0.06f, 0);
            beam.LineTo(bx + w * 0.16f, h); beam.LineTo(bx + w * 0.04f, h); beam.Close();
            c.FillPath(beam);
        }
        // boat on the surface
        c.FillColor = Colors.White;
        // The hull is a trapezoid from 0.02h to 0.09h, wider on top (0.66w–0.86w) than below
        // (0.69w–0.83w).
        var boat = new PathF();
        boat.MoveTo(w * 0.66f, h * 0.02f); boat.LineTo(w * 0.86f, h * 0.02f);
        boat.LineTo(w * 0.83f, h * 0.09f); boat.LineTo(w * 0.69f, h * 0.09f); boat.Close();
        c.FillPath(boat);
        // The sea-floor ellipse is wider than the canvas and reaches 1.16h. The clip trims it to a
        // curved mound.
        c.FillColor = C("#E9D7A6"); c.FillEllipse(-w * 0.1f, h * 0.86f, w * 1.2f, h * 0.30f);
        // coral
        void Coral(float x, float size, string col)
        {
            // This local function captures c and h. Stroke width is 22% of size, and the round
            // caps soften the branch ends.
            c.StrokeColor = C(col); c.StrokeSize = size * 0.22f; c.StrokeLineCap = LineCap.Round;
            // Every coral grows up from the same base line at 0.92h on the sand.
            float base_ = h * 0.92f;
            c.DrawLine(x, base_, x, base_ - size);
            // The two branches leave the stem at 50% and 60% of its height and lean left and
            // right.
            c.DrawLine(x, base_ - size * 0.5f, x - size * 0.4f, base_ - size * 0.9f);
            c.DrawLine(x, base_ - size * 0.6f, x + size * 0.45f, base_ - size * 1.05f);
        }
        // Sizes are fractions of h, so the coral scales with the view height.
        Coral(w * 0.08f, h * 0.24f, "#D0368F");
        Coral(w * 0.20f, h * 0.18f, "#FE8A18");
        Coral(w * 0.78f, h * 0.22f, "#F4F4F4");
        Coral(w * 0.90f, h * 0.26f, "#D0368F");
        Coral(w * 0.68f, h * 0.15f, "#C91A09");
        // friendly fish
        void Fish(float x, float y, float s, string col)
        {
            // Fish dimensions are fixed pixels times s. The body is 20 × 11, and the tail starts
            // at x+19 at half the body height.
            c.FillColor = C(col); c.FillEllipse(x, y, 20 * s, 11 * s);
            var tail = new PathF(); tail.MoveTo(x + 19 * s, y + 5.5f * s); tail.LineTo(x + 27 * s, y);
            tail.LineTo(x + 27 * s, y + 11 * s); tail.Close(); c.FillPath(tail);
            // The white eye is drawn first, then a pupil of half its radius on the same centre.
            c.FillColor = Colors.White; c.FillCircle(x + 5 * s, y + 4 * s, 2 * s);
            c.FillColor = C("#0D1B2A"); c.FillCircle(x + 5 * s, y + 4 * s, 1 * s);
        }
        Fish(w * 0.72f, h * 0.35f, 1.2f, "#FFB020");
        Fish(w * 0.8f, h * 0.45f, 0.9f, "#FE8A18");
        Fish(w * 0.12f, h * 0.32f, 1.0f, "#F2CD37");
        // bubbles
        c.StrokeColor = Colors.White.WithAlpha(0.7f); c.StrokeSize = 1.2f;
        // Each tuple holds x fraction, y fraction and radius in px. The bubbles are stroked
        // outlines, not fills.
        foreach (var b in new[] { (0.52f, 0.12f, 4f), (0.55f, 0.06f, 3f), (0.50f, 0.20f, 5f), (0.30f, 0.50f, 3f) })
            c.DrawCircle(w * b.Item1, h * b.Item2, b.Item3);
        // Prim diving with snorkel mask
        Mascot.Draw(c, w * 0.42f, h * 0.84f, Mh(h) * 0.9f, 2f, 2.2f, MascotGear.Mask, false, -8);
    }

    static void City(ICanvas c, float w, float h)
    {
        // The sky ends at 0.62h, the base line shared by every building.
        Gradient(c, w, h, "#F7B267", "#FBE3C0", 0, h * 0.62f);
        // skyline
        var rnd = new Random(3);
        // x is the left edge of the next building. The loop runs while that edge is inside the
        // canvas, so the last building can overrun and be clipped.
        float x = 0;
        // Colours cycle through these six by building index.
        string[] bodies = { "#36AEBF", "#5B6C80", "#2F4E7A", "#7A8899", "#36AEBF", "#4A5D78" };
        int bi = 0;
        while (x < w)
        {
            // Widths range 0.09w to 0.15w and heights 0.28h to 0.58h, all rising from 0.62h.
            float bw = w * (0.09f + (float)rnd.NextDouble() * 0.06f);
            float bh = h * (0.28f + (float)rnd.NextDouble() * 0.30f);
            c.FillColor = C(bodies[bi % bodies.Length]);
            c.FillRectangle(x, h * 0.62f - bh, bw, bh);
            // Window rows start 6 px below the roof, step 10 px and stop above 0.58h. Columns step
            // 9 px with a 5 px left margin.
            for (float wy = h * 0.62f - bh + 6; wy < h * 0.58f; wy += 10)
                for (float wx = x + 5; wx < x + bw - 6; wx += 9)
                {
                    // About one window in three is lit. These draws use the same generator as the
                    // building sizes, so changing the window grid also changes later buildings.
                    c.FillColor = rnd.Next(3) == 0 ? C("#FFE98A") : Colors.White.WithAlpha(0.35f);
                    c.FillRectangle(wx, wy, 4, 5);
                }
            // A 3 px gap separates neighbouring buildings.
            x += bw + 3; bi++;
        }
        c.FillColor = C("#A0A5A9"); c.FillRectangle(0, h * 0.62f, w, h * 0.06f); // far sidewalk
        // road
        c.FillColor = C("#2E3338"); c.FillRectangle(0, h * 0.68f, w, h * 0.32f);
        c.FillColor = Colors.White;
        // Six crossing stripes start at 0.62w, each 0.02w wide, with 0.035w between starts.
        for (int i = 0; i < 6; i++) c.FillRectangle(w * 0.62f + i * w * 0.035f, h * 0.70f, w * 0.02f, h * 0.28f);
        c.FillColor = C("#F2CD37");
        // Centre dashes start only while fx < 0.6w, so they end around the crossing's start at
        // 0.62w.
        for (float fx = 0; fx < w * 0.6f; fx += w * 0.08f) c.FillRectangle(fx, h * 0.84f, w * 0.04f, h * 0.012f);
        // traffic light on a pole
        c.FillColor = C("#3A3F44"); c.FillRectangle(w * 0.90f, h * 0.30f, 4, h * 0.34f);
        // The housing is 22 px wide, starting 9 px left of the pole. The lamps are centred 2 px
        // right of the pole's edge and 0.05h apart.
        c.FillColor = C("#1E2226"); c.FillRoundedRectangle(w * 0.90f - 9, h * 0.16f, 22, h * 0.18f, 4);
        // Only the top lamp uses a bright colour; the lower two use dark tones.
        c.FillColor = C("#C91A09"); c.FillCircle(w * 0.90f + 2, h * 0.20f, 4);
        c.FillColor = C("#55491A"); c.FillCircle(w * 0.90f + 2, h * 0.25f, 4);
        c.FillColor = C("#1D4A28"); c.FillCircle(w * 0.90f + 2, h * 0.30f, 4);
        // Prim holds up a stop sign
        float mx = w * 0.40f, my = h * 0.93f;
        Mascot.Draw(c, mx, my, Mh(h), 0.6f, 2.5f, MascotGear.Cap, false);
        PointF rh = Mascot.ToScene(mx, my, Mh(h), Mascot.HandAt(1, 2.5f));
        c.StrokeColor = C("#A0A5A9"); c.StrokeSize = 2.5f;
        // The stick rises 0.12h from the hand point.
        c.DrawLine(rh.X, rh.Y, rh.X, rh.Y - h * 0.12f);
        // With radius br = 0.08h, the disc's centre sits 0.6br above the stick top, so the stick
        // ends inside the disc.
        float br = h * 0.08f;
        c.FillColor = C("#C91A09"); c.FillCircle(rh.X, rh.Y - h * 0.12f - br * 0.6f, br);
        c.StrokeColor = Colors.White; c.StrokeSize = 2;
        // A white ring at 82% of the radius.
        c.DrawCircle(rh.X, rh.Y - h * 0.12f - br * 0.6f, br * 0.82f);
        // The bar is 1.1br wide and 4 px tall, centred on the disc.
        c.FillColor = Colors.White; c.FillRectangle(rh.X - br * 0.55f, rh.Y - h * 0.12f - br * 0.6f - 2, br * 1.1f, 4);
    }

    static void Energy(ICanvas c, float w, float h)
    {
        // The sky ends at 0.7h. The hill ellipse below starts at 0.62h and runs past the edges and
        // bottom, where it is clipped.
        Gradient(c, w, h, "#5EC8F2", "#D4F1FB", 0, h * 0.7f);
        Sun(c, w * 0.12f, h * 0.20f, h * 0.1f);
        Cloud(c, w * 0.42f, h * 0.08f, h * 0.14f);
        // hills
        c.FillColor = C("#5DB04F"); c.FillEllipse(-w * 0.2f, h * 0.62f, w * 1.4f, h * 0.7f);
        // wind turbines (tower + blades)
        foreach (var t in new[] { (0.72f, 1.0f, 20f), (0.88f, 0.75f, 70f) })
        {
            // Each tuple holds x fraction, scale and starting blade angle in degrees.
            float cx = w * t.Item1, scale = t.Item2;
            // The hub height depends on scale: scale 1 puts it at 0.14h and scale 0.75 at 0.26h,
            // so the smaller turbine stands lower.
            float top = h * (0.62f - 0.48f * scale);
            c.FillColor = Colors.White;
            // The tower is 5·scale px wide, reaching from the hub to 4 px below 0.62h so its foot
            // sinks into the hill.
            c.FillRectangle(cx - 2.5f * scale, top, 5 * scale, h * 0.62f - top + 4);
            // Moves the origin to the hub and turns it by the starting angle.
            c.SaveState(); c.Translate(cx, top); c.Rotate(t.Item3);
            for (int i = 0; i < 3; i++)
            {
                // Rotations add up inside the saved state, so the blades land at start+120°, +240°
                // and +360°, which is 120° apart.
                c.Rotate(120);
                c.FillColor = Colors.White;
                // Each blade extends from the hub along −y and is 0.2h·scale long.
                c.FillRoundedRectangle(-3 * scale, -h * 0.2f * scale, 6 * scale, h * 0.2f * scale, 3);
            }
            // The hub disc is drawn last, covering the blade roots.
            c.FillColor = C("#C9CED3"); c.FillCircle(0, 0, 4 * scale);
            // Removes the translate and all four rotations together.
            c.RestoreState();
        }
        // solar panels
        for (int i = 0; i < 2; i++)
        {
            // The two panels start at 0.08w and 0.22w, with their tops at 0.74h.
            float x = w * (0.08f + i * 0.14f), y = h * 0.74f;
            // A 3 px leg under each panel.
            c.FillColor = C("#6C6E68"); c.FillRectangle(x + w * 0.05f, y + h * 0.06f, 3, h * 0.06f);
            c.FillColor = C("#1F4E9E");
            // The panel is a trapezoid: 0.11w wide at its lower edge and 0.07w at its top (x+0.02w
            // to x+0.09w), giving a tilted look.
            var p = new PathF(); p.MoveTo(x, y + h * 0.08f); p.LineTo(x + w * 0.11f, y + h * 0.08f);
            p.LineTo(x + w * 0.09f, y); p.LineTo(x + w * 0.02f, y); p.Close(); c.FillPath(p);
            c.StrokeColor = C("#7FB0F0"); c.StrokeSize = 0.8f;
            // The divider at x+0.055w is the midpoint of both the top and bottom edges.
            c.DrawLine(x + w * 0.055f, y, x + w * 0.055f, y + h * 0.08f);
        }
        // Prim holds up a light bulb
        float mx = w * 0.48f, my = h * 0.92f;
        Mascot.Draw(c, mx, my, Mh(h), 0.6f, 2.7f, MascotGear.HardHat, true);
        PointF rh = Mascot.ToScene(mx, my, Mh(h), Mascot.HandAt(1, 2.7f));
        // With br = 0.06h, the bulb is centred 1.4br above the hand and its glow has radius 2br.
        float br = h * 0.06f;
        c.FillColor = C("#FFE98A").WithAlpha(0.35f); c.FillCircle(rh.X, rh.Y - br * 1.4f, br * 2);
        c.FillColor = C("#FFE066"); c.FillCircle(rh.X, rh.Y - br * 1.4f, br);
        // The screw base runs from 0.6br above the hand down to the hand, 0.9br wide.
        c.FillColor = C("#A0A5A9"); c.FillRoundedRectangle(rh.X - br * 0.45f, rh.Y - br * 0.6f, br * 0.9f, br * 0.6f, 1);
    }

    static void Body(ICanvas c, float w, float h)
    {
        // The origin moves to the cell centre and is tilted by tiltDeg, so both ellipses (28s ×
        // 18s outer, 14s × 8s inner) are centred on it.
        void Cell(float x, float y, float s, float tiltDeg)
        {
            // Saving per cell keeps one cell's tilt from adding to the next.
            c.SaveState(); c.Translate(x, y); c.Rotate(tiltDeg);
            c.FillColor = C("#E0252F"); c.FillEllipse(-14 * s, -9 * s, 28 * s, 18 * s);
            c.FillColor = C("#A3141C"); c.FillEllipse(-7 * s, -4 * s, 14 * s, 8 * s);
            c.RestoreState();
        }
        Gradient(c, w, h, "#7A1240", "#C9346E");
        c.FillColor = C("#F28AB2"); // blood vessel going through
        // The upper vessel band covers the top edge and the right side down to 0.12h, then curves
        // back to 0.16h at the left.
        var vein = new PathF(); vein.MoveTo(0, 0); vein.LineTo(w, 0); vein.LineTo(w, h * 0.12f);
        vein.CurveTo(w * 0.6f, h * 0.2f, w * 0.4f, h * 0.06f, 0, h * 0.16f); vein.Close(); c.FillPath(vein);
        // The lower band mirrors it, running from the bottom edge up to 0.86h on the right and
        // 0.85h on the left.
        var vein2 = new PathF(); vein2.MoveTo(0, h); vein2.LineTo(w, h); vein2.LineTo(w, h * 0.86f);
        vein2.CurveTo(w * 0.6f, h * 0.8f, w * 0.35f, h * 0.94f, 0, h * 0.85f); vein2.Close(); c.FillPath(vein2);
        // Each call takes x and y fractions, a size scale and a tilt in degrees.
        Cell(w * 0.12f, h * 0.35f, 1.3f, 20);
        Cell(w * 0.22f, h * 0.68f, 1.0f, -15);
        Cell(w * 0.70f, h * 0.30f, 1.2f, 40);
        Cell(w * 0.85f, h * 0.62f, 1.4f, -10);
        Cell(w * 0.62f, h * 0.72f, 0.9f, 60);
        Cell(w * 0.92f, h * 0.36f, 0.8f, 0);
        // white blood cell
        c.FillColor = Colors.White.WithAlpha(0.9f); c.FillCircle(w * 0.08f, h * 0.62f, h * 0.07f);
        // A small violet nucleus centred in the white cell.
        c.FillColor = C("#D8C2F0"); c.FillCircle(w * 0.08f, h * 0.62f, h * 0.03f);
        // ECG line
        c.StrokeColor = Colors.White.WithAlpha(0.8f); c.StrokeSize = 2; c.StrokeLineJoin = LineJoin.Round;
        var ecg = new PathF();
        // The trace starts at (0.62w, 0.16h), the left end of the upper band's lower edge.
        float ex = w * 0.62f, ey = h * 0.16f;
        // Pixel offsets: 20 px flat, a peak 12 px up, a dip 10 px down, back to the base line,
        // then flat to 60 px.
        ecg.MoveTo(ex, ey); ecg.LineTo(ex + 20, ey); ecg.LineTo(ex + 26, ey - 12);
        ecg.LineTo(ex + 33, ey + 10); ecg.LineTo(ex + 39, ey); ecg.LineTo(ex + 60, ey);
        // DrawPath strokes the open path; it is not closed or filled.
        c.DrawPath(ecg);
        // Prim with a head mirror holding a pill
        float mx = w * 0.42f, my = h * 0.86f;
        Mascot.Draw(c, mx, my, Mh(h) * 0.85f, 0.6f, 1.9f, MascotGear.HeadMirror, false);
        PointF rh = Mascot.ToScene(mx, my, Mh(h) * 0.85f, Mascot.HandAt(1, 1.9f));
        // The pill's centre is 8 px right of and 6 px above the hand, tilted −30°.
        c.SaveState(); c.Translate(rh.X + 8, rh.Y - 6); c.Rotate(-30);
        // The halves span −12..0 and −1..11 with 5 px corners and overlap by 1 px. The white half
        // drawn second covers the join.
        c.FillColor = C("#C91A09"); c.FillRoundedRectangle(-12, -5, 12, 10, 5);
        c.FillColor = Colors.White; c.FillRoundedRectangle(-1, -5, 12, 10, 5);
        c.RestoreState();
    }

    static void History(ICanvas c, float w, float h)
    {
        Gradient(c, w, h, "#F4A95A", "#FDE3AE", 0, h * 0.7f);
        Sun(c, w * 0.86f, h * 0.20f, h * 0.09f);
        // pyramid silhouettes
        foreach (var t in new[] { (0.62f, 0.34f, 0.42f), (0.86f, 0.24f, 0.30f), (0.12f, 0.20f, 0.24f) })
        {
            // Each tuple holds x fraction, base-width fraction and height fraction. gy = 0.72h is
            // the ground line and hw is half the base width.
            float cx = w * t.Item1, gy = h * 0.72f, hw = w * t.Item2 / 2, ph = h * t.Item3;
            // The lit face runs from the left base corner to the apex, then down to a base point
            // hw/4 right of centre.
            var p = new PathF(); p.MoveTo(cx - hw, gy); p.LineTo(cx, gy - ph); p.LineTo(cx + hw * 0.25f, gy);
            p.Close(); c.FillColor = C("#E3B25C"); c.FillPath(p);
            // The shaded face runs from that same base point up to the shared apex and down to the
            // right corner.
            var sh = new PathF(); sh.MoveTo(cx + hw * 0.25f, gy); sh.LineTo(cx, gy - ph); sh.LineTo(cx + hw, gy);
            sh.Close(); c.FillColor = C("#B98532"); c.FillPath(sh);
            c.StrokeColor = C("#C99A45").WithAlpha(0.6f); c.StrokeSize = 1;
            // Five course lines split the height into sixths.
            for (int l = 1; l < 6; l++)
            {
                // The bracket equals ph, so ly is ph·l/6 below the apex, and f is the share of the
                // half width at that depth.
                float ly = gy - ph + (gy - (gy - ph)) * l / 6f, f = l / 6f;
                // Each line stops on the edge between the two faces. For l = 3, it spans cx−0.5hw
                // to cx+0.125hw, which is where the lit face's right edge lies at half height.
                c.DrawLine(cx - hw * f, ly, cx + hw * f * 0.25f, ly);
            }
        }
        // palm near Prim
        c.StrokeColor = C("#7A5230"); c.StrokeSize = 4; c.StrokeLineCap = LineCap.Round;
        // The palm's foot is at 0.30w on the 0.72h ground line.
        float tx = w * 0.30f, ty = h * 0.72f;
        // The trunk bends through a control point 4 px left and ends at the crown, 0.36h up and 4
        // px right.
        var tr = new PathF(); tr.MoveTo(tx, ty); tr.QuadTo(tx - 4, ty - h * 0.20f, tx + 4, ty - h * 0.36f);
        c.DrawPath(tr);
        c.StrokeColor = C("#2E8B3A"); c.StrokeSize = 3.5f;
        // Frond angles are in degrees. Because y grows downward, negative angles point up: −150
        // up-left, −30 up-right, while 10 droops slightly right.
        foreach (var a in new[] { -150f, -110f, -70f, -30f, 10f })
        {
            float rad = a * MathF.PI / 180f;
            // Every frond starts at the trunk's end point.
            float fx = tx + 4, fy = ty - h * 0.36f;
            var fr = new PathF(); fr.MoveTo(fx, fy);
            // The control point lies 0.10h out and 6 px higher, and the end point 0.17h out and 6
            // px lower. Each frond arches, then droops.
            fr.QuadTo(fx + MathF.Cos(rad) * h * 0.10f, fy + MathF.Sin(rad) * h * 0.10f - 6, fx + MathF.Cos(rad) * h * 0.17f, fy + MathF.Sin(rad) * h * 0.17f + 6);
            c.DrawPath(fr);
        }
        // sand strip
        c.FillColor = C("#E8C27A");
        // The sand begins at 0.72h on the left and is drawn after the trunk and pyramids, over
        // their bases.
        var sand = new PathF(); sand.MoveTo(0, h * 0.72f);
        sand.CurveTo(w * 0.3f, h * 0.68f, w * 0.6f, h * 0.76f, w, h * 0.70f);
        sand.LineTo(w, h); sand.LineTo(0, h); sand.Close(); c.FillPath(sand);
        c.FillColor = C("#D4A85C");
        c.FillEllipse(w * 0.55f, h * 0.90f, w * 0.30f, h * 0.06f);
        // dig box next to Prim
        float bx = w * 0.72f, by = h * 0.76f;
        // The box is 0.10w × 0.18h with its top at 0.76h. The brown marks below are drawn relative
        // to its corner.
        c.FillColor = C("#C9B89A"); c.FillRoundedRectangle(bx, by, w * 0.10f, h * 0.18f, 3);
        c.StrokeColor = C("#6B4226"); c.StrokeSize = 1.4f;
        c.DrawCircle(bx + w * 0.03f, by + h * 0.04f, 2.5f);
        c.DrawLine(bx + w * 0.065f, by + h * 0.02f, bx + w * 0.065f, by + h * 0.07f);
        c.DrawLine(bx + w * 0.02f, by + h * 0.11f, bx + w * 0.08f, by + h * 0.11f);
        c.DrawArc(bx + w * 0.03f, by + h * 0.12f, 8, 6, 0, 180, false, false);
        // Prim holds up a torch
        float mx = w * 0.46f, my = h * 0.94f;
        // The mascot stands at (0.46w, 0.94h) at full standard height. The hand lookup below
        // reuses this anchor and height.
        Mascot.Draw(c, mx, my, Mh(h), 0.6f, 2.6f, MascotGear.PithHelmet, true);
        PointF rh = Mascot.ToScene(mx, my, Mh(h), Mascot.HandAt(1, 2.6f));
        c.StrokeColor = C("#6B4226"); c.StrokeSize = 3f;
        // The handle runs from 6 px below the hand to 0.12h above it, leaning 3 px right.
        c.DrawLine(rh.X, rh.Y + 6, rh.X + 3, rh.Y - h * 0.12f);
        // The glow is centred 0.15h above the hand. The 10 × 14 flame starts at 0.19h above, with
        // a 5 × 8 inner flame inside it.
        c.FillColor = C("#FFB020").WithAlpha(0.35f); c.FillCircle(rh.X + 3, rh.Y - h * 0.15f, h * 0.07f);
        c.FillColor = C("#FE8A18"); c.FillEllipse(rh.X - 2, rh.Y - h * 0.19f, 10, 14);
        c.FillColor = C("#FFD54A"); c.FillEllipse(rh.X + 0.5f, rh.Y - h * 0.17f, 5, 8);
    }

    static void Rescue(ICanvas c, float w, float h)
    {
        // The sky ends at 0.75h, the ruin's base line.
        Gradient(c, w, h, "#4A5A78", "#A9B6C9", 0, h * 0.75f);
        // ruined building on the right
        c.FillColor = C("#6C6E68");
        var ruin = new PathF();
        // The ruin's base spans 0.62w to 0.94w at 0.75h, with a jagged top between 0.18h and
        // 0.34h.
        ruin.MoveTo(w * 0.62f, h * 0.75f); ruin.LineTo(w * 0.62f, h * 0.22f);
        ruin.LineTo(w * 0.74f, h * 0.30f); ruin.LineTo(w * 0.80f, h * 0.18f);
        ruin.LineTo(w * 0.90f, h * 0.34f); ruin.LineTo(w * 0.94f, h * 0.75f); ruin.Close();
        c.FillPath(ruin);
        c.FillColor = C("#2E3A48");
        // A 3 × 3 grid of dark openings, 0.09w apart from 0.65w and 0.11h apart from 0.38h.
        for (int r = 0; r < 3; r++) for (int cl = 0; cl < 3; cl++)
                c.FillRectangle(w * (0.65f + cl * 0.09f), h * (0.38f + r * 0.11f), w * 0.04f, h * 0.06f);
        // dust specks
        var rnd = new Random(3);
        // The seeded generator above makes the 25 specks identical on each draw. They fall between
        // 0.2h and 0.7h, with radius 1–4 px and alpha 0.15–0.35.
        for (int i = 0; i < 25; i++)
        {
            c.FillColor = Colors.White.WithAlpha(0.15f + (float)rnd.NextDouble() * 0.2f);
            c.FillCircle((float)rnd.NextDouble() * w, h * (0.2f + (float)rnd.NextDouble() * 0.5f), 1 + (float)rnd.NextDouble() * 3);
        }
        // rubble ground + debris
        c.FillColor = C("#8A8C86");
        // The rubble ground runs from 0.8h at the left to 0.74h at the right.
        var ground = new PathF(); ground.MoveTo(0, h * 0.8f); ground.CurveTo(w * 0.3f, h * 0.7f, w * 0.7f, h * 0.84f, w, h * 0.74f);
        ground.LineTo(w, h); ground.LineTo(0, h); ground.Close(); c.FillPath(ground);
        // Each tuple holds x fraction, y fraction, width fraction, rotation in degrees and colour.
        foreach (var t in new[] { (0.12f, 0.74f, 0.16f, -14f, "#A0A5A9"), (0.78f, 0.74f, 0.18f, 18f, "#9C9F99"),
                               (0.30f, 0.86f, 0.1f, 8f, "#B4472E"), (0.86f, 0.90f, 0.08f, -10f, "#B4472E") })
        {
            // Translating before rotating makes each slab turn about its own centre.
            c.SaveState(); c.Translate(w * t.Item1, h * t.Item2); c.Rotate(t.Item4);
            c.FillColor = C(t.Item5);
            // Each slab is centred on the origin, w·frac wide and 0.06h tall.
            c.FillRectangle(-w * t.Item3 / 2, -h * 0.03f, w * t.Item3, h * 0.06f);
            c.RestoreState();
        }
        // Prim with a flashlight
        float rx = w * 0.42f, ry = h * 0.9f;
        // The hand position is computed before the mascot is drawn, lh the light cone can be
        // filled first and appear behind him.
        PointF rh = Mascot.ToScene(rx, ry, Mh(h) * 0.9f, Mascot.HandAt(1, 1.7f));
        // cone of light, drawn behind Prim
        c.FillColor = C("#FFE98A").WithAlpha(0.35f);
        // The cone starts 6 px right of the hand and fans out to 0.98w, spanning from 0.22h above
        // to 0.12h below the hand's height.
        var beam = new PathF();
        beam.MoveTo(rh.X + 6, rh.Y); beam.LineTo(w * 0.98f, rh.Y - h * 0.22f); beam.LineTo(w * 0.98f, rh.Y + h * 0.12f); beam.Close();
        c.FillPath(beam);
        // The height here and the 1.7f match the earlier ToScene call, so the cone already drawn
        // starts at this hand.
        Mascot.Draw(c, rx, ry, Mh(h) * 0.9f, 0.5f, 1.7f, MascotGear.RescueHelmet, false);
        // The flashlight body and lens are drawn after the mascot, lh they show in front of his
        // hand.
        c.FillColor = C("#202830"); c.FillRoundedRectangle(rh.X - 2, rh.Y - 4, 12, 8, 2);
        // The lens strip spans 9 to 11.5 px right of the hand, at the front of the 12 px body
        // facing the cone.
        c.FillColor = C("#FFE98A"); c.FillRectangle(rh.X + 9, rh.Y - 4, 2.5f, 8);
        // first aid kit in his other hand
        PointF lh = Mascot.ToScene(rx, ry, Mh(h) * 0.9f, Mascot.HandAt(-1, 0.5f));
        // The kit hangs from the left hand, 24 × 18 px, centred on its x.
        c.FillColor = Colors.White; c.FillRoundedRectangle(lh.X - 12, lh.Y, 24, 18, 4);
        c.FillColor = C("#C91A09");
        // Both cross bars are centred on (lh.X, lh.Y + 9), the middle of the kit.
        c.FillRectangle(lh.X - 2, lh.Y + 3, 4, 12); c.FillRectangle(lh.X - 6, lh.Y + 7, 12, 4);
    }

    static void Art(ICanvas c, float w, float h)
    {
        // The wall gradient covers the full height.
        Gradient(c, w, h, "#F7D9A8", "#F1C1A0"); // museum wall
        // paint splashes on the wall
        foreach (var f in new[] { (0.08f, 0.2f, 0.07f, "#36AEBF"), (0.2f, 0.55f, 0.05f, "#D0368F"),
                                (0.9f, 0.15f, 0.06f, "#237841"), (0.94f, 0.6f, 0.05f, "#F2CD37") })
        {
            // Each tuple holds x fraction, y fraction, radius as a fraction of h, and colour.
            // Alpha 0.55 lets the wall show through.
            c.FillColor = C(f.Item4).WithAlpha(0.55f);
            c.FillCircle(w * f.Item1, h * f.Item2, h * f.Item3);
            // A droplet 1.2r right and 0.6r down, with radius 0.3r.
            c.FillCircle(w * f.Item1 + h * f.Item3 * 1.2f, h * f.Item2 + h * f.Item3 * 0.6f, h * f.Item3 * 0.3f);
        }
        // wooden floor
        c.FillColor = C("#B07A4A"); c.FillRectangle(0, h * 0.82f, w, h * 0.18f);
        c.StrokeColor = C("#8A5A32"); c.StrokeSize = 1;
        // Board seams start at w·i/6 on the floor's top edge and slant 0.05w left. The i = 0 seam
        // runs off the left edge.
        for (int i = 0; i < 6; i++) c.DrawLine(w * i / 6f, h * 0.82f, w * i / 6f - w * 0.05f, h);
        // easel + canvas
        float ex = w * 0.66f, easelTop = h * 0.12f, easelBase = h * 0.90f;
        // The front legs go from 0.10w either side of ex at 0.90h up to the apex at 0.12h.
        c.StrokeColor = C("#6B4226"); c.StrokeSize = 3; c.StrokeLineCap = LineCap.Round;
        c.DrawLine(ex - w * 0.10f, easelBase, ex, easelTop);
        c.DrawLine(ex + w * 0.10f, easelBase, ex, easelTop);
        // The back leg runs from half height to just right of the base centre.
        c.DrawLine(ex, h * 0.5f, ex + w * 0.02f, easelBase);
        // canvas with a star drawing
        float cw = w * 0.28f, ch = h * 0.4f, cx = ex - cw / 2, cy = h * 0.18f;
        // The canvas is 0.28w × 0.4h, centred on the easel, with its top at 0.18h so it covers the
        // apex.
        c.FillColor = C("#FBF6EC"); c.FillRectangle(cx, cy, cw, ch);
        c.StrokeColor = C("#6B4226"); c.StrokeSize = 2; c.DrawRectangle(cx, cy, cw, ch);
        c.StrokeColor = C("#D0368F"); c.StrokeSize = 2; c.StrokeLineJoin = LineJoin.Round;
        var star = new PathF();
        // The star is centred 30% across and just below the middle, with radius 0.32 of the canvas
        // height.
        float scx = cx + cw * 0.30f, scy = cy + ch * 0.52f, sr = ch * 0.32f;
        for (int i = 0; i < 5; i++)
        {
            // Starting at −90° (the top) and stepping 144° visits five evenly spaced points in
            // every-second order (−90°, 54°, 198°, 342°, 486°), which traces a pentagram.
            float a = -MathF.PI / 2 + i * 4 * MathF.PI / 5f;
            if (i == 0) star.MoveTo(scx + MathF.Cos(a) * sr, scy + MathF.Sin(a) * sr);
            else star.LineTo(scx + MathF.Cos(a) * sr, scy + MathF.Sin(a) * sr);
        }
        // Close joins the fifth point back to the first.
        star.Close(); c.DrawPath(star);
        // The hexagon reuses the stroke size 2 and round joins set for the star.
        c.StrokeColor = C("#E0A030");
        var sun = new PathF();
        // The hexagon is centred 74% across, with radius 0.22 of the canvas height and 60° between
        // vertices.
        float suncx = cx + cw * 0.74f, suncy = cy + ch * 0.50f, srr = ch * 0.22f;
        for (int i = 0; i < 6; i++)
        {
            float a = i * MathF.PI / 3f;
            if (i == 0) sun.MoveTo(suncx + MathF.Cos(a) * srr, suncy + MathF.Sin(a) * srr);
            else sun.LineTo(suncx + MathF.Cos(a) * srr, suncy + MathF.Sin(a) * srr);
        }
        sun.Close(); c.DrawPath(sun);
        // Prim painting with a brush
        float mx = w * 0.30f, my = h * 0.90f;
        // The mascot is drawn at 90% height. Both hand lookups below reuse this anchor and height,
        // with 2.3f for the right hand and 1.2f for the left.
        Mascot.Draw(c, mx, my, Mh(h) * 0.9f, 1.2f, 2.3f, MascotGear.Beret, false);
        PointF rh = Mascot.ToScene(mx, my, Mh(h) * 0.9f, Mascot.HandAt(1, 2.3f));
        c.StrokeColor = C("#6B4226"); c.StrokeSize = 2.5f;
        // The brush runs from 4 px below the hand to 10 px right and 16 px up, with the paint tip
        // at its upper end.
        c.DrawLine(rh.X, rh.Y + 4, rh.X + 10, rh.Y - 16);
        c.FillColor = C("#D0368F"); c.FillEllipse(rh.X + 7, rh.Y - 22, 7, 9);
        // paint palette on his other hand
        PointF po = Mascot.ToScene(mx, my, Mh(h) * 0.9f, Mascot.HandAt(-1, 1.2f));
        // The palette spans from 20 px left of the left hand to 6 px right of it.
        c.FillColor = C("#E7C9A0"); c.FillEllipse(po.X - 20, po.Y - 6, 26, 16);
        // Each tuple holds a pixel offset from the hand and a paint colour.
        foreach (var d in new[] { (-14f, -2f, "#C91A09"), (-8f, -3f, "#36AEBF"), (-3f, 0f, "#F2CD37"), (-11f, 4f, "#237841") })
        { c.FillColor = C(d.Item3); c.FillCircle(po.X + d.Item1, po.Y + d.Item2, 2.5f); }
    }

    static void Bees(ICanvas c, float w, float h)
    {
        // The sky ends at 0.65h, below where the hill starts.
        Gradient(c, w, h, "#8FD3F2", "#D8F1FA", 0, h * 0.65f);
        Sun(c, w * 0.10f, h * 0.17f, h * 0.08f);
        Cloud(c, w * 0.35f, h * 0.08f, h * 0.15f);
        c.FillColor = C("#5DAE4F");
        // The hill runs from 0.62h on the left to 0.58h on the right and closes along the bottom.
        var hill = new PathF(); hill.MoveTo(0, h * 0.62f);
        hill.CurveTo(w * 0.3f, h * 0.55f, w * 0.65f, h * 0.68f, w, h * 0.58f);
        hill.LineTo(w, h); hill.LineTo(0, h); hill.Close(); c.FillPath(hill);
        // tree with the hive hanging from it
        float cx = w * 0.84f;
        // The trunk is 10 px wide, centred at 0.84w, from 0.30h to 0.65h. The two crown circles
        // hide its top.
        c.FillColor = C("#7A5230"); c.FillRectangle(cx - 5, h * 0.30f, 10, h * 0.35f); // trunk
        c.FillColor = C("#237841");
        c.FillCircle(cx, h * 0.25f, h * 0.17f); c.FillCircle(cx - h * 0.15f, h * 0.30f, h * 0.11f);
        // hive body
        float hx = cx - h * 0.12f, hy = h * 0.36f;
        c.StrokeColor = C("#7A5230"); c.StrokeSize = 2;
        // The hanging cord runs from 0.36h to 0.42h, just above the hive's top band at 0.43h.
        c.DrawLine(hx, hy, hx, hy + h * 0.06f);
        float hcx = cx - h * 0.12f, hcy = h * 0.5f;
        for (int i = 0; i < 4; i++)
        {
            // The half width is 0.08h, widened to 0.11h for the middle two bands, which gives the
            // hive its bulge.
            float hw = h * (0.08f + (i == 1 || i == 2 ? 0.03f : 0f));
            // Bands start 0.045h apart but are 0.055h tall, so each overlaps the one above.
            float ly = hcy - h * 0.07f + i * h * 0.045f;
            c.FillColor = C(i % 2 == 0 ? "#E9B949" : "#D9A53A");
            c.FillEllipse(hcx - hw, ly, hw * 2, h * 0.055f);
        }
        // The dark entrance is a 3 px circle at 0.54h, on the hive's centre line.
        c.FillColor = C("#4A3214"); c.FillCircle(hcx, hcy + h * 0.04f, 3);
        // flowers
        foreach (var t in new[] { (0.08f, 0.8f, "#F2CD37", 1f), (0.2f, 0.9f, "#C91A09", 0.8f),
                                (0.62f, 0.86f, "#F2CD37", 1.1f), (0.72f, 0.74f, "#D0368F", 0.8f),
                                (0.92f, 0.88f, "#F2CD37", 0.9f) })
        {
            // Each tuple holds x fraction, y fraction, colour and scale. s = 5·scale is the radius
            // of the petal ring.
            float fx = w * t.Item1, fy = h * t.Item2, s = 5 * t.Item4;
            // The stem hangs 16·scale px below the flower centre.
            c.StrokeColor = C("#237841"); c.StrokeSize = 2; c.DrawLine(fx, fy, fx, fy + 16 * t.Item4);
            c.FillColor = C(t.Item3);
            // Five petals sit 72° apart. Each has radius 0.8s, so neighbouring petals overlap.
            for (int p = 0; p < 5; p++)
            {
                float a = p * MathF.Tau / 5f;
                c.FillCircle(fx + MathF.Cos(a) * s, fy + MathF.Sin(a) * s, s * 0.8f);
            }
            c.FillColor = C("#6B4226"); c.FillCircle(fx, fy, s * 0.6f);
        }
        // bees around the hive
        foreach (var p in new[] { (0.62f, 0.30f), (0.70f, 0.42f), (0.55f, 0.48f) })
        {
            // Bees use fixed pixels around (x, y): a 6 × 6 wing above a 12 × 7 body, with two dark
            // stripes.
            float x = w * p.Item1, y = h * p.Item2;
            c.FillColor = Colors.White.WithAlpha(0.8f);
            c.FillEllipse(x - 3, y - 7, 6, 6);
            c.FillColor = C("#F2CD37"); c.FillEllipse(x - 6, y - 3, 12, 7);
            c.FillColor = C("#1B2A34"); c.FillRectangle(x - 1.5f, y - 3, 2, 7); c.FillRectangle(x + 2.5f, y - 2.5f, 1.6f, 6);
        }
        // Prim with antennae and wings, on the lawn near the hive
        float mx = w * 0.38f, my = h * 0.90f, mHeight = Mh(h) * 0.85f;
        // Uses the same anchor and height that Mascot.Draw receives below, so the wings follow the
        // mascot.
        PointF mLoc = Mascot.ToScene(mx, my, mHeight, new PointF(0, -2f));
        // ms turns the wing sizes into pixels in proportion to mHeight, with 86 as the divisor. The
        // wings then grow and shrink with the mascot.
        float ms = mHeight / 86f;
        // The wings are drawn before the mascot, so he covers their inner parts.
        c.FillColor = Colors.White.WithAlpha(0.55f);
        // The wings mirror about mLoc.X: the left one spans −34ms to −6ms and the right one +6ms
        // to +34ms, both with their tops 26ms above. For h = 200, mHeight is 122.4 and ms ≈ 1.42,
        // so each wing is about 40 × 26 px.
        c.FillEllipse(mLoc.X - 34 * ms, mLoc.Y - 26 * ms, 28 * ms, 18 * ms); // frosted wing
        c.FillEllipse(mLoc.X + 6 * ms, mLoc.Y - 26 * ms, 28 * ms, 18 * ms);
        // A thin translucent outline is drawn over each frosted fill.
        c.StrokeColor = C("#36AEBF").WithAlpha(0.7f); c.StrokeSize = 1.2f;
        c.DrawEllipse(mLoc.X - 34 * ms, mLoc.Y - 26 * ms, 28 * ms, 18 * ms);
        c.DrawEllipse(mLoc.X + 6 * ms, mLoc.Y - 26 * ms, 28 * ms, 18 * ms);
        Mascot.Draw(c, mx, my, mHeight, 0.9f, 2.5f, MascotGear.Antennae);
    }
}
