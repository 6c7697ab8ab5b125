/*
 * Builds the window's status, import and dataset-review behaviour. SetBusy recomputes which
 * buttons are enabled from the busy flag, document availability, preview mode and the loaded
 * points or compact source table, and most other methods call it again after they change that
 * state. An import runs on a background task with a two-minute timeout, and its result is applied
 * only if no document switch raised the source-context revision while it ran. The result goes
 * through LoadImportResult and then LoadDataset, which fills the Points grid, sets the review
 * flags and refreshes the metrics and review text. Point edits revoke a confirmed review and
 * trigger one queued metrics refresh on the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.UI
{
    public partial class GeoSiteWindow : Window
    {
        /// <summary>
        /// Call again, even with the same flag, whenever points, the table, the dataset or the
        /// document change, because every enabled state here is recomputed from current fields
        /// rather than stored.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _busy = busy;
            // Entering a busy state clears any earlier operation result, so SetStatus mirrors new
            // status text into the result line again.
            if (busy)
                ResetOperationResult();
            MainTabs.IsEnabled = !busy;
            // The model is usable in preview mode even without an open Revit document.
            bool canUseModel = !busy && (_documentAvailable || _previewMode);
            // Creation needs at least 3 vertices from the grid, or at least 4 rows for a compact
            // source; a null table makes the lifted comparison false, so the buttons stay
            // disabled.
            bool ready = canUseModel && (!_compactSource
                ? Points.Count >= 3
                : _sourceCellsTable?.Rows.Count >= 4);
            // Validation is allowed with a single point, unlike creation, so partial input can
            // still be checked.
            ValidateButton.IsEnabled = !busy && (Points.Count > 0 || (_compactSource && _sourceCellsTable?.Rows.Count >= 4));
            CreateButton.IsEnabled = ready;
            CurveCreateButton.IsEnabled = ready;
            // Confirming a review needs a pending review and either no active dataset or a valid
            // one.
            CurveConfirmReviewButton.IsEnabled = !busy && _reviewRequired && (_activeDataset == null || _activeDataset.IsValid);
            ImportButton.IsEnabled = !busy;
            ClearSourceButton.IsEnabled = !busy && (Points.Count > 0 || DatasetCombo.ItemsSource != null);
            SelectPointButton.IsEnabled = canUseModel;
            ClearPointButton.IsEnabled = !busy;
            GeoButton.IsEnabled = ready;
            ApplyTrueNorthButton.IsEnabled = canUseModel;
            RotateProjectNorthButton.IsEnabled = canUseModel;
            SetBaseCoordinatesButton.IsEnabled = canUseModel;
            AlignSurveyButton.IsEnabled = canUseModel;
            LoadAnchorButton.IsEnabled = !busy;
            RefreshControlPointAvailability();
            CaptureProjectReferenceButton.IsEnabled = canUseModel;
            // The data-completion and prefix buttons share one rule: not busy, compact source, and
            // more than one table row.
            CompleteDataButton.IsEnabled = !busy && _compactSource && _sourceCellsTable?.Rows.Count > 1;
            PointPrefixButton.IsEnabled = CompleteDataButton.IsEnabled;
            ApplyPointPrefixButton.IsEnabled = CompleteDataButton.IsEnabled;
            ConfirmOcrReviewButton.IsEnabled = !busy && (_compactSource && _sourceCellsTable?.Rows.Count > 1 || (_activeDataset?.IsValid == true && _reviewRequired));
            UseSourceControlButton.IsEnabled = !busy;
            // Switching to the wait cursor gives feedback for the whole window while long
            // operations run.
            Cursor = busy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
            // The asset check is queued on the dispatcher rather than called inline, so it runs
            // after the current UI update finishes; it runs only when idle and never in preview
            // mode.
            if (!busy && !_previewMode)
                Dispatcher.BeginInvoke((Action)EnsureDocumentationAssetsIfNeeded);
        }

        public void SetStatus(string text)
        {
            // The untranslated text is kept in _statusSource while the label shows the text from
            // the current UI language.
            _statusSource = text;
            StatusText.Text = Localization.UiLanguage.Current.Text(text);
            StatusText.ToolTip = StatusText.Text;
            // Once an operation result is active, later status messages no longer overwrite it
            // until SetBusy(true) resets it.
            if (!_operationResultActive && OperationResultText != null)
                OperationResultText.Text = StatusText.Text;
        }

        /// <summary>
        /// Resets all project-bound state when the active Revit document changes, or when none is
        /// open.
        /// </summary>
        public void SetDocumentContext(string title, bool available)
        {
            // Clearing _documentationAssetsRequested lets the deferred asset check in SetBusy run
            // again for the new document.
            _chosenDocumentationTypes.Clear();
            _documentationAssetsRequested = false;
            // Raising the revision before cancelling makes any import still awaiting a result
            // discard it, even if it finishes before it sees the cancellation.
            _sourceContextRevision++;
            _importCancellation?.Cancel();
            ClearSource();
            _documentAvailable = available;
            _projectCatalog = null;
            ExistingTraverseCombo.ItemsSource = null;
            TableTraverseCombo.ItemsSource = null;
            RefreshTableViews();
            PlanTraverseList.ItemsSource = null;
            PlanLevelCombo.ItemsSource = null;
            RefreshPlanSelection();
            DocumentationViewList.ItemsSource = null;
            RefreshDocumentationSelection();
            // Each Revit-type combo is emptied because its items came from the previous document.
            foreach (var combo in new[]
            {
                BearingTypeCombo,
                CoordinateTypeCombo,
                PointTextTypeCombo,
                AreaTypeCombo,
                NorthTypeCombo,
                LinePatternCombo,
                ReferenceProjectCombo
            })
                combo.ItemsSource = null;
            _selectedInternalPoint = null;
            _liveInputsInitialized = false;
            // The physical reference goes back to the Project Base Point until a new point is
            // captured.
            SelectedPointText.Text = "Por defecto: Project Base Point del proyecto activo";
            _documentTitle = available ? title : "";
            DocumentText.Text = available
                ? Localization.UiLanguage.Current.Choose("PROYECTO · ", "PROJECT · ") + title
                : Localization.UiLanguage.Current.Choose("SIN PROYECTO ACTIVO", "NO ACTIVE PROJECT");
            BaseEastText.Text = "";
            BaseNorthText.Text = "";
            BaseElevationText.Text = "0.000";
            TrueNorthInputText.Text = "0.0000";
            ProjectNorthRotationInputText.Text = "0.0000";
            _compassSnapshot = null;
            _drawnCompass = null;
            CompassViewText.Text = Localization.UiLanguage.Current.Choose(
                "Esperando la vista activa de Revit…",
                "Waiting for the active Revit view…");
            NorthRelationshipText.Text = "";
            ProjectNorthAngleText.Text = TrueNorthAngleText.Text = "—";
            CompassCanvas.Visibility = Visibility.Collapsed;
            // Without a document the coordinate labels show placeholders and the compass is drawn
            // at zero angles.
            if (!available)
            {
                PbpSharedText.Text = SurveySharedText.Text = "E —  ·  N —  ·  Z —";
                PbpInternalText.Text = SurveyInternalText.Text = "Interno: —";
                SurveyStateText.Text = "Estado: —";
                TrueNorthAngleText.Text = "—";
                DrawCompass(0, 0);
            }
            // SetBusy is called with the unchanged busy flag only to recompute button states from
            // the new _documentAvailable value.
            SetBusy(_busy);
            SetStatus(available
                ? "Proyecto activo actualizado. La referencia física vuelve al Project Base Point."
                : "Abre un proyecto de Revit para usar las acciones sobre el modelo.");
        }

        /// <summary>
        /// Converts Revit internal length units to metres for display only; the stored XYZ stays in
        /// internal units. A null point throws when point.X is read.
        /// </summary>
        public void SetSelectedInternalPoint(XYZ point)
        {
            _selectedInternalPoint = point;
            double x = UnitUtils.ConvertFromInternalUnits(point.X, UnitTypeId.Meters);
            double y = UnitUtils.ConvertFromInternalUnits(point.Y, UnitTypeId.Meters);
            double z = UnitUtils.ConvertFromInternalUnits(point.Z, UnitTypeId.Meters);
            SelectedPointText.Text =
                $"Punto físico de control capturado · X={x:F3} m · Y={y:F3} m · Z={z:F3} m";
            // Moves the user to the first sub-tab of the second main tab, so the captured point is
            // visible next to the inputs.
            MainTabs.SelectedIndex = 1;
            LocateTabs.SelectedIndex = 0;
        }

        public void SetCapturedTrueNorthDegrees(double degrees)
        {
            // Uses the invariant culture with four decimals, so 12.5 becomes "12.5000" whatever
            // the UI culture is.
            TrueNorthInputText.Text = degrees.ToString("F4", CultureInfo.InvariantCulture);
        }

        public void UpdateLiveState(ProjectStateSnapshot snapshot)
        {
            // Only the first snapshot after a context reset fills the editable inputs, so later
            // live updates don't overwrite values the user has typed.
            if (!_liveInputsInitialized)
            {
                TrueNorthInputText.Text = snapshot.TrueNorthAngleDegrees.ToString("F4", CultureInfo.InvariantCulture);
                // Input fields use the invariant F3 format, for example 1234.5 becomes "1234.500",
                // while the labels below use culture-dependent N3 with group separators.
                BaseEastText.Text = snapshot.ProjectBaseEastingMeters.ToString("F3", CultureInfo.InvariantCulture);
                BaseNorthText.Text = snapshot.ProjectBaseNorthingMeters.ToString("F3", CultureInfo.InvariantCulture);
                BaseElevationText.Text = snapshot.ProjectBaseElevationMeters.ToString("F3", CultureInfo.InvariantCulture);
                _liveInputsInitialized = true;
            }
            _documentTitle = snapshot.DocumentTitle;
            DocumentText.Text = Localization.UiLanguage.Current.Choose("PROYECTO · ", "PROJECT · ") + snapshot.DocumentTitle;
            UpdateCompass(snapshot);
            PbpSharedText.Text =
                $"E {snapshot.ProjectBaseEastingMeters:N3} m   ·   " +
                $"N {snapshot.ProjectBaseNorthingMeters:N3} m   ·   " +
                $"Z {snapshot.ProjectBaseElevationMeters:N3} m";
            PbpInternalText.Text =
                $"Interno: X {snapshot.ProjectBaseInternalXMeters:N3} · " +
                $"Y {snapshot.ProjectBaseInternalYMeters:N3} · " +
                $"Z {snapshot.ProjectBaseInternalZMeters:N3} m";
            SurveySharedText.Text =
                $"E {snapshot.SurveyEastingMeters:N3} m   ·   " +
                $"N {snapshot.SurveyNorthingMeters:N3} m   ·   " +
                $"Z {snapshot.SurveyElevationMeters:N3} m";
            SurveyInternalText.Text =
                $"Interno: X {snapshot.SurveyInternalXMeters:N3} · " +
                $"Y {snapshot.SurveyInternalYMeters:N3} · " +
                $"Z {snapshot.SurveyInternalZMeters:N3} m";
            SurveyStateText.Text =
                "Estado: " + (snapshot.SurveyPinned ? "Fijado" : "Libre") +
                " · " + (snapshot.SurveyClipped ? "Clipped" : "Unclipped");
        }

        /// <summary>
        /// Redraws the compass from scratch, so it can be called repeatedly without shapes piling
        /// up.
        /// </summary>
        private void DrawCompass(double trueNorthDegrees, double projectNorthDegrees = 0)
        {
            CompassCanvas.Children.Clear();
            // A 290-unit ring placed at 35,35 spans 35 to 325 on each axis, so its centre is at
            // 180,180.
            var ring = new System.Windows.Shapes.Ellipse { Width = 290, Height = 290 };
            ring.Stroke = (Brush)FindResource("BorderSoft");
            ring.StrokeThickness = 2;
            Canvas.SetLeft(ring, 35);
            Canvas.SetTop(ring, 35);
            CompassCanvas.Children.Add(ring);
            Brush muted = (Brush)FindResource("TextMuted");
            // The 300-wide centred label placed at left 30 spans 30 to 330, which puts its text
            // centre on the ring's centre line at x = 180.
            var topLabel = new TextBlock { Text = Localization.UiLanguage.Current.Choose("ARRIBA DE LA VISTA", "TOP OF VIEW"), Foreground = muted, FontSize = 12, FontWeight = FontWeights.SemiBold, Width = 300, TextAlignment = TextAlignment.Center };
            Canvas.SetLeft(topLabel, 30);
            Canvas.SetTop(topLabel, 7);
            CompassCanvas.Children.Add(topLabel);
            DrawCompassNeedle(projectNorthDegrees, 118, (Brush)FindResource("BluePrimary"));
            // The true-north needle is added after the project-north needle, so it is drawn on top
            // where the two overlap.
            DrawCompassNeedle(trueNorthDegrees, 138, (Brush)FindResource("TrueNorthBrush"));
        }

        private void AddCompassText(string text, double left, double top, Brush brush, bool bold)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = brush,
                FontSize = 15,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
            };
            Canvas.SetLeft(tb, left);
            Canvas.SetTop(tb, top);
            CompassCanvas.Children.Add(tb);
        }

        private void CommitGrid()
        {
            // The cell is committed before the row; both are attempted before the results are
            // checked.
            bool cellCommitted = PointsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            bool rowCommitted = PointsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // A pending validation error anywhere in the grid's visual tree blocks the operation
            // even when both commits succeed.
            if (!rowCommitted || !cellCommitted || HasValidationError(PointsGrid))
                throw new InvalidOperationException("Corrige la celda marcada en el derrotero antes de continuar. Usa números válidos.");
        }

        /// <summary>
        /// Walks the visual tree depth-first and stops at the first element that has a validation
        /// error.
        /// </summary>
        private static bool HasValidationError(DependencyObject control)
        {
            if (Validation.GetHasError(control))
                return true;
            int count = VisualTreeHelper.GetChildrenCount(control);
            for (int i = 0; i < count; i++)
                if (HasValidationError(VisualTreeHelper.GetChild(control, i)))
                    return true;
            return false;
        }

        private void Points_CollectionChanged(
            object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A Reset from ObservableCollection.Clear carries no OldItems, so the tracked
            // _subscribedPoints set is the only way to detach the handlers from the removed
            // points.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                foreach (var oldPoint in _subscribedPoints)
                    oldPoint.PropertyChanged -= Point_PropertyChanged;
                _subscribedPoints.Clear();
            }
            // Handlers are removed and added per item, so each point in the collection keeps
            // exactly one PropertyChanged subscription.
            if (e.OldItems != null)
                foreach (SurveyPoint p in e.OldItems)
                {
                    p.PropertyChanged -= Point_PropertyChanged;
                    _subscribedPoints.Remove(p);
                }
            if (e.NewItems != null)
                foreach (SurveyPoint p in e.NewItems)
                {
                    p.PropertyChanged += Point_PropertyChanged;
                    _subscribedPoints.Add(p);
                }
            RefreshControlPointAvailability();
            QueueMetricsRefresh();
        }

        private void Point_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Editing any point while a review is pending revokes an earlier confirmation; edits
            // made during a dataset load are excluded by _loadingDataset.
            if (!_loadingDataset && _reviewRequired)
            {
                _ocrReviewConfirmed = false;
                RefreshDatasetReview();
                SetBusy(_busy);
            }
            // The geo-control fields follow the edited point only when it is the selected control
            // point and the derrotero-control option is chosen.
            if (sender == GeoControlPointCombo.SelectedItem &&
                UseDerroteroControlRadio.IsChecked == true)
                UpdateGeoControlFieldsFromSelectedPoint();
            QueueMetricsRefresh();
        }

        private void QueueMetricsRefresh()
        {
            // Coalesces refreshes: adding ten points in a loop raises ten events but schedules one
            // background UpdateMetrics.
            if (_refreshQueued)
                return;
            _refreshQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
            {
                // The flag is cleared before the work runs, so changes made during the refresh can
                // queue a new one.
                _refreshQueued = false;
                // Queued refreshes don't force a grid commit, which would interrupt a cell the
                // user is still editing; they only check for validation errors.
                UpdateMetrics(false);
                SetBusy(_busy);
            }));
        }

        private void UpdateMetrics(bool commitGrid = true)
        {
            // The empty-source panel appears only for a grid source with no points; a compact
            // source never shows it.
            EmptySourcePanel.Visibility = Points.Count == 0 && !_compactSource ? Visibility.Visible : Visibility.Collapsed;
            UpdateCurveSummary();
            try
            {
                // Any failure, whether an uncommitted invalid cell or an exception from SurveyMath
                // ordering or validation, replaces area and perimeter with dashes instead of
                // reporting the error.
                if (commitGrid)
                    CommitGrid();
                else if (HasValidationError(PointsGrid))
                    throw new InvalidOperationException("Hay una celda inválida.");
                var ordered = SurveyMath.OrderPoints(Points);
                SurveyMath.Validate(ordered);
                AreaText.Text = $"{SurveyMath.AreaSquareMeters(ordered):N3} m²";
                PerimeterText.Text = $"{SurveyMath.PerimeterMeters(ordered):N3} m";
            }
            catch
            {
                AreaText.Text = "—";
                PerimeterText.Text = "—";
            }
            // The printed area from the source is shown separately from the computed one, so the
            // two can be compared.
            PlannedAreaText.Text = _printedAreaReference.HasValue
                ? $"{_printedAreaReference.Value:N2} m²"
                : Localization.UiLanguage.Current.Choose("Sin referencia", "No reference");
        }

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            // A null path means no file was chosen, and the import is skipped.
            string sourcePath = SourceFilePicker.Open(this);
            if (sourcePath == null)
                return;
            await ImportSourceAsync(sourcePath);
        }

        private async Task ImportSourceAsync(string sourcePath)
        {
            // Checked again because this method can be called directly, not only from
            // Import_Click.
            if (_busy)
                return;
            // The previous token source is disposed before it is replaced; the new one cancels
            // itself after two minutes.
            _importCancellation?.Dispose();
            _importCancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
            SetBusy(true);
            // Captures the revision so a document switch during the await can be detected
            // afterwards.
            long sourceContext = _sourceContextRevision;
            SetStatus("Leyendo la fuente y reconociendo sus tablas. La tabla actual se conserva hasta terminar...");
            try
            {
                var result = await DerroteroImportService.ImportAsync(sourcePath, _importCancellation.Token);
                // The earlier table stays untouched unless the result arrives for the same context
                // and the window isn't closing.
                if (!_closing && sourceContext == _sourceContextRevision)
                    LoadImportResult(result);
            }
            catch (OperationCanceledException)
            {
                if (!_closing && sourceContext == _sourceContextRevision)
                    SetStatus("Lectura cancelada o tiempo de espera agotado. La tabla y fuente anteriores se conservan.");
            }
            catch (Exception ex)
            {
                if (!_closing && sourceContext == _sourceContextRevision)
                    SetStatus("No se pudo leer la fuente: " + ex.Message + " La tabla anterior se conserva.");
                // Import errors are logged even when the result is discarded.
                GeoSiteLog.Write("IMPORT_ERROR", "La tabla anterior se conserva.", ex);
            }
            finally
            {
                // Busy is cleared even after a failure or a cancellation, except while the window
                // is closing.
                if (!_closing)
                    SetBusy(false);
            }
        }

        public void LoadImportResult(DerroteroImportResult result)
        {
            var datasets = result.Datasets;
            // The recent path is updated only when datasets were found and the result's path
            // differs from the file name of the stored recent path.
            if (datasets.Count > 0 && !string.IsNullOrWhiteSpace(result.SourcePath) &&
                result.SourcePath != Path.GetFileName(_recentSourcePath))
                _recentSourcePath = result.SourcePath;
            // An empty result leaves the earlier table and source in place and only reports the
            // message.
            if (datasets.Count == 0)
            {
                SetStatus(result.Message + " La tabla y fuente anteriores se conservan.");
                GeoSiteLog.Write("IMPORT_NO_DATA", result.Message, null);
                return;
            }
            // Picks the first valid dataset, or the first one if none is valid; for example,
            // [invalid, valid, valid] selects index 1.
            int selected = datasets.FindIndex(d => d.IsValid);
            if (selected < 0)
                selected = 0;
            // With _loadingDataset set, the SelectionChanged events raised by these assignments
            // are ignored, and the dataset is loaded once, explicitly, below.
            _loadingDataset = true;
            try
            {
                DatasetCombo.ItemsSource = datasets;
                // Resetting the index to -1 before setting the chosen one makes the combo register
                // a new selection even if the index is the same.
                DatasetCombo.SelectedIndex = -1;
                DatasetReviewPanel.Visibility = Visibility.Visible;
                SourceFileText.Text = Path.GetFileName(result.SourcePath);
                SourceStatusText.Text = Localization.UiLanguage.Current.Choose(
                    $"{datasets.Count} tabla(s) · {datasets.Count(d => d.IsValid)} válida(s). Revisa la tabla seleccionada.",
                    $"{datasets.Count} table(s) · {datasets.Count(d => d.IsValid)} valid. Review the selected table.");
                SourceStatusText.ToolTip = result.Message;
                DatasetCombo.SelectedIndex = selected;
            }
            finally
            {
                _loadingDataset = false;
            }
            LoadDataset(datasets[selected]);
            MainTabs.SelectedIndex = 0;
            LoadTabs.SelectedIndex = 0;
            SaveRecentImport();
            GeoSiteLog.Write("IMPORT_DATASETS", $"{datasets.Count} derroteros detectados; se muestran por separado.", null);
        }

        private void DatasetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during programmatic loads so a dataset isn't loaded twice.
            if (_loadingDataset)
                return;
            if (DatasetCombo.SelectedItem is DerroteroDataset selected)
            {
                SaveRecentImport();
                LoadDataset(selected);
                SaveRecentImport();
            }
        }

        /// <summary>
        /// Makes the dataset active and shows its raw cells; an invalid dataset stops before any
        /// points are loaded, while a valid one replaces the grid's points.
        /// </summary>
        private void LoadDataset(DerroteroDataset dataset)
        {
            _activeDataset = dataset;
            RenderSourceCells(dataset);
            // Each raw row is shown with 1-based column indexes, for example "[1] P1 | [2] 45.2",
            // to help with column mapping.
            RawCellsText.Text = string.Join("\n", dataset.SourceCells.Select(row =>
                string.Join(" | ", row.Select((v, i) => $"[{i + 1}] {v}"))));
            ColumnMappingPanel.IsExpanded = dataset.NeedsColumnMapping || _compactSource;
            // The source-control button appears only when the dataset reports point 1 as the
            // control point with both easting and northing.
            UseSourceControlButton.Visibility = dataset.ControlReferencePointNumber == 1 &&
                                                dataset.ControlReferenceEastingMeters.HasValue &&
                                                dataset.ControlReferenceNorthingMeters.HasValue
                ? Visibility.Visible : Visibility.Collapsed;
            _reviewRequired = dataset.RequiresReview || !dataset.IsValid;
            // When no review is required the review counts as already confirmed.
            _ocrReviewConfirmed = !_reviewRequired;
            // An invalid dataset clears the draft points and returns early, so the grid stays
            // empty while the raw table remains available for completion.
            if (!dataset.IsValid)
            {
                ClearDraftPoints();
                _printedAreaReference = dataset.ReportedAreaSquareMeters;
                UpdateMetrics();
                RefreshDatasetReview();
                SetBusy(_busy);
                SetStatus(_compactSource
                    ? Localization.UiLanguage.Current.Choose(
                        "Tabla detectada. Puedes rellenar datos o crear directamente conservando los datos existentes.",
                        "Table detected. Fill missing data or create directly with missing-field completion.")
                    : Localization.UiLanguage.Current.Choose(
                        "Datos de origen disponibles. Puedes editar o completar los datos con NUEVO MANUAL.",
                        "Source data available. You can edit or complete the data using NEW MANUAL."));
                return;
            }
            _loadingDataset = true;
            try
            {
                // Pending edits are cancelled before Points is cleared, so an open cell editor
                // doesn't commit into a removed row.
                PointsGrid.CancelEdit(DataGridEditingUnit.Cell);
                PointsGrid.CancelEdit(DataGridEditingUnit.Row);
                _printedAreaReference = dataset.ReportedAreaSquareMeters;
                Points.Clear();
                foreach (var point in dataset.Points)
                    Points.Add(point);
                CurveStartCombo.SelectedItem = Points.FirstOrDefault();
                UseDerroteroControlRadio.IsChecked = true;
                // The control point defaults to vertex number 1, or to the first vertex if none
                // has that number.
                GeoControlPointCombo.SelectedItem = Points.FirstOrDefault(p => p.Number == 1) ?? Points.FirstOrDefault();
                GeoControlElevationText.Text = "0.000";
                UpdateGeoControlFieldsFromSelectedPoint();
                UpdateMetrics();
            }
            finally
            {
                _loadingDataset = false;
            }
            RefreshDatasetReview();
            SetBusy(_busy);
            SetStatus(_reviewRequired
                ? $"{dataset.Label}: {Points.Count} vértices. Revisión sugerida; puedes crear directamente conservando los datos existentes."
                : $"{dataset.Label}: {Points.Count} vértices cargados y validados.");
        }

        /// <summary>
        /// Builds the review summary from the active dataset; it does nothing if no dataset is
        /// loaded.
        /// </summary>
        private void RefreshDatasetReview()
        {
            if (_activeDataset == null)
                return;
            // The state is chosen in priority order: compact source, then invalid data, then no
            // review needed, then confirmed, then review suggested.
            string state = _compactSource
                ? Localization.UiLanguage.Current.Choose(
                    "Revisión sugerida · creación directa con relleno de campos vacíos",
                    "Review suggested · create directly with missing-field completion")
                : !_activeDataset.IsValid
                    ? Localization.UiLanguage.Current.Choose(
                        "Datos disponibles · se completarán y ajustarán al crear",
                        "Available data · missing fields are completed when creating")
                    : !_reviewRequired
                        ? Localization.UiLanguage.Current.Choose("Datos de tabla validados", "Table data validated")
                        : _ocrReviewConfirmed
                            ? Localization.UiLanguage.Current.Choose("Revisión confirmada · lista para crear", "Review confirmed · ready to create")
                            : Localization.UiLanguage.Current.Choose("Revisión sugerida · puedes crear directamente", "Review suggested · you can create directly");
            // Errors come first, then warnings, then automatic adjustments, one per line.
            string details = string.Join("\n", _activeDataset.Errors
                .Concat(_activeDataset.Warnings)
                .Concat(_activeDataset.AutoAdjustments));
            DatasetReviewText.Text = state +
                (_activeDataset.Warnings.Count > 0 ? Localization.UiLanguage.Current.Choose($" · {_activeDataset.Warnings.Count} advertencias", $" · {_activeDataset.Warnings.Count} warnings") : "");
            // Uses the detected vertex count when it is positive and otherwise falls back to the
            // number of loaded points; a count of zero adds nothing.
            int detectedVertices = _activeDataset.DetectedVertexCount > 0
                ? _activeDataset.DetectedVertexCount
                : _activeDataset.Points.Count;
            if (detectedVertices > 0)
                DatasetReviewText.Text += Localization.UiLanguage.Current.Choose($" · {detectedVertices} vértices", $" · {detectedVertices} vertices");
            if (_activeDataset.ExplicitClosingPoint is int closingNumber)
            {
                // Shows the closing point by the matching vertex's DisplayId, or by its plain
                // number when no loaded vertex has it.
                string closingDisplay = _activeDataset.Points
                    .FirstOrDefault(p => p.Number == closingNumber)?.DisplayId
                    ?? closingNumber.ToString();
                DatasetReviewText.Text += Localization.UiLanguage.Current.Choose(
                    $" · última fila = cierre en {closingDisplay}",
                    $" · last row = closure at {closingDisplay}");
            }
            DatasetWarningsText.Text = details + (string.IsNullOrWhiteSpace(_activeDataset.ControlReferenceEvidence)
                ? "" : "\nP1 de control: " + _activeDataset.ControlReferenceEvidence);
            // The warnings expander is hidden when there are no details and no control evidence.
            DatasetWarningsExpander.Visibility = string.IsNullOrWhiteSpace(DatasetWarningsText.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            // Only a confirmed review uses the muted colour; anything still pending stays in the
            // highlight brush.
            DatasetReviewText.Foreground = (Brush)FindResource(_ocrReviewConfirmed ? "TextMuted" : "TrueNorthBrush");
            ConfirmOcrReviewButton.Content = _ocrReviewConfirmed && _reviewRequired
                ? Localization.UiLanguage.Current.Choose("REVISIÓN CONFIRMADA", "REVIEW CONFIRMED")
                : Localization.UiLanguage.Current.Choose("CONFIRMAR REVISIÓN", "CONFIRM REVIEW");
        }
    }
}
