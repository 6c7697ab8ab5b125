/*
 * Manages the add-in window's project-specific state and its review grid. Switching projects saves
 * the last import under the old project key, clears the key and restores the snapshot stored under
 * the new one. SaveRecentImport first copies grid edits back into the active dataset.
 * RestoreRecentImport sets _restoringRecent, which stops SaveRecentImport from writing while the
 * snapshot reloads. RenderSourceCells fills _sourceCellsTable in one of three layouts, and
 * SourceColumnGenerated styles each generated column. Other handlers clamp maximized bounds, route
 * mouse-wheel scrolling between nested viewers and show results and control-point choices.
 */
using System.Windows;
using System.Linq;
using System.IO.Compression;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml.Linq;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using FileDialog = Microsoft.Win32.FileDialog;
using TextBox = System.Windows.Controls.TextBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Point = System.Windows.Point;

namespace MelteRio.GeoSite.UI
{
    public partial class GeoSiteWindow : Window
    {
        /// <summary>
        /// Handles WM_GETMINMAXINFO so that a maximized window fills the monitor's work area and
        /// does not cover the taskbar. It also makes the window's minimum size hold in device
        /// pixels. All other messages fall through with handled left false.
        /// </summary>
        private nint CaptionHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WmGetMinMaxInfo = 0x0024;
            if (msg != WmGetMinMaxInfo) return nint.Zero;

            // Flag 2 picks the monitor nearest the window, so a window lying between monitors
            // still gets a monitor handle.
            var monitor = MonitorFromWindow(hwnd, 2);
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            // If the monitor query fails, Windows keeps its default limits.
            if (!GetMonitorInfo(monitor, ref info)) return nint.Zero;
            var minMax = Marshal.PtrToStructure<MinMaxInfo>(lParam);
            // Windows reads the maximized position relative to the monitor's own origin. A monitor
            // whose left edge is at 1920 px, with the work area starting at the same place, gives
            // X = 0.
            minMax.MaxPosition = new NativePoint { X = info.Work.Left - info.Monitor.Left, Y = info.Work.Top - info.Monitor.Top };
            minMax.MaxSize = new NativePoint { X = info.Work.Right - info.Work.Left, Y = info.Work.Bottom - info.Work.Top };
            var dpi = HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            // MinWidth and MinHeight are in device-independent units and are scaled by the DPI
            // transform. MinWidth 900 at a 1.5 scale gives 1350 px. Ceiling keeps the pixel
            // minimum from rounding below the requested size.
            minMax.MinTrackSize = new NativePoint { X = (int)Math.Ceiling(MinWidth * dpi.M11), Y = (int)Math.Ceiling(MinHeight * dpi.M22) };
            minMax.MaxTrackSize = minMax.MaxSize;
            // The edited structure must be copied back into the system's buffer, or none of the
            // changes take effect.
            Marshal.StructureToPtr(minMax, lParam, false);
            handled = true;
            return nint.Zero;
        }

        /// <summary>
        /// The order of steps matters. The current state is saved under the old key first. The key
        /// is then blanked, so SaveRecentImport does nothing while the document context and banner
        /// reset. A new key is set only when the project is available, and a blank key makes
        /// RestoreRecentImport a no-op.
        /// </summary>
        public void SetProjectContext(string title, bool available, string sourceKey)
        {
            SaveRecentImport();
            _recentProjectKey = ""; SetDocumentContext(title, available); ResetOperationResult();
            _recentProjectKey = available ? sourceKey : "";
            RestoreRecentImport();
        }
        /// <summary>
        /// Saves the current state under the old key, then again under the new key, so the same
        /// snapshot ends up under both. The same key is a no-op. A blank old key makes the first
        /// save do nothing.
        /// </summary>
        public void RekeyRecentImport(string sourceKey)
        {
            if (sourceKey == _recentProjectKey) return;
            SaveRecentImport(); _recentProjectKey = sourceKey; SaveRecentImport();
        }
        private void SaveRecentImport()
        {
            // Skips saving while a snapshot is being restored, when there is no project key, or
            // when the combo holds no dataset list.
            if (_restoringRecent || string.IsNullOrWhiteSpace(_recentProjectKey) ||
                DatasetCombo.ItemsSource is not IEnumerable<DerroteroDataset> datasets) return;
            try
            {
                // Pending cell edits are committed first, so the snapshot includes a cell that is
                // still in edit mode.
                CommitSourceCells();
                var all = datasets.ToList();
                // In compact mode the grid is the editing surface. Its rows are stored as string
                // lists, with a null cell saved as "", and RenderSourceCells rebuilds the table
                // from them.
                if (_activeDataset is not null && _compactSource && _sourceCellsTable is not null)
                    _activeDataset.EditableArrivalRows = _sourceCellsTable.Rows.Cast<DataRow>()
                        .Select(r => r.ItemArray.Select(v => v?.ToString() ?? "").ToList()).ToList();
                // In the advanced mode, edits live in Points, and clones of each point are stored
                // on the dataset.
                if (_activeDataset is not null && !_compactSource)
                    _activeDataset.Points = Points.Select(p => p.Clone()).ToList();
                // The snapshot stores format number 1, the source path, every dataset, the active
                // id, the unsaved-edits flag, a timestamp and the selected combo index. A failure
                // is only logged and never interrupts the user.
                RecentImportStore.Save(_recentProjectKey, new RecentImportSnapshot(1, _recentSourcePath, all,
                    _activeDataset?.Id ?? "", _compactDirty, DateTimeOffset.Now, DatasetCombo.SelectedIndex));
            }
            catch (Exception ex) { GeoSiteLog.Write("RECENT_IMPORT_SAVE_WARNING", "No se pudo conservar la lectura local.", ex); }
        }
        private void RestoreRecentImport()
        {
            if (string.IsNullOrWhiteSpace(_recentProjectKey)) return;
            try
            {
                var snapshot = RecentImportStore.Load(_recentProjectKey);
                if (snapshot is null) return;
                _restoringRecent = true;
                try
                {
                    // Only failed curve tables that do not use XY and have no review segments are
                    // re-read from the source path. Their candidates and segments are replaced
                    // only when the re-read yields exactly one dataset that also does not use XY.
                    foreach (var old in snapshot.Datasets.Where(d => d.ContainsCurves && !d.IsValid && !d.GroupedCurveUsesXY && d.ReviewSegments.Count == 0))
                    {
                        var re = GroupedCurveTableReader.Read(snapshot.SourcePath, old.SourceCells, old.SourceKind, old.Label);
                        if (re is { Count: 1 } && !re[0].GroupedCurveUsesXY) { old.ReferenceCandidates = re[0].ReferenceCandidates; old.ReviewSegments = re[0].ReviewSegments; }
                    }
                    LoadImportResult(new DerroteroImportResult { SourcePath = snapshot.SourcePath, Datasets = snapshot.Datasets });
                    // An out-of-range saved index is ignored, leaving whatever selection
                    // LoadImportResult made.
                    if (snapshot.SelectedIndex >= 0 && snapshot.SelectedIndex < snapshot.Datasets.Count) DatasetCombo.SelectedIndex = snapshot.SelectedIndex;
                    // The OR keeps edits already marked pending and adds any pending flag carried
                    // in the snapshot.
                    _compactDirty |= snapshot.PendingEdits;
                }
                finally { _restoringRecent = false; }
                SetStatus(UiLanguage.Current.Choose("Última lectura de este proyecto restaurada: ", "Restored this project's last import: ") + Path.GetFileName(snapshot.SourcePath));
                GeoSiteLog.Write("RECENT_IMPORT_RESTORED", $"Tables={snapshot.Datasets.Count}; selected={snapshot.SelectedId}", null);
            }
            catch (Exception ex)
            {
                // Any failure to read or apply the snapshot is logged, and the project opens
                // without it.
                GeoSiteLog.Write("RECENT_IMPORT_READ_WARNING", "La lectura local no pudo restaurarse; el proyecto sigue disponible.", ex);
            }
        }
        private void RefreshControlPointAvailability()
        {
            // Returns early while the named controls are still null.
            if (GeoControlPointCombo is null || EmptyControlPointText is null) return;
            var available = GeoControlPointCombo.Items.Count > 0;
            GeoControlPointCombo.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            // A dataset counts as failed when it contains curves and did not validate.
            bool failed = _activeDataset?.ContainsCurves == true && !_activeDataset.IsValid; var l = UiLanguage.Current;
            // Three messages are possible. A failed traverse that still has points asks the user
            // to verify the chosen point. A failed one with no points suggests reloading or
            // entering a coordinate. Otherwise the user is told to load a traverse.
            EmptyControlPointText.Text = failed
                ? (available ? l.Choose("Verifica el punto elegido con la fuente. El lindero aún tiene errores.", "Check the selected point against the source. The traverse still has errors.") : l.Choose("No hay puntos de control disponibles. Vuelve a cargar la fuente en Curvas o introduce una coordenada verificada.", "No control points available. Reload the source in Curves or enter a verified coordinate."))
                : l.Choose("Carga un derrotero para elegir su punto.", "Load a traverse to select its point.");
            // The hint stays visible as a warning even when points exist, if the traverse failed.
            EmptyControlPointText.Visibility = available && !failed ? Visibility.Collapsed : Visibility.Visible;
            // The point picker is enabled only when points exist, no operation is running and the
            // traverse option is selected.
            GeoControlPointCombo.IsEnabled = available && !_busy && UseDerroteroControlRadio.IsChecked == true;
            UseDerroteroControlRadio.IsEnabled = available && !_busy;
            // With no points, an open dropdown is closed and the manual option is forced on, so
            // the traverse option never stays selected while disabled.
            if (!available)
            {
                GeoControlPointCombo.IsDropDownOpen = false;
                if (UseManualControlRadio.IsChecked != true) UseManualControlRadio.IsChecked = true;
            }
        }
        public void ShowOperationResult(string message)
        {
            // The raw message is kept in _operationResultSource, while the banner shows its text
            // through UiLanguage.Current.Text.
            _operationResultActive = true; _operationResultSource = message;
            OperationResultTitle.Text = UiLanguage.Current.Choose("✓ OPERACIÓN COMPLETADA", "✓ OPERATION COMPLETED");
            OperationResultText.Text = UiLanguage.Current.Text(message);
            OperationResultText.ToolTip = OperationResultText.Text; OperationResultScroll.ScrollToTop();
            // The fade is played only when the system has client-area animation enabled.
            if (SystemParameters.ClientAreaAnimation)
                OperationResultText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.75, 1, TimeSpan.FromMilliseconds(120)));
            OperationResultBanner.Visibility = Visibility.Visible;
            // The status bar gets only the first line. "Done\n3 points" shows "Done".
            SetStatus(message.Split('\n')[0]);
        }
        private void ResetOperationResult()
        {
            // The banner stays visible but switches back to the STATUS title and mirrors the
            // current status text.
            _operationResultActive = false; OperationResultBanner.Visibility = Visibility.Visible;
            OperationResultTitle.Text = UiLanguage.Current.Choose("ESTADO", "STATUS"); OperationResultText.Text = StatusText.Text;
        }
        private void DismissOperationResult_Click(object sender, RoutedEventArgs e) => ResetOperationResult();
        private void LoadWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            DependencyObject? source = e.OriginalSource as DependencyObject;
            ScrollViewer? inner = null;
            // Walks up from the element under the mouse toward LoadScroll and stops at the first
            // inner ScrollViewer that can scroll. A non-Visual element, such as a text run, ends
            // the walk.
            while (source is not null && source != LoadScroll)
            {
                if (source is ScrollViewer viewer && viewer.ScrollableHeight > 0) { inner = viewer; break; }
                source = source is Visual ? VisualTreeHelper.GetParent(source) : null;
            }
            var target = inner ?? LoadScroll;
            // One wheel notch is 120 delta units, which moves 42 units. Rolling down gives a
            // negative delta and therefore a larger offset.
            var amount = -e.Delta / 120.0 * 42;
            // If the inner viewer would move less than 0.1 because it is already at its top or
            // bottom, the scroll passes to the outer LoadScroll.
            if (Math.Abs(Math.Clamp(target.VerticalOffset + amount, 0, target.ScrollableHeight) - target.VerticalOffset) < 0.1 && !ReferenceEquals(target, LoadScroll)) target = LoadScroll;
            target.ScrollToVerticalOffset(Math.Clamp(target.VerticalOffset + amount, 0, target.ScrollableHeight));
            // Marking the event handled stops the default scrolling from moving the view a second
            // time.
            e.Handled = true;
        }
        private void SourceColumnGenerated(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Every text column gets a flat edit box, with no padding, border or minimum height,
            // so editing does not enlarge the row.
            if (e.Column is DataGridTextColumn boundColumn)
            {
                var editStyle = new Style(typeof(TextBox), (Style)FindResource(typeof(TextBox)));
                editStyle.Setters.Add(new Setter(MinHeightProperty, 0.0));
                editStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
                editStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                boundColumn.EditingElementStyle = editStyle;
            }
            // The remaining styling applies only to the nine-column compact table.
            if (!_compactSource || _sourceCellsTable is null) return;
            var column = _sourceCellsTable.Columns.IndexOf(e.PropertyName);
            // The header arrays follow the column order of the compact table. Columns 2 and 4 are
            // direction columns, and columns 7 and 8 are coordinates.
            string[] es = { "Desde", "Hasta", "Dir.", "Ángulo", "Dir.", "Distancia", "Vértice", "Y · Norte", "X · Este" };
            string[] en = { "From", "To", "Dir.", "Angle", "Dir.", "Distance", "Vertex", "Y · Northing", "X · Easting" };
            e.Column.Header = UiLanguage.Current.English ? en[column] : es[column];
            // Until the coordinate order is known, columns 7 and 8 get neutral A/B headers instead
            // of north and east labels.
            if (!_arrivalCoordinatesResolved && column >= 7)
                e.Column.Header = UiLanguage.Current.Choose(column == 7 ? "Coordenada A" : "Coordenada B", column == 7 ? "Coordinate A" : "Coordinate B");
            // The coordinate columns share the leftover width through star sizing, with a 120
            // minimum. Direction columns get 48, from/to 60, angle 135 and the rest 75.
            e.Column.Width = column is 7 or 8 ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : column is 2 or 4 ? new DataGridLength(48)
                : column is 0 or 1 ? new DataGridLength(60)
                : column == 3 ? new DataGridLength(135)
                : new DataGridLength(75);
            if (column is 7 or 8) e.Column.MinWidth = 120;
            if (column is 2 or 4)
            {
                // The indexer path binds to the DataRowView column. PropertyChanged writes a
                // direction to the row as soon as it is picked, rather than when the cell is left.
                var selectedBinding = new Binding($"[{e.PropertyName}]") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
                var quadrantStyle = new Style(typeof(ComboBox), (Style)FindResource(typeof(ComboBox)));
                quadrantStyle.Setters.Add(new Setter(MinHeightProperty, 28.0));
                quadrantStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 2, 28, 2)));
                // The combo's text color is bound to its containing cell, so the review coloring
                // set on the cell also reaches the picker.
                quadrantStyle.Setters.Add(new Setter(Control.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridCell), 1) }));
                quadrantStyle.Setters.Add(new Setter(Control.BackgroundProperty, FindResource("BlueDark")));
                quadrantStyle.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, FindResource(typeof(ComboBoxItem))));
                e.Column = new DataGridComboBoxColumn
                {
                    Header = e.Column.Header,
                    ItemsSource = new[] { "N", "S", "E", "W" },
                    SelectedItemBinding = selectedBinding,
                    Width = 76,
                    MinWidth = 76,
                    SortMemberPath = e.PropertyName,
                    ElementStyle = quadrantStyle,
                    EditingElementStyle = quadrantStyle
                };
            }
            var cellStyle = new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)));
            cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));
            // Background, foreground and tooltip are computed per cell. The column index is passed
            // along because the review rules differ by column.
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, new Binding($"[{e.PropertyName}]") { Converter = new SourceCellReviewColor(), ConverterParameter = column }));
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, CalculatedCellBinding(e.PropertyName, column, false)));
            cellStyle.Setters.Add(new Setter(ToolTipProperty, CalculatedCellBinding(e.PropertyName, column, true)));
            e.Column.CellStyle = cellStyle;
        }
        private void ReadHeaders_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while no dataset is active or an operation is running.
            if (_activeDataset is null || _busy) return;
            try
            {
                CommitSourceCells();
                // Compact tables are re-applied from the grid. Other tables are re-parsed from the
                // dataset's raw source cells.
                if (_compactSource) { ApplyCompactSource(true); return; }
                var rows = DerroteroTableReader.ReadRows(_activeDataset.Label, _activeDataset.SourceCells, "OCR", "Derrotero");
                foreach (var row in rows)
                {
                    // Each re-read table inherits the OCR-confirmation requirement and is flagged
                    // for review when confirmation is needed.
                    row.RequiresOcrConfirmation = _activeDataset.RequiresOcrConfirmation;
                    row.RequiresReview |= row.RequiresOcrConfirmation;
                }
                LoadImportResult(new DerroteroImportResult { SourcePath = SourceFileText.Text, Datasets = rows });
            }
            catch (Exception ex) { SetStatus(ex.Message); }
        }
        private void RenderSourceCells(DerroteroDataset dataset)
        {
            PointPrefixPanel.Visibility = Visibility.Collapsed; PointPrefixText.Clear();
            // Saved editable rows take priority over re-deriving the table. They are marked dirty
            // when the dataset is invalid, and their coordinate order counts as resolved.
            if (dataset.EditableArrivalRows.Count > 0)
            {
                _compactSource = true; _compactDirty = !dataset.IsValid; _arrivalCoordinatesResolved = true;
                ArrivalGroupHeader.Visibility = Visibility.Visible; AdvancedMappingControls.Visibility = MappingIntro.Visibility = PointsGrid.Visibility = CoordinateOrderPanel.Visibility = CompactCoordinateOrder.Visibility = Visibility.Collapsed;
                MappingHeader.Text = UiLanguage.Current.Choose("Tabla de datos", "Data table"); _sourceCellsTable = ArrivalSurveyTable.Empty();
                foreach (var r in dataset.EditableArrivalRows) _sourceCellsTable.Rows.Add(r.Cast<object>().ToArray());
                ShowArrivalTable();
                // Calculated-cell reasons are keyed by DataRow and column. Entries outside the
                // table's rows or its nine columns are skipped.
                foreach (var c in dataset.CalculatedCells.Where(c => c.Row >= 0 && c.Row < _sourceCellsTable.Rows.Count && c.Column is >= 0 and < 9))
                    _calculatedCells[(_sourceCellsTable.Rows[c.Row], c.Column)] = c.Reason;
                // The grid is refreshed so the cell converters pick up the reasons. The return
                // runs whether or not a refresh happened.
                if (dataset.CalculatedCells.Count > 0) SourceRowsGrid.Items.Refresh(); return;
            }
            var compact = CompactSurveyReview.Build(dataset);
            // A valid traverse with at least one outgoing arc uses the arrival table directly,
            // built from its points.
            var arrivalTable = dataset.IsValid && dataset.Points.Any(p => p.OutgoingArc is not null);
            _compactSource = compact is not null || arrivalTable;
            ArrivalGroupHeader.Visibility = _compactSource ? Visibility.Visible : Visibility.Collapsed;
            _compactDirty = _compactSource && !dataset.IsValid;
            AdvancedMappingControls.Visibility = _compactSource ? Visibility.Collapsed : Visibility.Visible;
            CompactCoordinateOrder.Visibility = Visibility.Collapsed; CoordinateOrderPanel.Visibility = Visibility.Collapsed;
            MappingIntro.Visibility = _compactSource ? Visibility.Collapsed : Visibility.Visible;
            MappingHeader.Text = UiLanguage.Current.Choose(_compactSource ? "Revisar tabla detectada" : "Interpretación avanzada", _compactSource ? "Review detected table" : "Advanced interpretation");
            PointsGrid.Visibility = _compactSource ? Visibility.Collapsed : Visibility.Visible;
            if (compact is not null || arrivalTable)
            {
                // The arrival table always treats the first coordinate as north. For a compact
                // table, FirstIsNorth returning null means the order is unknown, so the order
                // picker is shown, starting at its first option.
                var first = arrivalTable ? true : CompactSurveyReview.FirstIsNorth(dataset, compact);
                _arrivalCoordinatesResolved = first is not null;
                if (first is null)
                {
                    CoordinateOrderPanel.Visibility = CompactCoordinateOrder.Visibility = Visibility.Visible;
                    CompactCoordinateOrder.SelectedIndex = 0;
                }
                if (compact is not null)
                foreach (DataRow dataRow in compact.Rows)
                {
                    // Point numbers in column 0 are replaced by display ids. A "from–to" segment
                    // in column 3 maps each end, keeping the number when no point matches. If
                    // point 3 shows as "A" and point 4 does not exist, the segment becomes "A–4".
                    if (int.TryParse(dataRow[0].ToString(), out var number) && dataset.Points.FirstOrDefault(p => p.Number == number) is { } p)
                    {
                        dataRow[0] = p.DisplayId;
                        if (SurveyTextSyntax.TrySegment(dataRow[3].ToString(), out var from, out var to))
                            dataRow[3] = (dataset.Points.FirstOrDefault(x => x.Number == from)?.DisplayId ?? from.ToString()) + "–" +
                                (dataset.Points.FirstOrDefault(x => x.Number == to)?.DisplayId ?? to.ToString());
                    }
                }
                _sourceCellsTable = arrivalTable ? ArrivalSurveyTable.FromPoints(dataset.Points) : ArrivalSurveyTable.FromLegacy(compact!, first); ShowArrivalTable();
                foreach (var c in dataset.CalculatedCells.Where(c => c.Row >= 0 && c.Row < _sourceCellsTable.Rows.Count && c.Column is >= 0 and < 9))
                    _calculatedCells[(_sourceCellsTable.Rows[c.Row], c.Column)] = c.Reason;
                if (dataset.CalculatedCells.Count > 0) SourceRowsGrid.Items.Refresh();
                return;
            }

            _sourceCellsTable = new DataTable();
            // In raw mode the table is as wide as the longest source row, C1 to Cn. Rows of 3 and
            // 5 cells give 5 columns, and the shorter row is padded with two "". An empty source
            // gives no columns.
            var columns = dataset.SourceCells.Count == 0 ? 0 : dataset.SourceCells.Max(row => row.Count);
            for (var column = 0; column < columns; column++) _sourceCellsTable.Columns.Add($"C{column + 1}", typeof(string));
            foreach (var cells in dataset.SourceCells) _sourceCellsTable.Rows.Add(Enumerable.Range(0, columns).Select(i => i < cells.Count ? cells[i] : "").ToArray());
            SourceRowsGrid.ItemsSource = _sourceCellsTable.DefaultView;
        }
    }
}
