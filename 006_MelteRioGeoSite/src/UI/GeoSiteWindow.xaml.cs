/*
 * Keeps the project catalog (traverses, annotation types, line patterns and open projects) and
 * fills the window's combos from it, keeping the user's choices where it can. UpdateProjectCatalog
 * is where a new catalog comes in. When the document title changes it resets per-project state,
 * then re-selects earlier items by id and refreshes the table, plan and documentation sections.
 * Button handlers either build a GeoSiteRequest and pass it to RaiseRequest, or send traverse
 * points into LoadImportResult. Input errors are caught and shown through SetStatus. Opening tab
 * index 2 can trigger one catalog refresh per project when required annotation types are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow
{
    /// <summary>
    /// True only when a catalog is loaded and holds each required type: a bearing type with the
    /// "3DS_BEARING · " prefix, the coordinate type, all three Arial area sizes, and a north type
    /// with its prefix. If any one is missing the result is false.
    /// </summary>
    private bool HasDocumentationAssets => _projectCatalog is not null &&
        _projectCatalog.BearingTypes.Any(t => t.Label.StartsWith("3DS_BEARING · ", StringComparison.Ordinal)) &&
        _projectCatalog.CoordinateTypes.Any(t => t.Label == "3DS_COORD") &&
        _projectCatalog.AreaTypes.Any(t => t.Label == "3DS_ARIAL_6.00 mm") &&
        _projectCatalog.AreaTypes.Any(t => t.Label == "3DS_ARIAL_2.00 mm") &&
        _projectCatalog.AreaTypes.Any(t => t.Label == "3DS_ARIAL_4.00 mm") &&
        _projectCatalog.NorthTypes.Any(t => t.Label.StartsWith("3DS_NORTH · ", StringComparison.Ordinal));

    private void EnsureDocumentationAssetsIfNeeded()
    {
        // Stops unless tab index 2 is showing, the window is not in preview, busy or
        // access-locked, no request has been made yet, and assets are still missing.
        if (MainTabs.SelectedIndex != 2 || _previewMode || _busy || RequiresAccess ||
            _documentationAssetsRequested || HasDocumentationAssets)
            return;
        // The flag is set before the refresh so repeated calls cannot queue more refreshes; only a
        // project change in UpdateProjectCatalog clears it.
        _documentationAssetsRequested = true;
        RefreshCatalog_Click(this, new RoutedEventArgs());
    }

    private void DocumentationTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events raised while the code itself is filling combos, and events that
        // only remove items. Only real user picks are recorded, so later refills keep those
        // combos' current selection.
        if (_fillingDocumentationTypes || e.AddedItems.Count == 0) return;
        if (sender is ComboBox combo)
            _chosenDocumentationTypes.Add(combo);
    }

    private void FillDocumentationCombo(
        ComboBox combo, List<CatalogOption> options, params string[] preferred)
    {
        // Setting ItemsSource and SelectedItem raises SelectionChanged, and the flag keeps those
        // events from being counted as user choices. The finally block clears the flag even if
        // filling throws. Combos the user never touched do not keep their previous pick, so they
        // take a preferred type again.
        _fillingDocumentationTypes = true;
        try { FillCatalogCombo(combo, options, _chosenDocumentationTypes.Contains(combo), preferred); }
        finally { _fillingDocumentationTypes = false; }
    }

    public void UpdateProjectCatalog(ProjectCatalog catalog)
    {
        var incoming = catalog;
        // A first catalog, or one with a different DocumentTitle, counts as a new project; a
        // catalog with the same title is treated as a refresh.
        var projectChanged = _projectCatalog is null ||
            _projectCatalog.DocumentTitle != incoming.DocumentTitle;
        if (projectChanged)
        {
            // A new project forgets the user's documentation picks and allows the missing-asset
            // refresh to run again.
            _chosenDocumentationTypes.Clear();
            _documentationAssetsRequested = false;
        }
        // The selected id is read before ItemsSource is replaced, because replacing the source
        // drops the current selection.
        var selected = (ExistingTraverseCombo.SelectedItem as ExistingTraverse)?.ElementId;
        _projectCatalog = incoming;
        ExistingTraverseCombo.ItemsSource = incoming.Traverses;
        // Selection falls back in this order: the same element id, the first traverse with
        // IsReally3DSPropertyLine, the first traverse, or null for an empty list.
        ExistingTraverseCombo.SelectedItem = incoming.Traverses.FirstOrDefault(t => t.ElementId == selected) ??
                                            incoming.Traverses.FirstOrDefault(t => t.IsReally3DSPropertyLine) ??
                                            incoming.Traverses.FirstOrDefault();
        // The wording depends on whether the catalog has any plan boundary ids.
        DocumentAllCheck.Content = UiLanguage.Current.Text(
            incoming.PlanBoundaryIds.Count > 0
                ? "Documentar todos los derroteros de esta planta"
                : "Documentar todos los derroteros del proyecto");
        var tableSelected = (TableTraverseCombo.SelectedItem as ExistingTraverse)?.ElementId;
        // The flag is raised while the table combo is refilled and cleared in finally;
        // RefreshTableViews is then called once, after the selection is settled.
        _refreshingTableCatalog = true;
        try
        {
            TableTraverseCombo.ItemsSource = incoming.Traverses;
            TableTraverseCombo.SelectedItem =
                incoming.Traverses.FirstOrDefault(t => t.ElementId == tableSelected) ??
                incoming.Traverses.FirstOrDefault();
        }
        finally { _refreshingTableCatalog = false; }
        RefreshTableViews();
        UpdatePlanCatalog(incoming);
        UpdateDocumentationCatalog(incoming);
        // Preferred names are tried in order, so a later name only counts when no earlier one
        // matches (see FillCatalogCombo).
        FillDocumentationCombo(BearingTypeCombo, incoming.BearingTypes, "3DS_BEARING · 3DS_CUADRANTAL", "3DS_BEARING", "SIMBOLO");
        FillDocumentationCombo(CoordinateTypeCombo, incoming.CoordinateTypes, "3DS_COORD", "COORD");
        FillDocumentationCombo(AreaTypeCombo, incoming.AreaTypes, "3DS_ARIAL_6.00 mm", "3DS", "AREA");
        // Point text choices come from the same AreaTypes list as the area combo, with the
        // smallest Arial size preferred first.
        FillDocumentationCombo(
            PointTextTypeCombo,
            incoming.AreaTypes,
            "3DS_ARIAL_2.00 mm", "3DS_ARIAL_4.00 mm", "3DS_ARIAL_6.00 mm", "Arial 2.4 mm", "3DS");
        FillDocumentationCombo(NorthTypeCombo, incoming.NorthTypes, "3DS_NORTH", "NORTE", "NORTH");
        // This combo always keeps its previous selection, because it goes through the overload
        // with preservePrevious set to true.
        FillCatalogCombo(LinePatternCombo, incoming.LinePatterns,
            "3DS_PROPERTY_LINE_TRAZO_DOBLE", "Trazo doble", "Double dash", "3DS_PROPERTY_LINE",
            "LINEA DE PROPIEDAD", "LINE DE PROPIEDAD");
        // The style fields are overwritten only for a new project, so the user's unsaved edits
        // survive a refresh. If the style's pattern id is not in the list, the current pattern
        // stays selected.
        if (projectChanged && incoming.LineStyle is { } style)
        {
            LineColorText.Text = style.ColorHex;
            LineWeightText.Text = style.Weight.ToString();
            LinePatternCombo.SelectedItem =
                incoming.LinePatterns.FirstOrDefault(p => p.Id == style.PatternId) ??
                LinePatternCombo.SelectedItem;
        }
        var selectedReference = ReferenceProjectCombo.SelectedItem as string;
        // Entry 0 is the localized "do not copy" option, and ApplyLineStyle_Click treats index 0
        // as no reference project.
        ReferenceProjectCombo.ItemsSource = new[] { UiLanguage.Current.Text("No copiar; usar patrón seleccionado") }
            .Concat(incoming.OpenProjects).ToList();
        ReferenceProjectCombo.SelectedItem = selectedReference ?? UiLanguage.Current.Text("No copiar; usar patrón seleccionado");
        // If the earlier reference project is no longer open, the string is not in the list and
        // SelectedIndex becomes -1; this line falls back to the "do not copy" entry.
        if (ReferenceProjectCombo.SelectedIndex < 0) ReferenceProjectCombo.SelectedIndex = 0;
    }

    private static void FillCatalogCombo(
        ComboBox combo, List<CatalogOption> options, params string[] preferred)
    {
        FillCatalogCombo(combo, options, true, preferred);
    }

    private static void FillCatalogCombo(
        ComboBox combo, List<CatalogOption> options, bool preservePrevious,
        params string[] preferred)
    {
        // When not preserving, previous is null, so the id match in the first step never succeeds.
        var previous = preservePrevious ? (combo.SelectedItem as CatalogOption)?.Id : null;
        combo.ItemsSource = options;
        // The search runs in five steps. First the same id, then an exact label match or a "name ·
        // " prefix match, taking preferred names in order. Then the first option marked IsUsed,
        // then a label containing a preferred name, and last the first option. For example, with
        // preferred "3DS_COORD", "COORD" and options "COORD · X" and "3DS_COORD · A", the second
        // option wins because "3DS_COORD" is checked first.
        combo.SelectedItem = options.FirstOrDefault(o => o.Id == previous) ??
            preferred.Select(name => options.FirstOrDefault(o =>
                o.Label.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                o.Label.StartsWith(name + " · ", StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(o => o is not null) ??
            options.FirstOrDefault(o => o.IsUsed) ??
            preferred.Select(name => options.FirstOrDefault(o =>
                    o.Label.Contains(name, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(o => o is not null) ??
            options.FirstOrDefault();
    }

    private ExistingTraverse SelectedTraverse()
    {
        // Throws when nothing is selected; each caller catches the error and shows the message
        // through SetStatus.
        return ExistingTraverseCombo.SelectedItem as ExistingTraverse ??
               throw new InvalidOperationException("Actualiza la lista y selecciona un derrotero existente.");
    }

    private void RefreshCatalog_Click(object sender, RoutedEventArgs e)
    {
        // PrepareDocumentationAssets is true only while the documentation tab (index 2) is
        // selected.
        RaiseRequest(
            new GeoSiteRequest {
                Type = GeoSiteRequestType.RefreshProjectCatalog,
                PrepareDocumentationAssets = MainTabs.SelectedIndex == 2
            },
            "Leyendo linderos y tipos del proyecto…");
    }

    private void ExistingTraverse_Changed(object sender, SelectionChangedEventArgs e)
    {
        var selected = ExistingTraverseCombo.SelectedItem as ExistingTraverse;
        // With no selection the grid is cleared and the fallback text explains that no native
        // boundaries were found.
        ExistingPointsGrid.ItemsSource = selected?.Points;
        ExistingNumberingText.Text = selected?.NumberingEvidence ?? "No se encontraron linderos nativos en este proyecto.";
    }

    private void SelectExisting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RaiseRequest(
                new GeoSiteRequest
                {
                    Type = GeoSiteRequestType.SelectExistingTraverse,
                    ExistingLineIds = new List<long> { SelectedTraverse().ElementId }
                },
                "Seleccionando lindero…");
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void LoadExisting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var traverse = SelectedTraverse();
            // Points are cloned, so edits made during import do not change the traverse held in
            // the catalog. The dataset is always marked for review, and its numbering evidence is
            // carried as a warning.
            var dataset = new DerroteroDataset
            {
                Id = traverse.UniqueId,
                Label = traverse.Label,
                SourceKind = "REVIT",
                RequiresReview = true,
                Points = traverse.Points.Select(p => p.Clone()).ToList(),
                Warnings = new List<string> { traverse.NumberingEvidence }
            };
            LoadImportResult(new DerroteroImportResult
            {
                SourcePath = "Proyecto Revit · " + traverse.Label,
                Datasets = new List<DerroteroDataset> { dataset }
            });
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void MapColumns_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Mapping needs an active dataset with raw source cells.
            if (_activeDataset is null || _activeDataset.SourceCells.Count == 0)
                throw new InvalidOperationException("La fuente no tiene celdas disponibles para reasignar.");
            // Pending grid edits are committed first, so the mapping reads the latest cell values.
            CommitSourceCells();
            // Column fields are 1-based in the UI and are turned into 0-based indexes; the skip
            // count is used as typed. Text that is not a number throws from int.Parse and is shown
            // with the table prefix.
            int first = int.Parse(FirstColumnText.Text) - 1;
            int second = int.Parse(SecondColumnText.Text) - 1;
            int skip = int.Parse(SkipRowsText.Text);
            int pointColumn = int.Parse(PointColumnText.Text) - 1;
            // Index 0, or any index without a case, gives a factor of 1.0; indexes 1 to 3 choose
            // the other factors passed to MapColumns.
            var unitScale = MappingUnitsCombo.SelectedIndex switch
            {
                1 => 0.3048, 2 => 0.01, 3 => 0.001, _ => 1.0
            };
            var mapped = DerroteroTableReader.MapColumns(
                _activeDataset.Label, _activeDataset.SourceCells, first, second,
                MappingModeCombo.SelectedIndex == 1, skip, pointColumn, unitScale);
            mapped.RequiresOcrConfirmation = _activeDataset.RequiresOcrConfirmation;
            // The OCR flag carries over from the source, and if it is set it forces RequiresReview
            // on; it never clears an existing review flag.
            mapped.RequiresReview |= mapped.RequiresOcrConfirmation;
            LoadImportResult(new DerroteroImportResult
            {
                SourcePath = _activeDataset.Label, Datasets = new List<DerroteroDataset> { mapped }
            });
        }
        catch (Exception ex) { SetStatus("No se pudo interpretar la tabla: " + ex.Message); }
    }

    private void ApplyLineStyle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Weight text that is not a number throws and is reported as a style error. The
            // pattern id is -1 when none is selected. ReferenceProject is empty for index 0 (the
            // "do not copy" entry) or -1.
            RaiseRequest(
                new GeoSiteRequest
                {
                    Type = GeoSiteRequestType.ApplyPropertyLineStyle,
                    LineColorHex = LineColorText.Text,
                    LineWeight = int.Parse(LineWeightText.Text),
                    LinePatternId = (LinePatternCombo.SelectedItem as CatalogOption)?.Id ?? -1,
                    ReferenceProject = ReferenceProjectCombo.SelectedIndex <= 0
                        ? ""
                        : ReferenceProjectCombo.SelectedItem as string ?? ""
                },
                "Aplicando 3DS_PROPERTY_LINE…");
        }
        catch (Exception ex) { SetStatus("Revisa el estilo: " + ex.Message); }
    }

    private void ColorPreset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons hold their hex value in Tag. Setting the text raises LineColor_Changed,
        // which updates the preview.
        if (sender is Button button && button.Tag is string hex)
            LineColorText.Text = hex;
    }

    private double ReadPointCircleDiameter()
    {
        // The bounds are inclusive, so 0.2 and 10 are accepted, while 0.1 or text that is not a
        // number throws a localized message.
        if (!DerroteroTableReader.TryNumber(PointCircleDiameterText.Text, out var diameter) ||
            diameter < 0.2 || diameter > 10)
        {
            throw new InvalidOperationException(UiLanguage.Current.Choose(
                "El diámetro del círculo debe estar entre 0.2 y 10 mm en papel.",
                "Circle diameter must be between 0.2 and 10 mm on paper."));
        }
        return diameter;
    }

    private GeoSiteRequest DocumentationRequest(GeoSiteRequestType type)
    {
        // The offset must parse and be strictly positive; 0 is rejected.
        if (!DerroteroTableReader.TryNumber(AnnotationOffsetText.Text, out var offset) || offset <= 0)
            throw new InvalidOperationException("La separación debe ser un número positivo.");
        var allViews = DocumentationAllViewsCheck.IsChecked ?? false;
        // "All views" takes every documentation view in the catalog; otherwise the ids of the
        // selected list items are used. With no catalog the result is null and becomes an empty
        // list.
        var documentationViews = allViews
            ? _projectCatalog?.DocumentationViews.Select(v => v.Id).ToList()
            : DocumentationViewList.SelectedItems.Cast<CatalogOption>().Select(v => v.Id).ToList();
        documentationViews ??= new List<long>();
        // An empty view list is an error only for GenerateDocumentation; other request types may
        // go out with no views.
        if (type == GeoSiteRequestType.GenerateDocumentation && documentationViews.Count == 0)
            throw new InvalidOperationException("Selecciona al menos una vista para documentar.");
        var documentAll = DocumentAllCheck.IsChecked ?? false;
        // PointNamesOnly is true for the points or compact modes, and only compact mode drops
        // bearing annotations. Coordinates mode fixes the circle at 2.0 mm; other modes read and
        // check the field, which can throw. The north type id stays 0 unless manual north is
        // checked. DocumentAllTraverses is always true, but ExistingLineIds lists every traverse
        // only when DocumentAllCheck is checked.
        return new GeoSiteRequest
        {
            Type = type,
            DocumentationViewIds = documentationViews,
            BearingTypeId = (BearingTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            CoordinateTypeId = (CoordinateTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            AreaTypeId = (AreaTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            PointNamesOnly = DocumentationPointsRadio.IsChecked == true || DocumentationCompactRadio.IsChecked == true,
            IncludeBearingAnnotations = !(DocumentationCompactRadio.IsChecked ?? false),
            PointCircleDiameterMillimeters = DocumentationCoordinatesRadio.IsChecked ?? false
                ? 2.0
                : ReadPointCircleDiameter(),
            PointTextTypeId = (PointTextTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            NorthTypeId = PlaceManualNorthCheck.IsChecked == true
                ? (NorthTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0 : 0,
            AnnotationOffsetMillimeters = offset, DocumentAllTraverses = true,
            ExistingLineIds = documentAll
                ? _projectCatalog?.Traverses.Select(t => t.ElementId).ToList() ?? new List<long>()
                : new List<long>()
        };
    }

    private void LineColor_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // This handler can fire while the XAML is still loading, before the preview elements
        // exist.
        if (ColorPreview is null || ColorPreviewText is null) return;
        if (GeoSiteColor.TryParse(LineColorText.Text, out var red, out var green, out var blue))
        {
            ColorPreview.Background =
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
            // A valid colour is shown as uppercase two-digit hex plus decimal RGB; for example
            // 255, 0, 128 shows as "#FF0080 · RGB 255, 0, 128".
            ColorPreviewText.Text = $"#{red:X2}{green:X2}{blue:X2} · RGB {red}, {green}, {blue}";
        }
        else
        {
            ColorPreview.Background = Brushes.Transparent;
            ColorPreviewText.Text = "Revisa el color: HEX o tres valores de 0 a 255.";
        }
    }

    private void GenerateDocumentation_Click(object sender, RoutedEventArgs e)
    {
        // If DocumentationRequest throws a validation error, no request is raised and the message
        // goes to the status bar.
        try { RaiseRequest(DocumentationRequest(GeoSiteRequestType.GenerateDocumentation), "Distribuyendo documentación…"); }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void TableTraverse_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Changing the table traverse only redraws the table views from the current combo state.
        RefreshTableViews();
    }

    private void TableScope_Changed(object sender, RoutedEventArgs e)
    {
        // Changing the scope triggers the same table view refresh as changing the traverse.
        RefreshTableViews();
    }
}
