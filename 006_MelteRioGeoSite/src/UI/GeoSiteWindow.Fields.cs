/*
 * Sets up the survey window and turns an imported dataset into an editable source table, then back
 * into confirmed import results. The constructor binds the shared Points collection to the grids
 * and combos, subscribes to each point's changes and fits the window to the screen work area.
 * RenderSourceCells fills _sourceCellsTable in one of three layouts and sets _compactSource,
 * _compactDirty and _arrivalCoordinatesResolved, which CommitSourceCells and ApplyCompactSource
 * later read. ApplyCompactSource rebuilds header-plus-row text from the edited table, rereads it,
 * checks each traverse segment and passes only fully valid results to LoadImportResult.
 */
using System.Collections.ObjectModel;
using System.Data;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.UI.ViewModels;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow : Window
{
    private string _sourceRuleSignature = "", _statusSource = "", _documentTitle = "", _recentProjectKey = "", _recentSourcePath = "", _operationResultSource = "";
    private string _manualEast = "", _manualNorth = "";
    /// <summary>
    /// Starts true and is cleared when a validation error appears while review is required;
    /// ApplyCompactSource sets it to its userConfirmed argument only after a successful load.
    /// </summary>
    private bool _ocrReviewConfirmed = true;
    /// <summary>
    /// Keyed by the DataRow object rather than its index, so a mark stays with its row; rows no
    /// longer in the table map back to index -1 and are dropped in ApplyCompactSource.
    /// </summary>
    private readonly Dictionary<(DataRow Row, int Column), string> _calculatedCells = new();
    private readonly CancellationTokenSource _licenseLifetime = new();
    private readonly DispatcherTimer _licenseClock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly HashSet<System.Windows.Controls.ComboBox> _chosenDocumentationTypes = new();
    /// <summary>
    /// Records each point that was given a PropertyChanged handler in the constructor.
    /// </summary>
    private readonly HashSet<SurveyPoint> _subscribedPoints = new();

    public ObservableCollection<SurveyPoint> Points { get; }

    /// <summary>
    /// Preview constructor: no handler or external event, and previewMode is true.
    /// </summary>
    public GeoSiteWindow(ObservableCollection<SurveyPoint> points)
        : this(points, null, (Autodesk.Revit.UI.ExternalEvent?)null, true)
    {
    }

    /// <summary>
    /// Constructor for a live model, with the event handler and external event that model actions
    /// go through.
    /// </summary>
    public GeoSiteWindow(ObservableCollection<SurveyPoint> points, GeoSiteExternalEventHandler handler, Autodesk.Revit.UI.ExternalEvent externalEvent)
        : this(points, handler, externalEvent, false)
    {
    }

    /// <summary>
    /// The fields are set before InitializeComponent. In preview mode the document also counts as
    /// available, so the UI can be shown without a live model.
    /// </summary>
    private GeoSiteWindow(ObservableCollection<SurveyPoint> points, GeoSiteExternalEventHandler? handler, Autodesk.Revit.UI.ExternalEvent? externalEvent, bool previewMode)
    {
        Points = points;
        _handler = handler;
        _externalEvent = externalEvent;
        _previewMode = previewMode;
        _documentAvailable = previewMode;
        InitializeComponent();
        Title = "Contoso GeoSite — V1.0.1 · Revit 2026";
        NativeWindowFrame.Attach(this);
        ContactFooterHost.Content = new MelteRioContactFooter();
        InitializeProductControls();
        MainTabs.SelectionChanged += PrepareDocumentationTab;
        // All five documentation type combos share one selection handler.
        foreach (var combo in new System.Windows.Controls.ComboBox[] { BearingTypeCombo, CoordinateTypeCombo, AreaTypeCombo, PointTextTypeCombo, NorthTypeCombo })
            combo.SelectionChanged += DocumentationTypeChanged;
        HeaderLogo.Source = GeoSiteBranding.GetIcon(144);
        CaptionLogo.Source = GeoSiteBranding.GetIcon(36);
        Icon = GeoSiteBranding.GetIcon(32);
        // Fits the window to the work area less 16 pixels, with floors of 720×480 that lower the
        // minimums only if they exceed the screen. Example: on an 800-pixel-wide work area with
        // MinWidth 900, MinWidth becomes min(900, max(720, 784)) = 784 and Width is capped at 784.
        var workArea = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, Math.Max(720, workArea.Width - 16));
        MinHeight = Math.Min(MinHeight, Math.Max(480, workArea.Height - 16));
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 16));
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 16));
        // Closing sets _closing and cancels any import still running.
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
        // Existing points are subscribed here; Points_CollectionChanged handles points added
        // later.
        Points.CollectionChanged += Points_CollectionChanged;
        foreach (var point in Points)
        {
            point.PropertyChanged += Point_PropertyChanged;
            _subscribedPoints.Add(point);
        }

        PointsGrid.CellEditEnding += (_, _) => QueueMetricsRefresh();
        // Validation.ErrorEvent is a routed event, so errors from every cell binding in the grid
        // bubble up to this one handler.
        PointsGrid.AddHandler(System.Windows.Controls.Validation.ErrorEvent, new EventHandler<System.Windows.Controls.ValidationErrorEventArgs>((_, e) =>
        {
            // Only a newly added error, outside dataset loading and while review is required,
            // withdraws the OCR confirmation; every added or removed error still queues a metrics
            // refresh.
            if (e.Action == System.Windows.Controls.ValidationErrorEventAction.Added && !_loadingDataset && _reviewRequired)
            { _ocrReviewConfirmed = false; RefreshDatasetReview(); }
            QueueMetricsRefresh();
        }));

        // Initial refresh of the geo-control fields, metrics, compass and busy state before the
        // window is shown.
        UpdateGeoControlFieldsFromSelectedPoint();
        UpdateMetrics(true);
        DrawCompass(0, 0);
        SetBusy(false);
        if (previewMode)
        {
            DocumentText.Text = "VISTA PREVIA · SIN CONEXIÓN A REVIT";
            SetStatus("Vista previa de interfaz. Las acciones sobre el modelo requieren Revit 2026.");
        }
    }

    /// <summary>
    /// Chooses a layout in priority order: stored editable arrival rows, then a compact table or an
    /// arc-bearing valid dataset, otherwise a raw cell grid. The first two return early and mark
    /// the source as compact.
    /// </summary>
    private void RenderSourceCells(DerroteroDataset dataset)
    {
        // The point prefix panel is hidden and cleared for every dataset.
        PointPrefixPanel.Visibility = Visibility.Collapsed;
        PointPrefixText.Clear();
        // Stored arrival rows are trusted as already oriented, so the coordinate order counts as
        // resolved; the table is dirty only if the dataset failed validation.
        if (dataset.EditableArrivalRows.Count > 0)
        {
            _compactSource = true;
            _compactDirty = !dataset.IsValid;
            _arrivalCoordinatesResolved = true;
            ArrivalGroupHeader.Visibility = Visibility.Visible;
            MappingIntro.Visibility = PointsGrid.Visibility = AdvancedMappingControls.Visibility = CoordinateOrderPanel.Visibility = CompactCoordinateOrder.Visibility = Visibility.Collapsed;
            MappingHeader.Text = UiLanguage.Current.Choose("Tabla de datos", "Data table");
            _sourceCellsTable = ArrivalSurveyTable.Empty();
            foreach (var cells in dataset.EditableArrivalRows)
                _sourceCellsTable.Rows.Add(cells.Cast<object>().ToArray());
            ShowArrivalTable();
            // Keeps only marks that point at an existing row and one of the nine arrival columns
            // (0–8).
            foreach (var cell in dataset.CalculatedCells.Where(c => c.Row >= 0 && c.Row < _sourceCellsTable.Rows.Count && c.Column >= 0 && c.Column < 9))
                _calculatedCells[(_sourceCellsTable.Rows[cell.Row], cell.Column)] = cell.Reason;
            // Refreshing the items lets the grid show the new calculated-cell marks.
            if (dataset.CalculatedCells.Count > 0) SourceRowsGrid.Items.Refresh();
            return;
        }
        var compact = CompactSurveyReview.Build(dataset);
        // A valid dataset with at least one outgoing arc is built straight from its points, even
        // when no compact table was detected.
        bool avanzada = dataset.IsValid && dataset.Points.Any(p => p.OutgoingArc != null);
        _compactSource = compact != null || avanzada;
        ArrivalGroupHeader.Visibility = _compactSource ? Visibility.Visible : Visibility.Collapsed;
        _compactDirty = _compactSource && !dataset.IsValid;
        AdvancedMappingControls.Visibility = _compactSource ? Visibility.Collapsed : Visibility.Visible;
        CompactCoordinateOrder.Visibility = CoordinateOrderPanel.Visibility = Visibility.Collapsed;
        MappingIntro.Visibility = _compactSource ? Visibility.Collapsed : Visibility.Visible;
        MappingHeader.Text = UiLanguage.Current.Choose(_compactSource ? "Revisar tabla detectada" : "Interpretación avanzada",
                                                       _compactSource ? "Review detected table" : "Advanced interpretation");
        PointsGrid.Visibility = _compactSource ? Visibility.Collapsed : Visibility.Visible;
        if (compact != null || avanzada)
        {
            // Arc datasets are treated as north-first; otherwise FirstIsNorth may return null,
            // meaning the order could not be decided.
            bool? compactIsNorth = avanzada ? true : CompactSurveyReview.FirstIsNorth(dataset, compact!);
            _arrivalCoordinatesResolved = compactIsNorth.HasValue;
            // Standard compact PLGs sometimes store East/North in the opposite
            // columns. Make the detected β1 reading explicit so the surveyor
            // cannot accept a plausible but wrong origin by accident.
            if (!compactIsNorth.HasValue)
            { CoordinateOrderPanel.Visibility = CompactCoordinateOrder.Visibility = Visibility.Visible; CompactCoordinateOrder.SelectedIndex = 0; }
            // Replaces point numbers with display ids in column 0, and the segment in column 3
            // with both ends' display ids joined by an en dash, falling back to the bare number
            // when no point matches.
            if (compact != null)
            foreach (DataRow row in compact.Rows)
                if (int.TryParse(row[0].ToString(), out int number) &&
                    dataset.Points.FirstOrDefault(p => p.Number == number) is { } p)
                {
                    row[0] = p.DisplayId;
                    if (SurveyTextSyntax.TrySegment(row[3].ToString(), out int start, out int end))
                        row[3] = (dataset.Points.FirstOrDefault(q => q.Number == start)?.DisplayId ?? start.ToString()) +
                                 "–" + (dataset.Points.FirstOrDefault(q => q.Number == end)?.DisplayId ?? end.ToString());
                }
            // The arc path builds from the points; the compact path converts the legacy table
            // using the detected order, which may be null.
            _sourceCellsTable = avanzada ? ArrivalSurveyTable.FromPoints(dataset.Points) : ArrivalSurveyTable.FromLegacy(compact!, compactIsNorth);
            ShowArrivalTable();
            if (dataset.CalculatedCells.Count > 0)
                foreach (var cell in dataset.CalculatedCells.Where(c => c.Row >= 0 && c.Row < _sourceCellsTable.Rows.Count && c.Column >= 0 && c.Column < 9))
                    _calculatedCells[(_sourceCellsTable.Rows[cell.Row], cell.Column)] = cell.Reason;
            if (dataset.CalculatedCells.Count > 0) SourceRowsGrid.Items.Refresh();
            return;
        }
        // Raw layout: one string column per cell of the widest row, named C1…Cn, with shorter rows
        // padded with empty strings; no source rows gives a zero-column table.
        _sourceCellsTable = new DataTable();
        int columns = dataset.SourceCells.Count == 0 ? 0 : dataset.SourceCells.Max(row => row.Count);
        for (int column = 0; column < columns; column++)
            _sourceCellsTable.Columns.Add($"C{column + 1}", typeof(string));
        foreach (var cells in dataset.SourceCells)
            _sourceCellsTable.Rows.Add(Enumerable.Range(0, columns).Select(i => i < cells.Count ? cells[i] : "").ToArray());
        SourceRowsGrid.ItemsSource = _sourceCellsTable.DefaultView;
    }

    /// <summary>
    /// Pushes pending grid edits into _sourceCellsTable and, in advanced mode only, copies the
    /// table back into the active dataset as text.
    /// </summary>
    private void CommitSourceCells()
    {
        // The cell is committed before the row so an in-progress cell edit reaches the row before
        // the row is ended.
        SourceRowsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SourceRowsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Compact PLGs keep their imported cells until confirmation; only
        // advanced-mode edits are committed live.
        if (!_compactSource && _activeDataset != null && _sourceCellsTable != null)
            _activeDataset.SourceCells = _sourceCellsTable.Rows.Cast<DataRow>()
                .Select(row => row.ItemArray.Select(value => value?.ToString() ?? "").ToList()).ToList();
    }

    /// <summary>
    /// Rereads the edited compact table as a new import. It stops with a status message on an
    /// undecided coordinate order or any invalid result, leaving the current dataset loaded.
    /// </summary>
    private void ApplyCompactSource(bool userConfirmed = false)
    {
        if (_sourceCellsTable == null) return;
        CompleteTable(false);
        // An unresolved order needs an explicit choice in CompactCoordinateOrder before anything
        // is read.
        if (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex < 0)
        { SetStatus(UiLanguage.Current.Choose("Indica el orden de las coordenadas leídas antes de confirmar.", "Choose the detected coordinate order before confirming.")); return; }
        // ToLegacy gives the legacy table plus Labels, which maps point numbers back to their
        // display labels.
        var review = ArrivalSurveyTable.ToLegacy(_sourceCellsTable);
        var compactTable = review.Legacy;
        // Choice index 1 swaps the two coordinate columns, so the rows below are always read
        // north-first.
        if (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex == 1)
            foreach (DataRow row in compactTable.Rows)
            {
                (row[1], row[2]) = (row[2], row[1]);
            }
        var warnings = new List<string>();
        // The flag is fixed to true, so the header is always V, NORTE, ESTE, matching the swap
        // above.
        bool? compactFirstIsNorth = true;
        var rows = new List<List<string>> { new() { "V", compactFirstIsNorth.Value ? "NORTE" : "ESTE", compactFirstIsNorth.Value ? "ESTE" : "NORTE" } };
        foreach (DataRow r in compactTable.Rows)
            rows.Add(new() { r[0].ToString()!, r[1].ToString()!, r[2].ToString()! });
        var results = DerroteroTableReader.ReadRows(_activeDataset!.Label, rows, "OCR", "Derrotero");
        var traverseRows = new List<(int Start, int End, string Bearing, string Distance)>();
        // An empty segment defaults to this row's point number and the next row's, wrapping at the
        // end; with rows 1, 2, 3 the last becomes "3–1".
        for (int i = 0; i < compactTable.Rows.Count; i++)
        {
            var r = compactTable.Rows[i];
            string tramo = r[3].ToString()!;
            if (string.IsNullOrWhiteSpace(tramo) && int.TryParse(r[0].ToString(), out int start) && int.TryParse(compactTable.Rows[(i + 1) % compactTable.Rows.Count][0].ToString(), out int next))
                tramo = $"{start}–{next}";
            // An unrecognised segment adds an error to every result and skips the rest of that
            // row.
            if (!SurveyTextSyntax.TrySegment(tramo, out int startNumber, out int endNumber))
            {
                foreach (var result in results) result.Errors.Add($"P{r[0]}: tramo no reconocido; usa 1 2, 1/2, 1-2 o déjalo vacío.");
                continue;
            }
            // Normalises the segment text in the legacy table to the en dash form.
            r[3] = $"{startNumber}–{endNumber}";
            string bearing = r[4].ToString()!, distance = r[5].ToString()!;
            // Curve rows are not interpreted as an outgoing straight traverse.
            bool isCurveRow = bearing.Trim().StartsWith("CURVA", StringComparison.OrdinalIgnoreCase)
                && _activeDataset.Points.Any(p => p.DisplayId == review.Labels[startNumber] && p.OutgoingArc != null);
            // Rows with both bearing and distance blank are skipped silently; otherwise a
            // parseable azimuth and a distance above zero are required.
            if (!isCurveRow && (!string.IsNullOrWhiteSpace(bearing) || !string.IsNullOrWhiteSpace(distance)))
            {
                if (!BearingTraverseService.TryAzimuth(bearing, out var azimuth) ||
                    !DerroteroTableReader.TryNumber(distance, out var dist) || dist <= 0)
                    foreach (var result in results) result.Errors.Add($"P{r[0]}: revisa rumbo o distancia.");
                else traverseRows.Add((startNumber, endNumber, bearing, distance));
            }
        }
        // Compares the collected traverse evidence against each result, then relabels points and
        // numbers them in order from 1.
        foreach (var result in results)
        {
            TraverseEvidenceValidator.Compare(result, traverseRows);
            for (int i = 0; i < result.Points.Count; i++)
            {
                var point = result.Points[i];
                point.Label = review.Labels[point.Number]; point.Sequence = i + 1;
            }
        }
        // Curve detail found in this sketch prevails over matching native
        // survey data.
        foreach (var result in results)
        {
            // A dataset that needs OCR confirmation also forces review on each result.
            result.RequiresOcrConfirmation = _activeDataset.RequiresOcrConfirmation;
            result.RequiresReview |= result.RequiresOcrConfirmation;
            foreach (var point in result.Points)
            {
                var fromSketch = _activeDataset.Points.FirstOrDefault(p => p.DisplayId == point.DisplayId);
                if (fromSketch?.OutgoingArc != null)
                {
                    point.OutgoingArc = fromSketch.OutgoingArc.Clone();
                    // The copied arc ends at the next point in result order, wrapping to the
                    // first; with four points, an arc on the fourth ends at the first point's
                    // number.
                    point.OutgoingArc.EndPointNumber = result.Points[(result.Points.IndexOf(point) + 1) % result.Points.Count].Number;
                }
            }
            // With arcs present, geometry is validated and the area recomputed; a failure becomes
            // a result error.
            if (result.Points.Any(p => p.OutgoingArc != null))
            {
                try { SurveyMath.Validate(result.Points); result.CalculatedAreaSquareMeters = SurveyMath.AreaSquareMeters(result.Points); }
                catch (Exception error) { result.Errors.Add(error.Message); }
            }
        }
        foreach (var result in results)
        {
            result.AutoAdjustments = _activeDataset!.AutoAdjustments.ToList();
            result.RelativeFromBearings = _activeDataset.RelativeFromBearings;
            result.Warnings.AddRange(warnings);
            // When every row produced a point and the geometry validates, the errors gathered so
            // far become warnings; if Validate throws, they stay blocking.
            if (result.Points.Count == compactTable.Rows.Count)
            {
                try { SurveyMath.Validate(result.Points); result.Warnings.AddRange(result.Errors); result.Errors.Clear(); }
                catch { /* hard geometry issues remain blocking. */ }
            }
        }
        // Any invalid result stops here with the first three errors in the status bar, before
        // anything is loaded.
        if (results.Any(t => !t.IsValid))
        {
            SetStatus((warnings.Count > 0 ? string.Join(" · ", warnings) + " · " : "") +
                      $"{UiLanguage.Current.Choose("Revisa estas celdas: ", "Review these cells: ")}{string.Join(" · ", results.SelectMany(t => t.Errors).Take(3))}");
            return;
        }
        foreach (var result in results)
        {
            // The first point closes the polygon.
            if (result.Points.Count > 0)
                result.ExplicitClosingPoint = result.Points[0].Number;
            result.CalculatedCells = _calculatedCells
                .Select(cell => new CalculatedSurveyCell(_sourceCellsTable.Rows.IndexOf(cell.Key.Row), cell.Key.Column, cell.Value))
                .Where(c => c.Row >= 0).ToList();
            result.EditableArrivalRows = _sourceCellsTable.Rows.Cast<DataRow>()
                .Select(row => row.ItemArray.Select(v => v?.ToString() ?? "").ToList()).ToList();
            // Choice index 1 also swaps columns 7 and 8 of the saved arrival rows, matching the
            // earlier swap in the legacy rows.
            if (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex == 1)
                foreach (var row in result.EditableArrivalRows) (row[7], row[8]) = (row[8], row[7]);
            // Source cells are copied from the dataset, or default to a single header row; a
            // header-only list then gets the legacy rows appended.
            result.SourceCells = _activeDataset!.SourceCells.Count > 0
                ? _activeDataset.SourceCells.Select(row => row.ToList()).ToList()
                : new() { new() { "V", "NORTE", "ESTE", "TRAMO", "RUMBO", "DISTANCIA" } };
            if (result.SourceCells.Count == 1)
                result.SourceCells.AddRange(compactTable.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(value => value?.ToString() ?? "").ToList()));
            SurveySourceMeasurements.Attach(result.Points, result.EditableArrivalRows);
            result.OcrEvidence = _activeDataset.OcrEvidence;
        }
        // Loads the results as a fresh import from the current source path, then records the
        // confirmation and clears the dirty flag.
        LoadImportResult(new DerroteroImportResult { SourcePath = SourceFileText.Text, Datasets = results });
        _ocrReviewConfirmed = userConfirmed;
        _compactDirty = false;
        RefreshDatasetReview();
        SetBusy(false);
    }
}
