/*
 * Checks that a Revit property line in the given document reproduces an expected survey traverse
 * within fixed tolerances, and throws InvalidOperationException with a Spanish message at the
 * first mismatch. Validate reads the one closed boundary loop and converts each segment start to
 * shared coordinates in metres. It then matches native vertices to expected points nearest-first
 * and requires the same cyclic order in either direction. Segment kinds, arc geometry, area and
 * perimeter are compared next, and a result with per-vertex and per-arc readings is returned only
 * when every check passes.
 */
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>Verifica que la <see cref="PropertyLine"/> persistida es exactamente el derrotero aceptado.</summary>
public static class PropertyLineValidationService
{
    /// <summary>
    /// Five millimetres, used for vertex, elevation, arc center, radius, arc length and perimeter
    /// differences; an error of 0.004 m passes and 0.006 m fails.
    /// </summary>
    private const double CoordinateToleranceMeters = 0.005;
    /// <summary>
    /// Area gets its own limit because it is measured in square metres, not metres like the linear
    /// checks.
    /// </summary>
    private const double AreaToleranceSquareMeters = 0.01;

    /// <summary>
    /// Stops at the first failed check instead of collecting errors, so a returned result always
    /// describes a boundary that passed everything; a null expectedZ skips every elevation
    /// comparison.
    /// </summary>
    public static PropertyLineValidationResult Validate(
        Document doc,
        PropertyLine propertyLine,
        IReadOnlyList<SurveyPoint> expectedPoints,
        double? expectedZ)
    {
        SurveyMath.Validate(expectedPoints);
        if (expectedZ is { } z && !double.IsFinite(z))
            throw new InvalidOperationException("La elevación esperada no es finita.");

        // The cast to Element reaches the owning Document; later conversions use
        // doc.ActiveProjectLocation, which only makes sense for an element of that same document.
        if (!((Element)propertyLine).Document.Equals(doc))
            throw new InvalidOperationException("El lindero no pertenece al documento que se valida.");

        IList<CurveLoop> loops = RevitCompatibility.GetBoundary(propertyLine);
        if (loops.Count != 1 || loops[0].IsOpen())
            throw new InvalidOperationException("La Property Line nativa debe tener un único contorno cerrado.");

        List<Curve> curves = loops[0].ToList();
        // One segment per expected point, since the loop is closed and each segment is later tied
        // to the vertex it starts from.
        if (curves.Count != expectedPoints.Count)
            throw new InvalidOperationException(
                $"La frontera nativa tiene {curves.Count} tramos; se esperaban {expectedPoints.Count}.");

        var nativeStarts = new List<XYZ>();
        var actual = new List<(double E, double N, double Elevation)>();
        double actualPerimeter = 0;
        for (int i = 0; i < curves.Count; i++)
        {
            Curve curve = curves[i];
            if ((curve is not Line and not Arc) || !curve.IsBound)
                throw new InvalidOperationException("La frontera nativa debe contener rectas o arcos circulares acotados.");

            XYZ start = curve.GetEndPoint(0);
            XYZ end = curve.GetEndPoint(1);
            if (!Finite(start) || !Finite(end) || !double.IsFinite(curve.Length))
                throw new InvalidOperationException("La frontera nativa contiene geometría no finita.");

            // The modulo wraps the last segment round to the first, so the closing gap is checked
            // too; this 1e-6 m limit is far tighter than the 5 mm matching tolerance.
            XYZ nextStart = curves[(i + 1) % curves.Count].GetEndPoint(0);
            if (ToMeters(end.DistanceTo(nextStart)) > 0.000001)
                throw new InvalidOperationException("Los extremos nativos no forman una cadena cerrada continua.");

            nativeStarts.Add(start);
            // Only start points are recorded, one per segment, because each end already equals the
            // next start; GetProjectPosition gives shared east/north/elevation values in feet,
            // which are converted to metres next.
            ProjectPosition p = doc.ActiveProjectLocation.GetProjectPosition(start);
            double e = ToMeters(p.EastWest), north = ToMeters(p.NorthSouth), elevation = ToMeters(p.Elevation);
            if (!double.IsFinite(e) || !double.IsFinite(north) || !double.IsFinite(elevation))
                throw new InvalidOperationException("Revit devolvió coordenadas compartidas no finitas.");
            actual.Add((e, north, elevation));
            // Summing curve lengths means arcs add their arc length, not their chord.
            actualPerimeter += ToMeters(curve.Length);
        }
        // Pairwise plan comparison of all vertices; two coincident vertices would let one expected
        // point claim either of them, which would make the greedy match below ambiguous.
        for (int i = 0; i < actual.Count; i++)
            for (int j = i + 1; j < actual.Count; j++)
                if (Distance(actual[i].E, actual[i].N, actual[j].E, actual[j].N) < 0.000001)
                    throw new InvalidOperationException("La frontera nativa contiene vértices X/Y duplicados.");

        var availableNativeIndexes = Enumerable.Range(0, actual.Count).ToHashSet();
        var readings = new List<PropertyLineVertexReading>();
        // Indexed by native vertex and holding the matched expected point's index; -1 marks a
        // native vertex that has not been claimed yet.
        var nativeIndexByExpectedPoint = Enumerable.Repeat(-1, actual.Count).ToArray();

        // Cada punto esperado se resuelve con la correspondencia única más cercana;
        // la orientación circular se valida más abajo.
        var pointMatchOrder = Enumerable.Range(0, expectedPoints.Count)
            .OrderBy(i => actual.Min(v => Distance(v.E, v.N, expectedPoints[i].EastingMeters, expectedPoints[i].NorthingMeters)))
            .ToList();

        // Expected points that lie closest to some native vertex go first, so a clear match is not
        // taken by a farther point; each claimed native index is removed, which keeps the pairing
        // one-to-one.
        foreach (int expectedIndex in pointMatchOrder)
        {
            SurveyPoint point = expectedPoints[expectedIndex];
            int nativeIndex = availableNativeIndexes
                .OrderBy(i => Distance(actual[i].E, actual[i].N, point.EastingMeters, point.NorthingMeters))
                .First();
            availableNativeIndexes.Remove(nativeIndex);
            nativeIndexByExpectedPoint[nativeIndex] = expectedIndex;
            (double E, double N, double Elevation) current = actual[nativeIndex];
            double horizontal = Distance(current.E, current.N, point.EastingMeters, point.NorthingMeters);
            double? vertical = expectedZ is { } baseZ ? Math.Abs(current.Elevation - baseZ) : null;
            if (horizontal > CoordinateToleranceMeters)
                throw new InvalidOperationException(
                    $"P{point.Number}: la frontera nativa difiere {horizontal:0.######} m en coordenadas compartidas (máximo 0.005 m).");
            // A null vertical makes this pattern false, so the check is skipped when no expectedZ
            // is given.
            if (vertical is > CoordinateToleranceMeters)
                throw new InvalidOperationException(
                    $"P{point.Number}: la elevación compartida nativa difiere {vertical:0.######} m (máximo 0.005 m).");

            readings.Add(new PropertyLineVertexReading
            {
                PointNumber = point.Number,
                NativeVertexIndex = nativeIndex,
                EastingMeters = current.E,
                NorthingMeters = current.N,
                SharedElevationMeters = current.Elevation,
                HorizontalErrorMeters = horizontal,
                VerticalErrorMeters = vertical,
            });
        }

        if (availableNativeIndexes.Count != 0 || nativeIndexByExpectedPoint.Any(i => i < 0))
            throw new InvalidOperationException("Hay extremos nativos sin correspondencia única con el derrotero.");
        // Checks the other direction as well: each native vertex must lie within 5 mm of some
        // expected point, not merely be the nearest one still free.
        foreach ((double E, double N, double Elevation) value in actual)
            if (expectedPoints.Min(p => Distance(value.E, value.N, p.EastingMeters, p.NorthingMeters))
                > CoordinateToleranceMeters)
                throw new InvalidOperationException("Hay un vértice nativo sin coordenada esperada equivalente.");

        // El extremo inicial puede cambiar; se exige el mismo ciclo en uno de los dos sentidos.
        int n = actual.Count;
        // This is the step from native vertex 0 to native vertex 1 in expected numbering. With n =
        // 4 and slots [2,3,0,1] it is (3-2+4)%4 = 1, the same direction. Slots [1,0,3,2] give
        // (0-1+4)%4 = 3 = n-1, which is reversed.
        int direction = (nativeIndexByExpectedPoint[1] - nativeIndexByExpectedPoint[0] + n) % n;
        if (direction != 1 && direction != n - 1)
            throw new InvalidOperationException("El orden de la frontera nativa no coincide con el derrotero.");
        // Every consecutive pair, including the wrap from the last vertex to the first, must take
        // that same step, which rejects any shuffled order.
        for (int i = 0; i < n; i++)
            if ((nativeIndexByExpectedPoint[(i + 1) % n] - nativeIndexByExpectedPoint[i] + n) % n != direction)
                throw new InvalidOperationException("La frontera nativa cambia la secuencia de vértices.");

        // Si el recorrido nativo es inverso, se intercambian los extremos de cada tramo esperado.
        var arcReadings = new List<PropertyLineArcReading>();
        for (int i = 0; i < n; i++)
        {
            // curves[i] runs from native vertex i to i+1, so these are the expected indices at its
            // two ends.
            int fromIndex = nativeIndexByExpectedPoint[i];
            int toIndex = nativeIndexByExpectedPoint[(i + 1) % n];
            // The point whose OutgoingArc describes this segment is the one it leaves in expected
            // order, which on a reversed loop is the segment's native end.
            SurveyPoint from = expectedPoints[direction == 1 ? fromIndex : toIndex];
            SurveyPoint to = expectedPoints[direction == 1 ? toIndex : fromIndex];
            if (from.OutgoingArc is null)
            {
                if (curves[i] is not Line)
                    throw new InvalidOperationException("Un tramo recto fue sustituido por una curva nativa.");
                continue;
            }
            if (curves[i] is not Arc arc)
                throw new InvalidOperationException("Un arco fue sustituido por una recta nativa.");

            SurveyArcMath.Geometry expected = SurveyArcMath.Resolve(from, to);
            ProjectPosition nativeCenter = doc.ActiveProjectLocation.GetProjectPosition(
                arc.Center);
            double centerE = ToMeters(nativeCenter.EastWest), centerN = ToMeters(nativeCenter.NorthSouth);
            double radius = ToMeters(arc.Radius);
            // The center is compared in shared plan coordinates, and radius and length in metres,
            // all at the 5 mm tolerance.
            if (Distance(centerE, centerN, expected.CenterE, expected.CenterN) > CoordinateToleranceMeters
                || Math.Abs(radius - expected.Radius) > CoordinateToleranceMeters
                || Math.Abs(ToMeters(arc.Length) - expected.Length) > CoordinateToleranceMeters)
                throw new InvalidOperationException(
                    $"P{from.Number}→P{to.Number}: centro, radio o longitud nativa no coincide con el arco esperado.");
            // Normalized parameter 0.5 is the arc midpoint whichever way the arc runs, so this
            // works for both directions. It separates arcs that agree on center, radius and length
            // but cover a different part of the circle.
            ProjectPosition nativeMid = doc.ActiveProjectLocation.GetProjectPosition(
                arc.Evaluate(0.5, true));
            SurveyPoint middle = expected.At(0.5);
            if (Distance(ToMeters(nativeMid.EastWest), ToMeters(nativeMid.NorthSouth),
                    middle.EastingMeters, middle.NorthingMeters) > CoordinateToleranceMeters)
                throw new InvalidOperationException("El arco nativo usa el lado o sentido incorrecto del círculo.");
            arcReadings.Add(new PropertyLineArcReading(
                from.Number, to.Number, radius, ToMeters(arc.Length), centerE, centerN));
        }

        // NativeArea comes back in internal square feet and is converted to square metres.
        double nativeArea = Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
            RevitCompatibility.NativeArea(propertyLine),
            UnitTypeId.SquareMeters);
        double expectedArea = SurveyMath.AreaSquareMeters(expectedPoints);
        double expectedPerimeter = SurveyMath.PerimeterMeters(expectedPoints);
        double areaDifference = Math.Abs(nativeArea - expectedArea);
        double perimeterDifference = Math.Abs(actualPerimeter - expectedPerimeter);
        // This runs before the tolerance checks because a NaN difference compares false against
        // any limit and would otherwise pass.
        if (!double.IsFinite(nativeArea) || nativeArea <= 0 || !double.IsFinite(actualPerimeter))
            throw new InvalidOperationException("Revit no devuelve un área o perímetro nativo válido.");
        if (areaDifference > AreaToleranceSquareMeters)
            throw new InvalidOperationException(
                $"El área nativa difiere {areaDifference:0.######} m² del derrotero (máximo 0.01 m²).");
        if (perimeterDifference > CoordinateToleranceMeters)
            throw new InvalidOperationException(
                $"El perímetro nativo difiere {perimeterDifference:0.######} m del derrotero (máximo 0.005 m).");

        // The vertical maximum counts missing elevation errors as 0, and vertices are reported in
        // native loop order rather than in match order.
        return new PropertyLineValidationResult
        {
            VertexCount = actual.Count,
            MaxHorizontalErrorMeters = readings.Max(v => v.HorizontalErrorMeters),
            MaxVerticalErrorMeters = readings.Max(v => v.VerticalErrorMeters ?? 0),
            AreaRevitSquareMeters = nativeArea,
            PerimeterRevitMeters = actualPerimeter,
            AreaDifferenceSquareMeters = areaDifference,
            PerimeterDifferenceMeters = perimeterDifference,
            ExpectedElevationMeters = expectedZ,
            Vertices = readings.OrderBy(v => v.NativeVertexIndex).ToList(),
            Arcs = arcReadings
        };
    }

    private static bool Finite(XYZ value)
        => double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);

    /// <summary>
    /// Revit's internal length unit is feet; every coordinate and length is converted before it is
    /// compared with survey values in metres.
    /// </summary>
    private static double ToMeters(double feet)
        => Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

    /// <summary>
    /// Plan distance only; elevation is checked separately.
    /// </summary>
    private static double Distance(double ax, double ay, double bx, double by)
        => Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
}
