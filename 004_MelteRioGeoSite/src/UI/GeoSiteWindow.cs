/*
 * Implements the window's behaviour for the boundary survey table, licence status, north compass
 * and polygon plan views. A manual draft is a table whose last row is a closure row. Adding,
 * removing and renaming vertices all keep that closure row last, and each edit sets
 * `_compactDirty`. `RemovePoint_Click` and `ApplyPointPrefix_Click` also clear
 * `_ocrReviewConfirmed`. Licence status comes from a shared client, refreshed on a timer and on
 * its `Changed` event; `_licenseLifetime` stops both once the window closes. Plan and north
 * actions do not touch Revit here: they build a `GeoSiteRequest` and pass it to `RaiseRequest`
 * with a status text.
 */
using System.Linq;

namespace MelteRio.GeoSite.UI
{
    public partial class GeoSiteWindow
    {
        /// <summary>
        /// Returns 1 straight away for every unit except Custom, with no dialog. For Custom it
        /// shows a modal notice with an extra text box. It returns the last parsed factor when the
        /// dialog result is true, and null when the dialog is cancelled or closed.
        /// </summary>
        private double? AskImportFactor(MelteRio.GeoSite.Services.ImportLengthUnit unit)
        {
            if (unit != MelteRio.GeoSite.Services.ImportLengthUnit.Custom) return 1;
            var language = MelteRio.GeoSite.Localization.UiLanguage.Current;
            var notice = new MelteRio.GeoSite.Branding.GeoSiteNotice(
                language.Choose("Factor de importación", "Import factor"),
                language.Choose("Indica cuántos metros equivale una unidad del archivo.", "Enter the number of meters per source unit."));
            notice.Height = 300;
            // The text box starts at "1", and this is set before the `TextChanged` handler is
            // attached. So the first `TextChanged` event only comes from a later edit.
            var input = new System.Windows.Controls.TextBox { Text = "1", Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            ((System.Windows.Controls.StackPanel)((System.Windows.Controls.ScrollViewer)notice.Body.Children[0]).Content).Children.Add(input);
            // The second child of `Actions` is taken as the confirming button.
            var apply = (System.Windows.Controls.Button)notice.Actions.Children[1];
            double factor = 1;
            // `factor` is written on every edit through the closure. Typing "0.3048" enables the
            // button with factor 0.3048; typing "0", "-1" or "abc" disables it.
            input.TextChanged += (_, _) =>
            {
                apply.IsEnabled = TryParseNumber(input.Text, out factor) && factor > 0;
            };
            notice.SetOwner(this);
            // Focusing and selecting on `Loaded` lets the user type straight over the default "1".
            notice.Loaded += (_, _) =>
            {
                input.Focus();
                input.SelectAll();
            };
            return notice.ShowDialog() == true ? factor : (double?)null;
        }
        /// <summary>
        /// Call this once per window. On close, the lifetime token is cancelled before the clock
        /// stops and the handler is removed, so a renewal already in flight can see the
        /// cancellation and skip its refresh. A first summary is drawn at once and a renewal is
        /// started without waiting for it.
        /// </summary>
        private void InitializeLicenseUpdates()
        {
            MelteRio.GeoSite.Licensing.NativeLicenseClient.Shared.Changed += LicenseChanged;
            _licenseClock.Tick += async (_, _) => await UpdateLicenseAsync();
            _licenseClock.Start();
            Closed += (_, _) =>
            {
                _licenseLifetime.Cancel();
                _licenseClock.Stop();
                MelteRio.GeoSite.Licensing.NativeLicenseClient.Shared.Changed -= LicenseChanged;
            };
            RefreshLicenseSummary();
            // Discarding the task is possible because `UpdateLicenseAsync` catches every exception
            // except `OutOfMemoryException`.
            _ = UpdateLicenseAsync();
        }
        /// <summary>
        /// Updates the client's clock, then renews under the window's lifetime token. Any failure
        /// is logged only by its exception type name; this includes cancellation after close. The
        /// button is redrawn only while the window is still open.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateLicenseAsync()
        {
            try
            {
                MelteRio.GeoSite.Licensing.NativeLicenseClient.Shared.TouchClock();
                await MelteRio.GeoSite.Licensing.NativeLicenseClient.Shared.RenewAsync(cancellationToken: _licenseLifetime.Token);
            }
            catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
            {
                MelteRio.GeoSite.Services.GeoSiteLog.Write("LICENSE_REFRESH_WARNING", exception.GetType().Name);
            }
            if (!_licenseLifetime.IsCancellationRequested) RefreshLicenseSummary();
        }
        /// <summary>
        /// `Changed` may be raised off the UI thread, so the refresh is queued on this window's
        /// `Dispatcher`. Nothing is queued after close.
        /// </summary>
        private void LicenseChanged(object? sender, System.EventArgs e)
        {
            if (!_licenseLifetime.IsCancellationRequested)
                Dispatcher.BeginInvoke(RefreshLicenseSummary);
        }
        /// <summary>
        /// Returns early while `LicenseButton` is still null, before the XAML controls exist. The
        /// status message is chosen by comparing the new state with `_previousLicenseState`.
        /// </summary>
        private void RefreshLicenseSummary()
        {
            if (LicenseButton == null) return;
            var snapshot = MelteRio.GeoSite.Licensing.LicenseConnection.Snapshot;
            var en = MelteRio.GeoSite.Localization.UiLanguage.Current.English;
            // Only a change away from ACTIVE posts a message. For example, ACTIVE to
            // LICENSE_REVOKED gives the revoked text. On the first call `_previousLicenseState`
            // has no earlier ACTIVE value, so no message appears even if the licence is inactive.
            if (_previousLicenseState == "ACTIVE" && snapshot.State != "ACTIVE")
            {
                SetStatus(
                    snapshot.State is "ACCOUNT_SUSPENDED" or "ACCOUNT_CLOSED"
                        ? MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Tu cuenta está suspendida o dada de baja. Contacta con FENDELOR para revisar el acceso. El proyecto se conserva.", "Your account is suspended or closed. Contact FENDELOR to review access. Your project is preserved.")
                        : snapshot.State == "LICENSE_REVOKED"
                            ? MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Tu licencia ha sido revocada por la administración. Tu proyecto se conserva. Contacta con soporte o activa otra clave válida.", "Your license has been revoked by administration. Your project is preserved. Contact support or activate another valid key.")
                            : MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("La licencia dejó de estar vigente. Las operaciones de modificación de GeoSite están bloqueadas; tu proyecto se conserva.", "The license is no longer valid. GeoSite editing operations are blocked; your project is preserved."));
                ResetOperationResult();
            }
            // The access gate opens only for a loaded, visible window that has no gate already
            // open. The flag passed to `ShowAccess` is true exactly when the state is EXPIRED.
            if (IsLoaded && IsVisible && !AccessGateIsOpen && RequiresAccess) ShowAccess(snapshot.State == "EXPIRED");
            // The state is stored after the comparison above, so the message appears once for each
            // drop from ACTIVE, not on every refresh.
            _previousLicenseState = snapshot.State;
            LicenseButton.Content = (en ? "LICENSE · " : "LICENCIA · ")
                + GeoSiteLicenseWindow.StateText(snapshot, en).ToUpperInvariant();
            // The button turns green only for ACTIVE; every other state uses the `TextMain`
            // resource brush.
            LicenseButton.Foreground = snapshot.State == "ACTIVE"
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(105, 225, 153))
                : (System.Windows.Media.Brush)FindResource("TextMain");
            LicenseButton.ToolTip = (en ? "Time remaining: " : "Vigencia restante: ")
                + (snapshot.Plan == "Permanent" ? (en ? "Permanent" : "Permanente") : GeoSiteLicenseWindow.Remaining(snapshot.EntitlementExpiresAtUtc, en));
        }
        /// <summary>
        /// Clicks are ignored while busy. An exception from `BeginManual` is shown as status text,
        /// not raised.
        /// </summary>
        private void ManualDraft_Click(object sender, System.Windows.RoutedEventArgs e) { if (!_busy) {
            try { BeginManual(); SetStatus(MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Entrada manual: primera fila con coordenadas; añade vértices y confirma la tabla.", "Manual entry: enter the initial coordinates, add vertices and confirm the table.")); }
            catch (System.Exception ex) { SetStatus(ex.Message); } } }
        /// <summary>
        /// Replaces the current source with a two-row manual table. Existing points, the dataset
        /// combo and the printed area reference are cleared. The new dataset is flagged as needing
        /// review, and review confirmation is reset.
        /// </summary>
        private void BeginManual()
        {
            // The source context revision is increased before anything else in the source is
            // replaced.
            _sourceContextRevision++;
            GeoControlPointCombo.ItemsSource = Points;
            Points.Clear(); _activeDataset = new() { Label = "Manual", RequiresReview = true };
            _sourceCellsTable = MelteRio.GeoSite.Services.ArrivalSurveyTable.Empty();
            // Row 0 is the first vertex. Its only filled cell is label "1" in column 6, the column
            // that `AddPoint_Click` reads labels from.
            _sourceCellsTable.Rows.Add("", "", "", "", "", "", "1", "", "");
            // The last row is the closure row. It also has label "1", matching the status text
            // below, which says the final row repeats the closure.
            _sourceCellsTable.Rows.Add("1", "1", "", "", "", "", "1", "", "");
            _arrivalCoordinatesResolved = true; _compactDirty = true; _ocrReviewConfirmed = false; _reviewRequired = true;
            DatasetCombo.ItemsSource = null; _printedAreaReference = null;
            CoordinateOrderPanel.Visibility = CompactCoordinateOrder.Visibility = System.Windows.Visibility.Collapsed;
            SourceFileText.Text = MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Derrotero manual", "Manual survey");
            SourceStatusText.Text = MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Y = Norte · X = Este. La fila final repite el cierre.", "Y = Northing · X = Easting. The final row repeats the closure.");
            ShowArrivalTable(); UpdateMetrics(false); SetBusy(false);
        }
        private void AddPoint_Click(object sender, System.Windows.RoutedEventArgs e) { if (!_busy) {
            try
            {
                // Without a compact source table, adding a point first starts a fresh manual
                // draft, then adds to it.
                if (!_compactSource || _sourceCellsTable == null) BeginManual();
                // `CommitSourceCells` pushes pending grid edits into the table first, so labels
                // being typed are counted as used. Labels are compared without regard to case.
                CommitSourceCells(); var t = _sourceCellsTable!; var n = 1; var used = t.Rows.Cast<System.Data.DataRow>().Select(r => MelteRio.GeoSite.Services.ArrivalSurveyTable.Label(r[6].ToString())!).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                // The prefix is row 0's label with its trailing digits removed. "P1" gives "P",
                // "1" gives "", and a label with no trailing digits also gives "". The lowest
                // unused number then follows. For example, with labels P1, P2, P1 the loop skips 1
                // and 2 and yields "P3".
                var match = System.Text.RegularExpressions.Regex.Match(t.Rows[0][6].ToString()!, "^(.*?)[0-9]+$"); var prefix = match.Success ? match.Groups[1].Value : "";
                while (used.Contains(prefix + n)) n++;
                // Inserting at `Count - 1` puts the new vertex just before the closure row, so the
                // closure row stays last.
                var row = t.NewRow(); row.ItemArray = ["", "", "", "", "", "", prefix + n, "", ""]; t.Rows.InsertAt(row, t.Rows.Count - 1);
                // Columns 2 to 5 of the closure row are blanked. `RemovePoint_Click` blanks the
                // same range on the row after a removed one.
                for (var c = 2; c <= 5; c++) t.Rows[t.Rows.Count - 1][c] = "";
                ResetArrivalSides();
                // The vertex count excludes the closure row, so a table of 4 rows reports 3
                // vertices.
                _activeDataset!.DetectedVertexCount = t.Rows.Count - 1;
                RefreshDatasetReview();
                SourceRowsGrid.SelectedItem = t.DefaultView[t.Rows.Count - 2];
                SourceRowsGrid.ScrollIntoView(SourceRowsGrid.SelectedItem);
                // The grid grows by 36 per row plus 40, kept between 140 and 380. For example, 2
                // rows give 112, raised to 140; 4 rows give 184; 10 rows give 400, capped at 380.
                SourceRowsGrid.Height = System.Math.Clamp(t.Rows.Count * 36 + 40, 140, 380);
                _compactDirty = true;
                SetBusy(false);
            }
            catch (System.Exception ex) { SetStatus(ex.Message); }
        } }
        /// <summary>
        /// Needs a compact source table and a selected row. The closure row cannot be removed. A
        /// table of two rows, one vertex plus closure, is left unchanged with no message.
        /// </summary>
        private void RemovePoint_Click(object sender, System.Windows.RoutedEventArgs e) { if (!_busy) {
            try
            {
                if (!(_compactSource && _sourceCellsTable != null && SourceRowsGrid.SelectedItem is System.Data.DataRowView selected))
                {
                    SetStatus(MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Selecciona la fila que deseas quitar.", "Select the row to remove.")); return;
                }
                var table = _sourceCellsTable;
                var index = table.Rows.IndexOf(selected.Row);
                if (index == table.Rows.Count - 1)
                {
                    SetStatus(MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("La última fila es el cierre. Selecciona un vértice para quitarlo.", "The last row is closure. Select a vertex to remove it.")); return;
                }
                if (table.Rows.Count <= 2) return;
                // The pending grid edit is cancelled before the row is deleted, so the grid does
                // not try to commit into a removed row.
                SourceRowsGrid.CancelEdit(); table.Rows.RemoveAt(index);
                ResetArrivalSides();
                // After removal, `index` points at the row that moved up into the gap. Its columns
                // 2 to 5 are blanked, as `AddPoint_Click` does for the closure row.
                if (index < table.Rows.Count)
                    for (var column = 2; column <= 5; column++) table.Rows[index][column] = "";
                _compactDirty = true; _ocrReviewConfirmed = false;
                // As in `AddPoint_Click`, the closure row is left out of the vertex count.
                _activeDataset!.DetectedVertexCount = table.Rows.Count - 1;
                RefreshDatasetReview();
                SetBusy(false);
            }
            catch (System.Exception ex) { SetStatus(ex.Message); }
        } }
        /// <summary>
        /// Stores the snapshot and fills in the compass text. Without a plan compass, the angles
        /// show a dash and the canvas is hidden. The angle between norths is shown in either case.
        /// </summary>
        private void UpdateCompass(MelteRio.GeoSite.Models.ProjectStateSnapshot snapshot)
        {
            _compassSnapshot = snapshot;
            var en = MelteRio.GeoSite.Localization.UiLanguage.Current.English;
            var view = snapshot.ViewNorthOrientation switch
            {
                "ProjectNorth" => en ? "PROJECT NORTH" : "NORTE DE PROYECTO",
                "TrueNorth" => en ? "TRUE NORTH" : "NORTE REAL",
                _ => en ? "OPEN A PLAN VIEW" : "ABRE UNA VISTA DE PLANTA"
            };
            CompassViewText.Text = (en ? "VIEW · " : "VISTA · ") + view;
            CompassViewText.ToolTip = snapshot.ActiveViewName;
            // F4 uses the current culture here, so 12.5 shows as "12.5000°", or with a comma in
            // cultures that use one. `RefreshNorthInputs` formats with the invariant culture
            // instead.
            ProjectNorthAngleText.Text = snapshot.HasPlanCompass ? $"{snapshot.ProjectNorthViewDegrees:F4}°" : "—";
            TrueNorthAngleText.Text = snapshot.HasPlanCompass ? $"{snapshot.TrueNorthViewDegrees:F4}°" : "—";
            NorthRelationshipText.Text = (MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Ángulo entre nortes: ", "Angle between norths: ")) + $"{snapshot.TrueNorthAngleDegrees:F4}°";
            CompassCanvas.Visibility = snapshot.HasPlanCompass ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The tuple includes the language code. The compass is redrawn only when an angle, the
            // compass flag or the language changes, not on every snapshot.
            var state = (snapshot.TrueNorthViewDegrees, snapshot.ProjectNorthViewDegrees, snapshot.HasPlanCompass, MelteRio.GeoSite.Localization.UiLanguage.Current.Code);
            if (_drawnCompass != state) { _drawnCompass = state; DrawCompass(snapshot.TrueNorthViewDegrees, snapshot.ProjectNorthViewDegrees); }
        }
        /// <summary>
        /// `??=` keeps the first saved state if this is called twice before a restore, so a second
        /// hide does not replace the saved state.
        /// </summary>
        public void MinimizeForRevit() { _beforeRevitSelection ??= WindowState; Hide(); }
        /// <summary>
        /// Does nothing unless `MinimizeForRevit` saved a state. It clears that state before
        /// showing, so a second call is a no-op.
        /// </summary>
        public void RestoreAfterRevit() { if (_beforeRevitSelection is not { } state) return; _beforeRevitSelection = null; WindowState = state; Show(); Activate(); }
        public void RefreshNorthInputs(MelteRio.GeoSite.Models.ProjectStateSnapshot snapshot)
        {
            TrueNorthInputText.Text = snapshot.TrueNorthAngleDegrees.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Asks the host to capture a project north reference with `ProjectNorthHorizontal` off.
        /// The prompt tells the user to pick the reference in Revit.
        /// </summary>
        private void CaptureProjectReference_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RaiseRequest(new MelteRio.GeoSite.Models.GeoSiteRequest
            {
                Type = MelteRio.GeoSite.Models.GeoSiteRequestType.CaptureProjectNorthReference,
                ProjectNorthHorizontal = false
            }, MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Selecciona una línea o plano en Revit para alinear el norte de proyecto…", "Select a line, edge, wall or reference plane in Revit…"));
        }
        /// <summary>
        /// Copies a preset's string `Tag` into that row's traverse `ViewScale`. Setting
        /// `SelectedIndex` to 0 raises this handler again; that pass changes the scale only if item
        /// 0 has a string `Tag`.
        /// </summary>
        private void PlanScalePreset_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.ComboBox combo &&
                combo.DataContext is MelteRio.GeoSite.Models.ExistingTraverse traverse &&
                combo.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
                item.Tag is string scale)
            {
                traverse.ViewScale = scale;
                combo.SelectedIndex = 0;
            }
        }
        private void RefreshPolygonFilters_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RaiseRequest(new MelteRio.GeoSite.Models.GeoSiteRequest
            {
                Type = MelteRio.GeoSite.Models.GeoSiteRequestType.RefreshPolygonViewFilters
            }, "Actualizando filtros de vistas FENDELOR…");
        }
        /// <summary>
        /// The selection and the typed per-polygon scales are read from the old items by
        /// `ElementId` before `ItemsSource` is replaced, because the catalog brings new objects.
        /// `ToDictionary` throws if two current items share an `ElementId`.
        /// </summary>
        private void UpdatePlanCatalog(MelteRio.GeoSite.Models.ProjectCatalog catalog)
        {
            var previous = PlanTraverseList.SelectedItems.Cast<MelteRio.GeoSite.Models.ExistingTraverse>()
                .Select(p => p.ElementId).ToHashSet();
            var scales = PlanTraverseList.Items.Cast<MelteRio.GeoSite.Models.ExistingTraverse>()
                .ToDictionary(p => p.ElementId, p => p.ViewScale);
            foreach (var traverse in catalog.Traverses)
                if (scales.TryGetValue(traverse.ElementId, out var scale))
                    traverse.ViewScale = scale;
            PlanTraverseList.ItemsSource = catalog.Traverses;
            foreach (var traverse in catalog.Traverses.Where(p => previous.Contains(p.ElementId)))
                PlanTraverseList.SelectedItems.Add(traverse);
            // If none of the earlier selections is still present, the first polygon is selected,
            // so a non-empty catalog always starts with one selection.
            if (PlanTraverseList.SelectedItems.Count == 0 && catalog.Traverses.Count > 0)
                PlanTraverseList.SelectedIndex = 0;
            // The earlier level is kept by `Id` if it is still listed. Otherwise the prepended
            // automatic option is chosen; that option sets only its label.
            var level = (PlanLevelCombo.SelectedItem as MelteRio.GeoSite.Models.CatalogOption)?.Id ?? 0;
            var levels = new[] { new MelteRio.GeoSite.Models.CatalogOption { Label = MelteRio.GeoSite.Localization.UiLanguage.Current.Text("Automático · nivel de la planta activa o el más cercano a 0") } }
                .Concat(catalog.PlanLevels).ToList();
            PlanLevelCombo.ItemsSource = levels;
            PlanLevelCombo.SelectedItem = levels.FirstOrDefault(l => l.Id == level) ?? levels[0];
            RefreshPlanSelection();
        }
        private void PlanSelection_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RefreshPlanSelection();
        private void PlanScope_Changed(object sender, System.Windows.RoutedEventArgs e) => RefreshPlanSelection();
        /// <summary>
        /// The null checks cover handlers that fire while the XAML is still being built. With "all"
        /// checked, the list is disabled and the count is the whole catalog.
        /// </summary>
        private void RefreshPlanSelection()
        {
            if (PlanTraverseList == null || PlanAllCheck == null || CreatePlanButton == null || PlanCatalogSummary == null) return;
            var all = PlanAllCheck.IsChecked == true;
            PlanTraverseList.IsEnabled = !all;
            var count = all ? _projectCatalog?.Traverses.Count ?? 0 : PlanTraverseList.SelectedItems.Count;
            PlanCatalogSummary.Text = MelteRio.GeoSite.Localization.UiLanguage.Current.Text($"{count} polígonos seleccionados · {_projectCatalog?.PolygonPlans.Count ?? 0} vistas FENDELOR");
            CreatePlanButton.IsEnabled = count > 0;
        }
        /// <summary>
        /// Accepts whole numbers from 1 to 10000 inclusive. Anything else throws, and the caller
        /// shows the message as status text.
        /// </summary>
        private int ReadPlanScale()
        { if (!int.TryParse(PlanScaleText.Text, out var scale) || scale < 1 || scale > 10_000) throw new System.InvalidOperationException("Revisa la escala de VISTAS: un entero entre 1 y 10000."); return scale; }
        /// <summary>
        /// In combined mode (index 1) no individual scales are sent. Otherwise only requested
        /// polygons with a non-blank `ViewScale` get an entry, so a blank keeps the shared scale.
        /// "250" maps to 250; "0" or "1:100" throws with the polygon's id.
        /// </summary>
        private System.Collections.Generic.Dictionary<long, int> ReadIndividualPlanScales(System.Collections.Generic.List<long> ids)
        {
            var scales = new System.Collections.Generic.Dictionary<long, int>();
            if (PlanModeCombo.SelectedIndex == 1) return scales;
            foreach (var traverse in _projectCatalog?.Traverses.Where(p => ids.Contains(p.ElementId)) ?? [])
                if (!string.IsNullOrWhiteSpace(traverse.ViewScale))
                {
                    if (!int.TryParse(traverse.ViewScale, out var scale) || scale < 1 || scale > 10_000)
                        throw new System.InvalidOperationException($"Revisa la escala del polígono {traverse.ElementId}: un entero entre 1 y 10000.");
                    scales[traverse.ElementId] = scale;
                }
            return scales;
        }
        private void CreatePolygonPlans_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The ids come from the whole catalog when "all" is checked, and from the list
                // selection otherwise.
                var ids = PlanAllCheck.IsChecked == true ? _projectCatalog?.Traverses.Select(p => p.ElementId).ToList() ?? [] : PlanTraverseList.SelectedItems.Cast<MelteRio.GeoSite.Models.ExistingTraverse>().Select(p => p.ElementId).ToList();
                if (ids.Count == 0) throw new System.InvalidOperationException("Lee los polígonos del proyecto y selecciona al menos uno.");
                // Both scale readers run while the request is being built, the shared one first.
                // An invalid scale therefore throws before `RaiseRequest` and no request is sent.
                RaiseRequest(new MelteRio.GeoSite.Models.GeoSiteRequest
                {
                    Type = MelteRio.GeoSite.Models.GeoSiteRequestType.CreatePolygonPlans,
                    ExistingLineIds = ids,
                    CombinedPolygonPlan = PlanModeCombo.SelectedIndex == 1,
                    PlanLevelId = (PlanLevelCombo.SelectedItem as MelteRio.GeoSite.Models.CatalogOption)?.Id ?? 0,
                    PlanScale = ReadPlanScale(),
                    PolygonPlanScales = ReadIndividualPlanScales(ids),
                    PlanLabel = PlanLabelText.Text
                }, "Creando vistas de polígonos…");
            }
            catch (System.Exception exception) { SetStatus(exception.Message); }
        }
        private void PointPrefix_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Toggles the prefix panel. This works only for a compact source and not while busy.
            if (_busy || !_compactSource) return;
            PointPrefixPanel.Visibility = PointPrefixPanel.Visibility == System.Windows.Visibility.Visible
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            if (PointPrefixPanel.IsVisible) PointPrefixText.Focus();
        }
        /// <summary>
        /// Commits pending edits, prefixes every point name, then rebuilds the compact view through
        /// `ApplyCompactSource`. The panel is cleared and hidden only if all of these steps
        /// succeed.
        /// </summary>
        private void ApplyPointPrefix_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_busy || !_compactSource || _sourceCellsTable == null) return;
            try
            {
                CommitSourceCells();
                // `_syncingClosure` is raised only around `PointNamePrefix.Apply`. The `finally`
                // lowers it again even if `Apply` throws.
                _syncingClosure = true;
                try { MelteRio.GeoSite.Services.PointNamePrefix.Apply(_sourceCellsTable, PointPrefixText.Text); }
                finally { _syncingClosure = false; }
                _compactDirty = true; _ocrReviewConfirmed = false;
                ApplyCompactSource(false);
                PointPrefixText.Clear();
                PointPrefixPanel.Visibility = System.Windows.Visibility.Collapsed;
                SetStatus(MelteRio.GeoSite.Localization.UiLanguage.Current.Choose("Prefijo añadido a los nombres de punto. Se usará también al crear y documentar el lindero; el archivo original se conserva.", "Prefix added to point names. It will also be used when creating and documenting the boundary; the original file is preserved."));
            }
            catch (System.Exception exception) { SetStatus(exception.Message); }
        }
        /// <summary>
        /// Sets the shared window localiser and subscribes to language changes and paste keys. On
        /// close it unsubscribes and closes the licence window. It applies the current language
        /// once, then starts licence updates last.
        /// </summary>
        private void InitializeProductControls()
        {
            MelteRio.GeoSite.Branding.MelteRioWindow.Localize = MelteRio.GeoSite.Localization.UiLanguage.Current.Text;
            MelteRio.GeoSite.Localization.UiLanguage.Current.Changed += ProductLanguageChanged;
            PreviewKeyDown += PasteSource_KeyDown;
            Closed += (_, _) =>
            {
                MelteRio.GeoSite.Localization.UiLanguage.Current.Changed -= ProductLanguageChanged;
                _licenseWindow?.Close();
            };
            ProductLanguageChanged(null, System.EventArgs.Empty);
            InitializeLicenseUpdates();
        }
    }
}
