/*
 * Hosts the add-in's main WPF window and keeps its controls in step with the survey point
 * collection, the imported source and the open Revit document. Each point, collection, cell-edit
 * or validation change queues one background pass that recomputes area and perimeter and then
 * re-runs SetBusy. SetBusy derives every button's enabled state from the busy flag, document
 * availability, the active dataset and the compact source table. SetDocumentContext resets
 * per-document state and bumps a revision counter, so an import started under an earlier document
 * drops its result. UpdateLiveState pushes a project snapshot into the coordinate texts and the
 * compass, and ImportSourceAsync awaits the import under a two-minute timeout that is also
 * cancelled when the window closes.
 */
using System.Data;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ComboBox = System.Windows.Controls.ComboBox;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow : Window
{
    private string _sourceRuleSignature = "";
    private readonly Dictionary<(DataRow Row, int Column), string> _calculatedCells = new();
    private readonly CancellationTokenSource _licenseLifetime = new();
    private readonly DispatcherTimer _licenseClock = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _statusSource = "";
    private string _documentTitle = "";
    /// <summary>
    /// Cleared in SetDocumentContext so documentation type choices made for one document do not
    /// carry over to the next.
    /// </summary>
    private readonly HashSet<ComboBox> _chosenDocumentationTypes = new();
    private string _recentProjectKey = "", _recentSourcePath = "";
    private string _operationResultSource = "";
    private string _manualEast = "";
    private string _manualNorth = "";

    /// <summary>
    /// Mirrors the points that have Point_PropertyChanged attached. A Reset notification carries no
    /// OldItems, so this set is the only way to detach every handler when the collection is
    /// cleared.
    /// </summary>
    private readonly HashSet<SurveyPoint> _subscribedPoints = new();
    /// <summary>
    /// Starts true and is cleared whenever a point edit or a new validation error happens while a
    /// review is required and no dataset is loading.
    /// </summary>
    private bool _ocrReviewConfirmed = true;

    private GeoSiteWindow(
        ObservableCollection<SurveyPoint> points,
        GeoSiteExternalEventHandler handler,
        ExternalEvent externalEvent,
        bool previewMode)
    {
        Points = points;
        _handler = handler;
        _externalEvent = externalEvent;
        _previewMode = previewMode;
        // Preview mode behaves as if a document is open, so the model-facing buttons stay enabled
        // without a Revit connection.
        _documentAvailable = previewMode;
        InitializeComponent();
        WindowScrolling.Attach(this);
        // A NaN row height lets each review row grow to fit its content, while the 36 px minimum
        // keeps short rows from collapsing.
        CurveReviewGrid.RowHeight = double.NaN;
        CurveReviewGrid.MinRowHeight = 36;
        Title = "Contoso GeoSite — V1.1.0 · Revit 2026";
        NativeWindowFrame.Attach(this);
        ContactFooterHost.Content = new MelteRioContactFooter();
        InitializeProductControls();
        MainTabs.SelectionChanged += PrepareDocumentationTab;
        foreach (var combo in new[] {
            BearingTypeCombo, CoordinateTypeCombo, AreaTypeCombo, PointTextTypeCombo, NorthTypeCombo })
            combo.SelectionChanged += DocumentationTypeChanged;
        HeaderLogo.Source = GeoSiteBranding.GetIcon(144);
        CaptionLogo.Source = GeoSiteBranding.GetIcon(36);
        Icon = GeoSiteBranding.GetIcon(32);
        var workingArea = SystemParameters.WorkArea;
        // Clamps the window to the screen's work area with a 16 px margin. With a 1280 px wide
        // work area, MinWidth becomes at most 1264 and Width at most max(MinWidth, 1264). The 720
        // × 480 floors apply on very small screens, even if the window then overflows.
        MinWidth = Math.Min(MinWidth, Math.Max(720, workingArea.Width - 16));
        MinHeight = Math.Min(MinHeight, Math.Max(480, workingArea.Height - 16));
        Width = Math.Min(Width, Math.Max(MinWidth, workingArea.Width - 16));
        Height = Math.Min(Height, Math.Max(MinHeight, workingArea.Height - 16));
        // Setting _closing lets a pending import continuation skip its UI updates after the window
        // is gone, and the cancel stops the import itself.
        Closed += (_, _) =>
        {
            _closing = true;
            _importCancellation?.Cancel();
        };

        DataContext = Points;
        PointsGrid.DataContext = Points;
        CurveStartCombo.ItemsSource = Points;
        CurveStartCombo.SelectedIndex = 0;
        GeoControlPointCombo.ItemsSource = Points;
        GeoControlPointCombo.SelectedIndex = 0;
        Points.CollectionChanged += Points_CollectionChanged;
        // CollectionChanged only reports later changes, so points already in the collection are
        // subscribed here by hand.
        foreach (var point in Points) { point.PropertyChanged += Point_PropertyChanged; _subscribedPoints.Add(point); }
        // CellEditEnding fires before the edited value is committed. The queued refresh runs at
        // background priority, so it sees the committed value.
        PointsGrid.CellEditEnding += (_, _) => QueueMetricsRefresh();
        // Validation errors raised by cells bubble up to the grid. A newly added error during a
        // required review withdraws the OCR confirmation, and any added or removed error queues a
        // metrics refresh.
        PointsGrid.AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>((_, e) =>
        {
            if (e.Action == ValidationErrorEventAction.Added && !_loadingDataset && _reviewRequired)
            {
                _ocrReviewConfirmed = false;
                RefreshDatasetReview();
            }
            QueueMetricsRefresh();
        }));
        // Brings the control-point fields, the metrics, a neutral compass and the button states in
        // line with the initial collection before the window is shown.
        UpdateGeoControlFieldsFromSelectedPoint();
        UpdateMetrics();
        DrawCompass(0, 0);
        SetBusy(false);
        if (previewMode) { DocumentText.Text = "VISTA PREVIA · SIN CONEXIÓN A REVIT"; SetStatus("Vista previa de interfaz. Las acciones sobre el modelo requieren Revit {year}."); }
    }

    /// <summary>
    /// Central place that recomputes which actions are allowed. Callers re-run it with the
    /// unchanged _busy value whenever the points, the dataset or the document change.
    /// </summary>
    public void SetBusy(bool busy)
    {
        _busy = busy;
        // Entering busy clears the previous operation result, so the status mirror in SetStatus
        // applies again during the new operation.
        if (busy) ResetOperationResult();
        MainTabs.IsEnabled = !busy;
        var ready = !busy && (_documentAvailable || _previewMode);
        // A curved dataset that failed validation blocks creation outright. Otherwise a compact
        // source needs at least four table rows and a point list needs at least three points: 3
        // valid points give true, 2 give false.
        var derroteroReady = ready && (_activeDataset is not { ContainsCurves: true, IsValid: false }
            ? _compactSource ? _sourceCellsTable is { Rows.Count: >= 4 } : Points.Count >= 3 : false);
        var curveSourceUnreviewed = ready && _activeDataset is { ContainsCurves: true, IsValid: false };
        ValidateButton.IsEnabled = !busy && (Points.Count > 0 || _compactSource && _sourceCellsTable is { Rows.Count: >= 4 });
        CreateButton.IsEnabled = derroteroReady;
        // && binds tighter than ||, so creation is also allowed for an unvalidated curved source
        // that has review segments. The button label switches to the review wording in that case.
        CurveCreateButton.IsEnabled = derroteroReady || ready && curveSourceUnreviewed && _activeDataset.ReviewSegments.Count > 0;
        CurveCreateButton.Content = curveSourceUnreviewed
            ? UiLanguage.Current.Choose("CREAR PARA REVISIÓN", "CREATE FOR REVIEW")
            : UiLanguage.Current["ui058"];
        // A null dataset counts as not invalid, so only a dataset that is known to be invalid
        // blocks confirmation.
        CurveConfirmReviewButton.IsEnabled = !busy && _reviewRequired && _activeDataset is not { IsValid: false };
        ImportButton.IsEnabled = !busy;
        ClearSourceButton.IsEnabled = !busy && (Points.Count > 0 || DatasetCombo.ItemsSource is not null);
        SelectPointButton.IsEnabled = ready;
        ClearPointButton.IsEnabled = !busy;
        GeoButton.IsEnabled = derroteroReady;
        ApplyTrueNorthButton.IsEnabled = ready;
        RotateProjectNorthButton.IsEnabled = ready;
        SetBaseCoordinatesButton.IsEnabled = ready;
        AlignSurveyButton.IsEnabled = ready;
        LoadAnchorButton.IsEnabled = !busy;
        RefreshControlPointAvailability();
        CaptureProjectReferenceButton.IsEnabled = ready;
        CompleteDataButton.IsEnabled = !busy && _compactSource && _sourceCellsTable is { Rows.Count: > 1 };
        PointPrefixButton.IsEnabled = CompleteDataButton.IsEnabled;
        ApplyPointPrefixButton.IsEnabled = CompleteDataButton.IsEnabled;
        ConfirmOcrReviewButton.IsEnabled = !busy && (_compactSource && _sourceCellsTable is { Rows.Count: > 1 } || _activeDataset?.IsValid == true && _reviewRequired);
        UseSourceControlButton.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : Cursors.Arrow;
        // After an operation ends, the documentation asset check is posted to the dispatcher, so
        // it runs after the current handler instead of inside it.
        if (!busy && !_previewMode) Dispatcher.BeginInvoke(EnsureDocumentationAssetsIfNeeded);
    }

    /// <summary>
    /// Keeps the untranslated source text in _statusSource and shows the translated text, also as
    /// the tooltip. The result panel copies the status only while no explicit operation result is
    /// being shown.
    /// </summary>
    public void SetStatus(string text) { _statusSource = text; StatusText.Text = UiLanguage.Current.Text(text); StatusText.ToolTip = StatusText.Text; if (!_operationResultActive && OperationResultText is not null) OperationResultText.Text = StatusText.Text; }

    /// <summary>
    /// Resets every piece of state tied to the previously open document before the new one is
    /// shown, then re-applies button states and the status.
    /// </summary>
    public void SetDocumentContext(string title, bool available)
    {
        _referenceVerified = false;
        _pendingTableStyle = null;
        _chosenDocumentationTypes.Clear();
        _documentationAssetsRequested = false;
        // Any ImportSourceAsync still awaiting compares its captured revision with this one and
        // discards its result, so a source read under the old document never lands in the new one.
        _sourceContextRevision++;
        _importCancellation?.Cancel();
        ClearSource();                       // la fuente siempre pertenece al archivo abierto
        _documentAvailable = available;
        _projectCatalog = null;
        ExistingTraverseCombo.ItemsSource = null;
        TableTraverseCombo.ItemsSource = null;
        RefreshTableViews();
        UpdateCurvedBoundaryChoices(Array.Empty<ExistingTraverse>());
        PlanTraverseList.ItemsSource = null;
        PlanLevelCombo.ItemsSource = null;
        RefreshPlanSelection();
        DocumentationViewList.ItemsSource = null;
        RefreshDocumentationSelection();
        foreach (var combo in new[] { BearingTypeCombo, CoordinateTypeCombo, PointTextTypeCombo,
            AreaTypeCombo, NorthTypeCombo, LinePatternCombo, ReferenceProjectCombo })
            combo.ItemsSource = null;
        _selectedInternalPoint = null;
        // Lets the next UpdateLiveState refill the input boxes from the new document's snapshot.
        _liveInputsInitialized = false;
        SelectedPointText.Text = "Por defecto: Project Base Point del proyecto activo";
        _documentTitle = available ? title : "";
        DocumentText.Text = available
            ? UiLanguage.Current.Choose("PROYECTO · ", "PROJECT · ") + title
            : UiLanguage.Current.Choose("SIN PROYECTO ACTIVO", "NO ACTIVE PROJECT");
        BaseEastText.Text = ""; BaseNorthText.Text = ""; BaseElevationText.Text = "0.000";
        TrueNorthInputText.Text = "0.0000";
        ProjectNorthRotationInputText.Text = "0.0000";
        _compassSnapshot = null;
        _drawnCompass = null;
        CompassViewText.Text = UiLanguage.Current.Choose(
            "Esperando la vista activa de Revit…", "Waiting for the active Revit view…");
        NorthRelationshipText.Text = "";
        ProjectNorthAngleText.Text = TrueNorthAngleText.Text = "—";
        CompassCanvas.Visibility = Visibility.Hidden;
        if (!available)
        {
            PbpSharedText.Text = SurveySharedText.Text = "E —  ·  N —  ·  Z —";
            PbpInternalText.Text = SurveyInternalText.Text = "Interno: —";
            SurveyStateText.Text = "Estado: —";
            TrueNorthAngleText.Text = "—";
            DrawCompass(0, 0);
        }
        // Passing the current _busy value only re-evaluates enablement against the new
        // availability, without changing the busy state.
        SetBusy(_busy);
        SetStatus(available
            ? "Proyecto activo actualizado. La referencia física vuelve al Project Base Point."
            : "Abre un proyecto de Revit para usar las acciones sobre el modelo.");
    }

    /// <summary>
    /// Revit stores positions in internal feet, so each axis is converted to meters for display.
    /// The window then switches to the first locate sub-tab of the second main tab.
    /// </summary>
    public void SetSelectedInternalPoint(XYZ point)
    {
        _selectedInternalPoint = point;
        var east = UnitUtils.ConvertFromInternalUnits(point.X, UnitTypeId.Meters);
        var north = UnitUtils.ConvertFromInternalUnits(point.Y, UnitTypeId.Meters);
        var z = UnitUtils.ConvertFromInternalUnits(point.Z, UnitTypeId.Meters);
        SelectedPointText.Text = $"Punto físico de control capturado · X={east:F3} m · Y={north:F3} m · Z={z:F3} m";
        MainTabs.SelectedIndex = 1;
        LocateTabs.SelectedIndex = 0;
    }

    public void SetCapturedTrueNorthDegrees(double degrees)
    {
        // Invariant culture with four decimals keeps the decimal point as a period whatever the
        // user's locale.
        TrueNorthInputText.Text = degrees.ToString("F4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies a project snapshot into the window. The editable inputs are filled only on the first
    /// snapshot after a reset, so later snapshots do not overwrite the user's typing.
    /// </summary>
    public void UpdateLiveState(ProjectStateSnapshot snapshot)
    {
        _referenceVerified = snapshot.GeoreferenceVerified;
        GeoreferenceStateText.Text = _referenceVerified
            ? "Referencia compartida verificada"
            : "Primero asigna o verifica la georreferencia";
        if (!_liveInputsInitialized)
        {
            // Input boxes use invariant F3/F4 text for parsing, while the read-only labels below
            // use N3, which follows the current culture and adds group separators.
            TrueNorthInputText.Text = snapshot.TrueNorthAngleDegrees.ToString("F4", CultureInfo.InvariantCulture);
            BaseEastText.Text = snapshot.ProjectBaseEastingMeters.ToString("F3", CultureInfo.InvariantCulture);
            BaseNorthText.Text = snapshot.ProjectBaseNorthingMeters.ToString("F3", CultureInfo.InvariantCulture);
            BaseElevationText.Text = snapshot.ProjectBaseElevationMeters.ToString("F3", CultureInfo.InvariantCulture);
            _liveInputsInitialized = true;
        }
        _documentTitle = snapshot.DocumentTitle;
        DocumentText.Text = UiLanguage.Current.Choose("PROYECTO · ", "PROJECT · ") + snapshot.DocumentTitle;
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
            "Estado: " + (snapshot.SurveyPinned ? "Fijado" : "Libre") + " · " +
            (snapshot.SurveyClipped ? "Clipped" : "Unclipped");
    }

    /// <summary>
    /// Rebuilds the compass from scratch on every call. The 290 px ring placed at 35,35 and the 300
    /// px caption placed at left 30 are both centred on x = 180. Project north is drawn with 118
    /// and true north with 138, so the two needles stay distinguishable when they coincide.
    /// </summary>
    private void DrawCompass(
        double trueNorthDegrees,
        double projectNorthDegrees = 0)
    {
        CompassCanvas.Children.Clear();
        var ring = new Ellipse { Width = 290, Height = 290, Stroke = (Brush)FindResource("BorderSoft"), StrokeThickness = 2 };
        Canvas.SetLeft(ring, 35); Canvas.SetTop(ring, 35); CompassCanvas.Children.Add(ring);
        var secondary = (Brush)FindResource("TextMuted");
        var top = new TextBlock
        {
            Text = UiLanguage.Current.Choose("ARRIBA DE LA VISTA", "TOP OF VIEW"), Foreground = secondary,
            FontSize = 12, FontWeight = FontWeights.SemiBold, Width = 300,
            TextAlignment = TextAlignment.Center
        };
        Canvas.SetLeft(top, 30); Canvas.SetTop(top, 7); CompassCanvas.Children.Add(top);
        DrawNorthNeedle(projectNorthDegrees, 118, (Brush)FindResource("BluePrimary"));
        DrawNorthNeedle(trueNorthDegrees, 138, (Brush)FindResource("TrueNorthBrush"));
    }

    /// <summary>
    /// Places a compass label at an absolute canvas position, in bold or normal weight.
    /// </summary>
    private void AddCompassText(string text, double left, double top, Brush brush, bool bold)
    {
        var label = new TextBlock
        {
            Text = text, Foreground = brush, FontSize = 15,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };
        Canvas.SetLeft(label, left); Canvas.SetTop(label, top); CompassCanvas.Children.Add(label);
    }


    /// <summary>
    /// Commits the pending cell edit first and then its row. It throws with a user-facing message
    /// if either commit is refused or if any element in the grid still reports a validation error.
    /// </summary>
    private void CommitGrid()
    {
        var cellCommitted = PointsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        var rowCommitted = PointsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!cellCommitted || !rowCommitted || HasValidationError(PointsGrid))
            throw new InvalidOperationException("Corrige la celda marcada en el derrotero antes de continuar. Usa números válidos.");
    }

    /// <summary>
    /// Depth-first walk of the visual tree that returns at the first element carrying a validation
    /// error.
    /// </summary>
    private static bool HasValidationError(DependencyObject control)
    {
        if (Validation.GetHasError(control)) return true;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(control); i++)
            if (HasValidationError(System.Windows.Media.VisualTreeHelper.GetChild(control, i))) return true;
        return false;
    }

    /// <summary>
    /// Keeps the handler subscriptions equal to the collection's contents. On Reset, everything
    /// tracked is detached before any new items are processed.
    /// </summary>
    private void Points_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            foreach (var point in _subscribedPoints) point.PropertyChanged -= Point_PropertyChanged;
            _subscribedPoints.Clear();
        }
        if (e.OldItems is not null) foreach (SurveyPoint point in e.OldItems)
        { point.PropertyChanged -= Point_PropertyChanged; _subscribedPoints.Remove(point); }
        if (e.NewItems is not null) foreach (SurveyPoint point in e.NewItems)
        { point.PropertyChanged += Point_PropertyChanged; _subscribedPoints.Add(point); }
        RefreshControlPointAvailability();
        QueueMetricsRefresh();
    }

    /// <summary>
    /// An edit during a required review invalidates the confirmation. SetBusy is called at once so
    /// the confirm buttons update without waiting for the queued refresh.
    /// </summary>
    private void Point_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_loadingDataset && _reviewRequired)
        {
            _ocrReviewConfirmed = false;
            RefreshDatasetReview();
            SetBusy(_busy);
        }
        // Only edits to the point chosen as the geo control point, while the derrotero source
        // radio is selected, refresh the control coordinate fields.
        if (sender == GeoControlPointCombo.SelectedItem)
        {
            if (UseDerroteroControlRadio.IsChecked == true) UpdateGeoControlFieldsFromSelectedPoint();
        }
        QueueMetricsRefresh();
    }

    /// <summary>
    /// Coalesces bursts of changes into one background pass. The flag is reset before the work
    /// runs, so changes made during UpdateMetrics queue a fresh pass.
    /// </summary>
    private void QueueMetricsRefresh()
    {
        if (_refreshQueued) return;
        _refreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _refreshQueued = false;
            // The background pass does not force-commit an edit in progress. It only checks for
            // existing validation errors.
            UpdateMetrics(commitGrid: false);
            SetBusy(_busy);
        });
    }

    /// <summary>
    /// Orders and validates the points, then shows area and perimeter. Any failure, such as an
    /// invalid cell or points that do not pass validation, shows dashes instead. The printed
    /// reference area is shown regardless.
    /// </summary>
    private void UpdateMetrics(bool commitGrid = true)
    {
        EmptySourcePanel.Visibility = Points.Count == 0 && !_compactSource
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateCurveSummary();
        try
        {
            if (commitGrid) CommitGrid(); else if (HasValidationError(PointsGrid)) throw new InvalidOperationException("Hay una celda inválida.");
            var ordered = SurveyMath.OrderPoints(Points);
            SurveyMath.Validate(ordered);
            AreaText.Text = $"{SurveyMath.AreaSquareMeters(ordered):N3} m²";
            PerimeterText.Text = $"{SurveyMath.PerimeterMeters(ordered):N3} m";
        }
        catch
        {
            AreaText.Text = "—"; PerimeterText.Text = "—";
        }
        PlannedAreaText.Text = _printedAreaReference.HasValue
            ? $"{_printedAreaReference.Value:N2} m²"
            : UiLanguage.Current.Choose("Sin referencia", "No reference");
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var sourcePath = SourceFilePicker.Open(this);
        if (sourcePath is null) return;
        // The enum value comes straight from the combo's selected index, so the combo items must
        // stay in ImportLengthUnit order.
        var selectedUnit = (ImportLengthUnit)LoadImportUnitsCombo.SelectedIndex;
        var factor = AskImportFactor(selectedUnit);
        // A null factor means the user cancelled the factor prompt, and nothing is imported.
        if (factor is not null) await ImportSourceAsync(sourcePath, unit: selectedUnit, customFactor: factor.Value);
    }

    private async Task ImportSourceAsync(string sourcePath, bool curvesOnly = false,
        bool swapGroupedAxes = false, ImportLengthUnit unit = ImportLengthUnit.Meters,
        double customFactor = 1)
    {
        if (_busy) return;
        // Disposes the token source from any previous import before creating the next one.
        _importCancellation?.Dispose();
        // The token cancels itself after two minutes. It is also cancelled on window close or on a
        // document change.
        _importCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        SetBusy(true);
        // Captures the document revision, so a result that arrives after SetDocumentContext has
        // run is recognised as stale.
        var sourceContext = _sourceContextRevision;
        SetStatus("Leyendo la fuente y reconociendo sus tablas. La tabla actual se conserva hasta terminar...");
        try
        {
            var result = await DerroteroImportService.ImportAsync(
                sourcePath, unit, _importCancellation.Token, customFactor);
            // Drops the result silently when the window has closed or the document changed while
            // the import was awaited.
            if (_closing || sourceContext != _sourceContextRevision) return;
            // A curves-only import with no curved dataset keeps the current table. It shows the
            // service's own message when nothing was recognised, and otherwise explains that the
            // source has only straight lines.
            if (curvesOnly && !result.Datasets.Any(dataset => dataset.ContainsCurves))
            {
                SetStatus(result.Datasets.Count == 0
                    ? result.Message
                    : UiLanguage.Current.Choose(
                        "La fuente no contiene un derrotero con curvas. Para una tabla de rectas usa Cargar.",
                        "This source contains no curved traverse. For a straight traverse, use Load."));
                return;
            }
            // For datasets flagged as using XY order in grouped curves, exchanges easting and
            // northing on points, reference candidates and review segment endpoints. Swapping the
            // axes mirrors the plane, so each arc centre is swapped too and its direction is
            // flipped from clockwise to counter-clockwise or back.
            if (swapGroupedAxes)
            {
                foreach (var dataset in result.Datasets.Where(dataset => dataset.GroupedCurveUsesXY))
                foreach (var point in dataset.Points.Concat(dataset.ReferenceCandidates)
                    .Concat(dataset.ReviewSegments.SelectMany(segment => new[] { segment.Start, segment.End })))
                {
                    (point.EastingMeters, point.NorthingMeters) = (point.NorthingMeters, point.EastingMeters);
                    if (point.OutgoingArc is { } arc)
                    {
                        (arc.CenterEastingMeters, arc.CenterNorthingMeters) =
                            (arc.CenterNorthingMeters, arc.CenterEastingMeters);
                        arc.Clockwise = !arc.Clockwise;
                    }
                }
            }
            LoadImportResult(result, curvesOnly);
        }
        catch (OperationCanceledException)
        {
            if (!_closing && sourceContext == _sourceContextRevision)
                SetStatus("Lectura cancelada o tiempo de espera agotado. La tabla y fuente anteriores se conservan.");
        }
        catch (Exception exception)
        {
            if (!_closing && sourceContext == _sourceContextRevision)
                SetStatus("No se pudo leer la fuente: " + exception.Message + " La tabla anterior se conserva.");
            // The failure is logged even when the window closed or the document changed, although
            // the status is then left alone.
            GeoSiteLog.Write("IMPORT_ERROR", "La tabla anterior se conserva.", exception);
        }
        finally { if (!_closing) SetBusy(false); }
    }

    /// <summary>
    /// Public entry that loads a result as a normal import, not restricted to curved datasets.
    /// </summary>
    public void LoadImportResult(DerroteroImportResult result)
    {
        LoadImportResult(result, false);
    }
}
