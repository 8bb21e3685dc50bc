/*
 * Renders a parts-tray icon for one part definition on a MAUI canvas, picking a gear, connector,
 * table-shaped or box-shaped drawing path from the part's kind and flags. SizeOf and the drawing
 * methods share the same Cell-based formulas, so a rectangle of the reported size holds the figure
 * plus its selection ring. Every figure is centred on the centre of the rectangle passed to Draw.
 * Color and Selected are settable state read on each Draw call.
 */
using Microsoft.Maui.Graphics;
using MelreVan.Core.Build;

namespace MelreVan.Canvas;

/// <summary>
/// Draws a parts-tray entry: real LEGO colour, a studded top face, the colour sensor's lens.
/// Headless-safe so the tray can live in an ordinary XAML GraphicsView.
/// </summary>
public sealed class PartIconDrawable : IDrawable
{
    /// <summary>
    /// Parsed with Color.FromArgb. Box and shape paths use it only when the definition is
    /// Colorable; connectors and gears always use the definition's own colour.
    /// </summary>
    public string Color { get; set; }
    public bool Selected { get; set; }
    /// <summary>
    /// Pixels per stud unit; every size and offset below is a multiple or fraction of it.
    /// </summary>
    public const float Cell = 9f;

    readonly PartDef _def;

    public PartIconDrawable(PartDef def) { _def = def; Color = _def.Color; }

    /// <summary>Natural icon size for a part, sized so many fit across a tray tile.</summary>
    public static (float W, float H) SizeOf(PartDef d)
    {
        // Gear diameter is Teeth/8 × Cell × 1.1 with a floor of 16, plus 6 for the selection ring
        // drawn at R+3. For example, 24 teeth gives 29.7, so the result is 35.7 square; 8 teeth
        // gives 9.9, raised to 16, so 22.
        if (d.Kind == PartKind.Gear)
        {
            float s = Math.Max(16f, d.Teeth / 8f * Cell * 1.1f);
            return (s + 6, s + 6);
        }
        // The 8 pixels of extra length match the ring's 4-pixel overhang on each end. The fixed
        // height of 15 covers the 4.95-pixel body plus its ring.
        if (d.IsConnector) return (d.Len * Cell * 1.3f + 8, 15);
        // Box parts are always laid out landscape, with the longer side horizontal. For example,
        // W=2 and D=4 gives 44 by 26.
        int len = Math.Max(d.W, d.D), wid = Math.Min(d.W, d.D);
        return (len * Cell + 8, wid * Cell + 8);
    }

    public void Draw(ICanvas c, RectF r)
    {
        // Gears and connectors have their own layout and return early, so the box layout below
        // never applies to them.
        if (_def.Kind == PartKind.Gear) { DrawGear(c, r); return; }
        if (_def.IsConnector) { DrawConnector(c, r); return; }

        int len = Math.Max(_def.W, _def.D), wid = Math.Min(_def.W, _def.D);
        float w = len * Cell, h = wid * Cell;
        float x = r.Center.X - w / 2, y = r.Center.Y - h / 2;

        if (Selected) { c.StrokeColor = LegoPalette.Yellow; c.StrokeSize = 2.5f; c.DrawRoundedRectangle(x - 3, y - 3, w + 6, h + 6, 4); }

        var body = Microsoft.Maui.Graphics.Color.FromArgb(_def.Colorable ? Color : _def.Color);
        // Shaped parts skip the look and kind decorations below. The selection ring is already
        // drawn around their bounding box.
        if (_def.Shape is not null) { DrawShape(c, x, y, body); return; }
        // A round look always draws a fixed 2×2 stud grid, whatever the part's size.
        if (_def.Look == "round")
        {
            c.FillColor = Colors.Black.WithAlpha(0.25f); c.FillEllipse(x + 1.5f, y + 2, w, h);
            c.FillColor = body; c.FillEllipse(x, y, w, h);
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++)
                LegoPalette.Stud(c, x + (i + 0.5f) * Cell, y + (j + 0.5f) * Cell, 2.7f, body);
            return;
        }
        // The shadow is offset down and right and drawn first, so the body covers all of it except
        // a thin edge.
        c.FillColor = Colors.Black.WithAlpha(0.25f); c.FillRoundedRectangle(x + 1.5f, y + 2, w, h, 2);
        c.FillColor = body; c.FillRoundedRectangle(x, y, w, h, _def.Kind == PartKind.Hub ? 5f : 2f);

        switch (_def.Kind)
        {
            case PartKind.Brick:
            case PartKind.Plate:
                for (int i = 0; i < len; i++) for (int j = 0; j < wid; j++)
                    LegoPalette.Stud(c, x + (i + 0.5f) * Cell, y + (j + 0.5f) * Cell, 2.7f, body);
                // A plate gets a light line along its bottom edge.
                if (_def.Kind == PartKind.Plate) { c.StrokeColor = Colors.White.WithAlpha(0.5f); c.StrokeSize = 1f; c.DrawLine(x + 2, y + h - 1.5f, x + w - 2, y + h - 1.5f); }
                break;
            case PartKind.Hub:
                c.FillColor = LegoPalette.HubWhite; c.FillRoundedRectangle(x + 2, y + 2, w - 4, h - 4, 4);
                // A square of side 0.64 × height, placed at 30% of the width.
                c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#DADDE0"); c.FillRoundedRectangle(x + w * 0.3f, y + h * 0.18f, h * 0.64f, h * 0.64f, 2);
                break;
            case PartKind.Caster:
                c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#3EB4D6"); c.FillRoundedRectangle(x, y, Cell * 1.3f, h, 2);
                c.FillColor = LegoPalette.LightGray; c.FillCircle(x + w * 0.62f, y + h / 2, h * 0.30f);
                break;
            case PartKind.Motor:
                c.FillColor = LegoPalette.Ink; c.FillRoundedRectangle(x + 2, y + 2, w - 4, h - 4, 2);
                c.StrokeColor = Colors.White; c.StrokeSize = 1.5f; c.DrawCircle(x + w / 2, y + h / 2, h * 0.22f);
                break;
            case PartKind.DistanceSensor:
                c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#0B0F12"); c.StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb("#BFE9FF"); c.StrokeSize = 1f;
                foreach (float t in new[] { 0.3f, 0.7f }) { c.FillCircle(x + w * t, y + h / 2, h * 0.36f); c.DrawCircle(x + w * t, y + h / 2, h * 0.36f); }
                break;
            case PartKind.ForceSensor:
                c.FillColor = LegoPalette.Ink; c.FillCircle(x + w / 2, y + h / 2, h * 0.28f);
                break;
            case PartKind.Frame:
            case PartKind.Beam:
                // Frames get an inner panel inset by one Cell on every side; 18 is 2 × Cell.
                if (_def.Kind == PartKind.Frame) { c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#19325A"); c.FillRectangle(x + Cell, y + Cell, w - 18, h - 18); }
                c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A1020");
                // One hole per column along the top row. Frames also get a matching bottom row.
                for (int i = 0; i < len; i++)
                {
                    c.FillCircle(x + (i + 0.5f) * Cell, y + Cell / 2, 1.98f);
                    if (_def.Kind == PartKind.Frame) c.FillCircle(x + (i + 0.5f) * Cell, y + h - Cell / 2, 1.98f);
                }
                break;
            case PartKind.ColorSensor:
                c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#D8DCE0"); c.FillCircle(x + w / 2, y + h / 2, h * 0.32f);
                break;
        }
    }

    // Exact silhouette of a table-defined shape (the angle and T beams).
    void DrawShape(ICanvas c, float x, float y, Microsoft.Maui.Graphics.Color body)
    {
        // When D exceeds W the grid is transposed, so the longer axis runs horizontally, matching
        // the landscape box that Draw centred.
        bool tr = _def.D > _def.W;
        // Three passes draw all shadows, then all bodies, then all holes. In a single pass, a
        // later cell's shadow would paint over an earlier cell's body.
        for (int pass = 0; pass < 3; pass++)
        {
            for (int a = 0; a < _def.W; a++)
                for (int d = 0; d < _def.D; d++)
                {
                    if (!_def.Solid(a, d)) continue;
                    float cx = x + (tr ? d : a) * Cell, cy = y + (tr ? a : d) * Cell;
                    // Each hole sits at the cell centre: 4.5 is Cell/2.
                    if (pass == 0) { c.FillColor = Colors.Black.WithAlpha(0.25f); c.FillRectangle(cx + 1.5f, cy + 2, Cell, Cell); }
                    else if (pass == 1) { c.FillColor = body; c.FillRectangle(cx, cy, Cell, Cell); }
                    else { c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#2A1020"); c.FillCircle(cx + 4.5f, cy + 4.5f, 1.98f); }
                }
        }
    }

    void DrawConnector(ICanvas c, RectF r)
    {
        // The body is 4.95 pixels thick, and its length is 1.3 × Cell per unit of Len.
        float len = _def.Len * Cell * 1.3f, wd = 4.5f * 1.1f;
        float x = r.Center.X - len / 2, y = r.Center.Y - wd / 2;
        var col = Microsoft.Maui.Graphics.Color.FromArgb(_def.Color);
        if (Selected) { c.StrokeColor = LegoPalette.Yellow; c.StrokeSize = 2.5f; c.DrawRoundedRectangle(x - 4, y - 4, len + 8, wd + 8, 4); }
        c.FillColor = Colors.Black.WithAlpha(0.25f); c.FillRoundedRectangle(x + 1.5f, y + 2, len, wd, wd / 2);
        // Axles get nearly square ends; all other connectors get fully rounded ends.
        c.FillColor = col; c.FillRoundedRectangle(x, y, len, wd, _def.Kind == PartKind.Axle ? 1f : wd / 2);
        c.StrokeColor = Colors.White.WithAlpha(0.35f); c.StrokeSize = 1f; c.DrawRoundedRectangle(x, y, len, wd, _def.Kind == PartKind.Axle ? 1f : wd / 2);
        if (_def.Kind == PartKind.Pin)
        {
            float cx = x + len / 2;
            // A pin gets a collar bar 3 pixels taller than the body, across its middle.
            c.FillColor = col; c.FillRoundedRectangle(cx - 1.5f, y - 1.5f, 3f, wd + 3f, 1f);
        }
        if (_def.Kind == PartKind.Axle || _def.Look == "axle")
        {
            c.StrokeColor = Colors.Black.WithAlpha(0.45f); c.StrokeSize = 1f;
            // A true axle gets a groove along its whole length. Other parts with the axle look
            // only get one on the right half, starting 3 pixels past the midpoint.
            c.DrawLine(x + (_def.Kind == PartKind.Axle ? 2 : len / 2 + 3f), r.Center.Y, x + len - 2, r.Center.Y);
        }
    }

    void DrawGear(ICanvas c, RectF r)
    {
        // Same diameter formula as SizeOf, so the ring at R+3 fits the reported size.
        float s = Math.Max(16f, _def.Teeth / 8f * Cell * 1.1f), R = s / 2;
        float cx = r.Center.X, cy = r.Center.Y;
        // Selection ring
        if (Selected) { c.StrokeColor = LegoPalette.Yellow; c.StrokeSize = 2.5f; c.DrawCircle(cx, cy, R + 3); }
        c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb(_def.Color);
        for (int i = 0; i < _def.Teeth; i++)
        {
            // Teeth are circles evenly spaced on radius R-1. Each radius is 0.55 of half the arc
            // per tooth, with a floor of 1.2. For example, 24 teeth gives R = 14.85 and 1.07,
            // which is raised to 1.2.
            float a = i * MathF.PI * 2 / _def.Teeth;
            c.FillCircle(cx + MathF.Cos(a) * (R - 1), cy + MathF.Sin(a) * (R - 1), Math.Max(1.2f, R * MathF.PI / _def.Teeth * 0.55f));
        }
        // The body disc covers the inner half of every tooth, leaving only bumps on the rim.
        c.FillCircle(cx, cy, R - 2);
        // Two crossing bars form the axle hole.
        c.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#1E2226"); c.FillRectangle(cx - 3, cy - 1, 6, 2); c.FillRectangle(cx - 1, cy - 3, 2, 6);
    }
}
