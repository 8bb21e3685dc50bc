/*
 * Converts loosely typed program values (double, bool, string or null) to numbers, text and truth
 * values, and compares them. Comparison is numeric when both sides parse as numbers and text
 * otherwise. Runtime errors carry the id of the failing block.
 */
using System.Globalization;

namespace MelreVan.Core.Runtime;

// قيم البرنامج مثل القيم في سكراتش: عدد أو نص أو منطق، أو قيمة فارغة.
// دوال تحويل موحّدة بين هذه الأنواع.
internal static class V
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// NaN and unparsable text both become 0: "abc" gives 0, and " 3.5 " gives 3.5.
    /// </summary>
    public static double Num(object? v) => v switch
    {
        double d => double.IsNaN(d) ? 0 : d,
        bool b => b ? 1 : 0,
        string s when TryNum(s, out var d) => d,
        string => 0d,
        null => 0d,
        _ => System.Convert.ToDouble(v, Inv),
    };

    /// <summary>
    /// Rounds to six decimals and drops trailing zeros, so 0.1+0.2 prints as "0.3" and 2.0 prints
    /// as "2".
    /// </summary>
    public static string Str(object? v) => v switch
    {
        double d => double.IsPositiveInfinity(d) ? "Infinity"
            : double.IsNegativeInfinity(d) ? "-Infinity"
            : System.Math.Round(d, 6).ToString("0.######", Inv),
        bool b => b ? "true" : "false",
        null => "",
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Empty text, "0" and "false" in any letter case are false, and every other string is true.
    /// </summary>
    public static bool Bool(object? v) => v switch
    {
        bool b => b,
        double d => d != 0 && !double.IsNaN(d),
        string s => s.Length > 0 && s != "0" && !s.Equals("false", System.StringComparison.OrdinalIgnoreCase),
        null => false,
        _ => true,
    };

    // لو الاثنين أرقام نقارن عددياً. غير كذا نقارن نصياً (وتجاهل حالة الحروف)
    // مثل سكراتش: "نعم" = "نعم" صحيح، و"abc" < "abd" صحيح.
    public static int Compare(object? a, object? b)
    {
        // "10" against "9" compares as 10 > 9. As text, "10" would sort before "9".
        if (IsNumeric(a, out var x) && IsNumeric(b, out var y)) return x.CompareTo(y);
        return string.Compare(Str(a), Str(b), System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNumeric(object? v, out double d)
    {
        switch (v)
        {
            case double n: d = n; return true;
            case bool b: d = b ? 1 : 0; return true;
            case string s: return TryNum(s, out d);
            default: d = 0; return false;
        }
    }

    /// <summary>
    /// Float style with invariant culture accepts surrounding spaces, a sign, a "." decimal point
    /// and an exponent, so "1e3" parses as 1000.
    /// </summary>
    internal static bool TryNum(string s, out double d)
        => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out d) && s.Trim().Length > 0;
}

public sealed class PrimeRuntimeException : Exception
{
    public string BlockId { get; }
    public PrimeRuntimeException(string blockId, string message) : base(message) => BlockId = blockId;
}

public sealed record ProgramError(string BlockId, string Message);
