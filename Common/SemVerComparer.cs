/*
 * Compares versions by splitting each one into a numeric core and a pre-release text, comparing
 * the cores part by part, then ranking the pre-release texts.
 */
namespace LogSentinelAgent.Common;

/// <summary>
/// Dotted numeric versions: a missing part is 0 ("1.6" = "1.6.0"), "+build" metadata is ignored and
/// a "-pre" suffix sorts below its release.
/// </summary>
public static class SemVerComparer
{
    public static bool IsLessThan(string a, string b) => Compare(a, b) < 0;

    public static bool IsGreaterOrEqual(string a, string b) => Compare(a, b) >= 0;

    public static int Compare(string a, string b)
    {
        var (coreA, preA) = Split(a);
        var (coreB, preB) = Split(b);
        // The parts are compared as numbers, not text, so "1.10" is greater than "1.9".
        for (var i = 0; i < Math.Max(coreA.Length, coreB.Length); i++)
        {
            var partA = i < coreA.Length ? coreA[i] : 0;
            var partB = i < coreB.Length ? coreB[i] : 0;
            if (partA != partB)
                return partA.CompareTo(partB);
        }

        if (preA == preB)
            return 0;
        if (preA.Length == 0)
            return 1;
        // "1.6.0-rc1" sorts below "1.6.0", and two pre-releases compare ordinally, so "beta" comes
        // before "rc".
        return preB.Length == 0 ? -1 : string.CompareOrdinal(preA, preB);
    }

    private static (long[] Core, string Pre) Split(string version)
    {
        var text = (version ?? "").Trim();
        var plus = text.IndexOf('+');
        if (plus >= 0)
            text = text.Substring(0, plus);
        var dash = text.IndexOf('-');
        var pre = dash >= 0 ? text.Substring(dash + 1) : "";
        var core = (dash >= 0 ? text.Substring(0, dash) : text)
            .Split('.')
            .Select(p => long.TryParse(p, out var n) ? n : 0)
            .ToArray();
        return (core, pre);
    }
}
