/*
 * Handles the loading and review side of the window: it pastes clipboard tables into an import,
 * fills blank cells of the compact source table, builds the curved-boundary review grid, routes
 * curved-boundary table commands and picks documentation views. Pasted content is saved to a
 * temporary file and passed to ImportSourceAsync, the same entry point that curve file imports
 * use. Completion runs on a copy of _sourceCellsTable and copies back only cells that were blank.
 * While _applyingCompletion is set, both QueueTableCompletion and CompleteTable return early.
 * _busy blocks most actions, and _refreshingDocumentation holds back selection refreshes while the
 * documentation list is rebuilt.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using DataColumn = System.Data.DataColumn;
using DataFormat = System.Windows.DataFormat;
using DataFormats = System.Windows.DataFormats;
using DataGridCell = System.Windows.Controls.DataGridCell;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MultiBinding = System.Windows.Data.MultiBinding;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using Wpf = System.Windows.Controls.Grid;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.ImportHelp;
using MelteRio.GeoSite.Geodesy;
using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow : Window
{
    private void PasteSource_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+V on the first main tab and the first load tab is taken over. Focus inside a
        // text box or password box is left alone, so a normal text paste still works there.
        if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0 ||
            MainTabs.SelectedIndex != 0 || LoadTabs.SelectedIndex != 0 ||
            Keyboard.FocusedElement is TextBoxBase or PasswordBox)
            return;
        // Marking the key as handled keeps the focused control from also getting it, and then the
        // same path as the PASTE button runs.
        e.Handled = true;
        PasteSource_Click(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Clipboard formats are tried in a fixed order: HTML, then plain text, then image. Any
    /// exception ends up in the status bar rather than escaping this async void handler.
    /// </summary>
    private async void PasteSource_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            // Each clipboard snapshot is written under the temp folder, so the importer reads it
            // like any other source file.
            string directory = Path.Combine(Path.GetTempPath(), "FENDELOR.GeoSite", "Clipboard");
            string path;
            // HTML is used only when its text matches a <table tag, ignoring case. HTML without a
            // table falls through to the plain-text branch if text is also on the clipboard.
            if (Clipboard.ContainsData(DataFormats.Html) &&
                Clipboard.GetData(DataFormats.Html) is string html &&
                System.Text.RegularExpressions.Regex.IsMatch(html, @"<table\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                path = ClipboardImportSource.SaveHtmlTable(html, directory);
            else if (Clipboard.ContainsText())
                path = ClipboardImportSource.SaveTable(Clipboard.GetText(), directory);
            else if (Clipboard.ContainsImage())
            {
                // Images are not interpreted here; expand the import help instead.
                ImportHelpExpander.IsExpanded = true;
                // An image only opens the import help and shows guidance, and the method returns
                // without importing anything.
                SetStatus(UiLanguage.Current.Choose(
                    "Para fotos o escaneos: utiliza una herramienta gratuita para obtener la tabla y un CSV/Excel. Después carga ese archivo o pega la tabla en GeoSite. Se admiten PDF con texto seleccionable; las imágenes no se interpretan dentro del complemento.",
                    "For photos or scans: use a free tool to obtain the table and a CSV/Excel file. Then load that file or paste the table into GeoSite. PDFs with selectable text are supported; images are not interpreted inside the add-in."));
                return;
            }
            else
            {
                SetStatus(UiLanguage.Current.Choose(
                    "Copia una tabla o datos de texto y pulsa PEGAR.",
                    "Copy a table or text data, then press PASTE."));
                return;
            }
            // ImportCurves_Click passes true, the axes choice, the chosen unit and the factor it
            // asked for. A paste always passes false, false, meters and 1.
            await ImportSourceAsync(path, false, false, ImportLengthUnit.Meters, 1);
        }
        catch (Exception ex) { SetStatus(UiLanguage.Current.Choose("No se pudo pegar: ", "Could not paste: ") + ex.Message); }
    }

    /// <summary>
    /// Puts a transcription prompt for the current UI language on the clipboard, with the CSV
    /// headers the importer recognises. Any clipboard failure is only shown as status.
    /// </summary>
    private void CopyImportPrompt_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(UiLanguage.Current.Choose(
                "Transcribe únicamente la tabla de derroteros de esta imagen. Entrega la tabla y un archivo CSV UTF-8 separado por punto y coma, con encabezados Desde;Hasta;Rumbo;Distancia;Vertice;Norte;Este. Conserva exactamente las etiquetas, números, signos, decimales, unidades y sentido de cada tramo. No recalcules, ajustes ni inventes valores. Deja vacíos los campos ilegibles e indica las filas dudosas fuera del CSV. Conserva la fila inicial de coordenadas y la fila final de cierre si existen, sin contarlas como vértices adicionales.",
                "Transcribe only the survey traverse table from this image. Provide the table and a UTF-8 semicolon-separated CSV file, with headers From;To;Bearing;Distance;Vertex;Northing;Easting. Preserve labels, numbers, signs, decimals, units and segment directions exactly. Do not recalculate, adjust or invent values. Leave unreadable fields blank and list uncertain rows outside the CSV. Preserve initial coordinate and final closing rows if present, without counting them as extra vertices."));
            SetStatus(UiLanguage.Current.Choose(
                "Instrucción copiada. Úsala con tu herramienta gratuita para obtener la tabla y el CSV.",
                "Instructions copied. Use them with your free tool to obtain the table and CSV."));
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void CompleteData_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            CommitSourceCells();
            // verbose: true also writes the completion summary to the status bar, which the
            // idle-queued run does not do.
            CompleteTable(verbose: true);
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void CompletionOrderChanged(object sender, SelectionChangedEventArgs e) => QueueTableCompletion();

    /// <summary>
    /// Merges repeated triggers into a single completion run at ApplicationIdle priority. The run
    /// is dropped if the window is closing, or if _sourceCellsTable has been replaced since it was
    /// queued. Nothing is queued outside compact source mode.
    /// </summary>
    private void QueueTableCompletion()
    {
        if (_completionQueued || _applyingCompletion || !_compactSource) return;
        _completionQueued = true;
        var table = _sourceCellsTable;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            // The flag is cleared before the work runs, so edits made during the run can queue
            // another one.
            _completionQueued = false;
            if (!_closing && ReferenceEquals(table, _sourceCellsTable)) CompleteTable(verbose: false);
        }));
    }

    /// <summary>
    /// Returns null without doing anything during an apply, outside compact mode, with no table, or
    /// when arrival coordinates are unresolved and no coordinate order has been chosen yet.
    /// </summary>
    private SurveyTableCompletion.Report? CompleteTable(bool verbose)
    {
        if (_applyingCompletion || !_compactSource || _sourceCellsTable == null ||
            (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex < 0)) return null;
        var original = _sourceCellsTable;
        var copy = original.Copy();
        // Order index 1 means the raw table holds northing in column 7 and easting in column 8.
        // Swapping them in the copy gives completion the East-then-North layout it expects.
        bool northingFirst = !_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex == 1;
        if (northingFirst)
            foreach (DataRow row in copy.Rows)
                (row[7], row[8]) = (row[8], row[7]);
        // Display IDs of points that start an arc, matched ignoring case. The set is empty when no
        // dataset is loaded.
        var closed = _activeDataset?.Points.Where(p => p.OutgoingArc != null)
                                             .Select(p => p.DisplayId).ToHashSet(StringComparer.OrdinalIgnoreCase)
                                      ?? new HashSet<string>();
        // Completion always uses the displayed East-North semantic model, not
        // the raw header names, which can be Norte/Este or unrelated labels.
        var report = SurveyTableCompletion.Complete(copy, closed);
        // The copy is swapped back, so its columns line up with the raw layout of the original
        // before any values are taken from it.
        if (northingFirst)
            foreach (DataRow row in copy.Rows)
                (row[7], row[8]) = (row[8], row[7]);
        _applyingCompletion = true;
        bool changed = false;
        try
        {
            foreach (var cell in report.Calculated)
            {
                // Report columns refer to the swapped layout, so 15 - column maps them back:
                // column 7 becomes 8 and 8 becomes 7, while every other column keeps its index.
                var raw = northingFirst && cell.Column >= 7 ? 15 - cell.Column : cell.Column;
                // A cell that already holds text in the original is never overwritten, even if the
                // report lists it as calculated.
                if (!string.IsNullOrWhiteSpace(original.Rows[cell.Row][raw].ToString())) continue;
                // The reason is keyed by the original row object and the raw column, so
                // CalculatedCellBinding's converter can find it for that cell.
                _calculatedCells[(original.Rows[cell.Row], raw)] = cell.Reason;
                original.Rows[cell.Row][raw] = copy.Rows[cell.Row][raw];
                changed = true;
            }
        }
        finally { _applyingCompletion = false; }
        // The count comes from report.Calculated, so it can be higher than the number of cells
        // written when some of them were already filled. At most three issues are appended.
        CompletionSummaryText.Text = UiLanguage.Current.Choose(
            $"{report.Calculated.Count} campos rellenados · los datos existentes se conservan.",
            $"{report.Calculated.Count} fields filled · existing values are preserved.");
        if (report.Issues.Count > 0)
            CompletionSummaryText.Text += "\n" + string.Join(" · ", report.Issues.Take(3));
        if (verbose) SetStatus(CompletionSummaryText.Text);
        // Only a real write marks the compact table dirty and clears _ocrReviewConfirmed, so the
        // edited data has to be confirmed again.
        if (changed)
        {
            _compactDirty = true;
            _ocrReviewConfirmed = false;
            SetBusy(_busy);
        }
        return report;
    }

    /// <summary>
    /// Binds each cell to both its row item and its indexed column value. The converter also gets
    /// the shared _calculatedCells map, the column index and whether it is producing a tooltip.
    /// </summary>
    private MultiBinding CalculatedCellBinding(string property, int column, bool tooltip) =>
        new()
        {
            Converter = new CalculatedCellPresentation(_calculatedCells, column, tooltip),
            Bindings =
            {
                new System.Windows.Data.Binding("."),
                new System.Windows.Data.Binding($"[{property}]")
            }
        };

    private void CreateCurveTraverse_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dataset = _activeDataset;
        // Only an invalid dataset that contains curves takes the review path. Anything else,
        // including no dataset at all, goes to the normal creation handler.
        if (dataset == null || !dataset.ContainsCurves || dataset.IsValid)
        {
            CreateGeo_Click(sender, e);
            return;
        }
        var arrival = SurveyMath.OrderPoints(dataset.Points);
        // Plotting needs at least 3 ordered points, one review segment per point, and a passing
        // Validate. For example, 5 points with 5 segments sends a proportional request, while 5
        // points with 4 segments sends a review request.
        bool canPlot = arrival.Count >= 3 && dataset.ReviewSegments.Count == arrival.Count;
        if (canPlot)
        {
            try { SurveyMath.Validate(arrival); } catch (InvalidOperationException) { canPlot = false; }
        }
        var segments = dataset.ReviewSegments;
        if (segments.Count == 0 && !canPlot)
        {
            GeoSiteNotice.Display("Lindero para revisión",
                "No hay tramos con ambos extremos legibles para dibujar. Revisa las coordenadas de origen.", this);
            return;
        }
        // A verified georeference is required only for the proportional path, which places real
        // coordinates.
        if (canPlot && !_referenceVerified)
        {
            ShowGeoreferenceRequired();
            return;
        }
        // Elevation falls back to 0 when the text does not parse.
        var elevation = TryParseNumber(GeoControlElevationText.Text, out var parsed) ? parsed : 0.0;
        // The revision is captured before the modal dialog. If the source changes while the dialog
        // is open, the request is dropped, so outdated points are never sent.
        var contextRevision = _sourceContextRevision;
        var review = new CurveReviewCreationWindow(dataset, canPlot);
        review.SetOwner(this, 0);
        if (review.ShowDialog() != true || contextRevision != _sourceContextRevision) return;
        RaiseRequest(new GeoSiteRequest
        {
            Type = canPlot ? GeoSiteRequestType.CreateProportionalCurvedTraverse
                           : GeoSiteRequestType.CreateReviewCurvedTraverse,
            Points = arrival.Select(p => p.Clone()).ToList(),
            ReviewSegments = segments.ToList(),
            ReviewErrors = dataset.Errors.ToList(),
            GeoControlElevationMeters = elevation
        }, "Creando lindero para revisión…");
    }

    private async void ImportCurves_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var path = SourceFilePicker.Open(this);
        if (path == null) return;
        // The unit comes straight from the combo index, so the combo's item order must match the
        // ImportLengthUnit order. A null path or null factor means the user cancelled.
        var unit = (ImportLengthUnit)CurveImportUnitsCombo.SelectedIndex;
        var factor = AskImportFactor(unit);
        if (factor != null)
            await ImportSourceAsync(path, true, CurveAxesCombo.SelectedIndex == 1, unit, factor.Value);
    }

    private void OpenCurveVertices_Click(object sender, RoutedEventArgs e)
    {
        // Goes back to the first main tab and first load tab, where the vertex data is edited.
        MainTabs.SelectedIndex = 0;
        LoadTabs.SelectedIndex = 0;
    }

    private void UpdateCurveSummary()
    {
        if (CurveReviewGrid == null) return;
        // The grid and notice are cleared first, so an early return or a caught error leaves no
        // stale rows.
        CurveReviewGrid.ItemsSource = null;
        CurveImportNoticeText.Text = "";
        CurveSourceText.Text = _activeDataset?.Label ?? "";
        if (_activeDataset is { ImportUnit: not ImportLengthUnit.Meters } import)
            CurveSourceText.Text += $" · {ImportLengthConversion.Symbol(import.ImportUnit)} → m";
        // For a failed curved import, the raw source rows are shown instead of computed ones. The
        // header row is the first row that has both an X-role cell and a Y-role cell.
        if (_activeDataset is { IsValid: false, ContainsCurves: true } review)
        {
            var rows = review.SourceCells;
            var headerRow = rows.FirstOrDefault(row =>
                row.Any(c => SurveyColumnNames.Role(c) == "X") &&
                row.Any(c => SurveyColumnNames.Role(c) == "Y"));
            if (headerRow != null)
            {
                int Header(string role) => headerRow.FindIndex(c => SurveyColumnNames.Role(c) == role);
                int from = Header("FROM"), to = Header("TO"), vertex = Header("V");
                int north = Header("Y"), east = Header("X");
                // FROM falls back to a SIDE column. Bearing and distance fall back to exact RUMBO
                // and DISTANCIA keys when no role matches. A column that is still missing has
                // index -1, which Value turns into blank text.
                if (from < 0) from = Header("SIDE");
                int bearing = Header("BEARING"), distance = Header("DISTANCE");
                if (bearing < 0) bearing = headerRow.FindIndex(c => SurveyColumnNames.Key(c) == "RUMBO");
                if (distance < 0) distance = headerRow.FindIndex(c => SurveyColumnNames.Key(c) == "DISTANCIA");
                string Value(IReadOnlyList<string> row, int index) =>
                    index >= 0 && index < row.Count ? row[index] : "";
                // Only rows after the header are shown, and rows where every cell is blank are
                // skipped.
                CurveReviewGrid.ItemsSource = rows.Skip(rows.IndexOf(headerRow) + 1)
                    .Where(row => row.Any(c => !string.IsNullOrWhiteSpace(c)))
                    .Select(row => new CurveReviewRow(Value(row, from), Value(row, to), Value(row, bearing),
                        Value(row, distance), Value(row, vertex), Value(row, north), Value(row, east)))
                    .ToList();
            }
            var details = string.Join(Environment.NewLine, review.Errors);
            CurveImportNoticeText.Text = UiLanguage.Current.Choose(
                "Fuente cargada con errores. Se muestran los datos originales para revisión.\n",
                "Source loaded with errors. Original rows are shown for review.\n") + details;
            CurveSummaryText.Text = details;
            return;
        }
        // Valid data is computed from Points, and i + 1 wraps around with the modulo so the last
        // vertex closes back to the first. With 4 points, the segments are 0-1, 1-2, 2-3 and 3-0.
        var points = SurveyMath.OrderPoints(Points);
        if (points.Count == 0)
        {
            CurveSummaryText.Text = UiLanguage.Current.Choose(
                "Carga un derrotero con curvas o añade sus vértices en Datos.",
                "Load a curved traverse or add its vertices under Data.");
            return;
        }
        try
        {
            var rows = new List<ConstructionTableService.Row>();
            for (int i = 0; i < points.Count; i++)
            {
                var from = points[i];
                var to = points[(i + 1) % points.Count];
                // An arc is resolved only when the start point has an outgoing arc. Its length
                // then replaces the straight distance in the row.
                var arc = from.OutgoingArc == null ? null : SurveyArcMath.Resolve(from, to);
                double distance = SurveyMath.DistanceMeters(from, to);
                var provided = SurveySourceMeasurements.Matching(from, to);
                // A bearing from the source table wins. Otherwise it is computed from the east and
                // north deltas. A zero-length segment gets an empty bearing.
                var bearing = provided?.Bearing ?? (distance > 0
                    ? SurveyBearing.FromDelta(to.EastingMeters - from.EastingMeters,
                        to.NorthingMeters - from.NorthingMeters)
                    : "");
                // Sweep is stored in radians and shown as an absolute value in degrees, so -π/2
                // becomes 90.
                rows.Add(new ConstructionTableService.Row(
                    from.DisplayId, $"{from.DisplayId}-{to.DisplayId}",
                    arc?.Length ?? distance, bearing,
                    from.EastingMeters, from.NorthingMeters, arc != null,
                    arc?.Radius ?? 0, Math.Abs(arc?.Sweep ?? 0) * 180 / Math.PI, false,
                    provided?.Distance, distance, arc?.CenterE, arc?.CenterN));
            }
            var layout = new ConstructionTraverseLayout(true);
            var tableRows = ConstructionTableService.ArrivalRows(rows);
            var displayRows = new List<CurveReviewRow>();
            for (int i = 0; i < tableRows.Count; i++)
            {
                var row = tableRows[i];
                var cells = layout.Cells(row, i).ToList();
                // Layout cells 3 and 4 are not shown in the review grid. Cell is a local function
                // that reads the current row's cells.
                displayRows.Add(new CurveReviewRow(Cell(0), Cell(1), Cell(2), Cell(5), Cell(6), Cell(7), Cell(8)));
                string Cell(int index) => cells[index].Text;
            }
            CurveReviewGrid.ItemsSource = displayRows;
            var arcCount = rows.Count(r => r.IsArc);
            CurveSummaryText.Text = UiLanguage.Current.Choose(
                $"{points.Count} vértices · {arcCount} arcos · {rows.Count - arcCount} rectas",
                $"{points.Count} vertices · {arcCount} arcs · {rows.Count - arcCount} straight segments");
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught. Its message replaces the summary, and the
            // grid stays empty because it was cleared above.
            CurveSummaryText.Text = ex.Message;
        }
    }

    private void UpdateCurvedBoundaryChoices(IEnumerable<ExistingTraverse> traverses)
    {
        if (CurveTableTraverseCombo == null) return;
        var selected = CurveTableTraverseCombo.SelectedItem as ExistingTraverse;
        var curved = traverses.Where(traverse => traverse.HasCurves).ToList();
        CurveTableTraverseCombo.ItemsSource = curved;
        // The previous selection is kept if its ElementId is still among the curved boundaries.
        // Otherwise the first curved one is selected, or nothing when none exist.
        CurveTableTraverseCombo.SelectedItem = curved.FirstOrDefault(curve =>
            curve.ElementId == selected?.ElementId) ?? curved.FirstOrDefault();
    }

    /// <summary>
    /// The curved boundary is pushed into the general table controls as a single-boundary choice:
    /// all-boundaries and additional are unchecked. Returns false, with guidance in the status bar,
    /// when no boundary is selected.
    /// </summary>
    private bool SelectCurvedBoundaryForTable(bool regenerate = false)
    {
        if (CurveTableTraverseCombo.SelectedItem is not ExistingTraverse traverse)
        {
            SetStatus(UiLanguage.Current.Choose("Lee los polígonos y selecciona un lindero con curvas.",
                "Read the boundaries and select a curved boundary."));
            return false;
        }
        TableAllCheck.IsChecked = false;
        TableTraverseCombo.SelectedItem = traverse;
        TableAdditionalCheck.IsChecked = false;
        // Regeneration picks the first view whose ViewId is not 0. It keeps the current view when
        // no such view exists or the list is not of ConstructionViewOption items.
        if (regenerate)
            TableViewCombo.SelectedItem = (TableViewCombo.ItemsSource as IEnumerable<ConstructionViewOption>)?
                .FirstOrDefault(view => view.ViewId != 0) ?? TableViewCombo.SelectedItem;
        return true;
    }

    private void OpenCurveTableDesign_Click(object sender, RoutedEventArgs e)
    {
        if (!SelectCurvedBoundaryForTable()) return;
        MainTabs.SelectedItem = ConstructionTablesTab;
        EditConstructionTable_Click(sender, e);
    }

    private void CreateCurveTable_Click(object sender, RoutedEventArgs e)
    {
        if (SelectCurvedBoundaryForTable()) SendTableRequest(false);
    }

    private void RegenerateCurveTable_Click(object sender, RoutedEventArgs e)
    {
        if (!SelectCurvedBoundaryForTable(true)) return;
        MainTabs.SelectedItem = ConstructionTablesTab;
        // Unlike CreateCurveTable_Click, this passes true to SendTableRequest and first switches
        // to the tables tab.
        SendTableRequest(true);
    }

    private void UpdateDocumentationCatalog(ProjectCatalog catalog)
    {
        // Selected view IDs are saved before the list is replaced and restored by Id, because the
        // new catalog holds different objects.
        var previous = DocumentationViewList.SelectedItems.Cast<CatalogOption>().Select(v => v.Id).ToHashSet();
        _refreshingDocumentation = true;
        try
        {
            DocumentationViewList.ItemsSource = catalog.DocumentationViews;
            foreach (var view in catalog.DocumentationViews.Where(v => previous.Contains(v.Id)))
                DocumentationViewList.SelectedItems.Add(view);
            // The active view is preselected only when nothing was selected before, so an empty
            // earlier choice gets a sensible default.
            if (previous.Count == 0 &&
                catalog.DocumentationViews.FirstOrDefault(v => v.Id == catalog.ActiveViewId) is { } active)
                DocumentationViewList.SelectedItems.Add(active);
        }
        finally
        {
            // Each Add above would raise the selection handler. The flag suppresses those calls,
            // and a single refresh runs in finally, even if rebuilding fails.
            _refreshingDocumentation = false;
            RefreshDocumentationSelection();
        }
    }

    private void DocumentationSelection_Changed(object sender, SelectionChangedEventArgs e) =>
        RefreshDocumentationSelection();

    private void DocumentationScope_Changed(object sender, RoutedEventArgs e) =>
        RefreshDocumentationSelection();

    private void RefreshDocumentationSelection()
    {
        // These handlers can fire before the named controls exist, so the method does nothing
        // until all four are available.
        if (_refreshingDocumentation || DocumentationViewList == null ||
            DocumentationAllViewsCheck == null || DocumentationScopeSummary == null ||
            GenerateDocumentationButton == null) return;
        bool all = DocumentationAllViewsCheck.IsChecked == true;
        DocumentationViewList.IsEnabled = !all;
        // With all views checked, the count is the catalog's view count, or 0 without a catalog.
        // The generate button is enabled only when the count is above zero.
        int selected = all ? _projectCatalog?.DocumentationViews.Count ?? 0
            : DocumentationViewList.SelectedItems.Count;
        DocumentationScopeSummary.Text = UiLanguage.Current.Text(
            $"{selected} vistas seleccionadas · cada una conserva sus propios polígonos");
        GenerateDocumentationButton.IsEnabled = selected > 0;
    }

    private void DocumentationActiveView_Click(object sender, RoutedEventArgs e)
    {
        // The active view is found only when it appears among the documentation views. Otherwise
        // guidance is shown and the selection is left unchanged.
        var active = _projectCatalog?.DocumentationViews
            .FirstOrDefault(v => v.Id == _projectCatalog.ActiveViewId);
        if (active == null)
        {
            SetStatus("La vista activa no contiene polígonos visibles. Abre una planta y pulsa LEER VISTAS.");
            return;
        }
        // Turning off all-views re-enables the list through the scope handler. The active view
        // then becomes the only selection and is scrolled into sight.
        DocumentationAllViewsCheck.IsChecked = false;
        DocumentationViewList.SelectedItems.Clear();
        DocumentationViewList.SelectedItems.Add(active);
        DocumentationViewList.ScrollIntoView(active);
    }
}
