/*
 * Supplies presentation helpers for the main window. One method draws a compass needle onto a
 * canvas from a bearing in degrees. Two binding converters colour grid cells: one marks values
 * found in a shared table of computed results, the other shades source cells whose text fails that
 * column's check. A static helper opens the online store through the shell and shows a notice if
 * that fails.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Branding;
#pragma warning disable CS0169, CS0649
namespace MelteRio.GeoSite.UI;
public partial class GeoSiteWindow
{
    public sealed record CurveReviewRow(
        string From,
        string To,
        string Bearing,
        string Distance,
        string Vertex,
        string North,
        string East);
    /// <summary>
    /// Canvas centre is (180,180) and angles run clockwise from straight up, because screen y grows
    /// downward. For example, 90° with length 100 gives sin 1 and cos 0, so the tip is at
    /// (280,180), pointing east. Shapes are added without clearing, so repeated calls stack
    /// needles.
    /// </summary>
    private void DrawCompass(double degrees, double length, Brush brush)
    {
        var r = degrees * Math.PI / 180;
        var x2 = 180 + length * Math.Sin(r);
        var y2 = 180 - length * Math.Cos(r);
        var line = new Line { X1 = 180, Y1 = 180, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        CompassCanvas.Children.Add(line);
        var tangentX = Math.Sin(r); var tangentY = -Math.Cos(r);
        var normalX = -tangentY; var normalY = tangentX;
        // The arrowhead tip sits on the needle end, and its base is 18 units back along the
        // needle, spread 8 units to each side along the perpendicular.
        var arrow = new Polygon { Fill = brush, Points = new PointCollection { new(x2, y2), new(x2 - tangentX * 18 + normalX * 8, y2 - tangentY * 18 + normalY * 8), new(x2 - tangentX * 18 - normalX * 8, y2 - tangentY * 18 - normalY * 8) } };
        CompassCanvas.Children.Add(arrow);
        var center = new Ellipse { Width = 10, Height = 10, Fill = brush };
        // Offsetting the 10-unit dot by 5 centres it on (180,180).
        Canvas.SetLeft(center, 175); Canvas.SetTop(center, 175); CompassCanvas.Children.Add(center);
    }

    /// <summary>
    /// The field order follows the Win32 MINMAXINFO layout, so reordering would misplace values
    /// marshalled into it.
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
        /// <summary>
        /// In the Win32 MONITORINFO contract this is cbSize, which is expected to hold the struct's
        /// byte size before the call.
        /// </summary>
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
/// Each instance serves one column. With the tooltip flag set it returns explanatory text;
/// otherwise it returns a brush. The dictionary is read at conversion time, so entries keyed by
/// (row, column) that are added later show up on the next re-evaluation.
/// </summary>
internal sealed class CalculatedCellPresentation : IMultiValueConverter
{
    private Dictionary<(DataRow, int), string> _cells;

    private int _column;

    private bool _tooltip;

    public CalculatedCellPresentation(Dictionary<(DataRow, int), string> cells, int column, bool tooltip)
    {
        _cells = cells;
        _column = column;
        _tooltip = tooltip;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        string? value = null;
        // A first value that is not a row view leaves value null, so the cell is treated as
        // entered data.
        if (values[0] is DataRowView view)
        {
            _cells.TryGetValue((view.Row, _column), out value);
        }
        if (_tooltip)
        {
            if (value == null)
            {
                return UiLanguage.Current.Choose("Dato ingresado o leído de la fuente.", "Entered value or original source reading.");
            }
            return UiLanguage.Current.Choose("Calculado: ", "Calculated: ") + value;
        }
        if (value == null)
        {
            return Brushes.White;
        }
        // Light blue marks computed cells; a new brush is created on each call.
        return new SolidColorBrush(Color.FromRgb(121, 215, 255));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

internal sealed class SourceCellReviewColor : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? raw = value?.ToString();
        if (raw == null)
        {
            raw = "";
        }
        string text = raw;
        // The parameter must be a boxed int; any other type makes this cast throw.
        int column = (int)parameter;
        bool valid;
        switch (column)
        {
            case 0:
            case 1:
            case 6:
                valid = string.IsNullOrWhiteSpace(text) || ArrivalSurveyTable.IsIdentifier(text);
                break;
            case 2:
            case 4:
                // Text is trimmed and uppercased before matching, so " s " passes.
                valid = string.IsNullOrWhiteSpace(text) || new string[5] { "N", "S", "E", "W", "O" }.Contains(text.Trim().ToUpperInvariant());
                break;
            case 3:
                // The text is wrapped as "N <text> E" so a bare angle such as "45 30" parses as a
                // quadrant bearing. Text starting with "CURVA" in any case is accepted without
                // parsing.
                valid = string.IsNullOrWhiteSpace(text) || text.StartsWith("CURVA", StringComparison.OrdinalIgnoreCase) || BearingTraverseService.TryAzimuth("N " + text + " E", out _);
                break;
            case 5:
                valid = string.IsNullOrWhiteSpace(text) || DerroteroTableReader.TryNumber(text, out var distance) && distance > 0.0;
                break;
            case 7:
            case 8:
                // Unlike the other columns, a blank here is invalid, because it must parse to a
                // finite number.
                valid = DerroteroTableReader.TryNumber(text, out var coordinate) && double.IsFinite(coordinate);
                break;
            default:
                valid = true;
                break;
        }
        if (!valid)
        {
            // A dark brown background flags the invalid cell; valid cells stay transparent.
            return new SolidColorBrush(Color.FromRgb(105, 56, 35));
        }
        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public static class ProductStore
{
    public static Uri StoreUri { get; } = new Uri("https://store.example/#tienda");

    public static void Open(Window? owner)
    {
        try
        {
            // Shell execution hands the address to the default handler. The log entry is written
            // only if the launch does not throw.
            Process.Start(new ProcessStartInfo(StoreUri.AbsoluteUri) { UseShellExecute = true });
            GeoSiteLog.Write("PRODUCT_STORE_OPENED", StoreUri.AbsoluteUri, null);
        }
        catch (Exception ex)
        {
            UiLanguage current = UiLanguage.Current;
            // The notice includes the store address so it can be opened by hand, along with the
            // exception message.
            GeoSiteNotice.Display(current.Choose("Tienda FENDELOR", "FENDELOR store"), current.Choose("Puedes abrir la tienda en esta dirección: ", "You can open the store at: ") + StoreUri.AbsoluteUri, owner, 0, ex.Message, true);
        }
    }
}
