/*
 * Decides whether a catalogue version is newer than an installed one by parsing each string into
 * four numeric parts plus an optional pre-release label and comparing them. IsNewer returns false
 * whenever either string fails to parse, so a malformed version never reports an update.
 */
using System.Globalization;

namespace PelnoDor.Hub.Services;

/// Vergleicht Produktversionen semantisch. Kein String-Vergleich: "1.10.0" soll "1.9.9"
/// schlagen, ein Build-Tag ("+build.5") ist nach SemVer-Regelwerk bedeutungslos.
public static class VersionComparer
{
    /// True, wenn die Remote-Version eine höhere Version als die lokale beschreibt.
    public static bool IsNewer(string remote, string local)
        => TryParse(remote, out var r, out var rPre)
           && TryParse(local, out var l, out var lPre)
           && Compare(r, rPre, l, lPre) > 0;

    private static bool TryParse(string value, out int[] numbers, out string? pre)
    {
        numbers = Array.Empty<int>();
        pre = null;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var text = value.Trim().TrimStart('v', 'V');
        var buildSep = text.IndexOf('+');
        if (buildSep >= 0) text = text[..buildSep]; // build metadata has no precedence
        var preSep = text.IndexOf('-');
        if (preSep >= 0)
        {
            pre = text[(preSep + 1)..];
            text = text[..preSep];
            // An empty label ("1.0-") or one with characters other than letters, digits, dots and
            // hyphens makes the whole version invalid.
            if (pre.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(pre, @"^[a-zA-Z0-9.-]+$"))
                return false;
        }

        var parts = text.Split('.');
        if (parts.Length is < 2 or > 4) return false;
        var result = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            // at most 8 digits, so every part fits into an int
            if (parts[i].Length is < 1 or > 8 || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out result[i]) || result[i] < 0) return false;
        }

        numbers = result;
        return true;
    }

    /// <summary>
    /// Numbers decide first; with equal numbers, a version without a label ranks above one with a
    /// label, so "1.0.0" beats "1.0.0-rc.1".
    /// </summary>
    private static int Compare(int[] remote, string? remotePre, int[] local, string? localPre)
    {
        for (var i = 0; i < 4; i++)
        {
            var delta = remote[i].CompareTo(local[i]);
            if (delta != 0) return delta;
        }
        if (remotePre is null && localPre is not null) return 1;
        if (remotePre is not null && localPre is null) return -1;
        if (remotePre is null) return 0;

        // SemVer pre-release precedence: dot-separated, numeric identifiers compare as numbers
        var a = remotePre.Split('.');
        var b = localPre!.Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            bool an = ulong.TryParse(a[i], out var av), bn = ulong.TryParse(b[i], out var bv);
            // Two numeric identifiers compare as numbers ("rc.2" below "rc.10"), a numeric one
            // ranks below a non-numeric one, and two non-numeric ones compare ordinally.
            var delta = an && bn ? av.CompareTo(bv) : an ? -1 : bn ? 1 : string.CompareOrdinal(a[i], b[i]);
            if (delta != 0) return delta;
        }
        // When all shared identifiers are equal the longer label wins, so "alpha.1" is above
        // "alpha".
        return a.Length.CompareTo(b.Length);
    }
}
