/*
 * Builds a training arena and a fixed list of sample block programs. TrainingMat lays out floor
 * shapes (later ones paint over earlier ones in Arena.ColorAt) and one box obstacle, with a
 * rounded loop from RoundedLoop as the line to follow. Each Sample in All wraps a program
 * assembled from B's block helpers, and Start puts its nodes under an "event_start" hat.
 */
using System.Text.Json.Serialization;
using MelreVan.Core.Blocks;
using static MelreVan.Core.Blocks.B;

namespace MelreVan.Core;

/// <summary>
/// Pairs a key, a display title and a hint with a ready-built program.
/// </summary>
public sealed record Sample(string Key, string Title, string Hint, MelreVan.Core.Blocks.PrimeProgram Program);

public static class Samples
{
    // ---- Arena ----

    public static World.Arena TrainingMat() => new()
    {
        Name = "حلبة التدريب",
        Width = 240, Height = 160,
        StartX = 30, StartY = 100,
        Floor =
        {
            new World.FloorRect { X = 4, Y = 82, W = 22, H = 36, Color = LegoColor.Green },
            new World.FloorLine { Points = RoundedLoop(25, 30, 175, 100, 30), Width = 2.5 },
            new World.FloorRect { X = 190, Y = 86, W = 8, H = 60, Color = LegoColor.Red },
            new World.FloorCircle { X = 100, Y = 132, R = 9, Color = LegoColor.Blue },
            new World.FloorCircle { X = 140, Y = 132, R = 9, Color = LegoColor.Yellow },
        },
        Obstacles = { new World.BoxObstacle { X = 214, Y = 70, W = 16, H = 60 } },
    };

    // ---- Programs (built with MelreVan.Core.Blocks.B) ----

    private static Node Start(params Node[] body) => new Node("event_start").With(body);

    // ---- Points ----

    // Rounded rectangle as a polyline, approximating the corners.
    internal static double[] RoundedLoop(double x0, double y0, double x1, double y1, double r)
    {
        // Collects the loop as a flat x,y list, the layout FloorLine.Points reads.
        var pts = new List<double>();
        // Appends one quarter circle around (cx, cy), using the enclosing r and pts.
        void Arc(double cx, double cy, double fromDeg)
        {
            // Eight steps give nine points 11.25° apart; both ends are included, so consecutive
            // arcs are joined by straight segments that form the loop's sides.
            const int N = 8;
            for (int i = 0; i <= N; i++)
            {
                // The angle falls from fromDeg to fromDeg − 90, so every arc turns the same way.
                double a = (fromDeg - 90.0 * i / N) * Math.PI / 180.0;
                pts.Add(cx + r * Math.Cos(a));
                pts.Add(cy + r * Math.Sin(a));
            }
        }
        // The corners are visited in order; with TrainingMat's (25, 30, 175, 100, 30), the first
        // arc is centred at (145, 70) and runs from (145, 100) to (175, 70).
        Arc(x1 - r, y1 - r, 90);
        Arc(x1 - r, y0 + r, 0);
        Arc(x0 + r, y0 + r, -90);
        Arc(x0 + r, y1 - r, -180);
        // Repeats the first point, so FloorLine.Contains, which only tests consecutive pairs, also
        // covers the closing segment; the result holds 4 × 9 + 1 = 37 points, or 74 doubles.
        pts.Add(pts[0]); pts.Add(pts[1]);
        return pts.ToArray();
    }

    /// <summary>
    /// Built once when the class is initialised. In "line", the steering is (reflection − 53) ×
    /// −1.2, so a reflection of 63 gives −12 and one of 43 gives 12. In "gyro", the hub spins until
    /// the yaw falls below −89. In "buttons", Program receives three scripts: the start script and
    /// two separate button handlers.
    /// </summary>
    public static IReadOnlyList<Sample> All { get; } =
    [
        new Sample("square", "مربع", "يمشي ٣٠ سم ويلف يميناً، ٤ مرات",
            Program(Start(
                Op("control_repeat", ("TIMES", 4)).With(
                    Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 30)),
                    Op("move_steer", ("STEERING", 100), ("UNIT", "degrees"), ("VALUE", 190)))))),

        new Sample("wall", "قف قبل الحائط", "يتقدم حتى يرى العائق أقرب من ١٥ سم",
            Program(Start(
                Op("move_start", ("STEERING", 0)),
                Op("control_wait_until", ("CONDITION", Op("distance_sensor_is",
                    ("PORT", "D"), ("OP", "closer"), ("VALUE", 15)))),
                Op("move_stop"),
                Op("sound_beep_for", ("NOTE", 72), ("SECONDS", 0.3))))),

        new Sample("line", "تتبّع الخط", "متحكم تناسبي على حافة الخط الأسود",
            Program(Start(
                Op("move_set_speed", ("SPEED", 35)),
                Op("control_forever").With(
                    Op("move_start", ("STEERING",
                        Op("operator_multiply",
                            ("NUM1", Op("operator_subtract",
                                ("NUM1", Op("color_sensor_reflection", ("PORT", "C"))),
                                ("NUM2", 53))),
                            ("NUM2", -1.2)))))))),

        new Sample("red", "قف على الأحمر", "يتقدم حتى يرى حساس اللون الشريط الأحمر",
            Program(Start(
                Op("move_start", ("STEERING", 0)),
                Op("control_wait_until", ("CONDITION", Op("color_sensor_is_color",
                    ("PORT", "C"), ("COLOR", "red")))),
                Op("move_stop"),
                Op("light_image", ("PATTERN", "0000009090000009000909990"))))),

        new Sample("gyro", "لفّة بالجيروسكوب", "يلف حتى تصل زاوية الانعطاف إلى −٩٠°",
            Program(Start(
                Op("hub_reset_yaw"),
                Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 25)),
                Op("move_set_speed", ("SPEED", 25)),
                Op("move_start", ("STEERING", 100)),
                Op("control_wait_until", ("CONDITION", Op("operator_lt",
                    ("OPERAND1", Op("hub_angle", ("AXIS", "yaw"))), ("OPERAND2", -89)))),
                Op("move_stop"),
                Op("move_set_speed", ("SPEED", 50)),
                Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 25))))),

        new Sample("buttons", "تحكّم بالأزرار", "الزر الأيمن: تقدّم ١٥ سم. الأيسر: لفّ يساراً",
            Program(Start(
                    Op("light_center_button", ("COLOR", "green")),
                    Op("light_image", ("PATTERN", "0090009990909090090000900"))),
                Op("event_button", ("BUTTON", "right"), ("EVENT", "pressed")).With(
                    Op("move_move", ("DIRECTION", "forward"), ("UNIT", "cm"), ("VALUE", 15))),
                Op("event_button", ("BUTTON", "left"), ("EVENT", "pressed")).With(
                    Op("sound_beep_for", ("NOTE", 67), ("SECONDS", 0.1)),
                    Op("move_steer", ("STEERING", -100), ("UNIT", "degrees"), ("VALUE", 190))))),

        new Sample("hello", "مرحباً", "يكتب على المصفوفة ويعزف نغمة",
            Program(Start(
                Op("light_center_button", ("COLOR", "azure")),
                Op("light_write", ("TEXT", "PRIME")),
                Op("control_repeat", ("TIMES", 3)).With(
                    Op("sound_beep_for", ("NOTE", 60), ("SECONDS", 0.15)),
                    Op("sound_beep_for", ("NOTE", 67), ("SECONDS", 0.15))),
                Op("light_image", ("PATTERN", "0909099999999990999000900"))))),
    ];
}
