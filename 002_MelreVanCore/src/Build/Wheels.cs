/*
 * Converts wheel diameters in millimetres into radius and width in studs, and gives each wheel
 * size its display name.
 */
namespace MelreVan.Core.Build;

/// <summary>Two wheel sizes, by diameter in millimetres.</summary>
public static class Wheels
{
    public const int Large = 56;
    public const int Small = 24;

    /// <summary>
    /// Halves the diameter, then divides by 8 mm per stud (StudCm is 0.8 cm), so 56 mm gives 3.5
    /// studs.
    /// </summary>
    public static double RadiusStuds(int mm) => mm / 2.0 / 8.0;

    public static double WidthStuds(int mm) => mm < 40 ? 0.95 : 1.9;

    public static string Name(int mm) => (mm == Small) ? "عجلة صغيرة 24 ملم" : "عجلة 56 ملم";
}
