/*
 * Describes a nine-column traverse table: header groups, subheaders, lower divider columns and the
 * cells of each row. hasCurves picks the mode. With curves, an arc row fills four bands that show
 * the chord, bearing, curve data and center coordinates. Without curves, each value from
 * ConstructionTableService.Values takes its own column. FitWidth then widens columns so that a
 * measured cell fits.
 */
using System.Globalization;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

internal sealed class ConstructionTraverseLayout(bool hasCurves)
{
    /// <summary>
    /// Start is inclusive and End exclusive: RUMBO 2..5 covers the N/S, ÁNGULO and E/W subheader
    /// columns.
    /// </summary>
    public sealed record Group(string Text, int Start, int End, bool FullHeight = false);
    /// <summary>
    /// Column is the first column and Span the column count; Band is the vertical sub-row the cell
    /// starts in and Bands how many it covers.
    /// </summary>
    public sealed record Cell(string Key, string Text, int Column, int Span = 1, int Band = 0, int Bands = 1);
    public bool HasCurves { get; } = hasCurves;
    public string Title => HasCurves ? "DERROTERO" : "CUADRO DE CONSTRUCCIÓN";
    public string[] Subheaders => HasCurves ? ["EST", "PV", "", "", "", "", "", "Y", "X"] : ["EST", "PV", "N/S", "ÁNGULO", "E/W", "", "", "Y", "X"];
    public Group[] Groups =>
    [
        new("LADO", 0, 2),
        new("RUMBO", 2, 5, HasCurves),
        new("DISTANCIA", 5, 6, true),
        new("V", 6, 7, true),
        new("COORDENADAS", 7, 9)
    ];
    public int[] LowerDividers => HasCurves ? [1, 8] : [1, 3, 4, 8];

    /// <summary>
    /// Band 0 holds the main line; bands 1 to 3 hold the center, the delta or curve length, and the
    /// radius or sub-tangent.
    /// </summary>
    public static int BandCount(ConstructionTableService.Row row)
        => row.IsArc ? 4 : 1;

    public IEnumerable<Cell> Cells(ConstructionTableService.Row row, int index)
    {
        string Key(int column) => ConstructionTableStyle.CellKey(index, column);
        string[] values = ConstructionTableService.Values(row);
        // The bearing cell reuses value column 3's key but spans columns 2 to 4, and extra band
        // cells add suffixes so every key stays distinct.
        if (HasCurves)
        {
            int bands = BandCount(row);
            // EST, PV and V stretch over all bands of an arc row.
            yield return new(Key(0), values[0], 0, 1, 0, bands);
            yield return new(Key(1), values[1], 1, 1, 0, bands);
            yield return new(Key(6), values[6], 6, 1, 0, bands);
            yield return new(Key(3), row.Bearing, 2, 3);
            // For arcs the distance column shows the chord; the arc length goes in band 2.
            yield return new(Key(5), row.IsArc ? Length(row.Chord) : values[5], 5);
            yield return new(Key(7), Coordinate(row.North), 7);
            yield return new(Key(8), Coordinate(row.East), 8);
            if (!row.IsArc)
                yield break;
            yield return new($"{Key(3)}:center", "CENTRO DE CURVA", 2, 3, 1);
            yield return new($"{Key(3)}:delta", $"DELTA = {SurveyBearing.Angle(row.Sweep)}", 2, 3, 2);
            yield return new($"{Key(3)}:radius", $"RADIO = {Length(row.Radius)}", 2, 3, 3);
            yield return new($"{Key(5)}:length", $"LONG. CURVA = {Length(row.Distance)}", 5, 1, 2);
            // Sub-tangent is R·tan(Δ/2), since Sweep·π/360 is half the sweep in radians: R = 10
            // and 90° give 10.000. It is left out at 180° and above, where the tangent stops being
            // finite or positive.
            if (row.Sweep < 180)
                yield return new($"{Key(5)}:tangent", $"SUB. TAN. = {Length(row.Radius * Math.Tan(row.Sweep * Math.PI / 360))}", 5, 1, 3);
            if (row.CenterNorth is double centerNorth)
                yield return new($"{Key(7)}:center", Coordinate(centerNorth), 7, 1, 1);
            if (row.CenterEast is double centerEast)
                yield return new($"{Key(8)}:center", Coordinate(centerEast), 8, 1, 1);
            yield break;
        }

        // One cell per value, each in its own column.
        for (int column = 0; column < values.Length; column++)
            yield return new Cell(Key(column), values[column], column);
    }

    /// <summary>
    /// Shows at least three decimals and at most four, in invariant culture: 12.5 becomes "12.500",
    /// 12.34567 becomes "12.3457".
    /// </summary>
    public static string Length(double value) => value.ToString("0.000#", CultureInfo.InvariantCulture);
    static string Coordinate(double value) => value.ToString("0.0000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any shortfall goes to the middle column of the span: a span of 3 from column 2 widens column
    /// 3, and a span of 1 widens its own column.
    /// </summary>
    public static void FitWidth(double[] widths, Cell cell, double required)
    {
        double current = widths.Skip(cell.Column).Take(cell.Span).Sum();
        if (required > current)
            widths[cell.Column + cell.Span / 2] += required - current;
    }
}
