using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    private sealed partial class LayoutContext
    {
        private List<AnnotationPlacementSolver.Candidate<JointTarget>> BuildRoutedDomains(PropertyLine line, Segment segment, string prefix, long coordinateType)
        {
            var domain = new List<AnnotationPlacementSolver.Candidate<JointTarget>>();

            var anchor = Project(segment.A);

            // El tamaño del texto real determina cuánto debe avanzar la diagonal.
            // Si se calcula con una diagonal fija, texto, leader y emplazamiento
            // pueden invadirse entre sí aunque la caja de texto aislada parezca libre.
            DocumentationLayout.Box textRelative, markerRelative;

            using (var measurement = new SubTransaction(_doc))
            {
                measurement.Start();
                var probe = _doc.Create.NewSpotCoordinate(_view, segment.StartReference, segment.A, segment.A + _right * _offset, segment.A + _right * _offset * 2, segment.A, false);
                probe.ChangeTypeId(RoutedCoordinateService.CoordinateType(_doc, coordinateType).Id);
                SetPointPrefix(probe, prefix);
                _doc.Regenerate();
                probe.TextPosition = segment.A;
                _doc.Regenerate();
                var marker = RoutedCoordinateService.Symbol(_doc, coordinateType);
                if (!marker.IsActive) marker.Activate();
                var markerInstance = _doc.Create.NewFamilyInstance(segment.A, marker, _view);
                _doc.Regenerate();
                if (CoordinateTextBox(probe, false, 0) is not { } rawText || TextBox(markerInstance) is not { } rawMarker)
                {
                    measurement.RollBack();
                    return domain;
                }

                textRelative = new(rawText.Left - anchor.X, rawText.Bottom - anchor.Y, rawText.Right - anchor.X, rawText.Top - anchor.Y);
                markerRelative = new(rawMarker.Left - anchor.X, rawMarker.Bottom - anchor.Y, rawMarker.Right - anchor.X, rawMarker.Top - anchor.Y);
                measurement.RollBack();
            }

            var textWidth = textRelative.Right - textRelative.Left;
            double Mm(double value) => UnitUtils.ConvertToInternalUnits(value * _view.Scale, UnitTypeId.Millimeters);

            void Candidate(List<DocumentationLayout.Point> points, int horizontal)
            {
                var end = points[^1];
                var arc = textWidth + Math.Max(Math.Abs(markerRelative.Left), Math.Abs(markerRelative.Right)) + _gap * 3;
                var boxOrigin = end + new DocumentationLayout.Point(arc * horizontal, 0);
                var x = horizontal > 0
                    ? boxOrigin.X + markerRelative.Left - _gap - textRelative.Right
                    : boxOrigin.X + markerRelative.Right + _gap - textRelative.Left;
                var textOrigin = new DocumentationLayout.Point(x, boxOrigin.Y + _gap - textRelative.Bottom);

                // El emplazamiento se mide en coordenadas absolutas. La caja admisible se calcula desde el
                // texto y el símbolo ya posicionados, no desde una distancia fija al leader.
                var textBox = new DocumentationLayout.Box(
                    textRelative.Left + textOrigin.X, textRelative.Bottom + textOrigin.Y,
                    textRelative.Right + textOrigin.X, textRelative.Top + textOrigin.Y);
                var markerBox = new DocumentationLayout.Box(
                    markerRelative.Left + boxOrigin.X, markerRelative.Bottom + boxOrigin.Y,
                    markerRelative.Right + boxOrigin.X, markerRelative.Top + boxOrigin.Y);
                var body = new DocumentationLayout.Box(
                    Math.Min(textBox.Left, markerBox.Left), Math.Min(textBox.Bottom, markerBox.Bottom),
                    Math.Max(textBox.Right, markerBox.Right), Math.Max(textBox.Top, markerBox.Top));

                // La ruta se comprueba completa. Comprobar solo el tramo final permitía que
                // el símbolo «joint» pasara atravesando otra anotación o llegara de refilón.
                if (!Free(body, 0)) return;
                var routePoints = points.Append(boxOrigin).ToList();
                var arrowCandidate = ArrowBox(coordinateType, anchor, routePoints[1], Mm(1));
                if (!ArrowFree(arrowCandidate, anchor)) return;
                var route = routePoints.Zip(routePoints.Skip(1), (left, right) => (left, right)).ToList();
                for (var index = 0; index < route.Count; index++)
                {
                    var (first, second) = route[index];
                    if (!LeaderFree(first, second, second)) return;
                    // El final ya está validado por la caja expandida del texto/símbolo. Si una
                    // vuelta intermedia entra en la caja descendida, el QC la detecta como colisión
                    // espuria: el leader pasa «dentro» de la propia anotación que describe.
                    if (index < route.Count - 1 && DocumentationLayout.SegmentHitsBox(first, second, body.Expand(_gap)))
                        return;
                    // La ruta no ignora inicio ni final porque está contigua a ellos. Se comparan
                    // sus segmentos no contiguos para impedir cruces de líneas completas.
                    for (var later = index + 2; later < route.Count; later++)
                        if (DocumentationLayout.SegmentsCross(first, second, route[later].left, route[later].right)) return;
                }
                var diagonalRevealed = Math.Abs(routePoints[1].X - anchor.X) > 1E-6 && Math.Abs(routePoints[1].Y - anchor.Y) > 1E-6;
                var cost = route.Sum(r => (r.right - r.left).Length) + Mm(diagonalRevealed ? 120 : 100);
                domain.Add(new(new JointTarget(line, segment, prefix, true, routePoints[1], boxOrigin, textOrigin, 0, false, routePoints, false, 0), body, route, cost, arrowCandidate, Mm(1)));
            }

            // Se priorizan trayectorias ortogonales pequeñas antes que diagonales largas.
            // Así la anotación conserva una continuidad visual con la línea cuando existe
            // espacio, en vez de aparecer en una esquina arbitraria del dibujo.
            foreach (var lateral in new[] { 2.0, 3, 4, 6, 8, 12, 16, 24, 32, 48 })
            foreach (var vertical in new[] { 4.0, 6, 8, 12, 16, 24, 32, 48, 64, 96 })
            foreach (var horizontal in new[] { 1, -1 } )
            foreach (var verticalDirection in new[] { 1, -1 })
            foreach (var textSide in new[] { 1, -1 })
            {
                var airport = anchor + new DocumentationLayout.Point(Mm(lateral) * horizontal, 0);
                var end = airport + new DocumentationLayout.Point(0, Mm(vertical) * verticalDirection);
                Candidate([anchor, airport, end], textSide);
            }

            // Segunda familia distinta de la anotación recta: el vértice mínimo permite un primer tramo
            // ortogonal corto y un segundo tramo vertical más largo. Así no duplica el punto medio de la
            // oblicua, pero explora pasillos que la geometría fija no puede encontrar.
            foreach (var firstLat in new[] { 2.0, 4, 8, 16, 32 })
            foreach (var corner in new[] { 6.0, 12, 24, 48 })
            foreach (var vertical in new[] { 8.0, 16, 32, 64 })
            foreach (var firstSide in new[] { 1, -1 })
            foreach (var cornerSide in new[] { 1, -1 })
            foreach (var verticalDirection in new[] { 1, -1 })
            foreach (var textSide in new[] { 1, -1 })
            {
                var first = anchor + new DocumentationLayout.Point(0, Mm(firstLat) * firstSide);
                var middle = first + new DocumentationLayout.Point(Mm(corner) * cornerSide, 0);
                var end = middle + new DocumentationLayout.Point(0, Mm(vertical) * verticalDirection);
                Candidate([anchor, first, middle, end], textSide);
            }

            // Si los asientos cercanos ya están ocupados, una oblicua puede resolver el hueco
            // perdido. Se restringe al fallback para no añadir diagonales donde existe espacio claro.
            if (domain.Count < 20)
            foreach (var diagonal in new[] { 2.0, 3, 4, 6, 8, 12, 16, 24, 32 })
            foreach (var horizontal in new[] { 1, -1 })
            foreach (var vertical in new[] { 1, -1 })
            foreach (var textSide in new[] { 1, -1 })
            {
                var corner = anchor + new DocumentationLayout.Point(Mm(diagonal) * horizontal, Mm(diagonal) * vertical);
                Candidate([anchor, corner], textSide);
                foreach (var finalLength in new[] { 4.0, 8, 16, 32, 64, 96 })
                {
                    Candidate([anchor, corner, corner + new DocumentationLayout.Point(0, Mm(finalLength) * vertical)], textSide);
                    Candidate([anchor, corner, corner + new DocumentationLayout.Point(Mm(finalLength) * horizontal, 0)], textSide);
                }
            }

            // Último intento geométrico desde el mismo vértice del joint. Evita recolocar
            // el texto del punto anterior: obliga a salir desde la coordenada inicial.
            if (domain.Count == 0)
            foreach (var angle in new[] { 22.5, 67.5, 112.5, 157.5, 202.5, 247.5, 292.5, 337.5 })
            foreach (var firstLength in new[] { 0.5, 1.0, 2, 3, 4, 6, 8, 12, 16, 24, 32 })
            foreach (var textSide in new[] { 1, -1 })
            {
                var radians = angle * Math.PI / 180;
                var firstCorner = anchor + new DocumentationLayout.Point(Math.Cos(radians) * Mm(firstLength), Math.Sin(radians) * Mm(firstLength));
                Candidate([anchor, firstCorner], textSide);
                foreach (var finalLength in new[] { 4.0, 8, 16, 32, 64, 96 })
                foreach (var direction in new[] { 1, -1 })
                {
                    Candidate([anchor, firstCorner, firstCorner + new DocumentationLayout.Point(0, Mm(finalLength) * direction)], textSide);
                    Candidate([anchor, firstCorner, firstCorner + new DocumentationLayout.Point(Mm(finalLength) * direction, 0)], textSide);
                }
            }

            return domain;
        }

        public bool TryPlaceJoint(List<(PropertyLine Line, Segment Segment, string Prefix)> targets,
            long coordinateType, FamilySymbol bearingType, Report report, bool allowRouted = false)
        {
            var candidateGroups = BuildJointDomains(targets, coordinateType, bearingType, allowRouted);
            if (candidateGroups is null) return false;
            if (AppContext.TryGetSwitch("MelteRio.GeoSite.LayoutDiagnostics", out var layoutDiagnostics) && layoutDiagnostics)
            {
                Directory.CreateDirectory(GeoSiteLog.DirectoryPath);
                File.WriteAllText(Path.Combine(GeoSiteLog.DirectoryPath,
                    $"layout-domains-{_doc.Title}-{_view.Id.Value}-{_view.Scale}.json"),
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        Gap = _gap,
                        Domains = candidateGroups.Select((values, id) => new
                        {
                            Id = id, values[0].Target.Coordinate, values[0].Target.Prefix,
                            Candidates = values.Select(c => new { c.Body, c.Cost, c.Arrow, c.ArrowLength, Leaders = c.Leaders.Select(l => new { Start = l.From, End = l.To }) })
                        })
                    }));
            }
            if (!AnnotationPlacementSolver.TrySolve(candidateGroups, _gap, out var selected)) return false;
            var occupiedBefore = new Dictionary<long, DocumentationLayout.Box>(_occupied);
            var leadersBefore = _leaders.ToList();
            var coordinatesBefore = new Dictionary<long, CoordinatePlacement>(_generatedCoordinates);
            var createdBefore = report.Created;
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    CommitJoint(selected, coordinateType, bearingType, report);
                    sub.Commit();
                }
                catch (InvalidOperationException ex) when (ex.Message.StartsWith("No hay espacio", StringComparison.Ordinal))
                {
                    sub.RollBack();
                    _occupied.Clear();
                    foreach (var item in occupiedBefore) _occupied.Add(item.Key, item.Value);
                    _leaders.Clear();
                    _leaders.AddRange(leadersBefore);
                    _generatedCoordinates.Clear();
                    foreach (var item in coordinatesBefore) _generatedCoordinates.Add(item.Key, item.Value);
                    report.Created = createdBefore;
                    return false;
                }
                GeoSiteLog.Write("JOINT_LAYOUT_ACCEPTED",
                    $"View={_view.Id.Value}; escala=1:{_view.Scale}; anotaciones={selected.Count}");
                return true;
            }
        }
    }
}
