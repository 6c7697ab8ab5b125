/*
 * Hosts the window's handlers for bringing survey data in by clipboard, by manual entry and by
 * adding or removing vertex rows, and for filling blanks in the compact source table. It also
 * keeps the documentation view selection, the license button and the compass display up to date.
 * Most editing handlers return at once while `_busy` is set. The source handlers share
 * `_sourceCellsTable`, `_compactSource`, `_compactDirty` and `_ocrReviewConfirmed`. Completion
 * reads and writes `_sourceCellsTable` and records each filled cell in `_calculatedCells`, which
 * the cell bindings read for presentation. `BeginManual` seeds a two-row table (initial
 * coordinates plus closure) that the add and remove handlers then edit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow : Window
{
    /// <summary>
    /// Chooses a clipboard format in a fixed order: HTML containing a table element first, then
    /// plain text. Either one is saved to a file under a temp working folder, and that path is
    /// handed to ImportSourceAsync. Images only open the import help, and an empty clipboard only
    /// sets a prompt. The catch turns any failure, including one thrown after the await, into a
    /// status message instead of letting it escape this async void handler.
    /// </summary>
    private async void PasteSource_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            string workingFolder = Path.Combine(Path.GetTempPath(), "FENDELOR.GeoSite", "Clipboard");
            string path;
            // HTML without a `<table` tag falls through to the text branch, so copied prose is
            // parsed as plain text data.
            if (Clipboard.ContainsData(DataFormats.Html) &&
                Clipboard.GetData(DataFormats.Html) is string html &&
                Regex.IsMatch(html, @"<table\b", RegexOptions.IgnoreCase))
                path = ClipboardImportSource.SaveHtmlTable(html, workingFolder);
            else if (Clipboard.ContainsText())
                path = ClipboardImportSource.SaveTable(Clipboard.GetText(), workingFolder);
            else if (Clipboard.ContainsImage())
            {
                ImportHelpExpander.IsExpanded = true;
                SetStatus(UiLanguage.Current.Choose(
                    "Para fotos o escaneos: utiliza una herramienta gratuita para obtener la tabla y un CSV/Excel. Después carga ese archivo o pega la tabla en GeoSite. Se admiten PDF con texto seleccionable; las imágenes no se interpretan dentro del complemento.",
                    "For photos or scans: use a free tool to obtain the table and a CSV/Excel file. Then load that file or paste the table into GeoSite. PDFs with selectable text are supported; images are not interpreted inside the add-in."));
                return;
            }
            else
            {
                SetStatus(UiLanguage.Current.Choose("Copia una tabla o datos de texto y pulsa PEGAR.", "Copy a table or text data, then press PASTE."));
                return;
            }
            // Reached only by the two branches that assign path; the image and empty branches
            // return first.
            await ImportSourceAsync(path);
        }
        catch (Exception ex) { SetStatus(UiLanguage.Current.Choose("No se pudo pegar: ", "Could not paste: ") + ex.Message); }
    }

    private void CopyImportPrompt_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Places fixed transcription instructions in the current UI language on the clipboard.
            // A failure, such as the clipboard being held by another process, becomes the status
            // text.
            Clipboard.SetText(UiLanguage.Current.Choose(
                "Transcribe únicamente la tabla de derroteros de esta imagen. Entrega la tabla y un archivo CSV UTF-8 separado por punto y coma, con encabezados Desde;Hasta;Rumbo;Distancia;Vertice;Norte;Este. Conserva exactamente las etiquetas, números, signos, decimales, unidades y sentido de cada tramo. No recalcules, ajustes ni inventes valores. Deja vacíos los campos ilegibles e indica las filas dudosas fuera del CSV. Conserva la fila inicial de coordenadas y la fila final de cierre si existen, sin contarlas como vértices adicionales.",
                "Transcribe only the survey traverse table from this image. Provide the table and a UTF-8 semicolon-separated CSV file, with headers From;To;Bearing;Distance;Vertex;Northing;Easting. Preserve labels, numbers, signs, decimals, units and segment directions exactly. Do not recalculate, adjust or invent values. Leave unreadable fields blank and list uncertain rows outside the CSV. Preserve initial coordinate and final closing rows if present, without counting them as extra vertices."));
            SetStatus(UiLanguage.Current.Choose("Instrucción copiada. Úsala con tu herramienta gratuita para obtener la tabla y el CSV.", "Instructions copied. Use them with your free tool to obtain the table and CSV."));
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void CompleteData_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            // Pending grid edits are committed first so completion reads what the user sees.
            CommitSourceCells();
            CompleteTable(showStatus: true);
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void CompletionOrderChanged(object sender, SelectionChangedEventArgs e) => QueueTableCompletion();

    /// <summary>
    /// Coalesces bursts of change events into one completion run at background priority.
    /// `_completionQueued` blocks further queuing until the callback starts, and
    /// `_applyingCompletion` ignores events raised by completion's own writes. The captured table
    /// reference lets the callback skip the run if the window is closing or a different source
    /// table has replaced it meanwhile.
    /// </summary>
    private void QueueTableCompletion()
    {
        if (_completionQueued || _applyingCompletion || !_compactSource) return;
        _completionQueued = true;
        DataTable? sourceTable = _sourceCellsTable;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            _completionQueued = false;
            if (!_closing && ReferenceEquals(sourceTable, _sourceCellsTable)) CompleteTable(showStatus: false);
        }));
    }

    /// <summary>
    /// Returns null and changes nothing while completion is already applying, when there is no
    /// compact table, or while the coordinate order is unresolved and no order is chosen. Otherwise
    /// it completes a copy, then copies computed values only into cells still blank in the real
    /// table, so user entries are never overwritten.
    /// </summary>
    private SurveyTableCompletion.Report? CompleteTable(bool showStatus)
    {
        if (_applyingCompletion || !_compactSource || _sourceCellsTable == null ||
            (!_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex < 0)) return null;
        DataTable sourceTable = _sourceCellsTable;
        DataTable working = sourceTable.Copy();
        // With order index 1, columns 7 and 8 are swapped in the copy before completion and
        // swapped back afterwards. The completer therefore sees the swapped layout, while the copy
        // ends in the source's own layout.
        bool swapCoordinates = !_arrivalCoordinatesResolved && CompactCoordinateOrder.SelectedIndex == 1;
        if (swapCoordinates)
            foreach (DataRow row in working.Rows)
                (row[7], row[8]) = (row[8], row[7]);
        // Display ids of points that have an OutgoingArc, matched case-insensitively. With no
        // active dataset the set is empty.
        HashSet<string> imported = (_activeDataset?.Points ?? new List<SurveyPoint>())
            .Where(p => p.OutgoingArc != null).Select(p => p.DisplayId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        SurveyTableCompletion.Report report = SurveyTableCompletion.Complete(working, imported);
        if (swapCoordinates)
            foreach (DataRow row in working.Rows)
                (row[7], row[8]) = (row[8], row[7]);
        _applyingCompletion = true;
        bool changedVisibly = false;
        try
        {
            foreach (SurveyTableCompletion.Cell cell in report.Calculated)
            {
                // Report columns refer to the swapped layout, and 15 minus the column maps them
                // back: 7 becomes 8 and 8 becomes 7. Lower columns keep their index.
                int cellColumn = swapCoordinates && cell.Column >= 7 ? 15 - cell.Column : cell.Column;
                // A cell the user filled after the copy was taken keeps the user's value.
                if (!string.IsNullOrWhiteSpace(sourceTable.Rows[cell.Row][cellColumn].ToString())) continue;
                // The reason is keyed by the row object and column, which is the lookup
                // CalculatedCellPresentation receives through the shared map.
                _calculatedCells[(sourceTable.Rows[cell.Row], cellColumn)] = cell.Reason;
                sourceTable.Rows[cell.Row][cellColumn] = working.Rows[cell.Row][cellColumn];
                changedVisibly = true;
            }
        }
        finally { _applyingCompletion = false; }
        CompletionSummaryText.Text = UiLanguage.Current.Choose(
            $"{report.Calculated.Count} campos rellenados · los datos existentes se conservan.",
            $"{report.Calculated.Count} fields filled · existing values are preserved.");
        // Only the first three issues are appended to keep the summary short.
        if (report.Issues.Count > 0) CompletionSummaryText.Text += "\n" + string.Join(" · ", report.Issues.Take(3));
        if (showStatus) SetStatus(CompletionSummaryText.Text);
        // Only a real change to a blank cell marks the table dirty and clears review confirmation,
        // so recomputation without effect does not force a new review.
        if (changedVisibly)
        {
            _compactDirty = true;
            _ocrReviewConfirmed = false;
            SetBusy(_busy);
        }
        return report;
    }

    /// <summary>
    /// Builds a binding from the row itself plus the named column's value. Both go to a converter
    /// that shares `_calculatedCells` and knows the column index and whether tooltip text is
    /// wanted.
    /// </summary>
    private System.Windows.Data.MultiBinding CalculatedCellBinding(string property, int column, bool tooltip) => new()
    {
        Converter = new CalculatedCellPresentation(_calculatedCells, column, tooltip),
        Bindings = { new System.Windows.Data.Binding("."), new System.Windows.Data.Binding($"[{property}]") }
    };

    /// <summary>
    /// Keeps the user's selection across a catalog reload by Id. For example, with views 3 and 7
    /// previously selected and a new catalog holding 3 and 9, only 3 stays selected. With no prior
    /// selection, the catalog's active view is preselected. `_refreshingDocumentation` suppresses
    /// per-item refreshes, and the finally block runs a single refresh at the end.
    /// </summary>
    private void UpdateDocumentationCatalog(ProjectCatalog catalog)
    {
        HashSet<long> previous = DocumentationViewList.SelectedItems.Cast<CatalogOption>().Select(v => v.Id).ToHashSet();
        _refreshingDocumentation = true;
        try
        {
            DocumentationViewList.ItemsSource = catalog.DocumentationViews;
            foreach (CatalogOption view in catalog.DocumentationViews.Where(v => previous.Contains(v.Id)))
                DocumentationViewList.SelectedItems.Add(view);
            if (previous.Count == 0)
            {
                CatalogOption? active = catalog.DocumentationViews.FirstOrDefault(v => v.Id == catalog.ActiveViewId);
                if (active != null) DocumentationViewList.SelectedItems.Add(active);
            }
        }
        finally
        {
            _refreshingDocumentation = false;
            RefreshDocumentationSelection();
        }
    }

    private void DocumentationSelection_Changed(object sender, SelectionChangedEventArgs e) => RefreshDocumentationSelection();
    private void DocumentationScope_Changed(object sender, RoutedEventArgs e) => RefreshDocumentationSelection();

    private void RefreshDocumentationSelection()
    {
        // Returns early while any of these controls is still null or a catalog reload is in
        // progress.
        if (_refreshingDocumentation || DocumentationViewList == null || DocumentationAllViewsCheck == null ||
            DocumentationScopeSummary == null || GenerateDocumentationButton == null) return;
        bool all = DocumentationAllViewsCheck.IsChecked == true;
        DocumentationViewList.IsEnabled = !all;
        // With "all views" checked, the count comes from the catalog, or 0 without one; otherwise
        // it comes from the list selection. Generation is enabled only for a count above zero.
        int count = all ? _projectCatalog?.DocumentationViews.Count ?? 0 : DocumentationViewList.SelectedItems.Count;
        DocumentationScopeSummary.Text = UiLanguage.Current.Text($"{count} vistas seleccionadas · cada una conserva sus propios polígonos");
        GenerateDocumentationButton.IsEnabled = count > 0;
    }

    /// <summary>
    /// Replaces any selection, including the "all views" option, with just the catalog's active
    /// view. If the catalog lacks that view, only a status message is shown.
    /// </summary>
    private void DocumentationActiveView_Click(object sender, RoutedEventArgs e)
    {
        CatalogOption? active = _projectCatalog?.DocumentationViews.FirstOrDefault(v => v.Id == _projectCatalog.ActiveViewId);
        if (active == null) { SetStatus("La vista activa no contiene polígonos visibles. Abre una planta y pulsa LEER VISTAS."); return; }
        DocumentationAllViewsCheck.IsChecked = false;
        DocumentationViewList.SelectedItems.Clear();
        DocumentationViewList.SelectedItems.Add(active);
        DocumentationViewList.ScrollIntoView(active);
    }

    /// <summary>
    /// Subscribes to the shared license client and starts the periodic clock. The Closed handler
    /// cancels the lifetime token, stops the clock and unsubscribes, so the shared client no longer
    /// calls into a closed window. It then shows the current summary at once and starts a renewal
    /// without awaiting it.
    /// </summary>
    private void InitializeLicenseUpdates()
    {
        NativeLicenseClient.Shared.Changed += LicenseChanged;
        _licenseClock.Tick += async (_, _) => await UpdateLicenseAsync();
        _licenseClock.Start();
        Closed += (_, _) =>
        {
            _licenseLifetime.Cancel();
            _licenseClock.Stop();
            NativeLicenseClient.Shared.Changed -= LicenseChanged;
        };
        RefreshLicenseSummary();
        _ = UpdateLicenseAsync();
    }

    /// <summary>
    /// Any renewal failure other than OutOfMemoryException is logged by exception type name only.
    /// The summary is still refreshed unless the window has closed.
    /// </summary>
    private async Task UpdateLicenseAsync()
    {
        try
        {
            NativeLicenseClient.Shared.TouchClock();
            await NativeLicenseClient.Shared.RenewAsync(false, _licenseLifetime.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            GeoSiteLog.Write("LICENSE_REFRESH_WARNING", ex.GetType().Name);
        }
        if (!_licenseLifetime.IsCancellationRequested) RefreshLicenseSummary();
    }

    private void LicenseChanged(object? sender, EventArgs e)
    {
        // Posts the refresh to the dispatcher so it runs on the window's thread wherever Changed
        // is raised, and skips it once the window has closed.
        if (!_licenseLifetime.IsCancellationRequested) Dispatcher.BeginInvoke(new Action(RefreshLicenseSummary));
    }

    private void RefreshLicenseSummary()
    {
        if (LicenseButton == null) return;
        LicenseClientSnapshot snapshot = LicenseConnection.Snapshot;
        bool english = UiLanguage.Current.English;
        // Warns only on the transition away from ACTIVE, tracked through `_previousLicenseState`,
        // so repeated refreshes in the same state do not repeat the message. For example, ACTIVE
        // then EXPIRED gives the generic message and resets the operation result.
        if (_previousLicenseState == "ACTIVE" && snapshot.State != "ACTIVE")
        {
            SetStatus(snapshot.State is "ACCOUNT_SUSPENDED" or "ACCOUNT_CLOSED"
                ? UiLanguage.Current.Choose("Tu cuenta está suspendida o dada de baja. Contacta con FENDELOR para revisar el acceso. El proyecto se conserva.", "Your account is suspended or closed. Contact FENDELOR to review access. Your project is preserved.")
                : snapshot.State == "LICENSE_REVOKED"
                ? UiLanguage.Current.Choose("Tu licencia ha sido revocada por la administración. Tu proyecto se conserva. Contacta con soporte o activa otra clave válida.", "Your license has been revoked by administration. Your project is preserved. Contact support or activate another valid key.")
                : UiLanguage.Current.Choose("La licencia dejó de estar vigente. Las operaciones de modificación de GeoSite están bloqueadas; tu proyecto se conserva.", "The license is no longer valid. GeoSite editing operations are blocked; your project is preserved."));
            ResetOperationResult();
        }
        // The access gate opens only for a loaded, visible window whose gate is not already open,
        // and the expired flag selects its mode.
        if (IsLoaded && IsVisible && !AccessGateIsOpen && RequiresAccess)
            ShowAccess(snapshot.State == "EXPIRED");
        _previousLicenseState = snapshot.State;
        LicenseButton.Content = (english ? "LICENSE · " : "LICENCIA · ") + GeoSiteLicenseWindow.StateText(snapshot, english).ToUpperInvariant();
        LicenseButton.Foreground = snapshot.State == "ACTIVE"
            ? new SolidColorBrush(Color.FromRgb(105, 225, 153))
            : (Brush)FindResource("TextMain");
        // A Permanent plan shows that word instead of a remaining time.
        LicenseButton.ToolTip = (english ? "Time remaining: " : "Vigencia restante: ") +
            (snapshot.Plan == "Permanent" ? (english ? "Permanent" : "Permanente") :
             GeoSiteLicenseWindow.Remaining(snapshot.EntitlementExpiresAtUtc, english));
    }

    private void ManualDraft_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try { BeginManual(); SetStatus(UiLanguage.Current.Choose("Entrada manual: primera fila con coordenadas; añade vértices y confirma la tabla.", "Manual entry: enter the initial coordinates, add vertices and confirm the table.")); }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void BeginManual()
    {
        // Increments the source revision before any state is replaced.
        _sourceContextRevision++;
        Points.Clear();
        _activeDataset = new DerroteroDataset { Label = "Manual", RequiresReview = true };
        _sourceCellsTable = ArrivalSurveyTable.Empty();
        // Seeds the initial coordinate row labelled 1 in column 6. The second row has 1 in columns
        // 0 and 1 and label 1, and it is the closing row back to the first vertex.
        _sourceCellsTable.Rows.Add("", "", "", "", "", "", "1", "", "");
        _sourceCellsTable.Rows.Add("1", "1", "", "", "", "", "1", "", "");
        // Marked resolved so the order selectors are hidden and CompleteTable does not wait for an
        // order choice.
        _arrivalCoordinatesResolved = true;
        _compactDirty = true;
        _ocrReviewConfirmed = false;
        _reviewRequired = true;
        DatasetCombo.ItemsSource = null;
        _printedAreaReference = null;
        CoordinateOrderPanel.Visibility = CompactCoordinateOrder.Visibility = Visibility.Collapsed;
        SourceFileText.Text = UiLanguage.Current.Choose("Derrotero manual", "Manual survey");
        MappingHeader.Text = UiLanguage.Current.Choose("Tabla de datos", "Data table");
        ColumnMappingPanel.IsExpanded = true;
        SourceStatusText.Text = UiLanguage.Current.Choose("Y = Norte · X = Este. La fila final repite el cierre.", "Y = Northing · X = Easting. The final row repeats the closure.");
        ShowArrivalTable();
        LoadTabs.SelectedIndex = 0;
        UpdateMetrics(false);
        SetBusy(false);
    }

    private void AddPoint_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            // With no compact table, a manual table is seeded first, so the new row goes into that
            // fresh two-row table.
            if (!_compactSource || _sourceCellsTable == null) BeginManual();
            CommitSourceCells();
            DataTable table = _sourceCellsTable!;
            int number = 1;
            HashSet<string> existingIds = table.Rows.Cast<DataRow>()
                .Select(r => ArrivalSurveyTable.Label(r[6]?.ToString())).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Takes the prefix before the first row's trailing digits, e.g. P from P1. A label
            // without trailing digits gives no prefix, so new labels are plain numbers.
            Match pattern = Regex.Match(table.Rows[0][6]?.ToString() ?? "", @"^(.*?)[0-9]+$");
            string prefix = pattern.Success ? pattern.Groups[1].Value : "";
            while (existingIds.Contains(prefix + number)) number++;
            DataRow row = table.NewRow();
            row.ItemArray = new object[] { "", "", "", "", "", "", prefix + number, "", "" };
            // Inserted just before the closing row, which must stay last.
            table.Rows.InsertAt(row, table.Rows.Count - 1);
            // The closing row now follows the new vertex, so its columns 2 to 5 are cleared for
            // recomputation.
            for (int column = 2; column <= 5; column++) table.Rows[table.Rows.Count - 1][column] = "";
            ResetArrivalSides();
            // The vertex count excludes the closing row.
            _activeDataset!.DetectedVertexCount = table.Rows.Count - 1;
            RefreshDatasetReview();
            SourceRowsGrid.SelectedItem = table.DefaultView[table.Rows.Count - 2];
            SourceRowsGrid.ScrollIntoView(SourceRowsGrid.SelectedItem);
            // 36 px per row plus 40, clamped to 140–380; e.g. 5 rows give 220.
            SourceRowsGrid.Height = Math.Clamp(table.Rows.Count * 36 + 40, 140, 380);
            _compactDirty = true;
            SetBusy(false);
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void RemovePoint_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            if (!_compactSource || _sourceCellsTable == null || SourceRowsGrid.SelectedItem is not DataRowView selected)
            {
                SetStatus(UiLanguage.Current.Choose("Selecciona la fila que deseas quitar.", "Select the row to remove."));
                return;
            }
            DataTable table = _sourceCellsTable;
            int index = table.Rows.IndexOf(selected.Row);
            // The closing row cannot be removed; a message asks for a vertex instead.
            if (index == table.Rows.Count - 1)
            {
                SetStatus(UiLanguage.Current.Choose("La última fila es el cierre. Selecciona un vértice para quitarlo.", "The last row is closure. Select a vertex to remove it."));
                return;
            }
            // A table of two rows or fewer is left as is, without a message.
            if (table.Rows.Count <= 2) return;
            // Cancels any grid edit before its row is removed.
            SourceRowsGrid.CancelEdit();
            table.Rows.RemoveAt(index);
            ResetArrivalSides();
            // The row that now sits at the removed index follows a different vertex, so its
            // columns 2 to 5 are cleared. For example, removing index 2 of 5 rows clears the row
            // formerly at index 3.
            if (index < table.Rows.Count)
                for (int column = 2; column <= 5; column++) table.Rows[index][column] = "";
            _compactDirty = true;
            _ocrReviewConfirmed = false;
            _activeDataset!.DetectedVertexCount = table.Rows.Count - 1;
            RefreshDatasetReview();
            SetBusy(false);
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void UpdateCompass(ProjectStateSnapshot snapshot)
    {
        _compassSnapshot = snapshot;
        bool english = UiLanguage.Current.English;
        string view = snapshot.ViewNorthOrientation switch
        {
            "ProjectNorth" => english ? "PROJECT NORTH" : "NORTE DE PROYECTO",
            "TrueNorth" => english ? "TRUE NORTH" : "NORTE REAL",
            _ => english ? "OPEN A PLAN VIEW" : "ABRE UNA VISTA DE PLANTA"
        };
        CompassViewText.Text = (english ? "VIEW · " : "VISTA · ") + view;
        CompassViewText.ToolTip = snapshot.ActiveViewName;
        // Without a plan compass both angles show a dash and the canvas is collapsed.
        ProjectNorthAngleText.Text = snapshot.HasPlanCompass ? $"{snapshot.ProjectNorthViewDegrees:F4}°" : "—";
        TrueNorthAngleText.Text = snapshot.HasPlanCompass ? $"{snapshot.TrueNorthViewDegrees:F4}°" : "—";
        NorthRelationshipText.Text = UiLanguage.Current.Choose("Ángulo entre nortes: ", "Angle between norths: ") +
            $"{snapshot.TrueNorthAngleDegrees:F4}°";
        CompassCanvas.Visibility = snapshot.HasPlanCompass ? Visibility.Visible : Visibility.Collapsed;
        // The compass is redrawn only when both angles, compass presence or language differ from
        // the last drawn tuple. The texts above are refreshed on every call.
        var desired = (snapshot.TrueNorthViewDegrees, snapshot.ProjectNorthViewDegrees, snapshot.HasPlanCompass, UiLanguage.Current.Code);
        if (_drawnCompass == null || _drawnCompass.Value != desired)
        {
            _drawnCompass = desired;
            DrawCompass(snapshot.TrueNorthViewDegrees, snapshot.ProjectNorthViewDegrees);
        }
    }

    public void MinimizeForRevit()
    {
        // `??=` keeps the state saved by the first call, so repeated hides still restore the
        // pre-hide state.
        _beforeRevitSelection ??= WindowState;
        Hide();
    }

    public void RestoreAfterRevit()
    {
        // Does nothing unless a state was saved by MinimizeForRevit, and it clears that state so a
        // second restore does nothing.
        if (_beforeRevitSelection is not { } original) return;
        _beforeRevitSelection = null;
        WindowState = original;
        Show();
        Activate();
    }

    public void RefreshNorthInputs(ProjectStateSnapshot snapshot)
    {
        // Invariant culture keeps a decimal point regardless of UI culture.
        TrueNorthInputText.Text = snapshot.TrueNorthAngleDegrees.ToString("F4", CultureInfo.InvariantCulture);
    }

    private void CaptureProjectReference_Click(object sender, RoutedEventArgs e) =>
        RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.CaptureProjectNorthReference, ProjectNorthHorizontal = false },
            UiLanguage.Current.Choose("Selecciona una línea o plano en Revit para alinear el norte de proyecto…", "Select a line, edge, wall or reference plane in Revit…"));

    private void PlanScalePreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Acts only when the combo belongs to an ExistingTraverse row and the chosen item carries
        // a string Tag.
        if (sender is not ComboBox combo || combo.DataContext is not ExistingTraverse traverse ||
            combo.SelectedItem is not ComboBoxItem item || item.Tag is not string scale) return;
        traverse.ViewScale = scale;
        // Resetting to index 0 makes the combo act as a one-shot preset picker, so the same preset
        // can be chosen again.
        combo.SelectedIndex = 0;
    }

    private void RefreshPolygonFilters_Click(object sender, RoutedEventArgs e) =>
        RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.RefreshPolygonViewFilters }, "Actualizando filtros de vistas FENDELOR…");
}
