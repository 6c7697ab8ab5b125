/*
 * Parses a colour from exactly three comma-separated decimal bytes, or from six hex digits with
 * optional leading '#' characters. All three outputs start at zero. They are left partly set or
 * unchanged when parsing fails.
 */
using System.Globalization;

namespace MelteRio.GeoSite.Services;

/// <summary>Parser estricto de colores "R,G,B" o hexadecimales "#RRGGBB".</summary>
public static class GeoSiteColor
{
    public static bool TryParse(string text, out byte red, out byte green, out byte blue)
    {
        red = green = blue = 0;
        string value = (text ?? "").Trim();
        string[] parts = value.Split(',');
        // For example, " 12, 34 ,56" gives 12, 34, 56, while "300,0,0" fails because 300 is larger
        // than a byte.
        if (parts.Length == 3)
        {
            return byte.TryParse(parts[0].Trim(), out red)
                   && byte.TryParse(parts[1].Trim(), out green)
                   && byte.TryParse(parts[2].Trim(), out blue);
        }

        value = value.TrimStart('#');
        // For example, "#1A2B3C" gives 0x1A2B3C, and shifting then casting gives 26, 43, 60. Each
        // "is var" test is always true, so it only performs the assignment.
        return value.Length == 6 && uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb)
               && (red = (byte)(rgb >> 16)) is var _ && (green = (byte)(rgb >> 8)) is var __
               && (blue = (byte)rgb) is var ___;
    }
}
