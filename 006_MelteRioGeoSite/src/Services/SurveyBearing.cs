/*
 * Formats survey directions. FromDelta turns an east/north offset into an azimuth clockwise from
 * north. FromAzimuth gives a quadrant bearing, and Angle prints degrees, minutes and seconds to a
 * tenth of a second.
 */
using System.Globalization; using System.Linq;
namespace MelteRio.GeoSite.Services;

public static class SurveyBearing
{
    public static string FromDelta(double east, double north)
    {
        if (!double.IsFinite(east) || !double.IsFinite(north) || Math.Sqrt(east * east + north * north) < 1e-9)
            throw new InvalidOperationException("No se puede calcular el rumbo de puntos coincidentes.");
        return FromAzimuth(Math.Atan2(east, north) * 180 / Math.PI);
    }
    public static string FromAzimuth(double degrees)
    {
        if (!double.IsFinite(degrees)) throw new InvalidOperationException("Azimut no válido.");
        // Brings any angle into [0, 360): −90 becomes 270, which prints as N 90° 00′ 00.0″ W.
        double a = ((degrees % 360) + 360) % 360;
        string ns = a <= 90 || a >= 270 ? "N" : "S", ew = a <= 180 ? "E" : "W";
        double quadrant = a <= 90 ? a : a <= 180 ? 180 - a : a <= 270 ? a - 180 : 360 - a;
        return ns + " " + Angle(quadrant) + " " + ew;
    }
    public static string Angle(double degrees)
    {
        // Works in tenths of a second, 36000 per degree, rounding halves away from zero and
        // dropping the sign: 12.5 gives 450000, printed as 12° 30′ 00.0″.
        long total = checked((long)Math.Round(Math.Abs(degrees) * 36000, MidpointRounding.AwayFromZero));
        long deg = total / 36000, min = total % 36000 / 600; double sec = total % 600 / 10d;
        return string.Format(CultureInfo.InvariantCulture, "{0:00}° {1:00}′ {2:00.0}″", deg, min, sec);
    }
}
