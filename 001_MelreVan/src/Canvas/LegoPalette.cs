/*
 * Maps hub, device and light colours to drawing colours, and paints the shaded stud that
 * StudStripDrawable repeats along a strip.
 */
using MelreVan.Core;

namespace MelreVan.Canvas;

/// <summary>Colours for the simulated hub, its devices and its lights.</summary>
public static class LegoPalette
{
    public static readonly Color Ink = Color.FromArgb("#1B2A34");
    public static readonly Color PlateStud = Color.FromArgb("#21406F"), Plate = Color.FromArgb("#19325A");
    public static readonly Color LightGray = Color.FromArgb("#A0A5A9"), DarkGray = Color.FromArgb("#6C6E68");
    public static readonly Color Yellow = Color.FromArgb("#F2CD37"), Azure = Color.FromArgb("#36AEBF");
    public static readonly Color Amber = Color.FromArgb("#FFB020");
    public static readonly Color Mat = Color.FromArgb("#EFEBDF"), MatGrid = Color.FromArgb("#DDD7C6");

    /// <summary>
    /// Any LegoColor value without its own case maps to Transparent, so whatever is drawn with it
    /// leaves no visible mark.
    /// </summary>
    public static Color Of(LegoColor c) => c switch
    {
        LegoColor.Black => Ink,
        LegoColor.Magenta => Color.FromArgb("#923978"),
        LegoColor.Purple => Color.FromArgb("#8320B7"),
        LegoColor.Blue => Color.FromArgb("#0055BF"),
        LegoColor.Azure => Azure,
        LegoColor.Turquoise => Color.FromArgb("#008F9B"),
        LegoColor.Green => Color.FromArgb("#237841"),
        LegoColor.Yellow => Yellow,
        LegoColor.Orange => Color.FromArgb("#FE8A18"),
        LegoColor.Red => Color.FromArgb("#C91A09"),
        LegoColor.White => Colors.White,
        _ => Colors.Transparent,
    };

    public static readonly Color HubWhite = Color.FromArgb("#F4F4F4");

    /// <summary>A solid stud, lit from above and shaded below-left: flat circles on a coloured plate read as stencils, a shaded circle reads as a brick.</summary>
    public static void Stud(ICanvas c, float x, float y, float r, Color plastic)
    {
        // The shadow copy is 0.12 darker in luminosity, clamped at 0, and offset down and right by
        // 0.12r and 0.16r. The face is 0.06 lighter, clamped at 1, and covers most of it, so only
        // a crescent of shadow shows.
        c.FillColor = plastic.WithLuminosity(Math.Max(0, plastic.GetLuminosity() - .12f));
        c.FillCircle(x + r * .12f, y + r * .16f, r);
        c.FillColor = plastic.WithLuminosity(Math.Min(1, plastic.GetLuminosity() + .06f));
        c.FillCircle(x, y, r);
        c.StrokeColor = Colors.White.WithAlpha(.35f); c.StrokeSize = Math.Max(.6f, r * .18f);
        // The highlight arc sits at 0.62 of the radius, with a stroke of 0.18r but never thinner
        // than 0.6.
        c.DrawArc(x - r * .62f, y - r * .62f, r * 1.24f, r * 1.24f, 100, 200, false, false);
    }
}
