using System.Linq;

namespace MelreVan.Core.Build;

/// <summary>One entry of the catalog: a piece that can be placed on the baseplate.</summary>
public sealed record PartDef(
    string Key,
    string Name,
    PartKind Kind,
    int W, int D, int H,
    string Color,
    MotorType MotorType = MotorType.Medium,
    bool Prime = false,
    string? Shape = null,
    string? Look = null,
    bool Hidden = false,
    int Len = 0)
{
    /// <summary>
    /// Pins and axles have H 0 and a Len instead of a box height.
    /// </summary>
    public bool IsConnector => Kind is PartKind.Pin or PartKind.Axle;
    public bool IsDevice => Kind is PartKind.Hub or PartKind.Motor or PartKind.ColorSensor
        or PartKind.DistanceSensor or PartKind.ForceSensor;
    /// <summary>
    /// Every device except the hub plugs into a hub port.
    /// </summary>
    public bool NeedsPort => IsDevice && Kind != PartKind.Hub;
    /// <summary>Teeth = the W dimension on a gear.</summary>
    public int Teeth => Kind == PartKind.Gear ? W : 0;

    /// <summary>The parts that take a colour from the palette.</summary>
    public bool Paintable => Kind is PartKind.Brick or PartKind.Plate;
    /// <summary>Pieces of the Prime set keep the colour they ship in (see <see cref="Prime"/>).</summary>
    public bool Colorable => Paintable && !Prime;

    /// <summary>Whether the footprint is not a full box, so callers must ask
    /// <see cref="Solid"/> cell by cell.</summary>
    public bool Shaped => Kind == PartKind.Frame || Shape is not null;

    /// <summary>
    /// Cells outside the W×D box are never solid, so callers may probe freely; the uint casts also
    /// turn a negative index into a large one and reject it.
    /// </summary>
    public bool Solid(int x, int z)
    {
        // The unsigned compare folds the x < 0 and x >= W checks into one.
        if ((uint)x >= (uint)W || (uint)z >= (uint)D) return false;
        if (Kind == PartKind.Frame)
            return x == 0 || z == 0 || x == W - 1 || z == D - 1; // hollow square
        if (Shape is null) return true;
        // Rows are separated by '/', a '#' marks a solid cell. Built once and kept.
        if (_mask is null)
        {
            // A row shorter than W, or fewer rows than D, leaves the missing cells false. Extra
            // rows or columns are ignored.
            var rows = Shape.Split('/');
            // Indexed [column, row]: the string's row index is z and its character index is x.
            var m = new bool[W, D];
            for (int row = 0; row < D && row < rows.Length; row++)
                for (int col = 0; col < W && col < rows[row].Length; col++)
                    m[col, row] = rows[row][col] == '#';
            // The mask is built from Shape and kept in a private field, so a record copied with a
            // different Shape or size may keep a mask that no longer matches.
            _mask = m;
        }
        return _mask[x, z];
    }

    /// <summary>
    /// Lazily filled by Solid; it stays null for frames and unshaped parts.
    /// </summary>
    private bool[,]? _mask;
}

/// <summary>The parts the builder offers, and the colour palette.</summary>
public static class PartCatalog
{
    /// <summary>Horizontal: one stud.</summary>
    public const double StudCm = 0.8;

    /// <summary>Vertical: one plate, a third of a brick.</summary>
    public const double PlateCm = 0.32;

    /// <summary>
    /// These named colours must match entries of the palette by hex value; some catalog entries
    /// spell the same hex out literally.
    /// </summary>
    private const string Magenta = "#D0368F";
    private const string Azure = "#36AEBF";
    private const string Black = "#1B2A34";
    private const string Yellow = "#F2CD37";
    private const string White = "#F4F4F4";
    private const string Grey = "#A0A5A9";

    /// <summary>
    /// Throws KeyNotFoundException for an unknown key; use TryGet where the key comes from saved or
    /// user data.
    /// </summary>
    public static PartDef Get(string key) => ByKey[key];
    public static bool TryGet(string key, out PartDef def) => ByKey.TryGetValue(key, out def!);

    /// <summary>Everything the builder may place.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<PartDef> All = new[]
    {
        new PartDef("hub",   "وحدة التحكم", PartKind.Hub, 7, 11, 10, "#F2CD37", Prime: true),
        new PartDef("motor_m", "موتور متوسط", PartKind.Motor, 3, 5, 9, "#F4F4F4", Prime: true),
        new PartDef("motor_l", "موتور كبير", PartKind.Motor, 3, 7, 9, "#36AEBF", MotorType.Large, Prime: true),
        new PartDef("color",   "حساس لون", PartKind.ColorSensor, 2, 2, 6, "#F4F4F4", Prime: true),
        new PartDef("distance","حساس مسافة", PartKind.DistanceSensor, 5, 2, 6, "#F4F4F4", Prime: true),
        new PartDef("force",   "حساس قوة", PartKind.ForceSensor, 2, 2, 6, "#F4F4F4", Prime: true),
        new PartDef("caster",  "عجلة كروية", PartKind.Caster, 2, 2, 3, "#36AEBF", Prime: true),

        // Frames.
        new PartDef("f3x3",  "إطار 3×3", PartKind.Frame, 3, 3, 3, Magenta, Prime: true),
        new PartDef("f5x7",  "إطار 5×7", PartKind.Frame, 5, 7, 3, "#1B2A34", Prime: true),
        new PartDef("f7x11", "إطار 7×11", PartKind.Frame, 7, 11, 3, Magenta, Prime: true),
        new PartDef("f11x15","إطار 11×15", PartKind.Frame, 11, 15, 3, Azure, Prime: true),

        // Beams, named by their length in holes.
        new PartDef("tb3",  "عارضة 3", PartKind.Beam, 1, 3, 3, Yellow, Prime: true),
        new PartDef("tb5",  "عارضة 5", PartKind.Beam, 1, 5, 3, "#D0368F", Prime: true),
        new PartDef("tb7",  "عارضة 7", PartKind.Beam, 1, 7, 3, Azure, Prime: true),
        new PartDef("tb9",  "عارضة 9", PartKind.Beam, 1, 9, 3, "#1B2A34", Prime: true),
        new PartDef("tb11", "عارضة 11", PartKind.Beam, 1, 11, 3, Magenta, Prime: true),
        new PartDef("tb13", "عارضة 13", PartKind.Beam, 1, 13, 3, Azure, Prime: true),
        new PartDef("tb15", "عارضة 15", PartKind.Beam, 1, 15, 3, "#1B2A34", Prime: true),

        // Angle beams: an L, 2×4 and 3×5.
        new PartDef("lb2x4", "عارضة زاوية 2×4", PartKind.Beam, 2, 4, 3, Yellow, Prime: true, Shape: "##/#./#./#."),
        new PartDef("lb3x5", "عارضة زاوية 3×5", PartKind.Beam, 3, 5, 3, Azure, Prime: true,
            Shape: "###/#../#../#../#.."),

        // T-beam shape: the cross and the stem hanging off its middle.
        new PartDef("tb3x3", "عارضة T", PartKind.Beam, 3, 3, 3, "#1B2A34", Prime: true, Shape: "###/.#./.#."),

        // Plates — a third of a brick tall.
        new PartDef("pt2x8", "بلاطة 2×8 بثقوب", PartKind.Plate, 2, 8, 1, "#1B2A34", Prime: true, Look: "holes"),
        new PartDef("p2x16","بلاطة 2×16", PartKind.Plate, 2, 16, 1, Magenta, Prime: true),
        new PartDef("pr2x2", "بلاطة دائرية 2×2", PartKind.Plate, 2, 2, 1, Azure, Prime: true, Look: "round"),

        // Technic bricks — the same pitch as a beam, a full brick tall.
        new PartDef("bt2x4", "طوبة تكنيك 2×4", PartKind.Brick, 2, 4, 3, "#0055BF", Prime: true, Look: "holes"),
        // Round bricks.
        new PartDef("br2x2", "طوبة دائرية 2×2", PartKind.Brick, 2, 2, 3, "#F4F4F4", Prime: true, Look: "round"),

        new PartDef("pin2", "وصلة سوداء", PartKind.Pin, 1, 1, 0, "#1B2A34", Prime: true, Len: 2),
        new PartDef("pin3", "وصلة زرقاء طويلة", PartKind.Pin, 1, 1, 0, "#0055BF", Prime: true, Len: 3),
        new PartDef("pinax", "وصلة محور صفراء", PartKind.Pin, 1, 1, 0, "#F2CD37", Prime: true, Look: "axle", Len: 2),

        // Axles, named by their length.
        new PartDef("ax2", "محور 2", PartKind.Axle, 1, 1, 0, "#C91A09", Prime: true, Len: 2),
        new PartDef("ax3", "محور 3", PartKind.Axle, 1, 1, 0, Grey, Prime: true, Len: 3),
        new PartDef("ax4", "محور 4", PartKind.Axle, 1, 1, 0, "#1B2A34", Prime: true, Len: 4),
        new PartDef("ax5", "محور 5", PartKind.Axle, 1, 1, 0, Grey, Prime: true, Len: 5),
        new PartDef("ax7", "محور 7", PartKind.Axle, 1, 1, 0, Grey, Prime: true, Len: 7),
        new PartDef("ax8", "محور 8", PartKind.Axle, 1, 1, 0, "#1B2A34", Prime: true, Len: 8),

        // Gears: W carries the tooth count.
        new PartDef("g12", "ترس 12", PartKind.Gear, 12, 0, 0, "#1B2A34", Prime: true),
        new PartDef("g20", "ترس 20", PartKind.Gear, 20, 0, 0, Yellow, Prime: true),
        new PartDef("g36", "ترس 36", PartKind.Gear, 36, 0, 0, "#1B2A34", Prime: true),

        // Parts outside the Prime set.
        new PartDef("b1x1", "طوبة 1×1", PartKind.Brick, 1, 1, 3, "#C91A09"),
        new PartDef("b1x2", "طوبة 1×2", PartKind.Brick, 1, 2, 3, "#C91A09"),
        new PartDef("b1x4", "طوبة 1×4", PartKind.Brick, 1, 4, 3, "#C91A09"),
        new PartDef("b1x6", "طوبة 1×6", PartKind.Brick, 1, 6, 3, "#C91A09"),
        new PartDef("b1x8", "طوبة 1×8", PartKind.Brick, 1, 8, 3, "#C91A09"),
        new PartDef("b2x2", "طوبة 2×2", PartKind.Brick, 2, 2, 3, "#0055BF"),
        new PartDef("b2x4", "طوبة 2×4", PartKind.Brick, 2, 4, 3, "#0055BF"),
        new PartDef("b2x6", "طوبة 2×6", PartKind.Brick, 2, 6, 3, "#0055BF"),
        new PartDef("b2x8", "طوبة 2×8", PartKind.Brick, 2, 8, 3, "#0055BF"),
        new PartDef("p1x2", "بلاطة 1×2", PartKind.Plate, 1, 2, 1, "#F2CD37"),
        new PartDef("p1x4", "بلاطة 1×4", PartKind.Plate, 1, 4, 1, "#F2CD37"),
        new PartDef("p2x4", "بلاطة 2×4", PartKind.Plate, 2, 4, 1, "#F2CD37"),
        new PartDef("p2x8", "بلاطة 2×8", PartKind.Plate, 2, 8, 1, "#F2CD37"),
        new PartDef("p2x12", "بلاطة 2×12", PartKind.Plate, 2, 12, 1, "#F2CD37"),
        new PartDef("p4x4", "بلاطة 4×4", PartKind.Plate, 4, 4, 1, "#A0A5A9"),
        new PartDef("p4x8", "بلاطة 4×8", PartKind.Plate, 4, 8, 1, "#A0A5A9"),
        new PartDef("p6x10", "بلاطة 6×10", PartKind.Plate, 6, 10, 1, "#A0A5A9"),
        new PartDef("g8", "ترس 8", PartKind.Gear, 8, 0, 0, "#6C6E68"),
        new PartDef("g24", "ترس 24", PartKind.Gear, 24, 0, 0, Grey),

        // Kept in the catalog but not offered in the palette.
        new PartDef("f3x5", "إطار 3×5", PartKind.Frame, 3, 5, 3, Magenta, Hidden: true)
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so every Key in All must be unique or the class
    /// fails to initialise.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, PartDef> ByKey =
        All.ToDictionary(p => p.Key);

    /// <summary>The colour palette: hex value and display name.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(string Hex, string Name)> Colors = new[]
    {
        ("#C91A09", "أحمر"), ("#0055BF", "أزرق"), ("#F2CD37", "أصفر"),
        ("#237841", "أخضر"), ("#F4F4F4", "أبيض"), ("#1B2A34", "أسود"),
        ("#A0A5A9", "رمادي فاتح"), ("#6C6E68", "رمادي غامق"), ("#FE8A18", "برتقالي"),
        ("#36AEBF", "سماوي"),
        ("#D0368F", "وردي برايم"), ("#E4CD9E", "بيج")
    };
}
