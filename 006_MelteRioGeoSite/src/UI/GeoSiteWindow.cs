/*
 * Drives the plan-view and product panels of the add-in window. When a project catalog is re-read,
 * the boundary list and level picker are repopulated, and the user's selection and typed
 * per-boundary scales are kept. RefreshPlanSelection keeps the count summary and the create button
 * in step with the checkbox and the list. Creating plans validates the common and individual
 * scales and hands one request to RaiseRequest. The prefix handlers edit the shared source cell
 * table and re-apply it, ProductLanguageChanged re-labels the controls on every language change,
 * and the licence handlers reuse at most one status window and one licence window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Documentation;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow
{
    /// <summary>
    /// Swaps in a newly read catalog without losing what the user set. Selections and per-boundary
    /// ViewScale text are matched by ElementId from the old items, so they survive for boundaries
    /// that still exist and are dropped for ones that are gone.
    /// </summary>
    private void UpdatePlanCatalog(ProjectCatalog catalog)
    {
        // Captured before ItemsSource is replaced, because assigning a new source clears
        // SelectedItems.
        var previous = PlanTraverseList.SelectedItems.Cast<ExistingTraverse>().Select(p => p.ElementId).ToHashSet();
        // ToDictionary throws on a duplicate ElementId, so the current list items must have unique
        // ids.
        var viewScales = PlanTraverseList.Items.Cast<ExistingTraverse>()
            .ToDictionary(p => p.ElementId, p => p.ViewScale);
        // Copies the typed scale onto the new catalog objects; for example, a boundary with id 42
        // that had "500" typed keeps "500" after the refresh.
        foreach (var traverse in catalog.Traverses)
            if (viewScales.TryGetValue(traverse.ElementId, out var viewScale)) traverse.ViewScale = viewScale;
        PlanTraverseList.ItemsSource = catalog.Traverses;
        // Re-selects by id because the catalog objects are new instances, not the ones that were
        // previously selected.
        foreach (var traverse in catalog.Traverses.Where(p => previous.Contains(p.ElementId)))
            PlanTraverseList.SelectedItems.Add(traverse);
        // Falls back to the first boundary, so the create button is enabled whenever the catalog
        // has any boundary.
        if (PlanTraverseList.SelectedItems.Count == 0 && catalog.Traverses.Count > 0)
            PlanTraverseList.SelectedIndex = 0;
        // Remembers the chosen level id; 0 is used when nothing is selected, and it also matches
        // any option whose Id is 0.
        var level = (PlanLevelCombo.SelectedItem as CatalogOption)?.Id ?? 0;
        // The automatic option is always first, so levels[0] exists even when the catalog has no
        // plan levels.
        var levels = new[] { new CatalogOption { Label = UiLanguage.Current.Text(
            "Automático · nivel de la planta activa o el más cercano a 0") } }
            .Concat(catalog.PlanLevels).ToList();
        PlanLevelCombo.ItemsSource = levels;
        // Restores the previous level when it is still listed, otherwise the automatic entry.
        PlanLevelCombo.SelectedItem = levels.FirstOrDefault(l => l.Id == level) ?? levels[0];
        RefreshPlanSelection();
    }

    private void PlanSelection_Changed(object sender, SelectionChangedEventArgs e) => RefreshPlanSelection();

    private void PlanScope_Changed(object sender, RoutedEventArgs e) => RefreshPlanSelection();

    /// <summary>
    /// Called by the list, the all-boundaries checkbox, catalog refreshes and language changes, so
    /// it must tolerate being called while the window is still loading.
    /// </summary>
    private void RefreshPlanSelection()
    {
        // Event handlers can fire during loading, before these named controls are assigned;
        // returning early avoids a null reference.
        if (PlanTraverseList is null || PlanAllCheck is null || CreatePlanButton is null ||
            PlanCatalogSummary is null) return;
        var all = PlanAllCheck.IsChecked == true;
        PlanTraverseList.IsEnabled = !all;
        // With "all" checked the count is every boundary in the catalog, otherwise the list
        // selection. With no catalog read yet the count is 0, which disables the create button.
        var count = all ? _projectCatalog?.Traverses.Count ?? 0 : PlanTraverseList.SelectedItems.Count;
        PlanCatalogSummary.Text = UiLanguage.Current.Text(
            $"{count} polígonos seleccionados · {_projectCatalog?.PolygonPlans.Count ?? 0} vistas FENDELOR");
        CreatePlanButton.IsEnabled = count > 0;
    }

    /// <summary>
    /// Reads the common view scale. Text such as "0", "abc" or "20000" throws, and the caller's
    /// catch shows the message in the status bar.
    /// </summary>
    private int ReadPlanScale()
    {
        if (!int.TryParse(PlanScaleText.Text, out var scale) || scale is < 1 or > 10000)
            throw new InvalidOperationException(
                "Revisa la escala de VISTAS: un entero entre 1 y 10000.");
        return scale;
    }

    /// <summary>
    /// Builds the per-boundary scale overrides for the given ids. Boundaries with blank scale text
    /// are left out, so they use the common scale.
    /// </summary>
    private Dictionary<long, int> ReadIndividualPlanScales(List<long> ids)
    {
        var values = new Dictionary<long, int>();
        // Index 1 of the mode combo is the combined plan mode, the same check that sets
        // CombinedPolygonPlan. In that mode individual scales are ignored and an empty map is
        // returned.
        if (PlanModeCombo.SelectedIndex == 1) return values;
        foreach (var traverse in (_projectCatalog?.Traverses ?? Enumerable.Empty<ExistingTraverse>())
            .Where(p => ids.Contains(p.ElementId)))
        {
            if (string.IsNullOrWhiteSpace(traverse.ViewScale)) continue;
            // A non-empty but invalid entry stops the whole request instead of being skipped; for
            // example, "1:500" fails to parse, and the message names that boundary's ElementId.
            if (!int.TryParse(traverse.ViewScale, out var scale) || scale is < 1 or > 10000)
                throw new InvalidOperationException(
                    $"Revisa la escala del polígono {traverse.ElementId}: un entero entre 1 y 10000.");
            values[traverse.ElementId] = scale;
        }
        return values;
    }

    /// <summary>
    /// Collects the boundary ids, validates everything and raises one CreatePolygonPlans request.
    /// Any validation failure is shown as status text, and nothing is raised.
    /// </summary>
    private void CreatePolygonPlans_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // When "all" is checked but no catalog has been read, the list is empty and the check
            // below reports it.
            List<long> ids = PlanAllCheck.IsChecked == true
                ? _projectCatalog?.Traverses.Select(p => p.ElementId).ToList() ?? new()
                : PlanTraverseList.SelectedItems.Cast<ExistingTraverse>().Select(p => p.ElementId).ToList();
            if (ids.Count == 0)
                throw new InvalidOperationException(
                    "Lee los polígonos del proyecto y selecciona al menos uno.");
            // The initializer runs ReadPlanScale and ReadIndividualPlanScales before RaiseRequest
            // is called, so a bad scale throws before any request is sent.
            RaiseRequest(new GeoSiteRequest
            {
                Type = GeoSiteRequestType.CreatePolygonPlans,
                ExistingLineIds = ids,
                CombinedPolygonPlan = PlanModeCombo.SelectedIndex == 1,
                PlanLevelId = (PlanLevelCombo.SelectedItem as CatalogOption)?.Id ?? 0,
                PlanScale = ReadPlanScale(),
                PolygonPlanScales = ReadIndividualPlanScales(ids),
                PlanLabel = PlanLabelText.Text
            }, "Creando vistas de polígonos…");
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Toggles the prefix panel. It does nothing while an operation is running or when the compact
    /// source is not in use.
    /// </summary>
    private void PointPrefix_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_compactSource) return;
        PointPrefixPanel.Visibility = PointPrefixPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        // Focuses the text box only once the panel is visible, so the prefix can be typed at once.
        if (PointPrefixPanel.IsVisible) PointPrefixText.Focus();
    }

    /// <summary>
    /// Prepends the typed prefix to the point names in the source cell table, re-applies the table
    /// and marks the data as changed.
    /// </summary>
    private void ApplyPointPrefix_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_compactSource || _sourceCellsTable is null) return;
        try
        {
            // Pending grid edits are committed first, so the prefix applies to the current values.
            CommitSourceCells();
            // _syncingClosure is raised around Apply and always lowered in finally, even when
            // Apply throws.
            _syncingClosure = true;
            try { PointNamePrefix.Apply(_sourceCellsTable, PointPrefixText.Text); }
            finally { _syncingClosure = false; }
            // Marks the compact data as modified and withdraws any earlier OCR review
            // confirmation, since the point names have changed.
            _compactDirty = true;
            _ocrReviewConfirmed = false;
            // Re-applies the edited table to the compact source before the input and panel are
            // reset.
            ApplyCompactSource(false);
            PointPrefixText.Clear();
            PointPrefixPanel.Visibility = Visibility.Collapsed;
            SetStatus(UiLanguage.Current.Choose(
                "Prefijo añadido a los nombres de punto. Se usará también al crear y documentar el lindero; el archivo original se conserva.",
                "Prefix added to point names. It will also be used when creating and documenting the boundary; the original file is preserved."));
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Wires the language, paste and licence hooks once for the window. The Closed handler detaches
    /// from the shared UiLanguage.Current, so later language changes no longer call into the closed
    /// window, and it also closes any open licence window.
    /// </summary>
    private void InitializeProductControls()
    {
        // Window localisation delegates to the current language's Text lookup.
        MelteRioWindow.Localize = UiLanguage.Current.Text;
        UiLanguage.Current.Changed += ProductLanguageChanged;
        PreviewKeyDown += PasteSource_KeyDown;
        Closed += (_, _) =>
        {
            UiLanguage.Current.Changed -= ProductLanguageChanged;
            _licenseWindow?.Close();
        };
        // Runs the language handler once, so every label is set for the current language before
        // any change happens.
        ProductLanguageChanged(null, EventArgs.Empty);
        InitializeLicenseUpdates();
    }

    /// <summary>
    /// Re-labels the controls in the current language. It runs at start-up and on each UiLanguage
    /// change, and it also refreshes dependent summaries and lists so their generated text follows
    /// the language.
    /// </summary>
    private void ProductLanguageChanged(object? sender, EventArgs e)
    {
        var language = UiLanguage.Current;
        PointNamesOnlyCheck.Content = language.Choose(
            "Solo nombres de puntos y círculos (sin coordenadas)",
            "Point names and circles only (without coordinates)");
        DocumentationModeTitle.Text = language.Choose(
            "Documentar los vértices con", "Document vertices with");
        DocumentationCoordinatesRadio.Content = language.Choose(
            "Coordenadas + rumbos", "Coordinates + bearings");
        DocumentationPointsRadio.Content = language.Choose(
            "Círculo y número + rumbos", "Circle and number + bearings");
        DocumentationCompactRadio.Content = language.Choose(
            "Círculo y número · sin rumbos", "Circle and number · no bearings");
        PointCircleDiameterLabel.Text = language.Choose(
            "Diámetro del círculo (mm en papel)", "Circle diameter (paper mm)");
        PointTextTypeLabel.Text = language.Choose(
            "Texto del punto · tamaño en papel", "Point text · paper size");
        PointSizeHint.Text = language.Choose(
            "Se respetan el texto y diámetro elegidos. Si quedan demasiadas anotaciones juntas, usa una escala con más detalle.",
            "The selected text and diameter are preserved. If annotations are too crowded, use a more detailed scale.");
        // The compass is redrawn only when a snapshot has already been captured.
        if (_compassSnapshot is not null) UpdateCompass(_compassSnapshot);
        // Each of these combos shows its items by their DisplayLabel property.
        foreach (var combo in new[] {
            ExistingTraverseCombo, TableTraverseCombo, TableViewCombo, PlanLevelCombo,
            LinePatternCombo, BearingTypeCombo, CoordinateTypeCombo, AreaTypeCombo, NorthTypeCombo
        })
            combo.DisplayMemberPath = "DisplayLabel";
        // Only the first entry of the reference list is a fixed label. It is replaced and the
        // previous index is reselected, because assigning a new ItemsSource resets the selection.
        if (ReferenceProjectCombo.ItemsSource is IEnumerable<string> values)
        {
            var selected = ReferenceProjectCombo.SelectedIndex;
            var items = values.ToList();
            if (items.Count > 0)
            {
                items[0] = language.Text("No copiar; usar patrón seleccionado");
                ReferenceProjectCombo.ItemsSource = items;
                ReferenceProjectCombo.SelectedIndex = selected;
            }
        }
        // The wording depends on the catalog's plan boundary ids: a count above zero refers to
        // this plan, while zero or no catalog refers to the whole project.
        DocumentAllCheck.Content = language.Text(_projectCatalog?.PlanBoundaryIds.Count > 0
            ? "Documentar todos los derroteros de esta planta"
            : "Documentar todos los derroteros del proyecto");
        LocalizeArrivalColumns();
        ReadHeadersButton.Content = language.Choose("CONFIRMAR TABLA", "CONFIRM TABLE");
        CompleteDataButton.Content = language.Choose("RELLENAR DATOS", "FILL MISSING DATA");
        PointPrefixButton.Content = language.Choose("AÑADIR PREFIJO", "ADD PREFIX");
        ApplyPointPrefixButton.Content = language.Choose("APLICAR PREFIJO", "APPLY PREFIX");
        PointPrefixHint.Text = language.Choose(
            "Opcional: escribe P, V, EST o el texto que quieras añadir. Ejemplo: EST + 6A → EST6A. Sin aplicar un prefijo se conservan los nombres del archivo.",
            "Optional: enter P, V, EST or any text to prepend. Example: EST + 6A → EST6A. Unless you apply a prefix, file names are preserved.");
        CoordinateOrderLabel.Text = language.Choose(
            "Orden de las coordenadas de origen: verifica A y B. Se propone Y / X cuando no se reconoce el encabezado.",
            "Source coordinate order: check A and B. Y / X is proposed when headers cannot be recognized.");
        ((ComboBoxItem)CompactCoordinateOrder.Items[0]).Content = language.Choose(
            "A = Norte · B = Este (Y / X)", "A = Northing · B = Easting (Y / X)");
        ((ComboBoxItem)CompactCoordinateOrder.Items[1]).Content = language.Choose(
            "A = Este · B = Norte (X / Y)", "A = Easting · B = Northing (X / Y)");
        SourceCellsHint.Text = language.Choose(
            "Puedes editar, rellenar datos o crear directamente. Solo se calculan los campos vacíos; los datos existentes se conservan.",
            "You can edit, fill missing data or create directly. Only blank fields are calculated; existing values are preserved.");
        PasteSourceButton.Content = language.Choose("PEGAR · CTRL+V", "PASTE · CTRL+V");
        PasteSourceButton.ToolTip = language.Choose(
            "Pegar una tabla o datos copiados como texto de Excel, CSV, PDF o una página",
            "Paste a table or text data copied from Excel, CSV, PDF or a page");
        ImportHelpHeader.Text = language.Choose(
            "¿Tienes una foto o un escaneo? Primero obtén la tabla y su CSV.",
            "Have a photo or scan? First obtain the table and its CSV.");
        SupportedSourcesText.Text = language.Choose(
            "Entradas: Excel, CSV, TXT, TSV, PDF con texto seleccionable y tablas pegadas con Ctrl+V.",
            "Inputs: Excel, CSV, TXT, TSV, PDFs with selectable text, and tables pasted with Ctrl+V.");
        ImportHelpText.Text = language.Choose(
            "Para fotos o escaneos: utiliza una herramienta gratuita para obtener la tabla y un CSV/Excel. Después carga ese archivo o pega la tabla en GeoSite. Se admiten PDF con texto seleccionable; las imágenes no se interpretan dentro del complemento.",
            "For photos or scans: use a free tool to obtain the table and a CSV/Excel file. Then load that file or paste the table into GeoSite. PDFs with selectable text are supported; images are not interpreted inside the add-in.");
        CopyImportPromptButton.Content = language.Choose(
            "COPIAR INSTRUCCIÓN PARA OBTENER EL CSV", "COPY CSV CONVERSION INSTRUCTIONS");
        // The mapping header is renamed only when the active dataset has editable arrival rows.
        if (_activeDataset?.EditableArrivalRows.Count > 0)
            MappingHeader.Text = language.Choose("Tabla de datos", "Data table");
        if (DatasetCombo.ItemsSource is IEnumerable<DerroteroDataset> source)
        {
            var tables = source.ToList();
            SourceStatusText.Text = language.Choose(
                $"{tables.Count} tabla(s) · {tables.Count(t => t.IsValid)} válida(s). Revisión opcional.",
                $"{tables.Count} table(s) · {tables.Count(t => t.IsValid)} valid. Review is optional.");
        }
        ContactExpanderLabel.Text = language.Choose(
            "Conecta con FENDELOR · soporte y enlaces", "Connect with FENDELOR · support and links");
        FirstColumnLabel.Text = language.Choose("Este / rumbo", "Easting / bearing");
        SecondColumnLabel.Text = language.Choose("Norte / distancia", "Northing / distance");
        SkipRowsLabel.Text = language.Choose("Omitir filas", "Skip rows");
        PointColumnLabel.Text = language.Choose("Punto (0:auto)", "Point (0:auto)");
        ManualDraftButton.Content = language.Choose("NUEVO MANUAL", "NEW MANUAL");
        AddPointButton.Content = language.Choose("AÑADIR FILA", "ADD ROW");
        RemovePointButton.Content = language.Choose("QUITAR FILA", "REMOVE ROW");
        ManualHintText.Text = language.Choose(
            "Doble clic para editar · Tab para avanzar", "Double-click to edit · Tab to advance");
        RefreshControlPointAvailability();
        OperationResultTitle.Text = _operationResultActive
            ? language.Choose("✓ OPERACIÓN COMPLETADA", "✓ OPERATION COMPLETED")
            : language.Choose("ESTADO", "STATUS");
        LanguageButtonLabel.Text = language.SwitchLabel;
        LanguageButton.ToolTip = language.Choose(
            "Cambiar el idioma a inglés", "Switch the interface to Spanish");
        RefreshLicenseSummary();
        BuyLicenseButton.Content = language.Choose("ADQUIRIR LICENCIA", "GET A LICENSE");
        TrialButton.Content = language.Choose("PRUEBA GRATUITA · 48 H", "FREE TRIAL · 48 H");
        // When the licence configuration's maximum trial seconds is exactly 900, the trial button
        // drops the duration from its label. With no configuration, the 48 H label stays.
        if (NativeLicenseClient.Shared.Configuration?.MaximumTrialSeconds == 900)
            TrialButton.Content = language.Choose("PRUEBA GRATUITA", "FREE TRIAL");
        // Status text is stored as its source and re-translated here, so a status set before a
        // language switch follows that switch.
        if (_statusSource.Length > 0)
        {
            StatusText.Text = language.Text(_statusSource);
            StatusText.ToolTip = StatusText.Text;
        }
        // The project title takes precedence; the preview label appears only when no document
        // title is set.
        if (_documentTitle.Length > 0)
            DocumentText.Text = language.Choose("PROYECTO · ", "PROJECT · ") + _documentTitle;
        else if (_previewMode)
            DocumentText.Text = language.Choose(
                "VISTA PREVIA · SIN CONEXIÓN A REVIT",
                "PREVIEW · NOT CONNECTED TO REVIT");
        // With no dataset and no points, the source labels are bound to the language object rather
        // than set once.
        if (_activeDataset is null && Points.Count == 0) BindEmptySourceLabels();
        if (_selectedInternalPoint is null)
            SelectedPointText.Text = language.Choose(
                "Por defecto: Project Base Point", "Default: Project Base Point");
        if (_printedAreaReference is null)
            PlannedAreaText.Text = language.Choose("Sin referencia", "No reference");
        // Without an active operation result, the result panel mirrors the status text just
        // translated above.
        if (_operationResultActive) OperationResultText.Text = language.Text(_operationResultSource);
        else OperationResultText.Text = StatusText.Text;
        RefreshPlanSelection();
        RefreshDocumentationSelection();
        RefreshTableViews();
        ExistingNumberingText.Text = language.Text(
            (ExistingTraverseCombo.SelectedItem as ExistingTraverse)?.NumberingEvidence ??
            "No se encontraron linderos nativos en este proyecto.");
        RefreshDatasetReview();
    }

    /// <summary>
    /// Binds two source labels to indexed entries of UiLanguage.Current, so the text updates
    /// through the binding when the language changes.
    /// </summary>
    private void BindEmptySourceLabels()
    {
        SourceFileText.SetBinding(TextBlock.TextProperty, new Binding("[ui011]")
            { Source = UiLanguage.Current });
        SourceStatusText.SetBinding(TextBlock.TextProperty, new Binding("[ui012]")
            { Source = UiLanguage.Current });
    }
    /// <summary>
    /// Switches between Spanish and English. When Set returns false the preference was not saved,
    /// and the notice is shown in both languages.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (!UiLanguage.Current.Set(UiLanguage.Current.English ? "es" : "en"))
            GeoSiteNotice.Display("Idioma / Language",
                "No se pudo guardar la preferencia de idioma. / Could not save the language preference.",
                this);
    }
    private void BuyLicense_Click(object sender, RoutedEventArgs e) => ProductStore.Open(this);

    private void License_Click(object sender, RoutedEventArgs e) => OpenLicense(false);
    private void Trial_Click(object sender, RoutedEventArgs e) => OpenLicense(true);

    /// <summary>
    /// Outside preview mode, an active licence opens the status window and any other state opens
    /// the access screen. In preview mode the licence window is used and, for a trial, asked to
    /// request the trial.
    /// </summary>
    private void OpenLicense(bool trial)
    {
        if (!_previewMode)
        {
            // The state is compared as the exact string "ACTIVE".
            if (LicenseConnection.Snapshot.State != "ACTIVE") { ShowAccess(false); return; }
            // Only one status window exists at a time. Its Closed handler clears the field so the
            // next call creates a new window; otherwise the existing window is just activated.
            if (_statusWindow is null)
            {
                _statusWindow = new GeoSiteLicenseStatusWindow();
                _statusWindow.SetOwner(this);
                _statusWindow.Closed += (_, _) => _statusWindow = null;
                // ChangeKey opens the access screen through the dispatcher queue, after the status
                // window's event handler has returned.
                _statusWindow.ChangeKey += (_, _) => Dispatcher.BeginInvoke(new Action(() => ShowAccess(false)));
                _statusWindow.Show();
            }
            _statusWindow.Activate();
            return;
        }
        // The licence window follows the same single-instance pattern, and it is also closed when
        // this window closes.
        if (_licenseWindow is null)
        {
            _licenseWindow = new GeoSiteLicenseWindow();
            _licenseWindow.SetOwner(this);
            _licenseWindow.Closed += (_, _) => _licenseWindow = null;
            _licenseWindow.Show();
        }
        if (trial) _licenseWindow.RequestTrial();
        _licenseWindow.Activate();
    }

    /// <summary>
    /// Point-label modes (circle and number, with or without bearings) tick the names-only checkbox
    /// and show the point text settings. The bearing type stays enabled unless the compact mode
    /// without bearings is chosen.
    /// </summary>
    private void DocumentationModeChanged(object sender, RoutedEventArgs e)
    {
        // Null-conditional checks are needed because radio Checked events can fire while the
        // window is loading, before later controls are assigned.
        var labels = DocumentationPointsRadio?.IsChecked == true || DocumentationCompactRadio?.IsChecked == true;
        if (PointNamesOnlyCheck is not null) PointNamesOnlyCheck.IsChecked = labels;
        if (PointTextSettings is not null)
            PointTextSettings.Visibility = labels ? Visibility.Visible : Visibility.Collapsed;
        if (BearingTypeCombo is not null)
            BearingTypeCombo.IsEnabled = DocumentationCompactRadio?.IsChecked != true;
    }
    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as combos and lists, so only a change
    /// raised by MainTabs itself triggers the documentation asset check.
    /// </summary>
    private void PrepareDocumentationTab(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.Source, MainTabs)) EnsureDocumentationAssetsIfNeeded();
    }
}
