/*
 * Parses survey-table text: a segment label into two distinct positive point numbers, and a
 * decimal value into half its last shown digit.
 */
using System.Text.RegularExpressions;

namespace MelteRio.GeoSite.Services;

public static class SurveyTextSyntax
{
    public static bool TrySegment(string text, out int start, out int end)
    {
        start = end = 0;
        var m = Regex.Match(text ?? "", @"^\s*[Pp]?(\d+)\s*(?:[-–—−/\\]|\s)\s*[Pp]?(\d+)\s*$");
        return m.Success && int.TryParse(m.Groups[1].Value, out start) &&
               int.TryParse(m.Groups[2].Value, out end) &&
               start > 0 && end > 0 && start != end;
    }

    public static double HalfUnit(string text, double fallback = 0.0005)
    {
        var m = Regex.Match(text.Trim(), @"^[+-]?\d+[.,](\d+)$");
        // Example: "12,34" has two decimals, giving 0.005; values without decimals return the
        // fallback.
        return m.Success ? 0.5 * Math.Pow(10, -m.Groups[1].Length) : fallback;
    }
}
