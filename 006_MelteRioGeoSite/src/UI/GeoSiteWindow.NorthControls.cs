/*
 * Keeps the north and control-point inputs in sync with user actions and with Revit captures. The
 * rotation textbox and two flags record whether the current project north rotation came from a
 * capture: programmatic writes set the capture flag, and user edits or the ±90/zero buttons clear
 * it. Angle nudges reparse the text and write it back with four decimals. Closing is refused while
 * a Revit request is busy, and a stale pending native command is released first.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.UI;

public partial class GeoSiteWindow
{
    private void UpdateGeoControlFieldsFromSelectedPoint()
    {
        // With no combo or a selection that is not a SurveyPoint, both fields keep their current
        // text.
        var selected = GeoControlPointCombo?.SelectedItem as SurveyPoint;
        if (selected is null) return;
        // The "R" round-trip format with invariant culture lets the text parse back to the same
        // double.
        GeoControlEastText.Text = selected.EastingMeters.ToString("R", CultureInfo.InvariantCulture);
        GeoControlNorthText.Text = selected.NorthingMeters.ToString("R", CultureInfo.InvariantCulture);
    }

    private void TrueNorthMinus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(TrueNorthInputText, -1);
    private void TrueNorthPlus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(TrueNorthInputText, 1);
    private void ProjectNorthMinus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(ProjectNorthRotationInputText, -1);
    private void ProjectNorthPlus_Click(object sender, RoutedEventArgs e) => AdjustAngleText(ProjectNorthRotationInputText, 1);
    /// <summary>
    /// A ±90 or zero change means the value no longer matches a capture, so the captured flag is
    /// cleared.
    /// </summary>
    private void ProjectNorthMinus90_Click(object sender, RoutedEventArgs e) { _hasCapturedNorthReference = false; AdjustAngleText(ProjectNorthRotationInputText, -90); }
    private void ProjectNorthZero_Click(object sender, RoutedEventArgs e) { _hasCapturedNorthReference = false; ProjectNorthRotationInputText.Text = "0.0000"; }
    private void ProjectNorthPlus90_Click(object sender, RoutedEventArgs e) { _hasCapturedNorthReference = false; AdjustAngleText(ProjectNorthRotationInputText, 90); }

    /// <summary>
    /// Example: "12.5" with delta 1 becomes "13.5000"; any failure leaves the text unchanged and
    /// only sets a status.
    /// </summary>
    private void AdjustAngleText(TextBox box, double delta)
    {
        if (!TryParseNumber(box.Text, out var value))
        {
            SetStatus("Corrige el ángulo antes de ajustar: usa un número finito.");
            return;
        }

        value += delta;
        // A finite value near double.MaxValue plus a delta can overflow to infinity.
        if (!double.IsFinite(value))
        {
            SetStatus("El ángulo resultante no es finito.");
            return;
        }

        box.Text = value.ToString("F4", CultureInfo.InvariantCulture);
    }

    public void SetCapturedProjectNorthRotationDegrees(double degrees)
    {
        // The guard stops the TextChanged handler from clearing the captured flag during this
        // write, and finally resets it even if the write throws.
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
        if (!_settingCapturedNorthReference)
            _hasCapturedNorthReference = false;
    }

    private void CaptureProjectNorth_Click(object sender, RoutedEventArgs e)
    {
        // Clearing fires TextChanged, which resets the captured flag before the new capture
        // starts.
        ProjectNorthRotationInputText.Clear();
        RaiseRequest(new GeoSiteRequest
        {
            Type = GeoSiteRequestType.CaptureProjectNorthDirection,
            ProjectNorthHorizontal = false
        }, "Marca dos puntos sobre el eje que deseas ortogonalizar...");
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While busy, a pending native command with no active handler request means nothing is
        // left to end the wait, so it is released to let closing proceed.
        if (_busy && NativeProjectNorthCommand.IsPending && _handler?.HasActiveRequest != true)
        {
            NativeProjectNorthCommand.Release();
            SetBusy(false);
        }

        if (_busy)
        {
            e.Cancel = true;
            SetStatus("GeoSite está esperando a Revit. Termina o cancela la selección actual antes de cerrar.");
            return;
        }

        SaveRecentImport();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaching means later changes to the collection or points no longer invoke this closed
        // window's handlers.
        Points.CollectionChanged -= Points_CollectionChanged;
        foreach (var point in _subscribedPoints)
            point.PropertyChanged -= Point_PropertyChanged;
        _subscribedPoints.Clear();
        base.OnClosed(e);
    }
}
