/*
 * Converts text to a LegoColor and gives a rough reflected-light reading for each color tile.
 * Parse accepts a defined numeric value or a case-insensitive name; blank, unknown or undefined
 * input yields None.
 */
namespace MelreVan.Core;

public static class LegoColors
{
    public static LegoColor Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return LegoColor.None;
        // Numbers are tried first and mapped by value, and IsDefined rejects numbers outside the
        // enum.
        if (int.TryParse(s, out int n) && Enum.IsDefined(typeof(LegoColor), n)) return (LegoColor)n;
        return Enum.TryParse<LegoColor>(s, ignoreCase: true, out var c) && Enum.IsDefined(c) ? c : LegoColor.None;
    }

    /// <summary>
    /// Approximate reflected-light reading for a color tile. 0 for any other color.
    /// </summary>
    public static double Reflection(LegoColor c) => c switch
    {
        LegoColor.White => 98,
        LegoColor.Yellow => 86,
        LegoColor.Orange => 70,
        LegoColor.Azure => 68,
        LegoColor.Red => 58,
        LegoColor.Turquoise => 54,
        LegoColor.Magenta => 50,
        LegoColor.Blue => 34,
        LegoColor.Green => 30,
        LegoColor.Purple => 28,
        LegoColor.Black => 8,
        _ => 0,
    };
}
