using System;
using System.Globalization;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Parsing decimals the user typed into an input — as opposed to numbers the system itself
/// produced, committed, and reads back with full precision.
///
/// <para>Either a comma or a dot is accepted as the single decimal separator; the value is
/// then parsed with the invariant culture, so the host's current culture plays no part.</para>
///
/// <para>Strictly, so "1.234,56" and "1,234" are <b>refused</b>, not guessed at: a lone
/// separator followed by exactly three digits could be a grouped thousand or a fraction.</para>
/// </summary>
public static class UserDecimal
{
    public static bool TryParse(string? raw, out decimal value)
    {
        // The out value is zero on every refusal, including null or whitespace input.
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // " 1234.56 " must not do anything different from "1234.56".
        var s = raw.Trim();

        int commas = 0, dots = 0;
        foreach (var c in s)
        {
            if (c == ',') commas++;
            else if (c == '.') dots++;
        }

        // Mixing comma and dot is refused outright, so "1.234,56" never reaches the parser.
        if (commas > 0 && dots > 0) return false;
        // More than one of the same separator means grouping, as in "1,234,567", and is refused.
        if (commas > 1 || dots > 1) return false;

        // Ambiguous grouping, refused per the class comment: three digits per group with
        // no decimal point present (the decimal point would be the other separator).
        if (commas + dots == 1 && IsGroupingAmbiguous(s)) return false;

        // The invariant culture accepts only a dot as the decimal point, so a comma becomes a dot
        // first.
        if (commas == 1) s = s.Replace(',', '.');

        // Thousands, exponent and currency styles are left out, so "1e3" or "$5" fail; surrounding
        // whitespace is already trimmed.
        return decimal.TryParse(
                s,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value);
    }

    /// <summary>
    /// The sentence to translate when <see cref="TryParse"/> refuses <paramref name="raw"/>,
    /// naming what is actually wrong so the user does not have to guess.
    ///
    /// <para>Separate rather than folded into the bool so a caller that only needs to know
    /// whether the field is valid — a validator — never pays for a message it discards.</para>
    /// </summary>
    public static string RefusalMessage(string? raw)
    {
        var s = (raw ?? "").Trim();

        // Only the ambiguous-grouping refusal gets its own message; other failures fall to the
        // generic one below.
        if (CountSeparators(s) == 1 && IsGroupingAmbiguous(s))
        {
            // The sign is kept apart so the suggested rewrites keep it in front: "-1,234" gives
            // "-1234" or "-1,2340".
            var sign = s.Length > 0 && (s[0] == '+' || s[0] == '-') ? s[..1] : "";
            var body = sign.Length > 0 ? s[1..] : s;
            // The separator is one of "." or "," — Remove takes its index, not its value.
            var sep = body.IndexOfAny([',', '.']);
            // Appending a zero makes four fraction digits, which no longer fits a thousands group,
            // so "1.234" becomes "1.2340".
            return
                $"'{raw}' is ambiguous — a grouped thousand to one convention, a fraction to the other. " +
                $"Write {sign}{body.Remove(sep, 1)} for the whole number, or {sign}{body}0 for the fraction.";
        }

        // No separators at all is not refused here — invariant parse rejects whatever else
        // is wrong with it ("abc", "") — so this leg only ever speaks for one of the two
        // ways TryParse can say no.
        return
            $"'{raw}' is not a number this system will guess about. Use one decimal separator — " +
            $"comma or dot — and no grouping (write 1234,56 or 1234.56).";
    }

    static bool IsGroupingAmbiguous(string s)
    {
        var body = s.Length > 0 && (s[0] == '+' || s[0] == '-') ? s[1..] : s;
        var sep = body.IndexOfAny([',', '.']);
        // One to three digits before the separator, as in a leading thousands group; ".123" or
        // "1234.567" are not ambiguous.
        if (sep < 1 || sep > 3) return false;
        if (body.Length - sep - 1 != 3) return false;  // the shape of a thousands group
        // A leading zero cannot start a grouped thousand, so "0,123" parses as a fraction.
        if (body[0] == '0') return false;              // "0,123": not a grouped number
        for (var i = 0; i < body.Length; i++)
            if (i != sep && !char.IsAsciiDigit(body[i])) return false;
        return true;
    }

    static int CountSeparators(string s)
    {
        var n = 0;
        foreach (var c in s) if (c == ',' || c == '.') n++;
        return n;
    }
}
