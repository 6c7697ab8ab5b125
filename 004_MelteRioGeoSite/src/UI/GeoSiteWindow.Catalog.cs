/*
 * Part of the add-in window's code-behind: it turns control values into GeoSiteRequest objects or
 * imported datasets and adjusts the window to its monitor. Most handlers follow one path: read and
 * validate controls, build a request, and pass it to RaiseRequest with a progress message.
 * Validation failures are thrown as exceptions and caught in the same handler, so their message
 * reaches SetStatus instead of escaping. _projectCatalog feeds the view, traverse and table lists.
 * _activeDataset supplies the cells that column mapping reinterprets, and _compactSource and
 * _compactDirty decide whether pending edits are committed before a table request.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Branding;
using WinForms = System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Localization;
using System.Linq;


namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow : Window
{
    /// <summary>
    /// Selection falls through in order: the previously selected Id (when preservePrevious), an
    /// exact or "name · …" label match for a preferred name, the first option with IsUsed, a label
    /// containing a preferred name, then the first option. For example, preferred "Norte" picks
    /// "Norte · 2 mm" before any IsUsed option. Earlier preferred names win at each step.
    /// </summary>
    private static void FillCatalogCombo(
        System.Windows.Controls.ComboBox combo,
        List<CatalogOption> options,
        bool preservePrevious,
        params string[] preferred)
    {
        var previous = preservePrevious ? (combo.SelectedItem as CatalogOption)?.Id : null;
        combo.ItemsSource = options;
        combo.SelectedItem = options.FirstOrDefault(o => o.Id == previous)
            ?? preferred.Select(name => options.FirstOrDefault(o =>
                    o.Label.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    o.Label.StartsWith(name + " · ", StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(o => o != null)
            ?? options.FirstOrDefault(o => o.IsUsed)
            ?? preferred.Select(name => options.FirstOrDefault(o =>
                    o.Label.Contains(name, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(o => o != null)
            ?? options.FirstOrDefault();
    }

    private ExistingTraverse SelectedTraverse()
    {
        // Callers catch this exception and show its message as the status.
        return ExistingTraverseCombo.SelectedItem as ExistingTraverse
               ?? throw new InvalidOperationException(
                   "Actualiza la lista y selecciona un derrotero existente.");
    }

    private void RefreshCatalog_Click(object sender, RoutedEventArgs e)
    {
        // PrepareDocumentationAssets is set only when the tab at index 6 is the selected one.
        RaiseRequest(new GeoSiteRequest
        {
            Type = GeoSiteRequestType.RefreshProjectCatalog,
            PrepareDocumentationAssets = MainTabs.SelectedIndex == 6
        }, "Leyendo linderos y tipos del proyecto…");
    }

    private void ExistingTraverse_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null selection clears the points grid and shows the fallback text instead of evidence.
        var selected = ExistingTraverseCombo.SelectedItem as ExistingTraverse;
        ExistingPointsGrid.ItemsSource = selected?.Points;
        ExistingNumberingText.Text = selected?.NumberingEvidence
            ?? "No se encontraron linderos nativos en este proyecto.";
    }

    private void SelectExisting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = SelectedTraverse();
            RaiseRequest(new GeoSiteRequest
            {
                Type = GeoSiteRequestType.SelectExistingTraverse,
                ExistingLineIds = new List<long> { selected.ElementId }
            }, "Seleccionando lindero…");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    private void LoadExisting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = SelectedTraverse();
            // The dataset is keyed by the element's UniqueId and always marked for review. Its
            // points are a new list of Clone() results rather than the catalog's own list, and the
            // numbering evidence becomes its only warning.
            var dataset = new DerroteroDataset
            {
                Id = selected.UniqueId,
                Label = selected.Label,
                SourceKind = "REVIT",
                RequiresReview = true,
                Points = selected.Points.Select(p => p.Clone()).ToList(),
                Warnings = new List<string> { selected.NumberingEvidence }
            };
            LoadImportResult(new DerroteroImportResult
            {
                SourcePath = "Proyecto Revit · " + selected.Label,
                Datasets = new List<DerroteroDataset> { dataset }
            });
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    private void MapColumns_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Remapping needs the raw cells kept from the source; a dataset without them cannot be
            // reinterpreted.
            if (_activeDataset == null || _activeDataset.SourceCells.Count == 0)
            {
                throw new InvalidOperationException("La fuente no tiene celdas disponibles para reasignar.");
            }
            // Edited cells are committed first so the mapping reads what the grid currently shows.
            CommitSourceCells();
            // Column boxes are 1-based for the user and converted to 0-based indices: entering 3
            // gives index 2. The skip-rows value is passed unchanged. A non-numeric entry makes
            // int.Parse throw, which is reported below.
            int directionColumn = int.Parse(FirstColumnText.Text) - 1;
            int distanceColumn = int.Parse(SecondColumnText.Text) - 1;
            int startRow = int.Parse(SkipRowsText.Text);
            int pointColumn = int.Parse(PointColumnText.Text) - 1;
            // Distances are multiplied by this factor; with index 1 a distance of 100 becomes
            // 30.48. Any unlisted index keeps the values unscaled.
            double scale = MappingUnitsCombo.SelectedIndex switch
            {
                1 => 0.3048,
                2 => 0.01,
                3 => 0.001,
                _ => 1
            };
            var dataset = DerroteroTableReader.MapColumns(_activeDataset.Label, _activeDataset.SourceCells, directionColumn, distanceColumn, MappingModeCombo.SelectedIndex == 1, startRow, pointColumn, scale);
            dataset.RequiresOcrConfirmation = _activeDataset.RequiresOcrConfirmation;
            // The OR keeps any review flag MapColumns already set and adds one whenever OCR
            // confirmation is required.
            dataset.RequiresReview |= dataset.RequiresOcrConfirmation;
            LoadImportResult(new DerroteroImportResult { SourcePath = _activeDataset.Label, Datasets = new List<DerroteroDataset> { dataset } });
        }
        catch (Exception ex)
        {
            SetStatus("No se pudo interpretar la tabla: " + ex.Message);
        }
    }

    private void ApplyLineStyle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var request = new GeoSiteRequest
            {
                Type = GeoSiteRequestType.ApplyPropertyLineStyle,
                LineColorHex = LineColorText.Text,
                LineWeight = int.Parse(LineWeightText.Text),
                LinePatternId = (LinePatternCombo.SelectedItem as CatalogOption)?.Id ?? -1L,
                ReferenceProject = ReferenceProjectCombo.SelectedIndex <= 0 ? "" : ReferenceProjectCombo.SelectedItem as string ?? ""
            };
            RaiseRequest(request, "Aplicando 3DS_PROPERTY_LINE…");
        }
        catch (Exception ex)
        {
            SetStatus("Revisa el estilo: " + ex.Message);
        }
    }

    private void ColorPreset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their colour text in Tag; buttons without a string Tag are ignored.
        if (sender is Button button && button.Tag is string color) LineColorText.Text = color;
    }

    private double ReadPointCircleDiameter()
    {
        // Bounds are inclusive: 0.2 and 10 pass, 0.1 or unparsable text throws.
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
        // Zero, negative or unparsable offsets are rejected before any view is gathered.
        if (!DerroteroTableReader.TryNumber(AnnotationOffsetText.Text, out var offset) || offset <= 0)
        {
            throw new InvalidOperationException("La separación debe ser un número positivo.");
        }
        // With the all-views box checked, every documentation view in the catalog is used (none if
        // the catalog is not loaded). Otherwise only the list's selected items are used.
        var selectedViews = DocumentationAllViewsCheck.IsChecked == true
            ? _projectCatalog?.DocumentationViews.Select(v => v.Id).ToList() ?? new List<long>()
            : DocumentationViewList.SelectedItems.Cast<CatalogOption>().Select(v => v.Id).ToList();
        // Only GenerateDocumentation demands at least one view; other request types may go out
        // with an empty list.
        if (type == GeoSiteRequestType.GenerateDocumentation && selectedViews.Count == 0)
        {
            throw new InvalidOperationException("Selecciona al menos una vista para documentar.");
        }
        return new GeoSiteRequest
        {
            Type = type,
            DocumentationViewIds = selectedViews,
            BearingTypeId = (BearingTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            CoordinateTypeId = (CoordinateTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            AreaTypeId = (AreaTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            PointNamesOnly = DocumentationPointsRadio.IsChecked == true || DocumentationCompactRadio.IsChecked == true,
            IncludeBearingAnnotations = !(DocumentationCompactRadio.IsChecked ?? false),
            PointCircleDiameterMillimeters = DocumentationCoordinatesRadio.IsChecked == true ? 2.0 : ReadPointCircleDiameter(),
            PointTextTypeId = (PointTextTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0,
            NorthTypeId = PlaceManualNorthCheck.IsChecked == true
                ? (NorthTypeCombo.SelectedItem as CatalogOption)?.Id ?? 0
                : 0,
            AnnotationOffsetMillimeters = offset,
            DocumentAllTraverses = true,
            ExistingLineIds = DocumentAllCheck.IsChecked == true
                ? _projectCatalog?.Traverses.Select(t => t.ElementId).ToList() ?? new List<long>()
                : new List<long>()
        };
    }

    private void LineColor_Changed(object sender, TextChangedEventArgs e)
    {
        // The handler can run before the preview controls are assigned, so it does nothing until
        // both exist.
        if (ColorPreview == null || ColorPreviewText == null) return;
        if (GeoSiteColor.TryParse(LineColorText.Text, out var red, out var green, out var blue))
        {
            ColorPreview.Background = new SolidColorBrush(Color.FromRgb(red, green, blue));
            // The parsed colour is echoed in normalised form: components 255, 128, 0 show as
            // "#FF8000 · RGB 255, 128, 0".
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
        try
        {
            RaiseRequest(DocumentationRequest(GeoSiteRequestType.GenerateDocumentation), "Distribuyendo documentación…");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    private void TableTraverse_Changed(object sender, SelectionChangedEventArgs e)
    {
        RefreshTableViews();
    }

    private void TableScope_Changed(object sender, RoutedEventArgs e)
    {
        RefreshTableViews();
    }

    private void RefreshTableViews()
    {
        // This flag stops the handler from rebuilding the lists while the table catalog is being
        // refilled.
        if (_refreshingTableCatalog) return;
        if (TableViewCombo == null || TableAllCheck == null || TableCatalogSummary == null || TableSiteText == null || CreateTableButton == null || RegenerateTableButton == null)
        {
            return;
        }
        bool all = TableAllCheck.IsChecked == true;
        var polygon = TableTraverseCombo.SelectedItem as ExistingTraverse;
        long previous = (TableViewCombo.SelectedItem as ConstructionViewOption)?.ViewId ?? 0;
        // In all-scope every construction view matches; otherwise only views whose
        // BoundaryUniqueId equals the selected polygon's UniqueId. With no catalog the list is
        // empty.
        var matches = _projectCatalog?.ConstructionViews
            .Where(v => all || v.BoundaryUniqueId == polygon?.UniqueId)
            .ToList() ?? new List<ConstructionViewOption>();
        // The first entry carries only a label and stands for all views in scope. It keeps the
        // list non-empty, so First below cannot fail.
        TableViewCombo.ItemsSource = new[] { new ConstructionViewOption { Label = all ? "Todas las vistas de los polígonos del proyecto" : "Todas las vistas de este polígono" } }
            .Concat(matches)
            .ToList();
        // The previously chosen view is reselected by ViewId when it is still listed, else the
        // leading entry is used.
        TableViewCombo.SelectedItem = ((IEnumerable<ConstructionViewOption>)TableViewCombo.ItemsSource)
            .FirstOrDefault(v => v.ViewId == previous)
            ?? ((IEnumerable<ConstructionViewOption>)TableViewCombo.ItemsSource).First();
        TableViewCombo.IsEnabled = !all && matches.Count > 0;
        TableTraverseCombo.IsEnabled = !all;
        TableSiteText.IsEnabled = !all;
        TableCatalogSummary.Text = UiLanguage.Current.Text($"{_projectCatalog?.Traverses.Count ?? 0} polígonos · {matches.Count} vistas de cuadro en esta selección");
        if (TableNumberingText != null) TableNumberingText.Text = UiLanguage.Current.Text(all ? "Cada cuadro utiliza la numeración del polígono que tiene vinculado." : polygon?.NumberingEvidence ?? "");
        // With no catalog the lifted comparison gives false, so Create stays disabled.
        CreateTableButton.IsEnabled = all ? _projectCatalog?.Traverses.Count > 0 : polygon != null;
        RegenerateTableButton.IsEnabled = matches.Count > 0;
    }

    private void GenerateConstructionTables_Click(object sender, RoutedEventArgs e)
    {
        SendTableRequest(false);
    }

    private void RegenerateConstructionTables_Click(object sender, RoutedEventArgs e)
    {
        SendTableRequest(true);
    }

    private void SendTableRequest(bool regenerate)
    {
        try
        {
            var polygon = TableTraverseCombo.SelectedItem as ExistingTraverse;
            // Targets are every catalog boundary in all-scope, else the selected polygon alone.
            // Both fall to an empty list, which is rejected next.
            var polygons = TableAllCheck.IsChecked == true
                ? _projectCatalog?.Traverses.Select(t => t.ElementId).ToList() ?? new List<long>()
                : polygon == null ? new List<long>() : new List<long> { polygon.ElementId };
            if (polygons.Count == 0)
            {
                throw new InvalidOperationException("Actualiza la lista y selecciona un lindero del proyecto.");
            }
            // Pending compact-source edits are committed and applied before sending, without
            // changing the current selection.
            if (_compactSource && _compactDirty)
            {
                CommitSourceCells();
                ApplyCompactSource(updateSelection: false);
            }
            // Edited points go along only when exactly one polygon is targeted and _compactDirty
            // is false at this point; otherwise an empty list is sent.
            var latestPoints = polygons.Count == 1 && !_compactDirty
                ? Points.Select(p => p.Clone()).ToList()
                : new List<SurveyPoint>();
            RaiseRequest(new GeoSiteRequest
            {
                Type = regenerate ? GeoSiteRequestType.RegenerateConstructionTables : GeoSiteRequestType.GenerateConstructionTables,
                ExistingLineIds = polygons,
                TableSiteLabel = TableAllCheck.IsChecked == true ? "" : TableSiteText.Text,
                TableStyle = SelectedTableStyle(regenerate),
                CreateAdditionalTableView = !regenerate && TableAdditionalCheck.IsChecked == true,
                TableViewId = regenerate && TableAllCheck.IsChecked != true ? (TableViewCombo.SelectedItem as ConstructionViewOption)?.ViewId ?? 0 : 0,
                Points = latestPoints
            }, regenerate ? "Regenerando en las mismas vistas…" : "Creando vistas independientes por polígono…");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    private void Caption_SourceInitialized(object? sender, EventArgs e)
    {
        NativeWindowFrame.Apply(this);
        // The window handle exists once SourceInitialized fires, so the message hook and size
        // limits can be set up here.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source?.AddHook(CaptionHook);
        LimitCaptionToWorkArea();
    }

    private void LimitCaptionToWorkArea()
    {
        var handle = new WindowInteropHelper(this).Handle;
        var source = HwndSource.FromHwnd(handle);
        // Size must be filled in before GetMonitorInfo reads into the structure.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // If there is no composition target or the monitor query fails, the size limits stay as
        // they were.
        if (source?.CompositionTarget == null || !GetMonitorInfo(MonitorFromWindow(handle, 2), ref info))
        {
            return;
        }
        // The work area is in device pixels and is converted to WPF units. At a 1.5 scale, 2880 by
        // 1680 pixels becomes 1920 by 1120.
        var pixels = source.CompositionTarget.TransformFromDevice.Transform(new Vector(
            info.Work.Right - info.Work.Left,
            info.Work.Bottom - info.Work.Top));
        // The maximum is never set below the minimum, even on a work area smaller than MinWidth or
        // MinHeight.
        MaxWidth = Math.Max(MinWidth, pixels.X);
        MaxHeight = Math.Max(MinHeight, pixels.Y);
        GeoSiteLog.Write("WINDOW_WORK_AREA", $"Maximum={MaxWidth:R}x{MaxHeight:R}; transform={source.CompositionTarget.TransformFromDevice}; monitor pixels={info.Work.Right - info.Work.Left}x{info.Work.Bottom - info.Work.Top}");
    }
}
