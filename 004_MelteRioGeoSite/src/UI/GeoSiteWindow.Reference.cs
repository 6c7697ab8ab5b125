/*
 * Turns the reviewed arrival grid into imported survey datasets, builds georeference requests from
 * a survey point or typed coordinates, and routes boundary-table previews and template edits.
 * ApplyCompactSource first runs CommitSourceCells' grid commits, then reads _sourceCellsTable
 * through ArrivalSurveyTable.ToLegacy, checks each segment's bearing and distance, and loads the
 * datasets only when all are valid. Construction-table work is two steps:
 * EditConstructionTable_Click raises a preview request, and OpenConstructionEditor later receives
 * the table. It stages the chosen style in _pendingTableStyle, keyed by boundary, view and
 * document context. SelectedTableStyle returns that staged style only while the keys still match.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Loader;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.Json;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfColors = System.Windows.Media.Colors;
using WpfLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using Forms = System.Windows.Forms;
using Autodesk.Revit.DB.Structure;
using Drawing = System.Drawing;
using ModelText = Autodesk.Revit.DB.ModelText;
#pragma warning disable warnings

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow : Window
{
    public ObservableCollection<SurveyPoint> Points { get; }

    /// <summary>Commits pending grid edits and copies the cells into the active dataset.</summary>
    private void CommitSourceCells() {
        // Commit the cell edit, then the row edit, so a value still being typed reaches the bound
        // DataTable before its rows are read.
        SourceRowsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SourceRowsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The grid commits above still run in compact mode or when nothing is loaded; only the
        // copy into the dataset is skipped.
        if (_compactSource || _activeDataset is null || _sourceCellsTable is null) return;
        // Each row becomes a list of strings with null cells stored as "", so SourceCells never
        // holds null entries.
        _activeDataset.SourceCells = _sourceCellsTable.Rows.Cast<DataRow>()
            .Select(row => row.ItemArray.Select(value => value?.ToString() ?? "").ToList()).ToList();
    }

    /// <summary>
    /// Rebuilds the datasets from the reviewed compact grid and loads them
    /// when every cell is valid.
    /// </summary>
    private void ApplyCompactSource(bool userConfirmed = false) {
        if (_sourceCellsTable is null) return;
        CompleteTable(false);
        // SelectedIndex is -1 when no order has been picked, so an unresolved order blocks the
        // import until the user chooses one.
        if (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex < 0) {
            SetStatus(UiLanguage.Current.Choose("Indica el orden de las coordenadas leídas antes de confirmar.",
                "Choose the detected coordinate order before confirming."));
            return;
        }
        // Labels is indexed by point number and gives each point its displayed label when the
        // datasets are built below.
        var review = ArrivalSurveyTable.ToLegacy(_sourceCellsTable);
        var table = review.Legacy;
        // Order index 1 means the detected columns are reversed: columns 1 and 2 are exchanged in
        // every row so column 1 holds north.
        if (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex == 1) {
            foreach (DataRow row in table.Rows) (row[1], row[2]) = (row[2], row[1]);
        }
        var notes = new List<string>();
        // normeEst is set to true here, so the header row is V, NORTE, ESTE.
        bool? normeEst = true;
        var rows = new List<List<string>> { new() { "V", normeEst == true ? "NORTE" : "ESTE", normeEst == true ? "ESTE" : "NORTE" } };
        rows.AddRange(table.Rows.Cast<DataRow>().Select(r => new List<string> { r[0].ToString()!, r[1].ToString()!, r[2].ToString()! }));
        var imports = DerroteroTableReader.ReadRows(_activeDataset!.Label, rows, "OCR", "Derrotero");
        var traverse = new List<(int From, int To, string Bearing, string Distance)>();
        for (int i = 0; i < table.Rows.Count; i++) {
            var row = table.Rows[i];
            var raw = row[3].ToString()!;
            // An empty segment defaults to this vertex and the next row's vertex, wrapping at the
            // end: with rows 1 to 4, row 4 becomes "4–1".
            if (string.IsNullOrWhiteSpace(raw) && int.TryParse(row[0].ToString(), out var outgoingNumber)
                && int.TryParse(table.Rows[(i + 1) % table.Rows.Count][0].ToString(), out var nextNumber))
                raw = outgoingNumber + "–" + nextNumber;
            if (!SurveyTextSyntax.TrySegment(raw, out int from, out int to)) {
                // The error is added to every imported dataset, so one unrecognized segment keeps
                // all of them from loading.
                foreach (var item in imports) item.Errors.Add("P" + row[0] + ": tramo no reconocido; usa 1 2, 1/2, 1-2 o déjalo vacío.");
                continue;
            }
            // The parsed segment is written back in one normalized form with an en dash, whatever
            // separator was typed.
            row[3] = from + "–" + to;
            var rowBearing = row[4].ToString()!; var rowDistance = row[5].ToString()!;
            // A row counts as a curve only if its bearing starts with CURVA and the active dataset
            // has an outgoing arc on the point labelled as the segment's start.
            bool isCurve = rowBearing.Trim().StartsWith("CURVA", StringComparison.OrdinalIgnoreCase)
                && _activeDataset.Points.Any(point => point.DisplayId == review.Labels[from] && point.OutgoingArc is not null);
            // Curve rows and rows with both bearing and distance blank are skipped without error
            // and add nothing to the traverse.
            if (isCurve || (string.IsNullOrWhiteSpace(rowBearing) && string.IsNullOrWhiteSpace(rowDistance))) continue;
            // Both values must parse, and the distance must be positive, so a zero distance is
            // reported like an unreadable one.
            if (!BearingTraverseService.TryAzimuth(rowBearing, out _) || !DerroteroTableReader.TryNumber(rowDistance, out var distance) || distance <= 0) {
                foreach (var item in imports) item.Errors.Add("P" + row[0] + ": revisa rumbo o distancia.");
                continue;
            }
            traverse.Add((from, to, rowBearing, rowDistance));
        }
        foreach (var dataset in imports) {
            TraverseEvidenceValidator.Compare(dataset, traverse);
            for (int i = 0; i < dataset.Points.Count; i++) {
                var point = dataset.Points[i];
                // Sequence is the 1-based position in the dataset, and the label comes from the
                // review table by point number.
                point.Label = review.Labels[point.Number]; point.Sequence = i + 1;
            }
        }
        foreach (var dataset in imports) {
            dataset.RequiresOcrConfirmation = _activeDataset?.RequiresOcrConfirmation == true;
            // A dataset waiting for OCR confirmation is always marked for review.
            dataset.RequiresReview |= dataset.RequiresOcrConfirmation;
            foreach (var point in dataset.Points) {
                // Arcs are matched to the active dataset by DisplayId, and each copied arc ends at
                // the next point, wrapping. With five points, the arc on the fifth ends at the
                // first point's number.
                var source = _activeDataset.Points.FirstOrDefault(p => p.DisplayId == point.DisplayId);
                if (source?.OutgoingArc is not null) {
                    point.OutgoingArc = source.OutgoingArc.Clone();
                    point.OutgoingArc.EndPointNumber = dataset.Points[(dataset.Points.IndexOf(point) + 1) % dataset.Points.Count].Number;
                }
            }
            if (dataset.Points.Any(p => p.OutgoingArc is not null)) {
                // Only datasets with arcs are checked here, and any validation or area exception
                // is kept as a dataset error.
                try { SurveyMath.Validate(dataset.Points);
                    dataset.CalculatedAreaSquareMeters = SurveyMath.AreaSquareMeters(dataset.Points); }
                catch (Exception ex) { dataset.Errors.Add(ex.Message); }
            }
        }
        foreach (var dataset in imports) {
            dataset.ImportUnit = _activeDataset.ImportUnit;
            dataset.AutoAdjustments = _activeDataset.AutoAdjustments.ToList();
            dataset.RelativeFromBearings = _activeDataset.RelativeFromBearings;
            dataset.Warnings.AddRange(notes);
            // When every table row produced a point and the polygon validates, earlier errors
            // become warnings, so a complete, valid polygon can load. If validation throws, the
            // errors stay and block the import.
            if (dataset.Points.Count == table.Rows.Count)
            {
                try
                {
                    SurveyMath.Validate(dataset.Points);
                    dataset.Warnings.AddRange(dataset.Errors);
                    dataset.Errors.Clear();
                }
                catch { /* The per-cell comparison below remains the blocking detail. */ }
            }
        }
        if (imports.Any(t => !t.IsValid))
        {
            // Shows at most the first three errors across all datasets and returns without loading
            // anything.
            SetStatus((notes.Count > 0 ? string.Join(" · ", notes) + " · " : "")
                + UiLanguage.Current.Choose("Revisa estas celdas: ", "Review these cells: ")
                + string.Join(" · ", imports.SelectMany(t => t.Errors).Take(3)));
            return;
        }
        foreach (var dataset in imports) {
            // The closing point is set to the first point's number, so the boundary closes on its
            // starting vertex.
            if (dataset.Points.Count > 0) dataset.ExplicitClosingPoint = dataset.Points[0].Number;
            // Calculated cells are re-keyed to their current row index; rows no longer in the
            // table give -1 and are dropped.
            dataset.CalculatedCells = _calculatedCells.Select(cell => new CalculatedSurveyCell(
                _sourceCellsTable.Rows.IndexOf(cell.Key.Row), cell.Key.Column, cell.Value))
                .Where(cell => cell.Row >= 0).ToList();
            dataset.EditableArrivalRows = _sourceCellsTable.Rows.Cast<DataRow>()
                .Select(row => row.ItemArray.Select(v => v?.ToString() ?? "").ToList()).ToList();
            // These rows come from the unswapped grid, so the same order choice swaps their north
            // and east columns (7 and 8) here.
            if (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex == 1)
                foreach (var row in dataset.EditableArrivalRows) (row[7], row[8]) = (row[8], row[7]);
            // When the active dataset has no source cells, a header row is used, and the rows
            // appended below fill it from the legacy table.
            dataset.SourceCells = _activeDataset.SourceCells.Count > 0
                ? _activeDataset.SourceCells.Select(row => row.ToList()).ToList()
                : [["V", "NORTE", "ESTE", "TRAMO", "RUMBO", "DISTANCIA"]];
            if (dataset.SourceCells.Count == 1)
                dataset.SourceCells.AddRange(table.Rows.Cast<DataRow>()
                    .Select(row => row.ItemArray.Select(value => value?.ToString() ?? "").ToList()));
            // Source measurements are attached from the editable rows after those rows have their
            // final column order.
            SurveySourceMeasurements.Attach(dataset.Points, dataset.EditableArrivalRows);
            dataset.OcrEvidence = _activeDataset.OcrEvidence;
        }
        LoadImportResult(new DerroteroImportResult { SourcePath = _recentSourcePath, Datasets = imports });
        _ocrReviewConfirmed = userConfirmed;
        _compactDirty = false; RefreshDatasetReview(); SetBusy(false);
    }

    public void ShowGeoreferenceRequired()
    {
        var notice = new GeoSiteNotice(
            "Primero georreferencia el proyecto",
            "Antes de crear el polígono, asigna las coordenadas de referencia del proyecto. "
            + "Sin georreferenciar, las coordenadas del derrotero pueden situarlo muy lejos del origen interno de Revit.");
        // The default actions are cleared so the notice shows only the two choices added below.
        notice.Actions.Children.Clear();
        notice.AddAction("Volver", () => notice.DialogResult = false, false, true);
        notice.AddAction("Ir a georreferenciar", () => notice.DialogResult = true, primary: true);
        notice.SetOwner(this);
        // Confirming opens the second main tab and the first locate tab; choosing "Volver" changes
        // nothing.
        if (notice.ShowDialog() == true) { MainTabs.SelectedIndex = 1; LocateTabs.SelectedIndex = 0; }
    }

    /// <summary>Requests the table data for the single selected boundary.</summary>
    private void EditConstructionTable_Click(object sender, RoutedEventArgs e)
    {
        // Editing needs exactly one boundary: the all-boundaries option must be off and the combo
        // must hold a traverse.
        if (TableAllCheck.IsChecked == true
            || TableTraverseCombo.SelectedItem is not ExistingTraverse line)
        {
            GeoSiteNotice.Display("Editor de cuadros",
                "Selecciona un solo lindero para editar su cuadro.", this);
            return;
        }
        // When the "new view" option (ViewId 0) is chosen but a construction view already exists
        // for this boundary, that view is selected instead. First throws if the items source lacks
        // a matching view.
        if (TableAdditionalCheck.IsChecked != true && TableViewCombo.SelectedItem is ConstructionViewOption selected
            && selected.ViewId == 0L && _projectCatalog?.ConstructionViews.FirstOrDefault(view => view.BoundaryUniqueId == line.UniqueId) is { } existing)
            TableViewCombo.SelectedItem = ((IEnumerable<ConstructionViewOption>)TableViewCombo.ItemsSource!).First(v => v.ViewId == existing.ViewId);
        RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.PreviewConstructionTable,
            ExistingLineIds = [line.ElementId], TableViewId = TableAdditionalCheck.IsChecked == true ? 0L : (TableViewCombo.SelectedItem as ConstructionViewOption)?.ViewId ?? 0L,
            TableSiteLabel = TableSiteText.Text }, "Preparando los datos del cuadro…");
    }

    /// <summary>Opens the template dialog after Revit has read the graphics.</summary>
    public void OpenConstructionEditor(ConstructionTableService.Table table,
        ConstructionTableStyle style, long viewId, long context)
    {
        // A result from an earlier document context is ignored, and the busy state is left as it
        // is.
        if (context != GeoSiteSession.DocumentContextVersion) return;
        SetBusy(false);
        // A staged style is reused only when boundary, view and context all match. Otherwise a new
        // view (id 0) uses the saved defaults, falling back to the style read from Revit, and an
        // existing view uses the style read from Revit.
        var chosen = _pendingTableStyle is not null && _styleBoundaryId == table.BoundaryId
            && _styleViewId == viewId && _styleContext == context
            ? _pendingTableStyle : viewId == 0L
            ? ConstructionTableDefaults.Load() ?? style : style;
        var editor = new ConstructionTableEditor(table, chosen);
        editor.SetOwner(this);
        // The same handler stages each in-dialog save and the final result, and it is always
        // unsubscribed when the dialog closes.
        Action<ConstructionTableStyle> stage = value => StageTableStyle(value, table.BoundaryId, viewId, context);
        editor.StyleSaved += stage;
        try
        {
            if (editor.ShowDialog() == true && editor.Result is not null)
                stage(editor.Result);
        }
        finally { editor.StyleSaved -= stage; }
    }

    /// <summary>Returns the reviewed template for the exact preview target.</summary>
    private ConstructionTableStyle? SelectedTableStyle(bool regenerate)
    {
        bool reviewed = _pendingTableStyle is not null && _styleContext == GeoSiteSession.DocumentContextVersion;
        bool boundary = TableAllCheck.IsChecked != true
            && TableTraverseCombo.SelectedItem is ExistingTraverse line
            && line.ElementId == _styleBoundaryId;
        // Without regeneration, the staged style is returned as a copy only for its own boundary;
        // any other case falls back to the saved defaults.
        if (!regenerate) return reviewed && boundary ? _pendingTableStyle!.Copy()
            : ConstructionTableDefaults.Load();
        if (!reviewed) return null;
        // For another boundary, or for all boundaries, only the presentation part of the staged
        // style is applied.
        if (!boundary) return ConstructionTableDefaults.Presentation(_pendingTableStyle!);
        long viewId = (TableViewCombo.SelectedItem as ConstructionViewOption)?.ViewId ?? 0L;
        // View id 0 accepts the staged style for any view, but a different existing view returns
        // null.
        if (viewId is not 0L && viewId != _styleViewId) return null;
        return _pendingTableStyle!.Copy();
    }

    /// <summary>
    /// Builds a georeference request from the selected survey point or the
    /// manually entered coordinates.
    /// </summary>
    private GeoSiteRequest? ReferenceRequest(GeoSiteRequestType type)
    {
        if (UseDerroteroControlRadio.IsChecked == true)
        {
            if (GeoControlPointCombo.SelectedItem is not SurveyPoint)
            {
                SetStatus("Carga la tabla y selecciona un punto, o elige coordenada manual externa.");
                return null;
            }
            // The coordinate fields are refreshed from the chosen point, so the parse below reads
            // that point's values.
            UpdateGeoControlFieldsFromSelectedPoint();
        }
        // All three values must parse, or no request is built and the status explains why.
        if (!TryParseNumber(GeoControlEastText.Text, out var easting)
            || !TryParseNumber(GeoControlNorthText.Text, out var northing)
            || !TryParseNumber(GeoControlElevationText.Text, out var elevation))
        {
            SetStatus("Revisa las coordenadas: deben ser números finitos.");
            return null;
        }
        return new GeoSiteRequest
        {
            Type = type,
            GeoControlEastingMeters = easting,
            GeoControlNorthingMeters = northing,
            GeoControlElevationMeters = elevation,
            GeoControlInternalPoint = _selectedInternalPoint,
            TargetSurveyPoint = BaseTargetCombo.SelectedIndex == 1,
            AlignSurveyToProjectBase = AlignSurveyCheck.IsChecked == true,
        };
    }

    private void VerifyReference_Click(object sender, RoutedEventArgs e)
    {
        if (ReferenceRequest(GeoSiteRequestType.ConfirmGeoreference) is { } request)
            RaiseRequest(request, "Verificando la referencia existente…");
    }

    private void PositionBasePoint_Click(object sender, RoutedEventArgs e)
    {
        if (ReferenceRequest(GeoSiteRequestType.MoveBaseSymbol) is {} request)
            RaiseRequest(request, "Posicionando el punto sin mover la geometría…");
    }

    /// <summary>
    /// The full constructor passes false as the last argument, and the points-only constructor
    /// passes null for the handler and event with true.
    /// </summary>
    public GeoSiteWindow(ObservableCollection<SurveyPoint> points, GeoSiteExternalEventHandler handler, Autodesk.Revit.UI.ExternalEvent externalEvent) : this(points, handler, externalEvent, false) { }
    public GeoSiteWindow(ObservableCollection<SurveyPoint> points) : this(points, null!, null!, true) { }
}
