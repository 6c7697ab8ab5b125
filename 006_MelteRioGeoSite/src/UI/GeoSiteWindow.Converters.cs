/*
 * Draws a compass needle onto a canvas whose center is at (180,180), and holds Win32-style structs
 * for window sizing and monitor data. Two WPF converters style data-grid cells. The first looks up
 * a shared dictionary keyed by row and column and gives calculated cells a blue background or an
 * explanatory tooltip. The second checks a cell's text against a rule chosen by an integer column
 * parameter and gives failing cells a warning background. A static helper opens the store address
 * through the shell, logs it, and on failure shows a notice with the address instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.UI;
public partial class GeoSiteWindow : Window
{
    /// <summary>
    /// The angle runs clockwise from straight up: x uses sin and y uses minus cos because canvas y
    /// grows downward. For example, 90 degrees and length 100 give an end point of (280,180),
    /// pointing right.
    /// </summary>
    void DrawCompassNeedle(double degrees, double length, System.Windows.Media.Brush brush)
    {
        double a = degrees * Math.PI / 180;
        double ex = 180 + length * Math.Sin(a), ey = 180 - length * Math.Cos(a);
        var shaft = new Line { X1 = 180, Y1 = 180, X2 = ex, Y2 = ey, Stroke = brush, StrokeThickness = 4, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round };
        CompassCanvas.Children.Add(shaft);
        // (ux,uy) is the unit vector along the needle and (vx,vy) is perpendicular to it. The
        // arrowhead's base sits 18 units back from the tip and spreads 8 units to each side.
        double ux = Math.Sin(a), uy = -Math.Cos(a), vx = -uy, vy = ux;
        var head = new Polygon {
            Fill = brush,
            Points = [new(ex, ey), new(ex - ux * 18 + vx * 8, ey - uy * 18 + vy * 8), new(ex - ux * 18 - vx * 8, ey - uy * 18 - vy * 8)] };
        CompassCanvas.Children.Add(head);
        var cap = new Ellipse { Width = 10, Height = 10, Fill = brush };
        // A 10-wide cap placed at left and top 175 is centered on the pivot point (180,180).
        Canvas.SetLeft(cap, 175); Canvas.SetTop(cap, 175); CompassCanvas.Children.Add(cap);
    }

    /// <summary>
    /// Field order and int widths match the Win32 MINMAXINFO, MONITORINFO, POINT and RECT layouts,
    /// so reordering fields would break any marshaling through them.
    /// </summary>
    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
/// <summary>
/// The dictionary is held by reference, so entries added later show up on the next conversion. The
/// same type serves either a tooltip or a background, depending on the flag.
/// </summary>
sealed class CalculatedCellPresentation(Dictionary<(System.Data.DataRow Row, int Column), string> cells, int column, bool tooltip) : System.Windows.Data.IMultiValueConverter
{
    Dictionary<(System.Data.DataRow Row, int Column), string> calculatedCells = cells;
    int columnIndex = column; bool showTooltip = tooltip;
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // If values[0] is not a DataRowView, residual stays null and the cell is treated as an
        // entered value.
        string residual = null; if (values[0] is System.Data.DataRowView view) calculatedCells.TryGetValue((view.Row, columnIndex), out residual);
        if (showTooltip) return residual is null ? UiLanguage.Current.Choose("Dato ingresado o leído de la fuente.","Entered value or original source reading.") : UiLanguage.Current.Choose("Calculado: ","Calculated: ")+residual;
        return residual is null ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(121,215,255));
    }
    /// <summary>
    /// Binding is one-way only.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
sealed class SourceCellReviewColor : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        string text = value?.ToString() ?? "";
        // The parameter must be a boxed int, or the cast throws. Most columns accept blank text,
        // but columns 7 and 8 require a finite number. Column 3 accepts text starting with CURVA
        // or text that parses as an azimuth once wrapped as "N … E".
        bool valid = (int)parameter switch {
            0 or 1 or 6 => string.IsNullOrWhiteSpace(text) || ArrivalSurveyTable.IsIdentifier(text),
            2 or 4 => string.IsNullOrWhiteSpace(text) || new[] {"N","S","E","W","O"}.Contains(text.Trim().ToUpperInvariant()),
            3 => string.IsNullOrWhiteSpace(text) || text.StartsWith("CURVA",StringComparison.OrdinalIgnoreCase) || BearingTraverseService.TryAzimuth("N "+text+" E",out _),
            5 => string.IsNullOrWhiteSpace(text) || (DerroteroTableReader.TryNumber(text,out var distance) && distance>0),
            7 or 8 => DerroteroTableReader.TryNumber(text,out var number) && double.IsFinite(number),
            _ => true },
            invalid = !valid;
        // Invalid cells get a dark brown background, and valid cells stay transparent.
        return invalid ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(105,56,35)) : System.Windows.Media.Brushes.Transparent;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
public static class ProductStore
{
    public static Uri StoreUri { get; } = new("https://norvale.example/#tienda");

    public static void Open(Window owner)
    {
        try
        {
            // UseShellExecute is required so the URL opens in the default browser rather than
            // being run as an executable.
            var info = new System.Diagnostics.ProcessStartInfo(StoreUri.AbsoluteUri) { UseShellExecute = true };
            System.Diagnostics.Process.Start(info);
            GeoSiteLog.Write("PRODUCT_STORE_OPENED", StoreUri.AbsoluteUri);
        }
        catch (Exception ex)
        {
            // Any failure is swallowed: the user sees a warning with the address and the exception
            // message, so the store can still be opened by hand.
            var language = UiLanguage.Current;
            GeoSiteNotice.Display(
                language.Choose("Tienda Norvale", "Norvale store"),
                language.Choose("Puedes abrir la tienda en esta dirección: ", "You can open the store at: ") + StoreUri.AbsoluteUri,
                owner, detail: ex.Message, warning: true);
        }
    }
}
