/*
 * Handles several window-level tasks: building the construction-table view list and its create or
 * regenerate requests, fitting the native window to the monitor work area, saving and restoring
 * the last import for each project key, and managing the control-point pickers, the result banner,
 * wheel scrolling in the load panel and columns of the compact source grid. Project state flows
 * through _recentProjectKey: SetProjectContext saves under the old key, blanks the key while the
 * context changes, then restores under the new one. _restoringRecent stops SaveRecentImport from
 * writing while a restore reloads datasets. _compactSource, _compactDirty and _activeDataset
 * decide what gets saved, sent and re-read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.UI
{
    public partial class GeoSiteWindow : Window
    {
        /// <summary>
        /// Rebuilds the view list from _projectCatalog for either every traverse or the selected
        /// one, keeps the prior choice where possible, and enables controls to match.
        /// </summary>
        private void RefreshTableViews()
        {
            // Returns while the catalog is being refreshed, so the rebuild is not run over a
            // half-updated catalog.
            if (_refreshingTableCatalog) return;
            // Returns until these controls exist, because this can run before the window's
            // controls are all created.
            if (TableViewCombo == null || TableAllCheck == null || TableCatalogSummary == null ||
                TableSiteText == null || CreateTableButton == null || RegenerateTableButton == null) return;
            var all = TableAllCheck.IsChecked == true;
            var traverse = TableTraverseCombo.SelectedItem as ExistingTraverse;
            // Remembers the selected view id so it can be reselected after ItemsSource is
            // replaced; 0 when nothing is selected.
            long previous = (TableViewCombo.SelectedItem as ConstructionViewOption)?.ViewId ?? 0;
            // In all mode every construction view is kept; otherwise only views whose
            // BoundaryUniqueId equals the selected traverse's UniqueId.
            var filtered = _projectCatalog?.ConstructionViews
                .Where(v => all || v.BoundaryUniqueId == traverse?.UniqueId)
                .ToList() ?? new List<ConstructionViewOption>();
            // Puts a label-only entry first, standing for all views, ahead of the real views.
            TableViewCombo.ItemsSource = new[] { new ConstructionViewOption {
                Label = all ? "Todas las vistas de los polígonos del proyecto" : "Todas las vistas de este polígono" } }
                .Concat(filtered).ToList();
            // Reselects the entry with the remembered id, or falls back to the leading all-views
            // entry.
            TableViewCombo.SelectedItem = TableViewCombo.ItemsSource.Cast<ConstructionViewOption>()
                .FirstOrDefault(v => v.ViewId == previous) ?? TableViewCombo.ItemsSource.Cast<ConstructionViewOption>().First();
            // Picking a single view makes sense only for one traverse that already has views.
            TableViewCombo.IsEnabled = !all && filtered.Count > 0;
            TableTraverseCombo.IsEnabled = !all;
            TableSiteText.IsEnabled = !all;
            TableCatalogSummary.Text = UiLanguage.Current.Text(
                $"{_projectCatalog?.Traverses.Count ?? 0} polígonos · {filtered.Count} vistas de cuadro en esta selección");
            if (TableNumberingText != null)
                TableNumberingText.Text = UiLanguage.Current.Text(all
                    ? "Cada cuadro utiliza la numeración del polígono que tiene vinculado."
                    : traverse?.NumberingEvidence ?? "");
            // Create needs at least one catalog traverse in all mode, or a selected traverse
            // otherwise.
            CreateTableButton.IsEnabled = all ? (_projectCatalog?.Traverses.Count ?? 0) > 0 : traverse != null;
            // Regenerating reuses existing views, so it is enabled only when the current filter
            // finds some.
            RegenerateTableButton.IsEnabled = filtered.Count > 0;
        }

        private void GenerateConstructionTables_Click(object sender, RoutedEventArgs e)
            => SendTableRequest(false);

        private void RegenerateConstructionTables_Click(object sender, RoutedEventArgs e)
            => SendTableRequest(true);

        /// <summary>
        /// Builds one GeoSiteRequest for creating or regenerating tables; any exception, including
        /// an empty selection, ends up as the status text.
        /// </summary>
        private void SendTableRequest(bool regenerate)
        {
            try
            {
                var traverse = TableTraverseCombo.SelectedItem as ExistingTraverse;
                // All mode sends every catalog traverse's ElementId; otherwise only the selected
                // traverse's, or none.
                var ids = TableAllCheck.IsChecked == true
                    ? _projectCatalog?.Traverses.Select(t => t.ElementId).ToList() ?? new List<long>()
                    : traverse == null ? new List<long>() : new List<long> { traverse.ElementId };
                if (ids.Count == 0) throw new InvalidOperationException("Actualiza la lista y selecciona un lindero del proyecto.");
                // Unapplied compact-grid edits are committed and applied first, so the request
                // does not miss them.
                if (_compactSource && _compactDirty) { CommitSourceCells(); ApplyCompactSource(false); }
                // Points go out only for a single traverse with no pending edits, and as clones so
                // the request does not share the window's point objects; otherwise the list is
                // empty.
                var points = ids.Count == 1 && !_compactDirty ? Points.Select(p => p.Clone()).ToList() : new List<SurveyPoint>();
                // In all mode the site label is blank; an extra view is only asked for on create,
                // and regenerating every traverse sends view id 0 instead of the combo choice.
                RaiseRequest(new GeoSiteRequest {
                    Type = regenerate ? GeoSiteRequestType.RegenerateConstructionTables : GeoSiteRequestType.GenerateConstructionTables,
                    ExistingLineIds = ids, TableSiteLabel = TableAllCheck.IsChecked == true ? "" : TableSiteText.Text, Points = points,
                    CreateAdditionalTableView = !regenerate && TableAdditionalCheck.IsChecked == true,
                    TableViewId = regenerate && TableAllCheck.IsChecked == true ? 0 :
                        (TableViewCombo.SelectedItem as ConstructionViewOption)?.ViewId ?? 0
                }, regenerate ? "Regenerando en las mismas vistas…" : "Creando vistas independientes por polígono…");
            }
            catch (Exception ex) { SetStatus(ex.Message); }
        }

        /// <summary>
        /// SourceInitialized is the first point at which the window handle exists, so the frame,
        /// the message hook and the size limits are set up here.
        /// </summary>
        private void Caption_SourceInitialized(object sender, EventArgs e)
        {
            NativeWindowFrame.Apply(this);
            (HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle))
                ?.AddHook(CaptionHook);
            LimitCaptionToWorkArea();
        }

        /// <summary>
        /// Caps MaxWidth and MaxHeight to the work area of the monitor nearest the window (flag 2
        /// is MONITOR_DEFAULTTONEAREST).
        /// </summary>
        private void LimitCaptionToWorkArea()
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(hwnd);
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            // Leaves the limits unchanged when there is no composition target or the monitor query
            // fails.
            if (source?.CompositionTarget == null || !GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref info)) return;
            // Turns work-area pixels into WPF units; for example 1920x1040 pixels at 150% scaling
            // gives 1280x693.33.
            var bottomRight = source.CompositionTarget.TransformFromDevice.Transform(new Vector(
                info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top));
            // This limit is in DPI-independent WPF units. It prevents centering from
            // extending the caption beyond the usable desktop and overlapping taskbars.
            MaxWidth = Math.Max(MinWidth, bottomRight.X);
            // Math.Max keeps the maximum from ever falling below the minimum on a small work area.
            MaxHeight = Math.Max(MinHeight, bottomRight.Y);
            GeoSiteLog.Write("WINDOW_WORK_AREA", $"Maximum={MaxWidth:R}x{MaxHeight:R}; " +
                $"transform={source.CompositionTarget.TransformFromDevice}; " +
                $"monitor pixels={info.Work.Right - info.Work.Left}x{info.Work.Bottom - info.Work.Top}");
        }

        // Native maximization otherwise accepts the monitor's full size and extends
        // beyond the taskbar. The tracked minimum also prevents manual resizing
        // below the window's minimum size.
        private IntPtr CaptionHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only WM_GETMINMAXINFO (0x0024) is handled; every other message passes through
            // unhandled.
            if (msg != 0x0024) return IntPtr.Zero;
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref info)) return IntPtr.Zero;
            var limits = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            // Windows reads the maximized position relative to the monitor's origin, so the
            // work-area offset is subtracted from it.
            limits.MaxPosition = new NativePoint { X = info.Work.Left - info.Monitor.Left,
                Y = info.Work.Top - info.Monitor.Top };
            limits.MaxSize = new NativePoint { X = info.Work.Right - info.Work.Left,
                Y = info.Work.Bottom - info.Work.Top };
            // MinWidth and MinHeight are in WPF units, while the structure wants pixels; rounding
            // up keeps the tracked minimum from shrinking below them, e.g. 900 at 1.25 scale gives
            // 1125.
            var transform = HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            limits.MinTrackSize = new NativePoint {
                X = (int)Math.Ceiling(MinWidth * transform.M11),
                Y = (int)Math.Ceiling(MinHeight * transform.M22) };
            // Drag-resizing is capped at the same work-area size as maximizing.
            limits.MaxTrackSize = limits.MaxSize;
            // The edited structure must be copied back into lParam for Windows to see it; handled
            // stops default processing from overwriting it.
            Marshal.StructureToPtr(limits, lParam, false);
            handled = true;
            return IntPtr.Zero;
        }

        /// <summary>
        /// The order matters: the outgoing project's import is saved first, then the key stays
        /// blank while the document and banner reset, then the new project's import is restored.
        /// </summary>
        public void SetProjectContext(string title, bool available, string sourceKey)
        {
            SaveRecentImport();
            // With the key blank, any SaveRecentImport called during the switch returns at once
            // instead of storing mixed state under the old key.
            _recentProjectKey = "";
            SetDocumentContext(title, available);
            ResetOperationResult();
            // An unavailable project keeps the key empty, so RestoreRecentImport returns without
            // loading anything.
            _recentProjectKey = available ? sourceKey : "";
            RestoreRecentImport();
        }

        // Saves the current import under the previous key and then under the new project key.
        public void RekeyRecentImport(string sourceKey)
        {
            // Same key: nothing to move.
            if (sourceKey == _recentProjectKey) return;
            SaveRecentImport();
            _recentProjectKey = sourceKey;
            SaveRecentImport();
        }

        /// <summary>
        /// Stores the dataset list, active dataset id, pending-edit flag and selected index under
        /// _recentProjectKey; failures are only logged.
        /// </summary>
        private void SaveRecentImport()
        {
            // Skips saving during a restore, with no project key, or when the combo is not bound
            // to datasets.
            if (_restoringRecent || string.IsNullOrWhiteSpace(_recentProjectKey) ||
                DatasetCombo.ItemsSource is not IEnumerable<DerroteroDataset> tables) return;
            try
            {
                CommitSourceCells();
                var snapshot = tables.ToList();
                // In compact mode the grid cells are copied into the active dataset as rows of
                // strings, with null cells stored as empty strings.
                if (_activeDataset != null && _compactSource && _sourceCellsTable != null)
                    _activeDataset.EditableArrivalRows = _sourceCellsTable.Rows.Cast<DataRow>()
                        .Select(r => r.ItemArray.Select(v => v?.ToString() ?? "").ToList()).ToList();
                // In the point editor the active dataset gets clones of the current points
                // instead.
                if (_activeDataset != null && !_compactSource)
                    _activeDataset.Points = Points.Select(p => p.Clone()).ToList();
                RecentImportStore.Save(_recentProjectKey, new RecentImportSnapshot(
                    1, _recentSourcePath, snapshot, _activeDataset?.Id ?? "", _compactDirty,
                    DateTimeOffset.Now, DatasetCombo.SelectedIndex));
            }
            catch (Exception ex)
            {
                GeoSiteLog.Write("RECENT_IMPORT_SAVE_WARNING", "No se pudo conservar la lectura local.", ex);
            }
        }

        /// <summary>
        /// Loads the stored import for the current key and reapplies it; a missing record returns
        /// quietly and a read failure is logged while the project stays usable.
        /// </summary>
        private void RestoreRecentImport()
        {
            if (string.IsNullOrWhiteSpace(_recentProjectKey)) return;
            try
            {
                var recent = RecentImportStore.Load(_recentProjectKey);
                if (recent == null) return;
                // Set while LoadImportResult and the combo selection run, so SaveRecentImport does
                // not write the half-restored state; finally clears it even if loading throws.
                _restoringRecent = true;
                try
                {
                    LoadImportResult(new DerroteroImportResult { SourcePath = recent.SourcePath, Datasets = recent.Datasets });
                    // The stored index is used only when it is within the restored datasets.
                    if (recent.SelectedIndex >= 0 && recent.SelectedIndex < recent.Datasets.Count)
                        DatasetCombo.SelectedIndex = recent.SelectedIndex;
                    // The OR keeps any edits already pending and adds the stored flag.
                    _compactDirty |= recent.PendingEdits;
                }
                finally { _restoringRecent = false; }
                SetStatus(UiLanguage.Current.Choose("Última lectura de este proyecto restaurada: ", "Restored this project's last import: ") +
                    System.IO.Path.GetFileName(recent.SourcePath));
                GeoSiteLog.Write("RECENT_IMPORT_RESTORED", $"Tables={recent.Datasets.Count}; selected={recent.SelectedId}");
            }
            catch (Exception ex)
            {
                GeoSiteLog.Write("RECENT_IMPORT_READ_WARNING", "La lectura local no pudo restaurarse; el proyecto sigue disponible.", ex);
            }
        }

        /// <summary>
        /// Shows the point picker only when points are loaded, and otherwise shows a hint and
        /// switches to manual control.
        /// </summary>
        private void RefreshControlPointAvailability()
        {
            if (GeoControlPointCombo == null || EmptyControlPointText == null) return;
            bool available = Points.Count > 0;
            GeoControlPointCombo.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            EmptyControlPointText.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
            EmptyControlPointText.Text = UiLanguage.Current.Choose(
                "Carga un derrotero para elegir su punto.",
                "Load a traverse to select its point.");
            // The picker needs points, an idle window and the traverse-point radio checked.
            GeoControlPointCombo.IsEnabled = available && !_busy && UseDerroteroControlRadio.IsChecked == true;
            UseDerroteroControlRadio.IsEnabled = available && !_busy;
            // With no points the traverse option cannot apply, so the dropdown is closed and
            // manual mode is selected.
            if (!available)
            {
                GeoControlPointCombo.IsDropDownOpen = false;
                if (UseManualControlRadio.IsChecked != true)
                    UseManualControlRadio.IsChecked = true;
            }
        }

        // Completion is shown in a persistent banner rather than only as a
        // transient footer status.
        public void ShowOperationResult(string message)
        {
            // Keeps the untranslated message in _operationResultSource while the banner shows the
            // translated text.
            _operationResultActive = true;
            _operationResultSource = message;
            OperationResultTitle.Text = UiLanguage.Current.Choose("✓ OPERACIÓN COMPLETADA", "✓ OPERATION COMPLETED");
            OperationResultText.Text = UiLanguage.Current.Text(message);
            OperationResultText.ToolTip = OperationResultText.Text;
            OperationResultScroll.ScrollToTop();
            // The brief fade is only run when the system allows client-area animation.
            if (SystemParameters.ClientAreaAnimation)
                OperationResultText.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                    0.75, 1, TimeSpan.FromMilliseconds(120)));
            OperationResultBanner.Visibility = Visibility.Visible;
            // Only the first line goes to the footer status; "Done\nDetails" shows "Done".
            SetStatus(message.Split('\n')[0]);
        }

        /// <summary>
        /// Turns the banner back into a status panel mirroring StatusText rather than hiding it.
        /// </summary>
        private void ResetOperationResult()
        {
            _operationResultActive = false;
            OperationResultBanner.Visibility = Visibility.Visible;
            OperationResultTitle.Text = UiLanguage.Current.Choose("ESTADO", "STATUS");
            OperationResultText.Text = StatusText.Text;
        }

        private void DismissOperationResult_Click(object sender, RoutedEventArgs e)
        {
            ResetOperationResult();
        }

        // The wheel goes first to an inner scroll viewer that can still move in its
        // direction; otherwise the load panel scrolls. Handling the event keeps the
        // parent from scrolling as well.
        private void LoadWheel(object sender, MouseWheelEventArgs e)
        {
            // One wheel notch (Delta 120) moves 42 units, so a Delta of -240 scrolls down by 84.
            const double wheelSingleLine = 42;
            DependencyObject current = e.OriginalSource as DependencyObject;
            ScrollViewer target = null;
            // Walks up from the element under the pointer toward LoadScroll, stopping at the first
            // ScrollViewer that has content to scroll.
            while (current != null && current != LoadScroll)
            {
                if (current is ScrollViewer viewer && viewer.ScrollableHeight > 0)
                {
                    target = viewer;
                    break;
                }
                // VisualTreeHelper.GetParent accepts only Visual elements, so the walk ends at
                // non-visual sources and LoadScroll is used.
                current = current is Visual ? VisualTreeHelper.GetParent(current) : null;
            }

            target ??= LoadScroll;
            double delta = -e.Delta / 120.0 * wheelSingleLine;
            double requestedOffset = Math.Clamp(target.VerticalOffset + delta, 0, target.ScrollableHeight);
            // If the inner viewer is already at its limit in this direction (moves less than 0.1),
            // the outer panel scrolls instead.
            if (Math.Abs(requestedOffset - target.VerticalOffset) < 0.1 && target != LoadScroll)
                target = LoadScroll;
            // The offset is clamped again against the target's own range, because the target may
            // have switched to LoadScroll.
            target.ScrollToVerticalOffset(Math.Clamp(target.VerticalOffset + delta, 0, target.ScrollableHeight));
            e.Handled = true;
        }

        /// <summary>
        /// Styles every generated source column and, for the compact grid, sets headers, widths,
        /// direction combo boxes and review-colored cells by column position.
        /// </summary>
        private void SourceColumnGenerated(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.Column is DataGridTextColumn comparableText)
            {
                // The text editor drops minimum height, padding and border so editing fits inside
                // the row.
                var editor = new Style(typeof(TextBox), (Style)FindResource(typeof(TextBox)));
                editor.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
                editor.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
                editor.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                comparableText.EditingElementStyle = editor;
            }
            // Everything below applies only to the compact grid's nine-column table.
            if (!_compactSource || _sourceCellsTable == null) return;
            // The column's position in _sourceCellsTable picks its header, width and review color.
            int index = _sourceCellsTable.Columns.IndexOf(e.PropertyName);
            string[] spanishHeaders = { "Desde", "Hasta", "Dir.", "Ángulo", "Dir.", "Distancia", "Vértice", "Y · Norte", "X · Este" };
            string[] englishHeaders = { "From", "To", "Dir.", "Angle", "Dir.", "Distance", "Vertex", "Y · Northing", "X · Easting" };
            e.Column.Header = UiLanguage.Current.English ? englishHeaders[index] : spanishHeaders[index];
            // Until arrival coordinates are resolved, columns 7 and 8 get neutral A and B labels
            // instead of northing and easting.
            if (!_arrivalCoordinatesResolved && index >= 7)
                e.Column.Header = UiLanguage.Current.Choose(index == 7 ? "Coordenada A" : "Coordenada B", index == 7 ? "Coordinate A" : "Coordinate B");
            // Widths: coordinates (7 and 8) share the free space, directions (2 and 4) get 48,
            // from and to (0 and 1) 60, angle (3) 135, and the rest 75.
            e.Column.Width = index >= 7 && index <= 8 ? new DataGridLength(1, DataGridLengthUnitType.Star) :
                (index == 2 || index == 4 ? new DataGridLength(48) :
                index <= 1 ? new DataGridLength(60) : index == 3 ? new DataGridLength(135) : new DataGridLength(75));
            if (index >= 7 && index <= 8) e.Column.MinWidth = 120;
            if (index == 2 || index == 4)
            {
                // Direction columns are replaced by a combo box column offering N, S, E and W.
                Binding selectedDirection = new("[" + e.PropertyName + "]") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
                // The combo box takes its foreground from the owning DataGridCell, so it shows the
                // same calculated-value color as other cells.
                var directionControl = new Style(typeof(ComboBox), (Style)FindResource(typeof(ComboBox)));
                directionControl.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 28.0));
                directionControl.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 2, 28, 2)));
                directionControl.Setters.Add(new Setter(Control.ForegroundProperty, new Binding("Foreground")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridCell), 1) }));
                directionControl.Setters.Add(new Setter(Control.BackgroundProperty, FindResource("BlueDark")));
                directionControl.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty,
                    FindResource(typeof(ComboBoxItem))));
                // The indexer binding writes to the row's column on every change, and sorting
                // still uses the underlying column.
                e.Column = new DataGridComboBoxColumn {
                    Header = e.Column.Header, ItemsSource = new[] { "N", "S", "E", "W" },
                    SelectedItemBinding = selectedDirection, Width = 76, MinWidth = 76,
                    SortMemberPath = e.PropertyName, ElementStyle = directionControl, EditingElementStyle = directionControl };
            }

            // Each cell is colored for review and shows calculated values through its
            // foreground and tooltip.
            var cellStyle = new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)));
            cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));
            // The background comes from the cell value and the column index through
            // SourceCellReviewColor.
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty,
                new Binding("[" + e.PropertyName + "]") { Converter = new SourceCellReviewColor(), ConverterParameter = index }));
            // The same helper gives the foreground with false and the tooltip with true.
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, CalculatedCellBinding(e.PropertyName, index, false)));
            cellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, CalculatedCellBinding(e.PropertyName, index, true)));
            e.Column.CellStyle = cellStyle;
        }

        /// <summary>
        /// Re-reads the active dataset's table; it is ignored when there is no dataset or an
        /// operation is running.
        /// </summary>
        private void ReadHeaders_Click(object sender, RoutedEventArgs e)
        {
            if (_activeDataset == null || _busy) return;
            try
            {
                CommitSourceCells();
                // In compact mode the edited grid is applied again and the method stops there.
                if (_compactSource) { ApplyCompactSource(true); return; }
                var reread = DerroteroTableReader.ReadRows(_activeDataset.Label,
                    _activeDataset.SourceCells, "OCR", "Derrotero");
                foreach (var row in reread)
                {
                    // Each re-read row takes the dataset's OCR confirmation flag, and that flag
                    // also marks the row for review.
                    row.RequiresOcrConfirmation = _activeDataset.RequiresOcrConfirmation;
                    row.RequiresReview |= row.RequiresOcrConfirmation;
                }
                // The re-read rows replace the loaded import, keeping the path currently shown in
                // SourceFileText.
                LoadImportResult(new DerroteroImportResult { SourcePath = SourceFileText.Text, Datasets = reread });
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }
    }
}
