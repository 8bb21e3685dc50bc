/*
 * Draws one of several fixed flat-vector scenes into a rectangle, chosen by the kind string given
 * at construction. Draw skips tiny rectangles, saves canvas state, clips and moves the origin to
 * the rectangle's corner, then hands width and height to a static scene method that lays
 * everything out as fractions of them. Builder and Guides share IsoBrick for isometric bricks, and
 * Studio uses Block for its stacked blocks. The "stories" kind delegates to StoryCartoonDrawable
 * with the Space theme, and an unmatched kind leaves the area blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using MelreVan.Core.Lessons;

namespace MelreVan.Canvas;

/// <summary>
/// Flat-vector scenes that back the home-board art slots (studio, builder, joystick,
/// stories, guides, lessons).
/// </summary>
public sealed class HomeArtDrawable : IDrawable
{
    /// <summary>
    /// Matched exactly, and so case-sensitively, against the case labels in Draw's switch; it is
    /// set once and never changed.
    /// </summary>
    readonly string _kind;

    public HomeArtDrawable(string kind) { _kind = kind; }

    /// <summary>
    /// Parses a hex string through Color.FromArgb; every scene colour goes through this.
    /// </summary>
    static Color C(string hex) => Color.FromArgb(hex);

    public void Draw(ICanvas c, RectF r)
    {
        // Rectangles under 20 units in either dimension draw nothing; Studio's mat height h - 20,
        // for instance, would be negative below that.
        if (r.Width < 20 || r.Height < 20) return;
        // Paired with RestoreState at the end, so the clip, translation and any fill, stroke, dash
        // or font settings a scene leaves behind do not carry over to the caller's canvas.
        c.SaveState();
        c.ClipRectangle(r);
        // After this, every scene draws from (0,0) to (w,h), which is why stories gets a rectangle
        // at the origin.
        c.Translate(r.X, r.Y);
        float w = r.Width, h = r.Height;
        switch (_kind)
        {
            case "studio": Studio(c, w, h); break;
            case "builder": Builder(c, w, h); break;
            case "joystick": Joystick(c, w, h); break;
            // A new StoryCartoonDrawable is constructed on every Draw call for this kind.
            case "stories": new StoryCartoonDrawable(StoryTheme.Space).Draw(c, new RectF(0, 0, w, h)); break;
            case "guides": Guides(c, w, h); break;
            case "lessons": Lessons(c, w, h); break;
        }
        c.RestoreState();
    }

    // ---------------------------------------------------------- studio scene

    static void Studio(ICanvas c, float w, float h)
    {
        c.FillColor = C("#132849");
        c.FillRectangle(0, 0, w, h);
        // work mat (grid)
        float mw = w * 0.56f, x0 = 10, y0 = 10, mh = h - 20;
        c.FillColor = LegoPalette.Mat;
        c.FillRoundedRectangle(x0, y0, mw, mh, 4);
        c.StrokeColor = C("#D9D2C0"); c.StrokeSize = 1;
        // Grid lines start one 14-unit step in from each mat edge, so the edges themselves get no
        // line.
        for (float i = x0 + 14; i < x0 + mw; i += 14) c.DrawLine(i, y0, i, y0 + mh);
        for (float j = y0 + 14; j < y0 + mh; j += 14) c.DrawLine(x0, j, x0 + mw, j);
        // a few bricks on the mat
        c.FillColor = C("#237841").WithAlpha(.85f);
        c.FillRectangle(x0 + mw * 0.72f, y0 + mh * 0.12f, mw * 0.2f, mh * 0.26f);
        c.FillColor = C("#C91A09"); c.FillRectangle(x0 + mw * 0.08f, y0 + mh * 0.72f, mw * 0.3f, 6);

        // flight path (dashed)
        c.StrokeColor = C("#36AEBF"); c.StrokeSize = 2.4f; c.StrokeDashPattern = new float[] { 4, 4 };
        c.StrokeLineCap = LineCap.Round;
        var path = new PathF();
        path.MoveTo(x0 + mw * 0.12f, y0 + mh * 0.55f);
        path.CurveTo(x0 + mw * 0.35f, y0 + mh * 0.95f, x0 + mw * 0.55f, y0 + mh * 0.2f, x0 + mw * 0.78f, y0 + mh * 0.28f);
        // The dash pattern is cleared right after the path so any later stroke in this state is
        // solid.
        c.DrawPath(path); c.StrokeDashPattern = null;
        // rocket at path end
        float rx = x0 + mw * 0.8f, ry = y0 + mh * 0.28f;
        // The nested save keeps the -20 degree rotation to the rocket only; its parts are drawn
        // around the local origin.
        c.SaveState(); c.Translate(rx, ry); c.Rotate(-20);
        c.FillColor = C("#1B2A34");
        c.FillRoundedRectangle(-13, -15, 6, 12, 2); c.FillRoundedRectangle(-13, 3, 6, 12, 2);
        c.FillColor = C("#F2CD37"); c.FillRoundedRectangle(-9, -11, 20, 22, 3);
        c.FillColor = C("#1B2A34"); c.FillRoundedRectangle(-4, -6, 10, 12, 1.5f);
        c.FillColor = C("#36AEBF"); c.FillCircle(13, 0, 2.5f);
        c.RestoreState();

        // right column: stacked blocks
        float cx = x0 + mw + 12, cw = w - cx - 10;
        // Four blocks of height sH stacked from 16% of the height end at 0.16 + 4 × 0.17 = 84%.
        float sY = h * 0.16f, sH = h * 0.17f;
        Block(c, cx, sY, cw * 0.9f, sH, C("#FFBF00"), hat: true);
        Block(c, cx, sY + sH, cw, sH, C("#FF66D9"));
        Block(c, cx + 10, sY + sH * 2, cw - 10, sH, C("#FF66D9"));
        Block(c, cx, sY + sH * 3, cw * 0.8f, sH, C("#FFAB19"));
    }

    /// <summary>
    /// Each block is a rounded body with an optional oval hat above it, a darker tab at its bottom
    /// and two white highlight bars.
    /// </summary>
    static void Block(ICanvas c, float x, float y, float w, float h, Color col, bool hat = false)
    {
        c.FillColor = col;
        if (hat) c.FillEllipse(x, y - h * .45f, w * 0.55f, h * 0.9f);
        // The body is 2 units short of h, leaving a gap between stacked blocks.
        c.FillRoundedRectangle(x, y, w, h - 2, 3);
        c.FillColor = col.WithLuminosity(col.GetLuminosity() * 0.8f);
        // The tab, darkened to 80% luminosity, reaches 2 units below the body into that gap.
        c.FillRoundedRectangle(x + 10, y + h - 4, 14, 4, 1.5f);
        c.FillColor = Colors.White.WithAlpha(.85f);
        c.FillRoundedRectangle(x + w * 0.55f, y + h * 0.25f, w * 0.3f, h * 0.45f, h * 0.22f);
        c.FillColor = Colors.White.WithAlpha(.6f);
        c.FillRoundedRectangle(x + 8, y + h * 0.38f, w * 0.35f, h * 0.2f, 2);
    }

    // --------------------------------------------------------- builder scene

    static void Builder(ICanvas c, float w, float h)
    {
        c.FillColor = C("#14507A");
        c.FillRectangle(0, 0, w, h);
        // grid floor
        c.StrokeSize = 1;
        float step = 12;
        int i = 0;
        // Lines fall every 12 units, and the counter makes every fourth one (indices 0, 4, 8…)
        // brighter, at alpha .16 against .07.
        for (float x = 0; x < w; x += step, i++) { c.StrokeColor = Colors.White.WithAlpha(i % 4 == 0 ? .16f : .07f); c.DrawLine(x, 0, x, h); }
        i = 0;
        for (float y = 0; y < h; y += step, i++) { c.StrokeColor = Colors.White.WithAlpha(i % 4 == 0 ? .16f : .07f); c.DrawLine(0, y, w, y); }

        // One brick unit is an eleventh of the tile width, capped by height so
        // short wide tiles keep bricks tall enough; for w=330, h=150 it gives min(330, 240)/11 ≈
        // 21.8.
        float u = Math.Min(w, h * 1.6f) / 11;
        // The cluster is centred horizontally with its base at 82% of the height; IsoBrick grows
        // upward from y.
        float cx = w * 0.5f, cy = h * 0.82f;

        // a finished model brick cluster
        IsoBrick(c, cx - u * 2.2f, cy, u, 4, 2, 1, C("#C91A09"));
        IsoBrick(c, cx + u * 1.4f, cy - u * 0.2f, u, 2, 2, 1, C("#F2CD37"));
        IsoBrick(c, cx - u * 0.9f, cy - u * 1.25f, u, 4, 2, 1, C("#36AEBF"));
        IsoBrick(c, cx - u * 0.2f, cy - u * 2.5f, u, 2, 2, 1, C("#237841"));

        // robot arm reaching
        c.SaveState();
        c.Translate(w * 0.17f, h * 0.30f); c.Rotate(-18);
        c.FillColor = C("#E4E4E4");
        c.FillRoundedRectangle(-u * 2.2f, -u * 0.45f, u * 4.4f, u * 0.9f, u * 0.45f);
        c.FillColor = C("#14507A");
        // Five dots 0.9u apart run from -1.8u to +1.8u, centred along the 4.4u bar.
        for (int k = 0; k < 5; k++) c.FillCircle(-u * 1.8f + k * u * 0.9f, 0, u * 0.22f);
        c.RestoreState();
        // crane claw top-right
        c.SaveState();
        c.Translate(w * 0.84f, h * 0.24f); c.Rotate(30);
        c.FillColor = C("#6C6E68");
        c.FillRectangle(-u * 1.6f, -u * 0.13f, u * 3.2f, u * 0.26f);
        c.FillColor = C("#4D4F4B"); c.FillRectangle(-u * 1.6f, -u * .04f, u * 3.2f, u * .08f);
        c.RestoreState();
    }

    /// Small isometric brick, nx wide, ny deep, tall times one brick high.
    static void IsoBrick(ICanvas c, float x, float y, float u, int nx, int ny, float tall, Color col)
    {
        // One grid step along width moves 0.87u right and 0.5u up, roughly cos and sin of 30
        // degrees; each unit of tall adds 1.1u of height.
        float ax = u * .87f, ay = u * .5f, ht = u * 1.1f * tall;
        Color top = col, left = col.WithLuminosity(col.GetLuminosity() * .82f), right = col.WithLuminosity(col.GetLuminosity() * .66f);
        // Maps width i, depth j and pixel height k to screen: i runs right-up, j left-up and k
        // straight up, with (0,0,0) the lowest front corner at (x,y).
        PointF P(float i, float j, float k) => new(x + (i - j) * ax, y - (i + j) * ay - k);
        void FillFace(Color fill, PointF[] pts) { var p = new PathF(); p.MoveTo(pts[0]); foreach (var q in pts.Skip(1)) p.LineTo(q); p.Close(); c.FillColor = fill; c.FillPath(p); }
        // Only the faces meeting the front corner are drawn: left shaded to 82% luminosity, right
        // to 66%, then the top over them.
        FillFace(left, new[] { P(0, 0, 0), P(0, ny, 0), P(0, ny, ht), P(0, 0, ht) });
        FillFace(right, new[] { P(0, 0, 0), P(nx, 0, 0), P(nx, 0, ht), P(0, 0, ht) });
        FillFace(top, new[] { P(0, 0, ht), P(nx, 0, ht), P(nx, ny, ht), P(0, ny, ht) });
        // One stud per cell, centred at (i+.5, j+.5) on the top face.
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                var t = P(i + .5f, j + .5f, ht);
                // A stud is a right-face-shaded ellipse under a lighter one 0.14u higher, giving a
                // short cylinder; Min keeps the luminosity at most 1.
                c.FillColor = right; c.FillEllipse(t.X - u * .3f, t.Y - u * .2f, u * .6f, u * .36f);
                c.FillColor = top.WithLuminosity(Math.Min(1, top.GetLuminosity() * 1.12f));
                c.FillEllipse(t.X - u * .3f, t.Y - u * .34f, u * .6f, u * .36f);
            }
    }

    // -------------------------------------------------------- joystick scene

    static void Joystick(ICanvas c, float w, float h)
    {
        c.FillColor = C("#0F1E36");
        c.FillRectangle(0, 0, w, h);
        // handheld console silhouette
        float cw = Math.Min(w * 0.36f, h * 0.55f), ch = Math.Min(cw * 1.75f, h - 16);
        // Right-aligned with a 14-unit margin and centred vertically.
        float cx = w - cw - 14, cy = (h - ch) / 2;
        c.FillColor = C("#1B2A34"); c.FillRoundedRectangle(cx, cy, cw, ch, 8);
        c.FillColor = C("#21406F"); c.FillRoundedRectangle(cx + 4, cy + 8, cw - 8, ch - 16, 4);
        // d-pad
        float dx = cx + cw * 0.3f, dy = cy + ch * 0.62f, d = cw * 0.12f;
        c.FillColor = C("#F2CD37");
        c.FillRoundedRectangle(dx - d / 2, dy - d * 1.6f, d, d * 3.2f, 2);
        c.FillRoundedRectangle(dx - d * 1.6f, dy - d / 2, d * 3.2f, d, 2);
        // buttons
        float bx = cx + cw * 0.72f;
        // Four buttons form a diamond 1.1d from bx, level with the d-pad centre.
        foreach (var (bdx, bdy, col) in new[] { (0f, -1f, "#4B9F4A"), (1f, 0f, "#E5533D"), (0f, 1f, "#F2CD37"), (-1f, 0f, "#36AEBF") })
        {
            c.FillColor = C(col);
            c.FillCircle(bx + bdx * d * 1.1f, dy + bdy * d * 1.1f, d * .45f);
        }
        // menu bar
        c.FillColor = C("#E5533D");
        c.FillRoundedRectangle(cx + cw * 0.2f, cy + ch * 0.2f, cw * 0.6f, ch * 0.12f, 3);
        // glowing waves flowing toward a brick
        float bwx = w * 0.26f, bwy = h * 0.5f, waveX = (bwx + cx) / 2 + 10;
        c.StrokeLineCap = LineCap.Round; c.StrokeSize = 3;
        for (int wv = 0; wv < 3; wv++)
        {
            c.StrokeColor = C("#36AEBF").WithAlpha(1f - wv * .28f);
            // Each wave is further left, larger and fainter: wv=0 has alpha 1 and amp 10, wv=2 has
            // alpha .44, amp 28 and is 22 further left.
            float ox = waveX - wv * 11, amp = 10 + wv * 9;
            var p = new PathF();
            p.MoveTo(ox + amp * .45f, bwy - amp);
            // Both ends sit at ox + 0.45·amp with the control point at ox - 0.45·amp, so each arc
            // bulges left.
            p.QuadTo(ox - amp * .45f, bwy, ox + amp * .45f, bwy + amp);
            c.DrawPath(p);
        }
        // brick
        float bs = Math.Min(h * 0.62f, w * 0.34f);
        c.FillColor = C("#F2CD37"); c.FillRoundedRectangle(bwx - bs / 2, bwy - bs / 2, bs, bs, 8);
        c.FillColor = Colors.White; c.FillRoundedRectangle(bwx - bs * .4f, bwy - bs * .36f, bs * .8f, bs * .78f, 6);
        c.FillColor = C("#1B2A34"); c.FillRoundedRectangle(bwx - bs * .26f, bwy - bs * .26f, bs * .52f, bs * .46f, 3);
        // One column of a 5×5 grid spanning the dark screen's .52·bs width.
        float px = bs * .52f / 5;
        // a pixel shape inside the brick
        string shape = "0000001010000001000101110";
        // Cells are read row by row, k%5 giving the column and k/5 the row; '1' cells get the
        // orange fill, the rest the dark one, each inset 1.5 and shrunk by 3 to leave gaps.
        for (int k = 0; k < 25; k++)
        {
            c.FillColor = shape[k] == '1' ? C("#FFB020") : C("#2E3D49");
            c.FillRoundedRectangle(bwx - bs * .26f + (k % 5) * px + 1.5f, bwy - bs * .26f + (k / 5) * px * .92f + 1.5f, px - 3, px * .92f - 3, 1);
        }
        c.FillColor = C("#E8E8E8"); c.FillCircle(bwx, bwy + bs * .30f, bs * .07f);
    }

    // ---------------------------------------------------------- guides scene

    static void Guides(ICanvas c, float w, float h)
    {
        c.FillColor = C("#F6F1E4");
        c.FillRectangle(0, 0, w, h);
        // baseplate
        c.FillColor = C("#E9E1CC"); c.FillRectangle(0, h - 12, w, 12);
        // step number
        c.FontColor = C("#1B2A34"); c.FontSize = h * 0.26f;
        // The step number sits in a box 0.26h wide, starting 0.32h from the right edge.
        c.DrawString("2", w - h * 0.32f, 6, h * 0.26f, h * 0.3f, HorizontalAlignment.Center, VerticalAlignment.Center);
        // build-step card (top right)
        float cw = h * 0.44f, ch = h * 0.26f, cx = w - h * 0.82f, cy = 10;
        c.FillColor = C("#BFE4EC"); c.FillRoundedRectangle(cx, cy, cw, ch, 4);
        c.StrokeColor = C("#36AEBF"); c.StrokeSize = 1.2f; c.DrawRoundedRectangle(cx, cy, cw, ch, 4);
        float mb = ch * 0.25f;
        IsoBrick(c, cx + cw * 0.42f, cy + ch * 0.86f, mb, 2, 1, 1, C("#C91A09"));
        c.FontSize = 10;
        // The font size stays fixed at 10 whatever the tile size, and the font colour carries over
        // from the step number.
        c.DrawString("1x", cx + cw * 0.62f, cy + ch * 0.5f, cw * 0.36f, ch * 0.45f, HorizontalAlignment.Center, VerticalAlignment.Center);
        // brick + arrow indicating placement
        float u = Math.Min(w, h * 1.5f) / 12, ix = w * 0.4f, iy = h * 0.86f;
        IsoBrick(c, ix - u * 1.8f, iy, u, 4, 2, 1, C("#F2CD37"));
        // This brick floats 0.48h above the base brick, being the one placed.
        IsoBrick(c, ix - u * .6f, iy - h * .48f, u, 2, 1, 1, C("#C91A09"));
        c.StrokeColor = C("#1B2A34"); c.StrokeSize = 2; c.StrokeLineCap = LineCap.Round;
        // With h=150 and u=18.75, ay1 = iy - 45 and ay2 ≈ iy - 35.6, so the shaft runs downward
        // and the chevron at ay2 points down.
        float ax = ix + u * 0.3f, ay1 = iy - h * 0.3f, ay2 = iy - u * 1.9f;
        c.DrawLine(ax, ay1, ax, ay2);
        var head = new PathF(); head.MoveTo(ax - 5, ay2 - 6); head.LineTo(ax, ay2); head.LineTo(ax + 5, ay2 - 6);
        c.DrawPath(head);
    }

    // --------------------------------------------------------- lessons scene

    static void Lessons(ICanvas c, float w, float h)
    {
        c.FillColor = C("#132849");
        c.FillRectangle(0, 0, w, h);
        // studs background pattern
        c.FillColor = C("#21406F");
        for (float y = 8; y < h; y += 18)
            for (float x = 8; x < w; x += 18) c.FillCircle(x, y, 4.5f);
        // winding path of level nodes (laid on the right so text reads left)
        int nodes = 4;
        // Node size is capped by 36% of the height and by the width four nodes need; for w=330,
        // h=150 it is min(54, 51.7) = 51.7.
        float nr = Math.Min(h * .36f, (w - 30) / (nodes * 1.45f));
        var pts = new List<PointF>();
        for (int i = 0; i < nodes; i++)
        {
            // Node 0 is centred at w - 18 - nr/2, and each next one moves left by (w - 36 - nr)/3,
            // so node 3 lands at 18 + nr/2.
            float px = w - 18 - nr / 2 - i * (w - 36 - nr) / (nodes - 1);
            // Nodes alternate between 62% and 36% of the height, making a zigzag.
            float py = h * (i % 2 == 0 ? .62f : .36f);
            pts.Add(new PointF(px, py));
        }
        c.StrokeColor = C("#D0368F"); c.StrokeSize = 3; c.StrokeDashPattern = new float[] { 5, 5 };
        // Connectors are drawn before the nodes, so the nodes cover the line ends.
        for (int i = 0; i + 1 < nodes; i++) c.DrawLine(pts[i], pts[i + 1]);
        c.StrokeDashPattern = null;
        for (int i = 0; i < nodes; i++)
        {
            float px = pts[i].X, py = pts[i].Y;
            // The first two nodes show as done (green with a check), the third as current (yellow
            // with a dark numeral), and the rest grey with white numerals.
            bool done = i < 2, current = i == 2;
            Color col = done ? C("#237841") : current ? C("#F2CD37") : C("#6C6E68");
            c.FillColor = col; c.FillRoundedRectangle(px - nr / 2, py - nr / 2, nr, nr, 4);
            // The two top studs use the node colour lightened by 15%, capped at luminosity 1.
            c.FillColor = col.WithLuminosity(Math.Min(1, col.GetLuminosity() * 1.15f));
            c.FillCircle(px - nr * .22f, py - nr / 2 - 2, nr * .13f);
            c.FillCircle(px + nr * .22f, py - nr / 2 - 2, nr * .13f);
            if (done)
            {
                c.StrokeColor = Colors.White; c.StrokeSize = 3; c.StrokeLineCap = LineCap.Round; c.StrokeLineJoin = LineJoin.Round;
                var check = new PathF();
                check.MoveTo(px - nr * .2f, py); check.LineTo(px - nr * .04f, py + nr * .16f); check.LineTo(px + nr * .22f, py - nr * .14f);
                c.DrawPath(check);
            }
            else
            {
                c.FontColor = current ? C("#1B2A34") : Colors.White;
                c.FontSize = nr * 0.45f;
                // Numerals are 1-based node positions.
                c.DrawString((i + 1).ToString(), px - nr / 2, py - nr / 2, nr, nr, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }
    }
}
