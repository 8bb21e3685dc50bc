/*
 * Turns remote-control enum values and arrow or button settings into Arabic labels and symbol
 * glyphs for display. The Arrow and Face methods give spoken names, and the Glyph methods give the
 * symbols shown on cards. The Summarize overloads build one-line summaries from a configuration,
 * or return a fixed "not set" prompt when it is unconfigured. The static arrays hold option lists,
 * and Summarize indexes DriveMoves directly.
 */
namespace MelreVan.Remote.Models
{
    /// <summary>
    /// مرجع موحّد لنصوص الواجهة العربية — وغليفات المات تقرأ السهام
    /// بالأحرف العربية (▲ ▼ ◀ ▶) بدل الإنجليزية، وتعرض رمز الزر بشكله
    /// الأصلي (△ ◯ ✕ □).
    /// </summary>
    public static class Labels
    {
        /// <summary>
        /// Any value other than Up, Down or Left falls through to the right-arrow label, including
        /// an undefined enum value; the other switches share this default pattern.
        /// </summary>
        public static string Arrow(ArrowKey key) => key switch
        {
            ArrowKey.Up => "السهم الأعلى",
            ArrowKey.Down => "السهم الأسفل",
            ArrowKey.Left => "السهم الأيسر",
            _ => "السهم الأيمن",
        };

        /// <summary>الشكل الفعلي لسهم الأزرار — يظهر على البطاقة نفسها.</summary>
        public static string ArrowGlyph(ArrowKey key) => key switch
        {
            ArrowKey.Up => "▲",
            ArrowKey.Down => "▼",
            ArrowKey.Left => "◀",
            _ => "▶",
        };

        public static string Face(FaceButton key) => key switch
        {
            FaceButton.Triangle => "زر المثلث",
            FaceButton.Circle => "زر الدائرة",
            FaceButton.Cross => "زر الإكس",
            _ => "زر المربع",
        };

        /// <summary>شكل الزر الفعلي مثل شاشة البرنامج.</summary>
        public static string FaceGlyph(FaceButton key) => key switch
        {
            FaceButton.Triangle => "△",
            FaceButton.Circle => "◯",
            FaceButton.Cross => "✕",
            _ => "□",
        };

        /// <summary>خطوط عرض واحدة لنتائج الشبكة — تعرضها كل منصة بأسلوبها.</summary>
        public static string Summarize(ArrowConfig arrow)
        {
            if (!arrow.Configured)
                return "غير معيّن — اضغط للإعداد";
            // The move is cast to int and used as an index, so DriveMoves must list moves in the
            // enum's numeric order; a value outside 0–5 throws IndexOutOfRangeException.
            var text = $"{DriveMoves[(int)arrow.Move]} · {arrow.SpeedPercent}%";
            // Only arc moves get the turn rate, so a 60% arc with a 30% turn ends in "· 60% ·
            // انعطاف 30%".
            if (arrow.Move is DriveMove.ArcLeft or DriveMove.ArcRight)
                text += $" · انعطاف {arrow.TurnRatePercent}%";
            return text;
        }

        public static string Summarize(ButtonConfig button)
        {
            if (!button.Configured)
                return "غير معيّن — اضغط للإعداد";
            var head = $"منفذ {button.Port} · {(button.Reverse ? "للخلف" : "للأمام")} · {button.SpeedPercent}%";
            return button.Mode switch
            {
                RunMode.Rotations => $"{head} · {button.Amount:0.##} لفة",
                RunMode.Degrees => $"{head} · {button.Amount:0.##}°",
                RunMode.Seconds => $"{head} · {button.Amount:0.##} ثانية",
                RunMode.Continuous => $"{head} · تشغيل مستمر",
                _ => $"منفذ {button.Port} · إيقاف المحرك",
            };
        }

        public static readonly string[] DriveMoves =
            { "للأمام", "للخلف", "دوران لليسار في المكان", "دوران لليمين في المكان", "انعطاف يسار", "انعطاف يمين" };
        public static readonly string[] RunModes =
            { "لفات", "درجات", "ثوانٍ", "تشغيل مستمر", "إيقاف المحرك" };
        public static readonly string[] Directions = { "للأمام", "للخلف" };
        public static readonly string[] StopBehaviors = { "فرملة", "انزلاق حر" };
        public static readonly string[] PortNames = { "A", "B", "C", "D", "E", "F" };
    }
}
