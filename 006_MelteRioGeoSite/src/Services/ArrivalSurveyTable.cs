/*
 * Converts between a nine-column editable survey table and a six-column legacy table. In the
 * editable table, the first row holds only the starting vertex and its coordinates, and each later
 * row describes the segment arriving at its vertex. FromPoints fills a legacy table from the
 * points and expands it with FromLegacy, then overwrites each segment's bearing and distance from
 * imported measurements or computed geometry. ToLegacy checks that the table closes back on its
 * first vertex and assigns a number to each vertex name. It then emits one legacy row per segment,
 * along with a map from each number back to its name.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class ArrivalSurveyTable
{
    /// <summary>
    /// ToLegacy reads cells by position: indices 0–5 are segment fields, 6 is the vertex, 7 is Y
    /// and 8 is X.
    /// </summary>
    public static readonly string[] Headers = {"Desde", "Hasta", "Dir1", "Ángulo", "Dir2", "Distancia", "Vértice", "Y", "X"};

    public static DataTable Empty()
    {
        var table = new DataTable();
        foreach (var header in Headers) table.Columns.Add(header);
        return table;
    }
    public static string Label(string raw) => raw.Trim();
    /// <summary>
    /// Length is checked after trimming, but control characters are checked in the untrimmed text.
    /// </summary>
    public static bool IsIdentifier(string raw) => !string.IsNullOrWhiteSpace(raw) && raw.Trim().Length <= 80 && !raw.Any(char.IsControl);
    public static (string Direction, string Angle, string Direction2) SplitBearing(string raw)
    {
        // For example, "N 45°30' E" gives ("N", "45°30'", "E"), and O is normalized to W. Text
        // that does not match, such as "CURVA", goes whole into the angle slot.
        var m = Regex.Match(raw.Trim(), @"^([NSEWO])\s*(.*?)\s*([NSEWO])$", RegexOptions.IgnoreCase);
        return m.Success
            ? (m.Groups[1].Value.ToUpperInvariant().Replace('O', 'W'), m.Groups[2].Value, m.Groups[3].Value.ToUpperInvariant().Replace('O', 'W'))
            : ("", raw, "");
    }
    public static DataTable FromLegacy(DataTable legacy, bool? northFirst)
    {
        var table = Empty();
        if (legacy.Rows.Count == 0) return table;
        // Legacy column 0 is the id, 1 and 2 are coordinates, 4 is the bearing and 5 is the
        // distance. Only an explicit false treats column 1 as X; null behaves like true.
        var first = legacy.Rows[0]; var yIndex = northFirst == false ? 2 : 1; var xIndex = northFirst == false ? 1 : 2;
        table.Rows.Add("", "", "", "", "", "", Label(first[0].ToString()!), first[yIndex], first[xIndex]);
        for (var i = 0; i < legacy.Rows.Count; i++)
        {
            // The modulo wraps the last row back to the first, so three legacy rows produce four
            // rows: the start row plus three segments, the last closing on the first vertex.
            var row = legacy.Rows[i]; var next = legacy.Rows[(i + 1) % legacy.Rows.Count]; var bearing = SplitBearing(row[4].ToString()!);
            var start = Label(row[0].ToString()!); var end = Label(next[0].ToString()!);
            table.Rows.Add(start, end, bearing.Direction, bearing.Angle, bearing.Direction2, row[5], Label(next[0].ToString()!), next[yIndex], next[xIndex]);
        }
        return table;
    }
    public static DataTable FromPoints(IReadOnlyList<SurveyPoint> points)
    {
        var legacy = new DataTable();
        // Bearing and distance start blank and are filled below; "R" formatting keeps full
        // coordinate precision.
        for (var i = 0; i < 6; i++) legacy.Columns.Add("C" + i);
        foreach (var point in points) legacy.Rows.Add(point.DisplayId, point.NorthingMeters.ToString("R", CultureInfo.InvariantCulture), point.EastingMeters.ToString("R", CultureInfo.InvariantCulture), "", "", "");
        var prepared = FromLegacy(legacy, true);
        for (var i = 0; i < points.Count; i++)
        {
            var start = points[i]; var end = points[(i + 1) % points.Count];
            // Row i + 1 is the segment from points[i] to its successor, because row 0 is the start
            // row.
            var row = prepared.Rows[i + 1];
            var imported = SurveySourceMeasurements.Matching(start, end);
            // Arc segments get "CURVA". Other segments prefer the imported bearing and otherwise
            // compute one from the coordinate deltas.
            var bearingText = start.OutgoingArc is null
                ? imported?.Bearing ?? SurveyBearing.FromDelta(end.EastingMeters - start.EastingMeters, end.NorthingMeters - start.NorthingMeters)
                : "CURVA";
            var bearing = SplitBearing(bearingText);
            row[2] = bearing.Direction; row[3] = bearing.Angle; row[4] = bearing.Direction2;
            // Imported distance text is kept as is; otherwise the chord or arc length is formatted
            // to three decimals.
            row[5] = imported?.Distance ?? (start.OutgoingArc is null ? SurveyMath.DistanceMeters(start, end) : SurveyArcMath.Resolve(start, end).Length).ToString("F3", CultureInfo.InvariantCulture);
        }
        return prepared;
    }

    /// <summary>
    /// Labels maps each assigned number back to the vertex name as entered.
    /// </summary>
    public sealed record Review(DataTable Legacy, Dictionary<int, string> Labels);

    public static Review ToLegacy(DataTable table)
    {
        // Four rows are the minimum: the start row plus three segments, the last of which closes.
        if (table.Rows.Count < 4) throw new InvalidOperationException("Introduce al menos tres vértices más la fila final de cierre.");
        static string Id(DataRow row) => Label(row[6].ToString()!);
        var rows = table.Rows.Cast<DataRow>().ToList();
        // The closure match is case-sensitive, while the uniqueness check below ignores case.
        if (Id(rows[0]).Length == 0 || Id(rows[0]) != Id(rows[^1])) throw new InvalidOperationException("La última fila debe cerrar en el mismo vértice de la primera fila.");
        var ids = rows.Take(rows.Count - 1).Select(Id).ToList();
        if (ids.Any(id => !IsIdentifier(id)) || ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ids.Count)
            throw new InvalidOperationException("Usa nombres de punto únicos de hasta 80 caracteres; solo se repite el vértice de cierre.");
        if (!rows[0].ItemArray.Take(6).All(v => string.IsNullOrWhiteSpace(v?.ToString()))) throw new InvalidOperationException("La primera fila solo lleva vértice y coordenadas; los tramos empiezan en la segunda.");
        // Y and X may differ by up to 0.002; if either value fails to parse, that check is
        // skipped.
        foreach (var index in new[] { 7, 8 }) if (DerroteroTableReader.TryNumber(rows[0][index].ToString(), out var initial) && DerroteroTableReader.TryNumber(rows[^1][index].ToString(), out var final) && Math.Abs(initial - final) > .002) throw new InvalidOperationException("Las coordenadas de cierre no coinciden con las iniciales. Revisa ambas filas.");

        var legacy = new DataTable(); for (var i = 0; i < 6; i++) legacy.Columns.Add("C" + i);
        var labels = new Dictionary<int, string>(); var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); var used = new HashSet<int>();
        foreach (var id in ids)
        {
            // The regex is case-sensitive, so "p12" gets no number here. With ids ["P3", "A",
            // "3"], P3 keeps 3, while A and "3" are numbered in the next loop.
            var match = Regex.Match(id, @"^[PV]?(\d+)$");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var n) && n > 0 && used.Add(n)) numbers[id] = n;
        }
        var next = 1;
        foreach (var id in ids)
        {
            // next never decreases, so the example above gives A 1 and "3" 2.
            if (!numbers.ContainsKey(id)) { while (used.Contains(next)) next++; numbers[id] = next; used.Add(next); }
            labels[numbers[id]] = id;
        }

        for (var i = 0; i < ids.Count; i++)
        {
            var start = rows[i]; var end = rows[i + 1]; var startId = ids[i]; var endId = Id(end);
            // The persisted shape is still legacy, so each segment must explain
            // its endpoints unambiguously. Accept the terse shared-vertex form
            // only when there is a single sensible reading.
            var from = Label(end[0].ToString()!); var to = Label(end[1].ToString()!);
            // Blank From or To cells default to the expected endpoints; filled ones must match
            // exactly after trimming.
            if (from.Length == 0) from = startId;
            if (to.Length == 0) to = endId;
            if (from != startId || to != endId) throw new InvalidOperationException($"Fila {i + 2}: el tramo debe unir {startId} con {endId}, según la secuencia de vértices.");
            // Nonblank parts are joined with single spaces, for example "N 45° E".
            var bearing = string.Join(" ", new[] { end[2], end[3], end[4] }.Select(v => v.ToString()!.Trim()).Where(v => v.Length > 0));
            // Each row holds the start number, the start coordinates, an en-dash segment label
            // such as "1–2", the bearing and the end row's distance.
            legacy.Rows.Add(numbers[startId].ToString(), start[7], start[8], $"{numbers[from]}–{numbers[to]}", bearing, end[5]);
        }
        return new Review(legacy, labels);
    }

}
