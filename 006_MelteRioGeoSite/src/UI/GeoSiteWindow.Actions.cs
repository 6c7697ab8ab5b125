/*
 * Button, title-bar and selection handlers of the GeoSite window. Edits from the compact source
 * table or the points grid are committed into Points (CommitSourceCells, ApplyCompactSource,
 * CommitGrid), then ordered and checked with SurveyMath before anything is packed into a
 * GeoSiteRequest. RaiseRequest is the one path to Revit: it checks busy, preview, document and
 * license state, hands the request to _handler and raises _externalEvent, and undoes the busy
 * state if Revit refuses. The shared flags _busy, _compactDirty, _ocrReviewConfirmed and
 * _reviewRequired link the handlers, so handlers that change them refresh the review panel and
 * call SetBusy afterwards.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Licensing;
namespace MelteRio.GeoSite.UI
{
    public partial class GeoSiteWindow : Window
    {

        /// <summary>
        /// Pending compact-source edits are applied first; if _compactDirty is still set
        /// afterwards, confirmation stops without a message and the flag is not set. An invalid
        /// dataset or a polygon rejected by SurveyMath.Validate lands in the catch, which only
        /// reports the message, so _ocrReviewConfirmed keeps its previous value. SetBusy(_busy)
        /// keeps the busy state as it is and re-applies it so controls reflect the new confirmation
        /// flag.
        /// </summary>
        private void ConfirmOcrReview_Click(object sender, RoutedEventArgs e) { try { if (_compactSource && _compactDirty) { CommitSourceCells(); ApplyCompactSource(false); if (_compactDirty) return; } if (_activeDataset != null && !_activeDataset.IsValid) throw new InvalidOperationException("La fuente contiene datos incompletos o inconsistentes. Vuelve a leer una captura legible."); CommitGrid(); SurveyMath.Validate(SurveyMath.OrderPoints(Points)); _ocrReviewConfirmed = true; RefreshDatasetReview(); SetBusy(_busy); SetStatus("Revisión de coordenadas confirmada. Selecciona P1 y su Z en Coordenadas para georreferenciar y crear la PropertyLine."); GeoSiteLog.Write("OCR_REVIEW_CONFIRMED", $"{_activeDataset?.Label ?? "Poligonal manual"}; {Points.Count} vértices revisados por el usuario."); } catch (Exception ex) { SetStatus("No se puede confirmar la revisión: " + ex.Message); } }
        /// <summary>
        /// A double-click toggles maximize through the same handler as the caption button. DragMove
        /// throws InvalidOperationException if the button is already released, and that exception
        /// is swallowed so a quick click does nothing.
        /// </summary>
        private void Titlebar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton != MouseButton.Left) return; if (e.ClickCount == 2) { MaximizeWindow_Click(sender, e); return; } if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch (InvalidOperationException) { } }

        /// <summary>
        /// Copies the dataset's control reference into the manual East/North fields and returns
        /// without changes if either value is missing or not finite.
        /// </summary>
        private void UseSourceControl_Click(object sender, RoutedEventArgs e)
        {
            if(_activeDataset?.ControlReferenceEastingMeters is not {} east
                || _activeDataset.ControlReferenceNorthingMeters is not {} north
                || !double.IsFinite(east) || !double.IsFinite(north)) return;
            // The radio is switched before the text is written because its change handler may
            // restore the saved manual values into these fields; writing afterwards makes the
            // source values win.
            UseManualControlRadio.IsChecked = true;
            // The "R" format with invariant culture keeps full precision and a dot decimal, which
            // TryParseNumber reads back through its invariant fallback.
            GeoControlEastText.Text = east.ToString("R",CultureInfo.InvariantCulture);
            GeoControlNorthText.Text = north.ToString("R",CultureInfo.InvariantCulture);
            SetStatus("P1 preciso de la fuente seleccionado como control. Revisa E/N y asigna Z; los vértices de la tabla no se modifican.");
        }
        private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeWindow_Click(object sender, RoutedEventArgs e) { LimitCaptionToWorkArea(); WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The null guard covers StateChanged firing before the named elements are created. When
        /// maximized, the frame gets square corners and no border; otherwise it gets a 12-unit
        /// radius and a 1-unit border. The caption glyph path is swapped to match.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (MaximizeWindowButton == null || WindowFrame == null) return;
            MaximizeGlyph.Data = Geometry.Parse(WindowState == WindowState.Maximized ? "M 3,0 L 13,0 13,10 M 0,3 L 10,3 10,13 0,13 Z" : "M 1,1 L 13,1 13,13 1,13 Z");
            WindowFrame.CornerRadius = new CornerRadius(WindowState == WindowState.Maximized ? 0 : 12);
            WindowFrame.BorderThickness = new Thickness(WindowState == WindowState.Maximized ? 0 : 1);
        }
        /// <summary>
        /// Ignored while an operation is running. The recent-import cache is cleared on a
        /// best-effort basis: a failure is logged as a warning and the UI is still cleared.
        /// </summary>
        private void ClearSource_Click(object sender, RoutedEventArgs e) { if(_busy) return; _sourceContextRevision++; try{ RecentImportStore.Clear(_recentProjectKey); }catch(Exception ex){ GeoSiteLog.Write("RECENT_IMPORT_CLEAR_WARNING","No se pudo vaciar la caché.",ex); } ClearSource(); SetStatus("Lectura vacía. Carga un archivo o elige un lindero en POLÍGONOS. Los elementos de Revit se conservan."); }
        /// <summary>
        /// _loadingDataset is raised for the duration and restored to its earlier value in finally,
        /// so a call made during a load leaves the flag set. Pending cell and row edits are
        /// cancelled before the rows are removed.
        /// </summary>
        private void ClearDraftPoints() { bool wasLoading=_loadingDataset; _loadingDataset=true; try{PointsGrid.CancelEdit(DataGridEditingUnit.Cell);PointsGrid.CancelEdit(DataGridEditingUnit.Row);Points.Clear();GeoControlPointCombo.SelectedIndex=CurveStartCombo.SelectedIndex=-1;GeoControlEastText.Text=GeoControlNorthText.Text="";_manualEast=_manualNorth="";CurveCenterEastText.Text=CurveCenterNorthText.Text=CurveRadiusText.Text="";CurveEndText.Text="Extremo siguiente: —";}finally{_loadingDataset=wasLoading;} }
        /// <summary>
        /// Returns the window to a no-source state. _ocrReviewConfirmed is set true so an empty
        /// source carries no pending OCR confirmation. Only window state changes; Revit elements
        /// are not touched.
        /// </summary>
        private void ClearSource()
        {
            _compactSource = false; _sourceCellsTable=null; SourceRowsGrid.ItemsSource = null; PointsGrid.Visibility=Visibility.Visible;
            _activeDataset = null; _reviewRequired = false; _ocrReviewConfirmed = true; DatasetReviewPanel.Visibility = Visibility.Collapsed; UseSourceControlButton.Visibility=Visibility.Collapsed; DatasetCombo.ItemsSource = null; PointsGrid.CancelEdit(DataGridEditingUnit.Cell); PointsGrid.CancelEdit(DataGridEditingUnit.Row); _printedAreaReference = null; ClearDraftPoints(); RawCellsText.Text = DatasetReviewText.Text = DatasetWarningsText.Text = "";
            BindEmptySourceLabels(); SourceStatusText.ToolTip = null;
            UpdateMetrics(true);SetBusy(_busy);
        }

        private void Validate_Click(object sender, RoutedEventArgs e)
        {
            try {
                // Commits in the same order as confirmation: compact cells first, then the grid,
                // so validation sees the latest edits.
                if (_compactSource) { CommitSourceCells(); ApplyCompactSource(false); if (_compactDirty) return; }
                CommitGrid(); var ordered = SurveyMath.OrderPoints(Points); SurveyMath.Validate(ordered);
                double area = SurveyMath.AreaSquareMeters(ordered), perimeter = SurveyMath.PerimeterMeters(ordered); UpdateMetrics(true);
                // The three-section format prints a signed difference, for example area 1000.1234
                // against a printed 1000 gives "+0.123", and an exact match gives "0.000".
                string delta = _printedAreaReference.HasValue ? $" Diferencia con área de la fuente: {area - _printedAreaReference.Value:+0.000;-0.000;0.000} m²." : " Sin área de plano para comparar.";
                SetStatus($"Datos válidos · {ordered.Count} vértices · área {area:N3} m² · perímetro {perimeter:N3} m.{delta}"); GeoSiteLog.Write("VALIDATE", $"Derrotero válido; {ordered.Count} vértices.");
            } catch (Exception ex) { SetStatus("Revisa el derrotero: " + ex.Message); GeoSiteLog.Write("VALIDATION_REJECTED", ex.Message); }
        }

        /// <summary>
        /// The pick happens inside Revit; RaiseRequest minimizes the window for this request type.
        /// </summary>
        private void SelectPoint_Click(object sender, RoutedEventArgs e) => RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.SelectReferencePoint }, "Esperando selección dentro de Revit...");
        /// <summary>
        /// With _selectedInternalPoint null, TryBuildGeoRequest sends null as
        /// GeoControlInternalPoint.
        /// </summary>
        private void ClearPoint_Click(object sender, RoutedEventArgs e) { _selectedInternalPoint = null; SelectedPointText.Text = "Por defecto: Project Base Point"; SetStatus("GeoSite usará el Project Base Point como referencia física."); }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildGeoRequest(GeoSiteRequestType.CreatePropertyLine, out var request)) return;
            RaiseRequest(request, "Creando Property Line desde coordenadas absolutas...");
        }

        /// <summary>
        /// Finds the following vertex with wrap-around, so the last of five vertices (index 4)
        /// pairs with index (4+1)%5 = 0. Fields are filled from any existing outgoing arc.
        /// Direction index 0 is automatic or none, 1 is anticlockwise and 2 is clockwise.
        /// </summary>
        private void CurveStart_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection events can fire while the XAML is loading, before CurveEndText exists.
            if (CurveEndText == null) return;
            if (CurveStartCombo.SelectedItem is not SurveyPoint start) { CurveEndText.Text = "Extremo siguiente: —"; return; }
            var ordered = SurveyMath.OrderPoints(Points); var end = ordered[(ordered.IndexOf(start) + 1) % ordered.Count];
            CurveEndText.Text = "Extremo siguiente: " + end.DisplayId;
            CurveCenterEastText.Text = start.OutgoingArc?.CenterEastingMeters.ToString("R",CultureInfo.InvariantCulture) ?? "";
            CurveCenterNorthText.Text = start.OutgoingArc?.CenterNorthingMeters.ToString("R",CultureInfo.InvariantCulture) ?? "";
            CurveRadiusText.Text = start.OutgoingArc?.ReportedRadiusMeters?.ToString("R",CultureInfo.InvariantCulture) ?? "";
            CurveDirectionCombo.SelectedIndex = start.OutgoingArc is null ? 0 : start.OutgoingArc.Clockwise ? 2 : 1;
        }

        /// <summary>
        /// The radius is optional when a centre is typed. With both centre fields blank, a radius
        /// and an explicit direction are required, and SurveyArcMath.FromRadius computes the
        /// centre.
        /// </summary>
        private void ApplyCurve_Click(object sender,RoutedEventArgs e)
        {
            if(_busy)return;
            try
            {
                if(CurveStartCombo.SelectedItem is not SurveyPoint start)throw new InvalidOperationException("Selecciona el inicio del tramo.");
                var pts=SurveyMath.OrderPoints(Points);var end=pts[(pts.IndexOf(start)+1)%pts.Count];
                double? radius=null;
                if(!string.IsNullOrWhiteSpace(CurveRadiusText.Text)){
                    if(!TryParseNumber(CurveRadiusText.Text, out double parsedRadius))
                        throw new InvalidOperationException("Radio inválido.");
                    radius = parsedRadius;
                }
                double cx,cy;bool cw;

                // Only both fields blank selects the radius path; a single blank field falls into
                // the parse branch and fails there.
                if(string.IsNullOrWhiteSpace(CurveCenterEastText.Text) && string.IsNullOrWhiteSpace(CurveCenterNorthText.Text))
                {
                    if(radius is not {} calculatedRadius || CurveDirectionCombo.SelectedIndex==0)
                        throw new InvalidOperationException("Sin centro, introduce el radio y elige Horario o Antihorario. Se calcula el arco menor.");
                    var auto=SurveyArcMath.FromRadius(start,end,calculatedRadius,CurveDirectionCombo.SelectedIndex==2);
                    cx=auto.CenterEastingMeters;cy=auto.CenterNorthingMeters;
                }
                else if(!TryParseNumber(CurveCenterEastText.Text, out cx)
                        || !TryParseNumber(CurveCenterNorthText.Text, out cy))
                    throw new InvalidOperationException("Revisa ambas coordenadas del centro.");

                // Index 2 forces clockwise. Index 0 derives the direction from the cross product
                // of the vectors centre→start and centre→end: a negative value means clockwise.
                // Example: centre (0,0), start (1,0), end (0,−1) gives 1·(−1) − 0·0 = −1, so
                // clockwise.
                cw=CurveDirectionCombo.SelectedIndex==2 || (CurveDirectionCombo.SelectedIndex==0 && (start.EastingMeters-cx)*(end.NorthingMeters-cy)-(start.NorthingMeters-cy)*(end.EastingMeters-cx)<0);
                // The new arc is tried on the live point, and the previous arc is put back if
                // validation throws, so a rejected arc does not remain. The rethrow sends the
                // message to the status line.
                var previous=start.OutgoingArc;
                start.OutgoingArc=new SurveyArc{EndPointNumber=end.Number,CenterEastingMeters=cx,CenterNorthingMeters=cy,ReportedRadiusMeters=radius,Clockwise=cw};
                try{SurveyMath.Validate(pts);}catch{start.OutgoingArc=previous;throw;}

                // Re-reads the stored arc into the fields; the handler does not use its event
                // argument, so null is passed.
                CurveStart_Changed(sender,null);
                // Any arc change clears the OCR confirmation and marks the data for review before
                // metrics and controls are refreshed.
                _ocrReviewConfirmed=false;_reviewRequired=true;UpdateMetrics(true);RefreshDatasetReview();SetBusy(false);
                SetStatus("Arco definido; revisión opcional. Puedes crear directamente.");
            }catch(Exception ex){SetStatus(ex.Message);}
        }

        /// <summary>
        /// Clears the outgoing arc of the selected start vertex and sets the same review flags as
        /// applying an arc. Ignored while busy or when no start is selected.
        /// </summary>
        private void RemoveCurve_Click(object sender,RoutedEventArgs e)
        {if(_busy||CurveStartCombo.SelectedItem is not SurveyPoint start)return;start.OutgoingArc=null;_reviewRequired=true;_ocrReviewConfirmed=false;UpdateMetrics(true);RefreshDatasetReview();SetBusy(false);}

        /// <summary>
        /// Builds one line per segment in order, including the closing segment from the last vertex
        /// back to the first via the modulo. Arcs are measured through SurveyArcMath.Resolve. Any
        /// exception replaces the whole summary with its message.
        /// </summary>
        private void UpdateCurveSummary()
        {
            if(CurveSummaryText==null)return;
            if(Points.Count==0){CurveSummaryText.Text="Carga o selecciona un derrotero para revisar sus rectas y curvas.";return;}
            try
            {
                var pts=SurveyMath.OrderPoints(Points);
                CurveSummaryText.Text=string.Join("\n",pts.Select((p,i)=>p.OutgoingArc==null
                ?$"{p.DisplayId} → {pts[(i+1)%pts.Count].DisplayId} · recta {SurveyMath.DistanceMeters(p,pts[(i+1)%pts.Count]):F3} m"
                :$"{p.DisplayId} → {pts[(i+1)%pts.Count].DisplayId} · arco · R {SurveyArcMath.Resolve(p,pts[(i+1)%pts.Count]).Radius:F3} m · L {SurveyArcMath.Resolve(p,pts[(i+1)%pts.Count]).Length:F3} m · {(p.OutgoingArc.Clockwise?"horario":"antihorario")} · centro auxiliar {p.OutgoingArc.CenterPointNumber?.ToString()??"manual"}"));
            }catch(Exception ex){CurveSummaryText.Text=ex.Message;}
        }
        private void CreateGeo_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildGeoRequest(GeoSiteRequestType.CreateAndGeoreference, out var request)) return;
            RaiseRequest(request, "Georreferenciando desde el punto de control y creando Property Line...");
        }

        /// <summary>
        /// Shared builder for both create actions. Scanned sources must be confirmed first.
        /// ApplyCompactSource receives the current confirmation flag, and unresolved compact edits
        /// make it return false without a message. Parse failures set a status message and return
        /// false without logging; exceptions are both shown and logged.
        /// </summary>
        private bool TryBuildGeoRequest(GeoSiteRequestType type, out GeoSiteRequest request)
        {
            request = null;
            try
            {
                if ((_activeDataset?.RequiresOcrConfirmation ?? false) && !_ocrReviewConfirmed) throw new InvalidOperationException("El PDF escaneado requiere revisar todas las celdas y pulsar CONFIRMAR REVISIÓN antes de crear el polígono.");
                if (_compactSource){ CommitSourceCells(); ApplyCompactSource(_ocrReviewConfirmed); if (_compactDirty) return false; }
                CommitGrid();
                // In derrotero mode, the selected vertex's coordinates are copied into the fields
                // before they are parsed below.
                if (UseDerroteroControlRadio.IsChecked == true) { if (GeoControlPointCombo.SelectedItem is not SurveyPoint) throw new InvalidOperationException("Selecciona un punto del derrotero como control geográfico."); UpdateGeoControlFieldsFromSelectedPoint(); }
                // Orders by Sequence when it is positive and by Number otherwise, so a vertex with
                // Sequence 0 and Number 3 sorts as 3. The request gets each point's Clone() rather
                // than the grid's own objects.
                var pts = Points.OrderBy(p => p.Sequence > 0 ? p.Sequence : p.Number).Select(p => p.Clone()).ToList();
                SurveyMath.Validate(pts);
                if (!TryParseNumber(GeoControlEastText.Text, out double east) || !TryParseNumber(GeoControlNorthText.Text, out double north) || !TryParseNumber(GeoControlElevationText.Text, out double elev))
                { SetStatus("Revisa Este, Norte y Elevación del punto de control: usa números finitos."); return false; }
                // PlanLevelId is 0 when no level is selected. Survey-point alignment is always
                // requested here, unlike in the base-coordinate action.
                request = new GeoSiteRequest
                {
                    Type = type,
                    Points = pts,
                    GeoControlEastingMeters = east,
                    GeoControlNorthingMeters = north,
                    GeoControlElevationMeters = elev,
                    GeoControlInternalPoint = _selectedInternalPoint,
                    PlanLevelId = (PlanLevelCombo.SelectedItem as CatalogOption)?.Id ?? 0,
                    PlanScale = ReadPlanScale(),
                    PlanLabel = PlanLabelText.Text,
                    AlignSurveyToProjectBase = true
                };
                return true;
            }
            catch (Exception ex)
            {
                SetStatus("No se puede continuar: " + ex.Message);
                GeoSiteLog.Write("VALIDATION_REJECTED", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Requires all three control values to be finite. Each is written rounded to three
        /// decimals, so 500123.45678 becomes "500123.457". The window then switches to the
        /// base-point tab.
        /// </summary>
        private void LoadAnchorToBase_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseNumber(GeoControlEastText.Text, out double e1) || !TryParseNumber(GeoControlNorthText.Text, out double n1) || !TryParseNumber(GeoControlElevationText.Text, out double z1))
            { SetStatus("Primero define una coordenada de control válida: Este, Norte y Elevación finitos."); return; }
            BaseEastText.Text = e1.ToString("F3", CultureInfo.InvariantCulture);
            BaseNorthText.Text = n1.ToString("F3", CultureInfo.InvariantCulture);
            BaseElevationText.Text = z1.ToString("F3", CultureInfo.InvariantCulture);
            MainTabs.SelectedIndex = 1;
            LocateTabs.SelectedIndex = 0;
            SetStatus("Coordenada de control cargada en Puntos Base.");
        }
        /// <summary>
        /// Unlike TryBuildGeoRequest, survey-point alignment follows the check box here.
        /// </summary>
        private void SetBaseCoordinates_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseNumber(BaseEastText.Text, out double east) || !TryParseNumber(BaseNorthText.Text, out double north) || !TryParseNumber(BaseElevationText.Text, out double elev))
            { SetStatus("Revisa Este, Norte y Elevación del Project Base Point: usa números finitos."); return; }
            RaiseRequest(new GeoSiteRequest
            {
                Type = GeoSiteRequestType.SetBaseCoordinates,
                GeoControlEastingMeters = east,
                GeoControlNorthingMeters = north,
                GeoControlElevationMeters = elev,
                AlignSurveyToProjectBase = AlignSurveyCheck.IsChecked == true
            }, "Asignando coordenadas al Project Base Point...");
        }
        private void AlignSurvey_Click(object sender, RoutedEventArgs e)
        {
            RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.AlignSurveyToProjectBase }, "Alineando Survey Point al Project Base Point...");
        }

        /// <summary>
        /// Accepts any finite angle from −360 to 360 inclusive; 360.5 is rejected.
        /// </summary>
        private void ApplyTrueNorth_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseNumber(TrueNorthInputText.Text, out double angle))
            {
                SetStatus("El ángulo de Norte Real no es válido. Usa un número finito entre -360° y 360°.");
                return;
            }
            if (Math.Abs(angle) > 360d)
            {
                SetStatus("El ángulo de Norte Real debe estar entre -360° y 360°.");
                return;
            }
            RaiseRequest(new GeoSiteRequest
            {
                Type = GeoSiteRequestType.SetTrueNorthAngle,
                TrueNorthDegrees = angle
            }, "Actualizando Norte Real...");
        }

        private void CaptureTrueNorth_Click(object sender, RoutedEventArgs e) =>
            RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.CaptureTrueNorthDirection }, "Marca dos puntos en Revit para definir la dirección de Norte Real...");

        /// <summary>
        /// The parsed angle is sent as typed. _hasCapturedNorthReference tells the handler whether
        /// an earlier captured reference should be used.
        /// </summary>
        private void RotateProjectNorth_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseNumber(ProjectNorthRotationInputText.Text, out double angle))
            {
                SetStatus(Localization.UiLanguage.Current.Choose("Selecciona una referencia válida o introduce un giro entre −360° y 360° antes de aplicar.","Select a valid reference or enter a rotation between −360° and 360° before applying."));
                return;
            }
            RaiseRequest(new GeoSiteRequest { Type=GeoSiteRequestType.RotateProjectNorth, ProjectNorthRotationDegrees=angle, UseCapturedNorthReference=_hasCapturedNorthReference, ProjectNorthHorizontal=false }, $"Girando norte de proyecto: {angle:F4}°…");
        }
        /// <summary>
        /// Tries the current culture first, then replaces commas with dots and parses with the
        /// invariant culture. Example: "12,5" fails invariant Float parsing because thousands
        /// separators are not allowed, then "12.5" gives 12.5. Null becomes an empty string and
        /// fails. "NaN" or "Infinity" may parse, but IsFinite rejects them.
        /// </summary>
        private static bool TryParseNumber(string raw, out double value)
        {
            string text = (raw ?? "").Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return double.IsFinite(value);
            text = text.Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
        }
        /// <summary>
        /// Checks run in order: busy, preview or missing handler/event, no document, license. Only
        /// then is the request stamped and handed to the handler.
        /// </summary>
        private void RaiseRequest(GeoSiteRequest request, string status)
        {
            if (_busy) return;
            if (_previewMode || _handler == null || _externalEvent == null)
            {
                SetStatus("Vista previa: esta acción requiere un proyecto abierto en Revit {year}.");
                return;
            }
            if (!_documentAvailable)
            {
                SetStatus("Esta acción requiere un proyecto abierto en Revit {year}.");
                return;
            }
            if (!LicenseAccessPolicy.Allows(request.Type))
            {
                SetStatus(LicenseAccessPolicy.Message);
                ResetOperationResult();
                return;
            }
            // Stamps the current session context version so the handler can compare it when the
            // request runs.
            request.DocumentContextVersion = GeoSiteSession.DocumentContextVersion;
            // TrySetRequest returning false means an earlier request is still held, so nothing is
            // raised.
            if (!_handler.TrySetRequest(request))
            {
                SetStatus("Revit todavía está procesando la operación anterior.");
                return;
            }
            SetBusy(true);
            SetStatus(status);
            // These request types need the user to work in the Revit model, so the window is
            // minimized.
            if (request.Type==GeoSiteRequestType.SelectReferencePoint||
                request.Type==GeoSiteRequestType.SelectLevelAnchor||
                request.Type==GeoSiteRequestType.SelectAngleReferenceInModel||
                request.Type==GeoSiteRequestType.MeasureLengthInModel||
                request.Type==GeoSiteRequestType.GenerateDocumentation)
                MinimizeForRevit();
            try
            {
                var result = _externalEvent.Raise();
                // Any result other than Accepted or Pending cancels the held request and restores
                // the window, so the next action is not blocked by a request that will never run.
                if (result != ExternalEventRequest.Accepted && result != ExternalEventRequest.Pending)
                {
                    _handler.CancelPendingRequest(request);
                    SetBusy(false);
                    RestoreAfterRevit();
                    SetStatus("Revit no aceptó la operación. Termina el comando activo e inténtalo otra vez.");
                    GeoSiteLog.Write("REQUEST_REJECTED", $"{request.Type}; resultado {result}.");
                    return;
                }
                GeoSiteLog.Write("REQUEST_QUEUED", request.Type.ToString());
            }
            catch (Exception ex)
            {
                SetBusy(false);
                RestoreAfterRevit();
                _handler.CancelPendingRequest(request);
                SetStatus("No se pudo enviar la operación a Revit: " + ex.Message);
                GeoSiteLog.Write("REQUEST_ERROR", request.Type.ToString(), ex);
            }
        }

        /// <summary>
        /// Typed East/North values are saved when switching to derrotero mode and restored when
        /// switching back. _wasManualControl limits this to real transitions, and empty saved
        /// values leave the current text. The null checks cover events raised during XAML loading.
        /// </summary>
        private void GeoControlMode_Changed(object sender, RoutedEventArgs e)
        {
            bool useDerrotero = UseDerroteroControlRadio?.IsChecked == true;
            if (GeoControlEastText != null && GeoControlNorthText != null)
            {
                if (useDerrotero && _wasManualControl)
                {
                    _manualEast = GeoControlEastText.Text;
                    _manualNorth = GeoControlNorthText.Text;
                }
                else if (!useDerrotero && !_wasManualControl)
                {
                    GeoControlEastText.Text = string.IsNullOrEmpty(_manualEast) ? GeoControlEastText.Text : _manualEast;
                    GeoControlNorthText.Text = string.IsNullOrEmpty(_manualNorth) ? GeoControlNorthText.Text : _manualNorth;
                }
            }
            _wasManualControl = !useDerrotero;
            // The point combo is enabled only when not busy, in derrotero mode and with at least
            // one vertex. In that mode the coordinate fields are read-only because they mirror the
            // selected point.
            if (GeoControlPointCombo != null) GeoControlPointCombo.IsEnabled = !_busy && useDerrotero && Points.Count > 0;
            if (GeoControlEastText != null) GeoControlEastText.IsReadOnly = useDerrotero;
            if (GeoControlNorthText != null) GeoControlNorthText.IsReadOnly = useDerrotero;
            if (useDerrotero) UpdateGeoControlFieldsFromSelectedPoint();
        }

        /// <summary>
        /// Only derrotero mode copies the selected point, so manual entries are never overwritten
        /// by a combo change.
        /// </summary>
        private void GeoControlPointCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UseDerroteroControlRadio?.IsChecked == true) UpdateGeoControlFieldsFromSelectedPoint();
        }

    }
}
