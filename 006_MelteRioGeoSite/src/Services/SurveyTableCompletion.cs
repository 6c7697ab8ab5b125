/*
 * Fills blank cells of a nine-column survey traverse table, where row 0 is the first vertex and
 * the last row closes back on it. It first fills leg endpoints from vertex labels and the opening
 * coordinates from the closing row. It then derives distance and bearing for each leg whose two
 * ends have coordinates. Next it turns every leg with a bearing and distance into north/east
 * offsets and solves the blank coordinates of each connected group by least squares against the
 * known ones, after which a second bearing pass covers legs whose coordinates were just deduced.
 * Filled cells are never overwritten; conflicts go to the issue list.
 */
using System.Data;
using System.Globalization;

namespace MelteRio.GeoSite.Services;

/// <summary>Completes only empty survey-table cells and only from coordinate or leg evidence.</summary>
public static class SurveyTableCompletion
{
    /// <summary>
    /// One written cell: row and column index, the text written and a reason in Spanish.
    /// </summary>
    public sealed record Cell(int Row, int Column, string Value, string Reason);

    public sealed record Report(List<Cell> Calculated, List<string> Issues);

    /// <summary>
    /// Leg between node rows A and B, with expected north (DY) and east (DX) offsets from A to B
    /// and the largest residual in metres accepted before the leg is reported.
    /// </summary>
    private sealed record Leg(int A, int B, double DY, double DX, double Tolerance);

    /// <summary>
    /// Fills blank cells, but leaves least-squares coordinates unwritten in any group where a leg
    /// disagrees beyond its tolerance.
    /// </summary>
    public static Report Complete(DataTable table, IReadOnlySet<string>? arcStarts = null) => CompleteCore(table, arcStarts, false);

    /// <summary>
    /// Same as Complete, except deduced coordinates are also written for groups whose legs
    /// disagree, with the reason marked as an adjustment.
    /// </summary>
    public static Report Reconcile(DataTable table, IReadOnlySet<string>? arcStarts = null) => CompleteCore(table, arcStarts, true);

    private static Report CompleteCore(DataTable table, IReadOnlySet<string>? arcStarts, bool adjust)
    {
        var changes = new List<Cell>();
        var issues = new List<string>();
        // n is the closing row's index; rows 0..n-1 are distinct vertices and row n repeats row 0,
        // so at least three rows and exactly nine columns are required, otherwise an empty report
        // is returned.
        var n = table.Rows.Count - 1;
        if (n < 2 || table.Columns.Count != 9) return new(changes, issues);

        string Text(int r, int c) => table.Rows[r][c].ToString()!.Trim();
        bool Empty(int r, int c) => string.IsNullOrWhiteSpace(Text(r, c));
        bool Number(int r, int c, out double value) => DerroteroTableReader.TryNumber(Text(r, c), out value);
        void Set(int r, int c, string value, string reason)
        {
            // Only blank cells receive a value and a blank value is ignored, so entered data is
            // never overwritten and every recorded change is a real write.
            if (!Empty(r, c) || string.IsNullOrWhiteSpace(value)) return;
            table.Rows[r][c] = value;
            changes.Add(new(r, c, value, reason));
        }
        // A leg is skipped as a curve when its angle column starts with CURVA or its starting
        // vertex is listed in arcStarts.
        bool Gap(int r) => Text(r, 3).StartsWith("CURVA", StringComparison.OrdinalIgnoreCase) ||
            (arcStarts?.Contains(ArrivalSurveyTable.Label(Text(r - 1, 6))) ?? false);

        for (var r = 1; r <= n; ++r)
        {
            // Desde takes the previous vertex's label and Hasta this row's, so row r describes the
            // leg from vertex r-1 to vertex r.
            Set(r, 0, ArrivalSurveyTable.Label(Text(r - 1, 6)), "secuencia de vértices");
            Set(r, 1, ArrivalSurveyTable.Label(Text(r, 6)), "secuencia de vértices");
        }
        for (var c = 7; c <= 8; ++c)
        {
            // Columns 7 and 8 hold north and east; a closing row more than 0.002 off the opening
            // row is reported but kept, and a blank opening coordinate is copied from the closing
            // row.
            if (Number(0, c, out var first) && Number(n, c, out var last) && Math.Abs(first - last) > 0.002)
                issues.Add("Las coordenadas iniciales y de cierre no coinciden.");
            if (Empty(0, c) && Number(n, c, out _)) Set(0, c, Text(n, c), "fila de cierre");
        }

        bool Consecutive(int r)
        {
            // Also run by each bearing pass and by leg building, so the same mismatch message can
            // be added several times; the final Distinct collapses them.
            var ok = ArrivalSurveyTable.Label(Text(r, 0)) == ArrivalSurveyTable.Label(Text(r - 1, 6)) &&
                ArrivalSurveyTable.Label(Text(r, 1)) == ArrivalSurveyTable.Label(Text(r, 6));
            if (!ok) issues.Add($"Fila {r + 1}: el tramo no coincide con la secuencia de vértices; revisa Desde/Hasta.");
            return ok;
        }

        // Runs before and after coordinate deduction; the second run fills legs whose end
        // coordinates were blank the first time.
        void DeriveBearings()
        {
            for (var r = 1; r <= n; ++r)
            {
                if (!Consecutive(r) || Gap(r)) continue;
                if (!Number(r - 1, 7, out var py) || !Number(r - 1, 8, out var px) ||
                    !Number(r, 7, out var y) || !Number(r, 8, out var x)) continue;

                var dy = y - py;
                var dx = x - px;
                var length = Math.Sqrt(dy * dy + dx * dx);
                // Coincident points give no direction, so no distance or bearing is derived.
                if (length < 0.001) continue;

                var tramo = Text(r, 0) + "–" + Text(r, 1);
                Set(r, 5, length.ToString("0.#########", CultureInfo.InvariantCulture), "distancia por coordenadas");

                var parsed = ArrivalSurveyTable.SplitBearing(SurveyBearing.FromDelta(dx, dy));
                var derived = Text(r, 2).ToUpperInvariant();
                var third = Text(r, 4).ToUpperInvariant();
                // A missing first letter is chosen to pair with the second: if the second is N or
                // S the first becomes E or W by the sign of dx, otherwise it comes from the
                // bearing computed from the offsets.
                if (derived.Length == 0)
                    derived = Prime(third) ? dx >= 0 ? "E" : "W" : parsed.Item1;
                // A missing second letter is taken from the other axis, by the sign of the
                // matching offset.
                if (third.Length == 0)
                    third = Cardinal(derived) ? (dy >= 0 ? "N" : "S") : (dx >= 0 ? "E" : "W");

                var derivedDirection = Direction(derived);
                var thirdDirection = Direction(third);
                // Projections of the offset on the two letter directions; a valid quadrant bearing
                // pairs one N/S letter with one E/W letter and has both projections non-negative.
                // Example: first letter N, second E, dx=1, dy=1.732 gives component 1.732 and
                // completion 1, so angle = atan2(1, 1.732) = 30°, measured from the first letter
                // toward the second.
                var component = (dx * derivedDirection.Item1) + (dy * derivedDirection.Item2);
                var completion = (dx * thirdDirection.Item1) + (dy * thirdDirection.Item2);
                if (!(Prime(derived) && Cardinal(third)) && !(Cardinal(derived) && Prime(third)) ||
                    component < -0.000001 || completion < -0.000001)
                {
                    issues.Add($"{tramo}: las direcciones indicadas contradicen las coordenadas.");
                    continue;
                }

                var angle = Math.Atan2(Math.Max(0, completion), Math.Max(0, component)) * 180.0 / Math.PI;

                // An angle already typed is checked against the coordinate azimuth; if it fails
                // and both letters were blank, the swapped letter order is tried, otherwise the
                // leg is reported and left untouched.
                if (!Empty(r, 3) && !Validate(derived, third))
                {
                    if (Empty(r, 2) && Empty(r, 4) && Validate(third, derived)) (derived, third) = (third, derived);
                    else
                    {
                        issues.Add($"{tramo}: el ángulo indicado contradice las coordenadas; se conserva para revisión.");
                        continue;
                    }
                }
                Set(r, 2, derived, "rumbo por coordenadas");
                Set(r, 3, SurveyBearing.Angle(angle), "rumbo por coordenadas");
                Set(r, 4, third, "rumbo por coordenadas");

                // Joins the given letters with the typed angle into a bearing and accepts it when
                // its azimuth matches atan2(dx, dy), the clockwise-from-north direction of the
                // offset.
                bool Validate(string p, string q)
                {
                    if (!BearingTraverseService.TryAzimuth(p + " " + Text(r, 3) + " " + q, out var azimuth)) return false;
                    var expected = Math.Atan2(dx, dy) * 180.0 / Math.PI;
                    // Tolerance is half an arc-second plus the angle subtended by 0.02 m at the
                    // leg length; IEEERemainder wraps the difference into -180..180, so 359.9 and
                    // 0.1 compare as 0.2.
                    return Math.Abs(Math.IEEERemainder(azimuth - expected, 360)) <= (0.5 / 3600.0) + (Math.Atan2(0.02, length) * 180 / Math.PI);
                }
            }
        }

        DeriveBearings();

        var legs = new List<Leg>();
        for (var r = 1; r <= n; ++r)
        {
            if (!Consecutive(r) || Gap(r)) continue;
            // Blank parts are dropped so a partial bearing still reaches TryAzimuth.
            var bearing = string.Join(" ", new[] { Text(r, 2), Text(r, 3), Text(r, 4) }.Where(s => s.Length > 0));
            if (!BearingTraverseService.TryAzimuth(bearing, out var azimuth) || !Number(r, 5, out var distance) || distance <= 0) continue;
            var radians = azimuth * Math.PI / 180.0;
            // B is r % n, so the closing row maps onto node 0 and the loop closes on the first
            // vertex. Offsets use azimuth clockwise from north, so north = d·cos and east = d·sin.
            // Tolerance is at least 0.02 m; otherwise it sums the distance's HalfUnit value, 0.002
            // m, and half an arc-second of direction error over the distance (π/648000 is one
            // arc-second in radians).
            legs.Add(new(r - 1, r % n, distance * Math.Cos(radians), distance * Math.Sin(radians),
                Math.Max(0.02, SurveyTextSyntax.HalfUnit(Text(r, 5), 0.0005) + 0.002 + distance * Math.PI / 648000.0 * 0.5)));
        }

        // Closed sequential components. Aggregate unknowns and solve them jointly.
        // Existing values are never changed; discrepancies are reported instead.
        var visited = new HashSet<int>();
        // Breadth-first search over nodes 0..n-1 groups vertices linked by usable legs; each group
        // is solved on its own, and groups with no legs are skipped.
        for (var start = 0; start < n; ++start)
        {
            if (!visited.Add(start)) continue;
            var component = new HashSet<int> { start };
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                foreach (var edge in legs.Where(e => e.A == node || e.B == node))
                {
                    var next = edge.A == node ? edge.B : edge.A;
                    if (component.Add(next)) { visited.Add(next); queue.Enqueue(next); }
                }
            }
            var edges = legs.Where(e => component.Contains(e.A) && component.Contains(e.B)).ToList();
            if (edges.Count == 0) continue;

            var changed = new List<Cell>();
            var adjusted = false;
            foreach (var column in new[] { 7, 8 })
            {
                // A coordinate column is left alone for the group if any filled cell in it is not
                // a number.
                if (component.Any(i => !Empty(i, column) && !Number(i, column, out _))) continue;
                var known = new Dictionary<int, double>();
                foreach (var i in component)
                    if (Number(i, column, out var value)) known[i] = value;
                var unknown = component.Where(i => !known.ContainsKey(i)).ToList();
                // Without one known coordinate the offsets fix only relative positions, so nothing
                // is deduced.
                if (known.Count == 0)
                {
                    if (unknown.Count > 0) issues.Add((column == 7 ? "Norte" : "Este") + ": falta una coordenada de referencia para deducir este grupo de puntos.");
                    continue;
                }
                var values = new Dictionary<int, double>(known);
                if (unknown.Count > 0)
                {
                    var size = unknown.Count;
                    var index = unknown.Select((node, i) => (node, i)).ToDictionary(v => v.node, v => v.i);
                    var a = new double[size, size];
                    var b = new double[size];
                    // Each leg is the equation x_B - x_A = d; known ends move to the right side
                    // and the rest is accumulated as normal equations (AᵀA)x = Aᵀd, giving a
                    // least-squares fit when a loop over-determines the unknowns. Example: A known
                    // at 100, B unknown, d = 5 gives term (ib, 1) and d = 105, so a[ib,ib] += 1
                    // and b[ib] += 105.
                    foreach (var edge in edges)
                    {
                        var d = column == 7 ? edge.DY : edge.DX;
                        var terms = new List<(int I, double C)>();
                        if (index.TryGetValue(edge.A, out var ia)) terms.Add((ia, -1));
                        else d += known[edge.A];
                        if (index.TryGetValue(edge.B, out var ib)) terms.Add((ib, 1));
                        else d -= known[edge.B];
                        foreach (var (i, ci) in terms)
                        {
                            b[i] += ci * d;
                            foreach (var (j, cj) in terms) a[i, j] += ci * cj;
                        }
                    }
                    var solved = Solve(a, b);
                    // A singular system skips only this column; the other column's results are
                    // still considered.
                    if (solved is null) { issues.Add("Los datos no determinan una solución única para las coordenadas vacías."); continue; }
                    for (var i = 0; i < size; ++i) values[unknown[i]] = solved[i];
                }
                // Every leg in the group is checked, not only those touching unknowns, so
                // disagreement among entered values alone also marks the group as adjusted.
                foreach (var edge in edges)
                {
                    var error = Math.Abs(values[edge.B] - values[edge.A] - (column == 7 ? edge.DY : edge.DX));
                    if (error > edge.Tolerance)
                    {
                        adjusted = true;
                        issues.Add($"{Text(edge.A, 6)}–{Text(edge.B, 6)}: discrepancia de {error:F3} m en {(column == 7 ? "Norte" : "Este")}; se conservan los valores introducidos.");
                    }
                }
                foreach (var i in unknown)
                    if (values.TryGetValue(i, out var value))
                        changed.Add(new(i, column, Deb(value), "coordenada deducida de rumbos y distancias con referencias conocidas"));
            }
            // Writes happen after both columns are processed, so one out-of-tolerance leg in
            // either column holds back both columns' deduced values unless adjust is set.
            if (!adjusted || adjust)
                foreach (var cell in changed) Set(cell.Row, cell.Column, cell.Value, cell.Reason + (adjusted ? "; ajuste por mínimos cuadrados, referencias existentes conservadas" : ""));
        }

        // Deduced values land on rows 0..n-1 only; the closing row copies row 0 afterwards.
        for (var c = 7; c <= 8; ++c)
            if (Number(0, c, out _)) Set(n, c, Text(0, c), "cierre vinculado al primer vértice");

        DeriveBearings();

        return new(changes, issues.Distinct().ToList());
    }

    /// <summary>
    /// Solves in place: a and b are overwritten and b itself is returned. Each pivot row is scaled
    /// to 1 and cleared from every other row, so b holds the solution once all columns are done; a
    /// pivot below 1e-12 or a non-finite result yields null.
    /// </summary>
    private static double[]? Solve(double[,] a, double[] b)
    {
        // Gaussian elimination with partial pivoting; singular systems yield null.
        var size = b.Length;
        for (var col = 0; col < size; ++col)
        {
            var pivot = col;
            for (var row = col + 1; row < size; ++row) if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
            if (Math.Abs(a[pivot, col]) < 1.0e-12) return null;
            if (pivot != col)
            {
                for (var i = col; i < size; ++i) (a[col, i], a[pivot, i]) = (a[pivot, i], a[col, i]);
                (b[col], b[pivot]) = (b[pivot], b[col]);
            }
            var divisor = a[col, col];
            for (var i = col; i < size; ++i) a[col, i] /= divisor;
            b[col] /= divisor;
            for (var row = 0; row < size; ++row)
            {
                if (row == col) continue;
                var factor = a[row, col];
                for (var i = col; i < size; ++i) a[row, i] -= factor * a[col, i];
                b[row] -= factor * b[col];
            }
        }
        return b.All(double.IsFinite) ? b : null;
    }

    /// <summary>
    /// Invariant culture with up to nine decimals, so output uses a dot and drops trailing zeros.
    /// </summary>
    internal static string Deb(double v) => v.ToString("0.#########", CultureInfo.InvariantCulture);
    /// <summary>
    /// O is accepted as west alongside W.
    /// </summary>
    internal static bool Cardinal(string d) => d is "E" or "W" or "O";
    internal static bool Prime(string d) => d is "N" or "S";
    /// <summary>
    /// Unit vectors as (east, north); letters outside N, S, E, W and O give NaN, but such letters
    /// already fail the pairing test in DeriveBearings.
    /// </summary>
    internal static (double East, double North) Direction(string d) => d switch
    {
        "N" => (0, 1), "S" => (0, -1), "E" => (1, 0), "W" or "O" => (-1, 0), _ => (double.NaN, double.NaN)
    };
}
