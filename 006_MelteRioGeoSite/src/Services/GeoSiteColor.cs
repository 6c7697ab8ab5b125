/*
 * Parses a color string into red, green and blue bytes, accepting either three comma-separated
 * decimal values or six hex digits with an optional leading hash.
 */
using System.Globalization;

namespace MelteRio.GeoSite.Services;

public static class GeoSiteColor
{
    public static bool TryParse(string? text, out byte red, out byte green, out byte blue)
    {
        red = green = blue = 0;
        var value = (text ?? "").Trim();
        var rgb = value.Split(',');
        if (rgb.Length == 3)
        {
            return byte.TryParse(rgb[0].Trim(), out red) && byte.TryParse(rgb[1].Trim(), out green) && byte.TryParse(rgb[2].Trim(), out blue);
        }

        value = value.TrimStart('#');
        // Example: "#FF8000" parses to 0xFF8000, giving red 255, green 128 and blue 0.
        if (value.Length != 6 || !uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed)) return false;
        red = (byte)(packed >> 16);
        green = (byte)(packed >> 8);
        blue = (byte)packed;
        return true;
    }
}
