using System;
using System.Globalization;

namespace OpenRouterGui;

// Number and text formatting shared by the CLI interfaces and the GUI.
internal static class Format
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Round-trippable, never abbreviated.
    public static string FormatDouble(double v) => v.ToString("R", Inv);

    // Invariant-culture parsing that rejects NaN and infinities.
    public static bool TryParseDouble(string raw, out double value)
    {
        value = 0;
        if (raw == null)
            return false;
        if (!double.TryParse(raw.Trim(), NumberStyles.Float, Inv, out double parsed))
            return false;
        if (double.IsNaN(parsed) || double.IsInfinity(parsed))
            return false;
        value = parsed;
        return true;
    }

    // Any number as money: fixed point, never scientific notation, trailing
    // zeros dropped (4.0 -> "$4", 0.0034 -> "$0.0034").
    public static string Money(double n)
    {
        // F4 keeps four decimals before the trim: 0.00004 becomes "0.0000", then "0." and finally
        // "$0".
        string s = n.ToString("F4", Inv).TrimEnd('0');
        if (s.EndsWith(".", StringComparison.Ordinal))
            s = s.Substring(0, s.Length - 1);
        // A tiny negative rounds to "-0.0000" and trims to "-0"; it is shown as "$0".
        if (s == "" || s == "-" || s == "-0")
            s = "0";
        return "$" + s;
    }

    // Dollars with exactly two decimals ("$4.00").
    public static string Dollars2(double n) => "$" + n.ToString("F2", Inv);

    // A price with two decimals ("$4.00"); sub-cent prices keep four.
    public static string PriceLabel(double? p)
    {
        if (p == null)
            return "-";
        double v = p.Value;
        // 0.0034 gives "$0.0034", while 0.5 gives "$0.50"; zero and negatives use two decimals.
        return v > 0 && v < 0.01 ? "$" + v.ToString("F4", Inv) : "$" + v.ToString("F2", Inv);
    }

    // Context window as shown: "262K", "1M", "1.5M".
    public static string ContextLabel(double n)
    {
        if (n <= 0)
            return "-";
        if (n >= 1e6)
        {
            long whole = (long)n;
            // Whole millions drop the decimal: 2000000 gives "2M", while 1500000 gives "1.5M".
            if (whole % 1_000_000 == 0)
                return (whole / 1_000_000).ToString(Inv) + "M";
            return (n / 1e6).ToString("F1", Inv) + "M";
        }
        // Rounds to the nearest thousand: 262144 + 500 = 262644, then / 1000 = "262K".
        return ((long)(n + 500) / 1000).ToString(Inv) + "K";
    }

    // A key hint that never reveals more than is needed to recognise it.
    public static string MaskKey(string key)
    {
        if (string.IsNullOrEmpty(key))
            return "";
        // Short keys are masked entirely, so no characters are revealed.
        if (key.Length <= 12)
            return new string('*', key.Length);
        // Longer keys show the first 8 and last 4 characters, e.g. a 40-character key shows 12 of
        // them.
        return key.Substring(0, 8) + "..." + key.Substring(key.Length - 4);
    }

    // A per-token price string as the price per million tokens. Empty,
    // unparseable or negative -> null, not zero, so a model without pricing
    // data is not shown as free.
    public static double? PricePerMillion(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return null;
        if (!TryParseDouble(raw, out double parsed) || parsed < 0)
            return null;
        // A per-token price of 0.000002 becomes 2 per million tokens.
        return parsed * 1_000_000.0;
    }
}
