/*
 * Turns the window's inputs into GeoSiteRequest objects and hands them to Revit through an
 * external event. Click handlers either build a request directly or first parse text fields with
 * TryParseNumber. Every request then goes through RaiseRequest, which checks the busy flag,
 * preview mode, document availability and license policy before queuing it on the handler and
 * raising the event. The _hasCapturedNorthReference flag links a captured north direction to the
 * next project-north rotation. Typed East/North values are kept aside while a surveyed point
 * supplies the control coordinate.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.Json;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using TextDataFormat = System.Windows.TextDataFormat;
using TextBox = System.Windows.Controls.TextBox;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow : Window
{
    /// <summary>
    /// Reports problems through the status bar and log instead of throwing. Any exception raised
    /// inside, including the explicit validation throws, lands in the catch and yields false with
    /// request left null.
    /// </summary>
    private bool TryBuildGeoRequest(GeoSiteRequestType type, out GeoSiteRequest? request)
    {
        request = null;
        try
        {
            // A scanned PDF dataset blocks the polygon until the OCR review has been confirmed.
            if (_activeDataset?.RequiresOcrConfirmation == true && !_ocrReviewConfirmed)
                throw new InvalidOperationException("El PDF escaneado requiere revisar todas las celdas y pulsar CONFIRMAR REVISIÓN antes de crear el polígono.");
            if (_compactSource)
            {
                // Cell edits are committed and the compact source is reapplied first. If it is
                // still dirty afterwards, the method returns false without building a request.
                CommitSourceCells();
                ApplyCompactSource(_ocrReviewConfirmed);
                if (_compactDirty) return false;
            }

            // Pending grid edits are committed so Points holds the typed values before they are
            // read.
            CommitGrid();
            // In point-based control mode, East/North are refreshed from the selected point so
            // stale text is not used. Elevation still comes from its own text box.
            if (UseDerroteroControlRadio.IsChecked == true)
            {
                if (GeoControlPointCombo.SelectedItem is not SurveyPoint)
                    throw new InvalidOperationException("Selecciona un punto del derrotero como control geográfico.");
                UpdateGeoControlFieldsFromSelectedPoint();
            }

            // Sorts by Sequence when it is positive, otherwise by Number. For example, a point
            // with Sequence 0 and Number 3 sorts with key 3. The clones keep validation and the
            // request from touching the bound collection.
            var points = Points
                .OrderBy(p => p.Sequence > 0 ? p.Sequence : p.Number)
                .Select(p => p.Clone())
                .ToList();
            SurveyMath.Validate(points);

            // All three control values must be finite numbers, or the method stops without a
            // request.
            if (!TryParseNumber(GeoControlEastText.Text, out var geoEasting) ||
                !TryParseNumber(GeoControlNorthText.Text, out var geoNorthing) ||
                !TryParseNumber(GeoControlElevationText.Text, out var geoElevation))
            {
                SetStatus("Revisa Este, Norte y Elevación del punto de control: usa números finitos.");
                return false;
            }

            request = new GeoSiteRequest
            {
                Type = type,
                Points = points,
                GeoControlEastingMeters = geoEasting,
                GeoControlNorthingMeters = geoNorthing,
                GeoControlElevationMeters = geoElevation,
                GeoControlInternalPoint = _selectedInternalPoint,
                PlanLevelId = (PlanLevelCombo.SelectedItem as CatalogOption)?.Id ?? 0L,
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
    /// Copies the control coordinate into the base point fields using three decimals and invariant
    /// culture. For example, 500123.45678 becomes "500123.457". It then switches to the first
    /// locate tab of the second main tab.
    /// </summary>
    private void LoadAnchorToBase_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseNumber(GeoControlEastText.Text, out var easting) ||
            !TryParseNumber(GeoControlNorthText.Text, out var northing) ||
            !TryParseNumber(GeoControlElevationText.Text, out var elevation))
        {
            SetStatus("Primero define una coordenada de control válida: Este, Norte y Elevación finitos.");
            return;
        }

        BaseEastText.Text = easting.ToString("F3", CultureInfo.InvariantCulture);
        BaseNorthText.Text = northing.ToString("F3", CultureInfo.InvariantCulture);
        BaseElevationText.Text = elevation.ToString("F3", CultureInfo.InvariantCulture);
        MainTabs.SelectedIndex = 1;
        LocateTabs.SelectedIndex = 0;
        SetStatus("Coordenada de control cargada en Puntos Base.");
    }

    private void SetBaseCoordinates_Click(object sender, RoutedEventArgs e)
    {
        // ReferenceRequest can return null, in which case nothing is sent.
        var request = ReferenceRequest(GeoSiteRequestType.SetBaseCoordinates);
        if (request != null) RaiseRequest(request, "Asignando coordenadas a la referencia seleccionada…");
    }

    private void AlignSurvey_Click(object sender, RoutedEventArgs e)
    {
        RaiseRequest(new GeoSiteRequest
        {
            Type = GeoSiteRequestType.AlignSurveyToProjectBase,
            TargetSurveyPoint = BaseTargetCombo.SelectedIndex == 1
        }, "Alineando Survey Point al Project Base Point...");
    }

    private void ApplyTrueNorth_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseNumber(TrueNorthInputText.Text, out var angle))
        {
            SetStatus("El ángulo de Norte Real no es válido. Usa un número finito entre -360° y 360°.");
            return;
        }

        // The range is inclusive, so 360 and -360 are accepted while 360.5 is rejected.
        if (Math.Abs(angle) > 360)
        {
            SetStatus("El ángulo de Norte Real debe estar entre -360° y 360°.");
            return;
        }

        RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.SetTrueNorthAngle, TrueNorthDegrees = angle }, "Actualizando Norte Real...");
    }

    private void CaptureTrueNorth_Click(object sender, RoutedEventArgs e) =>
        RaiseRequest(new GeoSiteRequest { Type = GeoSiteRequestType.CaptureTrueNorthDirection }, "Marca dos puntos en Revit para definir la dirección de Norte Real...");

    private void RotateProjectNorth_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseNumber(ProjectNorthRotationInputText.Text, out var angle))
        {
            SetStatus(UiLanguage.Current.Choose("Selecciona una referencia válida o introduce un giro entre −360° y 360° antes de aplicar.", "Select a valid reference or enter a rotation between −360° and 360° before applying."));
            return;
        }

        RaiseRequest(new GeoSiteRequest
        {
            Type = GeoSiteRequestType.RotateProjectNorth,
            ProjectNorthRotationDegrees = angle,
            UseCapturedNorthReference = _hasCapturedNorthReference,
            ProjectNorthHorizontal = false
        }, $"Girando norte de proyecto: {angle:F4}°…");
    }

    /// <summary>
    /// Tries the current culture first, then retries with commas turned into dots under the
    /// invariant culture. Under en-US, "12,5" fails the first parse because Float disallows group
    /// separators, then becomes "12.5" and yields 12.5. Null or blank text fails both attempts.
    /// Infinite results, such as overflow, are rejected.
    /// </summary>
    private static bool TryParseNumber(string? raw, out double value)
    {
        var text = (raw ?? "").Trim();
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return double.IsFinite(value);
        var invariant = text.Replace(",", ".");
        return double.TryParse(invariant, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    private void RaiseRequest(GeoSiteRequest request, string status)
    {
        // A second click while an operation is in flight is ignored without any message.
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

        // Stamps the request with the session's current document context version before handing it
        // over.
        request.DocumentContextVersion = GeoSiteSession.DocumentContextVersion;
        // False means the handler is still holding an earlier request.
        if (!_handler.TrySetRequest(request))
        {
            SetStatus("Revit todavía está procesando la operación anterior.");
            return;
        }

        SetBusy(true);
        SetStatus(status);
        // Interactive picking and point-cloud operations minimize the window so the user can work
        // in the Revit view.
        if (request.Type is GeoSiteRequestType.SelectReferencePoint or GeoSiteRequestType.CaptureTrueNorthDirection
            or GeoSiteRequestType.CaptureProjectNorthDirection or GeoSiteRequestType.CreatePointCloudMeshForSettlement)
            MinimizeForRevit();
        try
        {
            var result = _externalEvent.Raise();
            // Only Accepted and Pending count as queued. Any other result cancels the stored
            // request so the handler slot is freed, clears busy and restores the window.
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
            // Failure to raise the event undoes the same state as a rejection: busy, window and
            // pending request.
            SetBusy(false);
            RestoreAfterRevit();
            _handler.CancelPendingRequest(request);
            SetStatus("No se pudo enviar la operación a Revit: " + ex.Message);
            GeoSiteLog.Write("REQUEST_ERROR", request.Type.ToString(), ex);
        }
    }

    private void GeoControlMode_Changed(object sender, RoutedEventArgs e)
    {
        // The null checks let this handler run before all named controls exist.
        var useDerotero = UseDerroteroControlRadio?.IsChecked == true;
        if (GeoControlEastText != null && GeoControlNorthText != null)
        {
            // Leaving manual mode saves the typed East/North. Returning to manual mode restores
            // them, unless nothing was saved.
            if (useDerotero && _wasManualControl)
            {
                _manualEast = GeoControlEastText.Text;
                _manualNorth = GeoControlNorthText.Text;
            }
            else if (!useDerotero && !_wasManualControl)
            {
                GeoControlEastText.Text = string.IsNullOrEmpty(_manualEast) ? GeoControlEastText.Text : _manualEast;
                GeoControlNorthText.Text = string.IsNullOrEmpty(_manualNorth) ? GeoControlNorthText.Text : _manualNorth;
            }
        }
        // The current mode is remembered so the next change knows which way it switched.
        _wasManualControl = !useDerotero;
        if (GeoControlPointCombo != null)
            GeoControlPointCombo.IsEnabled = !_busy && useDerotero && GeoControlPointCombo.Items.Count > 0;
        if (GeoControlEastText != null) GeoControlEastText.IsReadOnly = useDerotero;
        if (GeoControlNorthText != null) GeoControlNorthText.IsReadOnly = useDerotero;
        if (useDerotero) UpdateGeoControlFieldsFromSelectedPoint();
    }

    private void GeoControlPointCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (UseDerroteroControlRadio?.IsChecked == true)
            UpdateGeoControlFieldsFromSelectedPoint();
    }

    private void UpdateGeoControlFieldsFromSelectedPoint()
    {
        if (GeoControlPointCombo?.SelectedItem is not SurveyPoint point) return;
        // The "R" format keeps full round-trip precision of the surveyed coordinate.
        GeoControlEastText.Text = point.EastingMeters.ToString("R", CultureInfo.InvariantCulture);
        GeoControlNorthText.Text = point.NorthingMeters.ToString("R", CultureInfo.InvariantCulture);
    }

    private void TrueNorthMinus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(TrueNorthInputText, -1.0);
    private void TrueNorthPlus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(TrueNorthInputText, 1.0);
    private void ProjectNorthMinus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(ProjectNorthRotationInputText, -1.0);
    private void ProjectNorthPlus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(ProjectNorthRotationInputText, 1.0);
    /// <summary>
    /// The ±90° and zero presets discard any captured north reference, because the angle no longer
    /// comes from a capture.
    /// </summary>
    private void ProjectNorthMinus90_Click(object sender, RoutedEventArgs e)
    {
        _hasCapturedNorthReference = false;
        AdjustAngleText(ProjectNorthRotationInputText, -90.0);
    }
    private void ProjectNorthZero_Click(object sender, RoutedEventArgs e)
    {
        _hasCapturedNorthReference = false;
        ProjectNorthRotationInputText.Text = "0.0000";
    }
    private void ProjectNorthPlus90_Click(object sender, RoutedEventArgs e)
    {
        _hasCapturedNorthReference = false;
        AdjustAngleText(ProjectNorthRotationInputText, 90.0);
    }

    /// <summary>
    /// Parses the box, adds the delta and writes the result with four decimals. For example, "12.5"
    /// with +1 becomes "13.5000". The result is not wrapped, so 300 with +90 gives "390.0000".
    /// </summary>
    private void AdjustAngleText(TextBox box, double delta)
    {
        if (!TryParseNumber(box.Text, out var value))
        {
            SetStatus("Corrige el ángulo antes de ajustar: usa un número finito.");
            return;
        }
        value += delta;
        if (!double.IsFinite(value))
        {
            SetStatus("El ángulo resultante no es finito.");
            return;
        }
        box.Text = value.ToString("F4", CultureInfo.InvariantCulture);
    }


    public void SetCapturedProjectNorthRotationDegrees(double degrees)
    {
        // The guard stops ProjectNorthRotation_TextChanged from clearing the flag while the
        // captured angle is being written. The finally block resets the guard even if setting the
        // text throws.
        _settingCapturedNorthReference = true;
        try
        {
            ProjectNorthRotationInputText.Text = degrees.ToString("F4", CultureInfo.InvariantCulture);
            _hasCapturedNorthReference = true;
        }
        finally
        {
            _settingCapturedNorthReference = false;
        }
    }

    private void ProjectNorthRotation_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit not made by the captured-angle setter means the value is no longer a captured
        // reference.
        if (!_settingCapturedNorthReference) _hasCapturedNorthReference = false;
    }

    private void CaptureProjectNorth_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the box also fires TextChanged, which drops any earlier captured reference
        // before the new capture starts.
        ProjectNorthRotationInputText.Clear();
        RaiseRequest(new GeoSiteRequest
        {
            Type = GeoSiteRequestType.CaptureProjectNorthDirection,
            ProjectNorthHorizontal = false
        }, "Marca dos puntos sobre el eje que deseas ortogonalizar...");
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // When the busy state only waits on a native project-north command that the handler has no
        // request for, that command is released and busy cleared so the window can close.
        if (_busy && NativeProjectNorthCommand.IsPending && _handler?.HasActiveRequest != true)
        {
            NativeProjectNorthCommand.Release(); SetBusy(false);
        }
        // Closing is refused while busy so an in-flight Revit operation keeps its window.
        if (_busy) { e.Cancel = true; SetStatus("GeoSite está esperando a Revit. Termina o cancela la selección actual antes de cerrar."); return; }
        SaveRecentImport();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaches the collection and per-point handlers added elsewhere so closed windows are not
        // kept alive by the points.
        Points.CollectionChanged -= Points_CollectionChanged;
        foreach (var point in _subscribedPoints) point.PropertyChanged -= Point_PropertyChanged;
        _subscribedPoints.Clear();
        base.OnClosed(e);
    }
}
