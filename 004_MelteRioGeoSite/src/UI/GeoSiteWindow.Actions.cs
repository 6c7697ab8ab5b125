/*
 * Drives the dataset review and curve-editing part of the window. An import result fills the
 * dataset combo, and the chosen dataset replaces the shared Points collection and presets the
 * control-point fields. The flags _reviewRequired and _ocrReviewConfirmed set the review panel
 * text and the confirm button. While _loadingDataset is set, selection-change handling is skipped
 * during programmatic updates. Curve handlers attach or remove an arc leaving a start vertex,
 * check the ordered polygon, roll back on failure and mark the data for review. Create handlers
 * need a verified reference before they build and raise a property-line request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.UI
{
    public partial class GeoSiteWindow
    {
        /// <summary>
        /// With curvesOnly, only datasets containing curves are kept. If none remain, the method
        /// stops before touching any control, so the previous table stays. Otherwise the combo is
        /// bound while _loadingDataset is set, and the chosen dataset is then loaded explicitly.
        /// The choice is the first valid dataset, or index 0 if none is valid; for example, with
        /// three datasets where only the third is valid, selected is 2.
        /// </summary>
        private void LoadImportResult(DerroteroImportResult result, bool curvesOnly)
        {
            var datasets = curvesOnly ? result.Datasets.Where(d => d.ContainsCurves).ToList() : result.Datasets;
            // The stored source path changes only when datasets are loaded and the new path is
            // non-blank and differs from the file-name part of the current one.
            if (datasets.Count > 0 && !string.IsNullOrWhiteSpace(result.SourcePath) && result.SourcePath != Path.GetFileName(_recentSourcePath)) _recentSourcePath = result.SourcePath;
            if (datasets.Count == 0)
            {
                SetStatus(result.Message + " La tabla y fuente anteriores se conservan.");
                GeoSiteLog.Write("IMPORT_NO_DATA", result.Message);
                return;
            }
            // Set before the combo is rebound so DatasetCombo_SelectionChanged returns early while
            // ItemsSource and SelectedIndex are assigned.
            _loadingDataset = true;
            int selected = datasets.FindIndex(d => d.IsValid);
            if (selected < 0) selected = 0;
            try
            {
                DatasetCombo.ItemsSource = datasets;
                // The selection is cleared first and the real index assigned at the end of the
                // block, after the status text is filled.
                DatasetCombo.SelectedIndex = -1;
                DatasetReviewPanel.Visibility = Visibility.Visible;
                SourceFileText.Text = Path.GetFileName(result.SourcePath);
                SourceStatusText.Text = UiLanguage.Current.Choose(
                    $"{datasets.Count} tabla(s) · {datasets.Count(d => d.IsValid)} válida(s). Revisa la tabla seleccionada.",
                    $"{datasets.Count} table(s) · {datasets.Count(d => d.IsValid)} valid. Review the selected table.");
                SourceStatusText.ToolTip = result.Message;
                DatasetCombo.SelectedIndex = selected;
            }
            finally { _loadingDataset = false; }
            // Called here, outside the guarded block, because the selection handler skipped
            // loading while the flag was set.
            LoadDataset(datasets[selected]);
            // Datasets with curves open the Curves tab; all others open the first tab.
            MainTabs.SelectedItem = datasets[selected].ContainsCurves ? CurvesTab : MainTabs.Items[0];
            LoadTabs.SelectedIndex = 0;
            SaveRecentImport();
            GeoSiteLog.Write("IMPORT_DATASETS", $"{datasets.Count} derroteros detectados; se muestran por separado.");
        }

        /// <summary>
        /// Skips changes made by code. For a user change, SaveRecentImport runs once while the old
        /// dataset is still active and once after the new one is loaded.
        /// </summary>
        private void DatasetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingDataset) return;
            if (DatasetCombo.SelectedItem is DerroteroDataset d) { SaveRecentImport(); LoadDataset(d); SaveRecentImport(); }
        }

        /// <summary>
        /// An invalid dataset clears the draft points and returns early without filling Points; if
        /// it has curves and reference candidates, those become the control-point choices. A valid
        /// dataset replaces Points under _loadingDataset, picks vertex number 1 (or the first
        /// vertex) as control and resets the elevation to 0.000. Both paths reset the review flags
        /// from the dataset.
        /// </summary>
        private void LoadDataset(DerroteroDataset dataset)
        {
            _activeDataset = dataset;
            MappingUnitsCombo.SelectedIndex = 0;
            // Meter imports get no suffix; other units append their symbol and "→ m" to the file
            // name.
            string units = dataset.ImportUnit == LinearUnit.Meters ? "" : " · " + ImportLengthConversion.Symbol(dataset.ImportUnit) + " → m";
            SourceFileText.Text = Path.GetFileName(_recentSourcePath) + units;
            GeoControlPointCombo.ItemsSource = Points;
            RenderSourceCells(dataset);
            // Each source row becomes one line with 1-based column tags; a row ["A","B"] shows as
            // "[1] A | [2] B".
            RawCellsText.Text = string.Join("\n", dataset.SourceCells.Select(row => string.Join(" | ", row.Select((v, i) => $"[{i + 1}] {v}"))));
            // The mapping panel is expanded when the dataset needs column mapping or the source is
            // compact.
            ColumnMappingPanel.IsExpanded = dataset.NeedsColumnMapping || _compactSource;
            // The source-control button appears only when the control reference belongs to point
            // number 1 and both its easting and northing are present.
            UseSourceControlButton.Visibility = dataset.ControlReferencePointNumber == 1 && dataset.ControlReferenceEastingMeters.HasValue && dataset.ControlReferenceNorthingMeters.HasValue ? Visibility.Visible : Visibility.Collapsed;
            // Review is required when the dataset asks for it or is invalid. Confirmation starts
            // true only when no review is needed.
            _reviewRequired = dataset.RequiresReview || !dataset.IsValid;
            _ocrReviewConfirmed = !_reviewRequired;
            if (!dataset.IsValid)
            {
                ClearDraftPoints();
                // The candidates replace Points as the combo source, and the candidate numbered 1
                // is preferred.
                if (dataset.ContainsCurves && dataset.ReferenceCandidates.Count > 0)
                {
                    GeoControlPointCombo.ItemsSource = dataset.ReferenceCandidates;
                    RefreshControlPointAvailability();
                    UseDerroteroControlRadio.IsChecked = true;
                    GeoControlPointCombo.SelectedItem = dataset.ReferenceCandidates.FirstOrDefault(p => p.Number == 1) ?? dataset.ReferenceCandidates[0];
                    GeoControlElevationText.Text = "0.000";
                }
                // Stored even for invalid data so a later Validate can compare against the
                // reported area.
                _printedAreaReference = dataset.ReportedAreaSquareMeters;
                UpdateMetrics(true);
                RefreshDatasetReview();
                SetBusy(_busy);
                if (dataset.ContainsCurves)
                {
                    UpdateCurveSummary();
                    SetStatus(UiLanguage.Current.Choose("Derrotero con errores. Revisa la fuente o usa CREAR PARA REVISIÓN para inspeccionar el trazado en Revit.\n", "Traverse has errors. Review the source or use CREATE FOR REVIEW to inspect it in Revit.\n") + string.Join(Environment.NewLine, dataset.Errors));
                }
                else SetStatus(_compactSource ? UiLanguage.Current.Choose("Tabla detectada. Puedes rellenar datos o crear directamente conservando los datos existentes.", "Table detected. Fill missing data or create directly with missing-field completion.") : UiLanguage.Current.Choose("Datos de origen disponibles. Puedes editar o completar los datos con NUEVO MANUAL.", "Source data available. You can edit or complete the data using NEW MANUAL."));
                return;
            }
            _loadingDataset = true;
            try
            {
                // Abortar explícitamente cualquier edición activa.
                PointsGrid.CancelEdit(DataGridEditingUnit.Cell);
                PointsGrid.CancelEdit(DataGridEditingUnit.Row);
                _printedAreaReference = dataset.ReportedAreaSquareMeters;
                // Cleared and refilled in place because the control combo is bound to this same
                // collection object.
                Points.Clear();
                foreach (var p in dataset.Points) Points.Add(p);
                // The curve editor starts at the first loaded vertex.
                CurveStartCombo.SelectedItem = Points.FirstOrDefault();
                UseDerroteroControlRadio.IsChecked = true;
                GeoControlPointCombo.SelectedItem = Points.FirstOrDefault(p => p.Number == 1) ?? Points.FirstOrDefault();
                GeoControlElevationText.Text = "0.000";
                UpdateGeoControlFieldsFromSelectedPoint();
                UpdateMetrics(true);
            }
            finally { _loadingDataset = false; }
            RefreshDatasetReview();
            SetBusy(_busy);
            SetStatus(_reviewRequired ? $"{dataset.Label}: {Points.Count} vértices. Revisión sugerida; puedes crear directamente conservando los datos existentes." : $"{dataset.Label}: {Points.Count} vértices cargados y validados.");
        }

        /// <summary>
        /// The state text is picked by priority: compact source first, then an invalid dataset,
        /// then no review required, then confirmed, and otherwise review suggested. For example, a
        /// valid dataset that requires review and is not confirmed shows "Review suggested · you
        /// can create directly". Warning count, vertex count and explicit closure are then
        /// appended.
        /// </summary>
        private void RefreshDatasetReview()
        {
            if (_activeDataset == null) return;
            string state = _compactSource ? UiLanguage.Current.Choose("Revisión sugerida · creación directa con relleno de campos vacíos", "Review suggested · create directly with missing-field completion")
                : !_activeDataset.IsValid ? UiLanguage.Current.Choose("Datos disponibles · se completarán y ajustarán al crear", "Available data · missing fields are completed when creating")
                : !_reviewRequired ? UiLanguage.Current.Choose("Datos de tabla validados", "Table data validated")
                : _ocrReviewConfirmed ? UiLanguage.Current.Choose("Revisión confirmada · lista para crear", "Review confirmed · ready to create")
                : UiLanguage.Current.Choose("Revisión sugerida · puedes crear directamente", "Review suggested · you can create directly");
            string details = string.Join("\n", _activeDataset.Errors.Concat(_activeDataset.Warnings).Concat(_activeDataset.AutoAdjustments));
            DatasetReviewText.Text = state + (_activeDataset.Warnings.Count > 0 ? UiLanguage.Current.Choose($" · {_activeDataset.Warnings.Count} advertencias", $" · {_activeDataset.Warnings.Count} warnings") : "");
            // A positive DetectedVertexCount wins over the loaded count. When both are zero, no
            // vertex count is shown.
            int rows = _activeDataset.DetectedVertexCount > 0 ? _activeDataset.DetectedVertexCount : _activeDataset.Points.Count;
            if (rows > 0) DatasetReviewText.Text += UiLanguage.Current.Choose($" · {rows} vértices", $" · {rows} vertices");
            if (_activeDataset.ExplicitClosingPoint is int closing)
            {
                // Shows the matching vertex's DisplayId, or the bare number when no loaded vertex
                // has that number.
                string point = _activeDataset.Points.FirstOrDefault(p => p.Number == closing)?.DisplayId ?? closing.ToString();
                DatasetReviewText.Text += UiLanguage.Current.Choose($" · última fila = cierre en {point}", $" · last row = closure at {point}");
            }
            // Errors, warnings and auto-adjustments appear one per line, followed by the
            // control-reference evidence when there is any.
            DatasetWarningsText.Text = details + (string.IsNullOrWhiteSpace(_activeDataset.ControlReferenceEvidence) ? "" : "\nP1 de control: " + _activeDataset.ControlReferenceEvidence);
            // The expander is hidden when there is nothing to list.
            DatasetWarningsExpander.Visibility = string.IsNullOrWhiteSpace(DatasetWarningsText.Text) ? Visibility.Collapsed : Visibility.Visible;
            // The text uses the muted brush once confirmed and the TrueNorthBrush resource
            // otherwise; FindResource throws if a key is absent.
            DatasetReviewText.Foreground = (Brush)FindResource(_ocrReviewConfirmed ? "TextMuted" : "TrueNorthBrush");
            // The button reads "confirmed" only when review was both required and confirmed.
            // Datasets needing no review are confirmed by default but keep the CONFIRM REVIEW
            // label.
            ConfirmOcrReviewButton.Content = _ocrReviewConfirmed && _reviewRequired ? UiLanguage.Current.Choose("REVISIÓN CONFIRMADA", "REVIEW CONFIRMED") : UiLanguage.Current.Choose("CONFIRMAR REVISIÓN", "CONFIRM REVIEW");
        }

        /// <summary>
        /// Confirmation is set only after every step succeeds. Any exception is shown in the status
        /// bar and leaves the flag unchanged.
        /// </summary>
        private void ConfirmOcrReview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Pending compact-source edits are committed and reapplied first. If they are
                // still dirty afterwards, the method returns without confirming and without a
                // status message.
                if (_compactSource && _compactDirty) { CommitSourceCells(); ApplyCompactSource(false); if (_compactDirty) return; }
                if (_activeDataset != null && !_activeDataset.IsValid) throw new InvalidOperationException("La fuente contiene datos incompletos o inconsistentes. Vuelve a leer una captura legible.");
                CommitGrid();
                // Checks the ordered polygon; if this throws, the catch below reports it and the
                // review stays unconfirmed.
                SurveyMath.Validate(SurveyMath.OrderPoints(Points));
                _ocrReviewConfirmed = true;
                RefreshDatasetReview();
                SetBusy(_busy);
                SetStatus("Revisión de coordenadas confirmada. Selecciona P1 y su Z en Coordenadas para georreferenciar y crear la PropertyLine.");
                string evidence = "OCR_REVIEW_CONFIRMED";
                GeoSiteLog.Write(evidence, $"{_activeDataset?.Label ?? "Poligonal manual"}; {Points.Count} vértices revisados por el usuario.");
            }
            catch (Exception ex) { SetStatus("No se puede confirmar la revisión: " + ex.Message); }
        }
        /// <summary>
        /// Handles only the left button: a double click toggles maximize, and a press starts a
        /// drag. DragMove throws InvalidOperationException when the button is no longer down, and
        /// that exception is ignored.
        /// </summary>
        private void Titlebar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (e.ClickCount == 2) { MaximizeWindow_Click(sender, e); return; }
            if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch (InvalidOperationException) { } }
        }
        /// <summary>
        /// Needs both source coordinates present and finite. It switches to manual control and
        /// copies them into the E/N fields without changing any table vertex.
        /// </summary>
        private void UseSourceControl_Click(object sender, RoutedEventArgs e)
        {
            if (_activeDataset?.ControlReferenceEastingMeters is not double e1 || _activeDataset.ControlReferenceNorthingMeters is not double n1) return;
            if (!double.IsFinite(e1) || !double.IsFinite(n1)) return;
            UseManualControlRadio.IsChecked = true;
            // The "R" format with the invariant culture keeps a dot separator and enough digits
            // for the exact double to parse back.
            GeoControlEastText.Text = e1.ToString("R", CultureInfo.InvariantCulture);
            GeoControlNorthText.Text = n1.ToString("R", CultureInfo.InvariantCulture);
            SetStatus("P1 preciso de la fuente seleccionado como control. Revisa E/N y asigna Z; los vértices de la tabla no se modifican.");
        }
        private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeWindow_Click(object sender, RoutedEventArgs e)
        {
            LimitCaptionToWorkArea();
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Returns while the named elements are still null. A maximized window gets square corners,
        /// no border and the two-rectangle glyph; a normal window gets 12-unit corners, a 1-unit
        /// border and the single-square glyph.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (MaximizeWindowButton == null || WindowFrame == null) return;
            MaximizeGlyph.Data = System.Windows.Media.Geometry.Parse(WindowState == WindowState.Maximized ? "M 3,0 L 13,0 13,10 M 0,3 L 10,3 10,13 0,13 Z" : "M 1,1 L 13,1 13,13 1,13 Z");
            WindowFrame.CornerRadius = new CornerRadius(WindowState == WindowState.Maximized ? 0 : 12);
            WindowFrame.BorderThickness = new Thickness(WindowState == WindowState.Maximized ? 0 : 1);
        }
        /// <summary>
        /// Ignored while busy. The source-context revision is bumped before clearing. A failure to
        /// clear the recent-import cache is only logged, and the source is still cleared.
        /// </summary>
        private void ClearSource_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _sourceContextRevision++;
            try { RecentImportStore.Clear(_recentProjectKey); }
            catch (Exception ex) { GeoSiteLog.Write("RECENT_IMPORT_CLEAR_WARNING", "No se pudo vaciar la caché.", ex); }
            ClearSource();
            SetStatus("Lectura vacía. Carga un archivo o elige un lindero en POLÍGONOS. Los elementos de Revit se conservan.");
        }
        /// <summary>
        /// Saves and restores the caller's _loadingDataset value instead of forcing it false, so a
        /// caller that already set the flag keeps it.
        /// </summary>
        private void ClearDraftPoints()
        {
            bool old = _loadingDataset;
            _loadingDataset = true;
            try
            {
                PointsGrid.CancelEdit(DataGridEditingUnit.Cell);
                PointsGrid.CancelEdit(DataGridEditingUnit.Row);
                Points.Clear();
                GeoControlPointCombo.SelectedIndex = CurveStartCombo.SelectedIndex = -1;
                GeoControlEastText.Text = GeoControlNorthText.Text = "";
                _manualEast = _manualNorth = "";
                CurveCenterEastText.Text = CurveCenterNorthText.Text = CurveRadiusText.Text = "";
                CurveEndText.Text = "Extremo siguiente: —";
            }
            finally { _loadingDataset = old; }
        }
        /// <summary>
        /// Returns the window to an empty manual state: no active dataset, the control combo bound
        /// back to Points, no review required and confirmation set true. The draft points and
        /// metrics are then cleared.
        /// </summary>
        private void ClearSource()
        {
            _compactSource = false; _sourceCellsTable = null; SourceRowsGrid.ItemsSource = null; PointsGrid.Visibility = Visibility.Visible;
            _activeDataset = null; GeoControlPointCombo.ItemsSource = Points; _reviewRequired = false; _ocrReviewConfirmed = true;
            DatasetReviewPanel.Visibility = Visibility.Collapsed; UseSourceControlButton.Visibility = Visibility.Collapsed; DatasetCombo.ItemsSource = null;
            PointsGrid.CancelEdit(DataGridEditingUnit.Cell); PointsGrid.CancelEdit(DataGridEditingUnit.Row);
            _printedAreaReference = null;
            ClearDraftPoints();
            RawCellsText.Text = DatasetReviewText.Text = DatasetWarningsText.Text = "";
            BindEmptySourceLabels();
            SourceStatusText.ToolTip = null;
            UpdateMetrics(true);
            SetBusy(_busy);
        }

        /// <summary>
        /// Compact-source edits are committed first, and the method returns silently if they stay
        /// dirty. The area difference against the reported area is signed and shown to three
        /// decimals; for example, 1000.250 against 1000.000 shows "+0.250", and an exact match
        /// shows "0.000". Failures are shown in the status bar and logged as VALIDATION_REJECTED.
        /// </summary>
        private void Validate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_compactSource) { CommitSourceCells(); ApplyCompactSource(false); if (_compactDirty) return; }
                CommitGrid();
                var ordered = SurveyMath.OrderPoints(Points);
                SurveyMath.Validate(ordered);
                double area = SurveyMath.AreaSquareMeters(ordered);
                double perimeter = SurveyMath.PerimeterMeters(ordered);
                UpdateMetrics(true);
                string comparison = _printedAreaReference.HasValue
                    ? $" Diferencia con área de la fuente: {area - _printedAreaReference.Value:+0.000;-0.000;0.000} m²."
                    : " Sin área de plano para comparar.";
                SetStatus($"Datos válidos · {ordered.Count} vértices · área {area:N3} m² · perímetro {perimeter:N3} m." + comparison);
                GeoSiteLog.Write("VALIDATE", $"Derrotero válido; {ordered.Count} vértices.");
            }
            catch (Exception ex) { SetStatus("Revisa el derrotero: " + ex.Message); GeoSiteLog.Write("VALIDATION_REJECTED", ex.Message); }
        }

        /// <summary>
        /// Asks the host to let the user pick a reference point inside Revit.
        /// </summary>
        private void SelectPoint_Click(object sender, RoutedEventArgs e) => RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.SelectReferencePoint }, "Esperando selección dentro de Revit...");
        /// <summary>
        /// A null internal point means the Project Base Point serves as the physical reference.
        /// </summary>
        private void ClearPoint_Click(object sender, RoutedEventArgs e)
        {
            _selectedInternalPoint = null;
            SelectedPointText.Text = "Por defecto: Project Base Point";
            SetStatus("GeoSite usará el Project Base Point como referencia física.");
        }
        /// <summary>
        /// Needs a verified reference. The method stops when the geo request cannot be built.
        /// </summary>
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (!_referenceVerified) { ShowGeoreferenceRequired(); return; }
            if (!TryBuildGeoRequest(GeoSiteRequestType.CreatePropertyLine, out var request)) return;
            RaiseRequest(request, "Creando Property Line desde coordenadas absolutas...");
        }

        /// <summary>
        /// Also called with a null argument after an arc is applied. The end vertex is the next one
        /// in ordered sequence and wraps around: with four vertices and the start at index 3, the
        /// end is index 0. The center, radius and direction fields are filled from the start's
        /// existing arc, or blank and index 0 when it has none.
        /// </summary>
        private void CurveStart_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (CurveEndText == null) return;
            if (CurveStartCombo.SelectedItem is not SurveyPoint start) { CurveEndText.Text = "Extremo siguiente: —"; return; }
            var ordered = SurveyMath.OrderPoints(Points);
            SurveyPoint end = ordered[(ordered.IndexOf(start) + 1) % ordered.Count];
            CurveEndText.Text = "Extremo siguiente: " + end.DisplayId;
            CurveCenterEastText.Text = start.OutgoingArc?.CenterEastingMeters.ToString("R", CultureInfo.InvariantCulture) ?? "";
            CurveCenterNorthText.Text = start.OutgoingArc?.CenterNorthingMeters.ToString("R", CultureInfo.InvariantCulture) ?? "";
            CurveRadiusText.Text = start.OutgoingArc?.ReportedRadiusMeters?.ToString("R", CultureInfo.InvariantCulture) ?? "";
            // Index 0 means no arc, 1 counterclockwise and 2 clockwise.
            CurveDirectionCombo.SelectedIndex = start.OutgoingArc == null ? 0 : start.OutgoingArc.Clockwise ? 2 : 1;
        }
        /// <summary>
        /// The radius is optional when a center is given. When both center fields are blank, a
        /// radius and an explicit direction are required and the center is inferred from them. If
        /// only one center field is filled, the blank one fails parsing and an error is reported.
        /// </summary>
        private void ApplyCurve_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            try
            {
                if (CurveStartCombo.SelectedItem is not SurveyPoint start) throw new InvalidOperationException("Selecciona el inicio del tramo.");
                var ordered = SurveyMath.OrderPoints(Points);
                SurveyPoint end = ordered[(ordered.IndexOf(start) + 1) % ordered.Count];
                double? radius = null;
                if (!string.IsNullOrWhiteSpace(CurveRadiusText.Text))
                {
                    if (!TryParseNumber(CurveRadiusText.Text, out double suppliedRadius)) throw new InvalidOperationException("Radio inválido.");
                    radius = suppliedRadius;
                }
                double cx, cy;
                if (string.IsNullOrWhiteSpace(CurveCenterEastText.Text) && string.IsNullOrWhiteSpace(CurveCenterNorthText.Text))
                {
                    if (!radius.HasValue || CurveDirectionCombo.SelectedIndex == 0) throw new InvalidOperationException("Sin centro, introduce el radio y elige Horario o Antihorario. Se calcula el arco menor.");
                    var inferred = SurveyArcMath.FromRadius(start, end, radius.Value, CurveDirectionCombo.SelectedIndex == 2);
                    cx = inferred.CenterEastingMeters; cy = inferred.CenterNorthingMeters;
                }
                else if (!TryParseNumber(CurveCenterEastText.Text, out cx) || !TryParseNumber(CurveCenterNorthText.Text, out cy)) throw new InvalidOperationException("Revisa ambas coordenadas del centro.");
                // Index 2 forces clockwise. With index 0, the sign of the cross product of the
                // start and end vectors from the center decides: for center (0,0), start (1,0) and
                // end (0,-1), it gives 1·(-1) − 0·0 = −1, so the arc is clockwise.
                bool clockwise = CurveDirectionCombo.SelectedIndex == 2 || (CurveDirectionCombo.SelectedIndex == 0 && (start.EastingMeters - cx) * (end.NorthingMeters - cy) - (start.NorthingMeters - cy) * (end.EastingMeters - cx) < 0);
                var old = start.OutgoingArc;
                start.OutgoingArc = new SurveyArc { EndPointNumber = end.Number, CenterEastingMeters = cx, CenterNorthingMeters = cy, ReportedRadiusMeters = radius, Clockwise = clockwise };
                // If validation fails, the previous arc is restored and the exception is rethrown
                // so its message reaches the status bar.
                try { SurveyMath.Validate(ordered); } catch { start.OutgoingArc = old; throw; }
                // Refreshes the editor fields from the arc just stored.
                CurveStart_Changed(sender, null);
                // Any arc change marks the data for review again and clears a previous
                // confirmation.
                _ocrReviewConfirmed = false;
                _reviewRequired = true;
                UpdateMetrics(true);
                RefreshDatasetReview();
                SetBusy(false);
                SetStatus("Arco definido; revisión opcional. Puedes crear directamente.");
            }
            catch (Exception ex) { SetStatus(ex.Message); }
        }
        /// <summary>
        /// Ignored while busy or when no start vertex is selected. Removing the arc makes the
        /// segment straight again without running validation, but the data is still marked for
        /// review.
        /// </summary>
        private void RemoveCurve_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || CurveStartCombo.SelectedItem is not SurveyPoint start) return;
            start.OutgoingArc = null;
            _reviewRequired = true;
            _ocrReviewConfirmed = false;
            UpdateMetrics(true);
            RefreshDatasetReview();
            SetBusy(false);
        }
        /// <summary>
        /// Same checks and request type as Create_Click; only the status text differs.
        /// </summary>
        private void CreateGeo_Click(object sender, RoutedEventArgs e)
        {
            if (!_referenceVerified) { ShowGeoreferenceRequired(); return; }
            if (!TryBuildGeoRequest(GeoSiteRequestType.CreatePropertyLine, out var request)) return;
            RaiseRequest(request, "Georreferenciando desde el punto de control y creando Property Line...");
        }
    }
}
