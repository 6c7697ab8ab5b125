/*
 * Formats a square-meter area to three decimals with invariant culture, followed by its equivalent
 * in square varas.
 */
using System.Globalization;

namespace MelteRio.GeoSite.Services;
public static class AreaUnits
{
    public const double SquareVarasPerSquareMeter = 1.418415;
    public const double SquareMetersPerSquareVara = 0.7050122848390633;
    public static string FormatArea(double squareMeters) =>
        squareMeters.ToString("N3", CultureInfo.InvariantCulture) + " m² = " +
        (squareMeters * SquareVarasPerSquareMeter).ToString("N3", CultureInfo.InvariantCulture) + " vrs²";
}
