/*
 * A modal dialog edits one colour through linked inputs: a saturation/value plane with a hue
 * slider, R/G/B boxes, a hex box and preset swatches. Every input ends in Refresh, which rewrites
 * all the other inputs from one Color while _updating is set, so their change handlers return
 * early instead of re-entering. Hue, saturation and value are kept in _h, _s and _v; plane drags
 * and the slider change them directly and pass keepHue so the hue is not derived back from RGB.
 * Value gives the hex text in upper case.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.UI;

internal sealed class TableColorWindow : MelteRioWindow
{
    private readonly TextBox _hex = new(), _r = new(), _g = new(), _b = new();
    private readonly Slider _hue = new() { Minimum = 0, Maximum = 360 };
    private readonly Canvas _plane = new() { Height = 210, Background = Brushes.Transparent, ClipToBounds = true, Cursor = System.Windows.Input.Cursors.Cross };
    private readonly Rectangle _hueBase = new();
    /// <summary>
    /// Hit testing is off so a click on the marker reaches the plane below it.
    /// </summary>
    private readonly Ellipse _marker = new() { Width = 10, Height = 10, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
    private readonly Border _sample = new() { Height = 44, CornerRadius = new CornerRadius(6), Margin = new Thickness(10, 0, 0, 0) };
    /// <summary>
    /// Re-entrancy guard: true only inside Refresh.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// These starting values are replaced by the Refresh call at the end of the constructor.
    /// </summary>
    private double _h, _s = 1, _v = 1;

    public string Value => _hex.Text.ToUpperInvariant();

    public TableColorWindow(string initial) : base("3DS GeoSite · Color")
    {
        // Keeps the window inside the work area with 24 pixels to spare on small screens.
        Width = Math.Min(740, SystemParameters.WorkArea.Width - 24); Height = Math.Min(620, SystemParameters.WorkArea.Height - 24);
        var root = new StackPanel();
        Body.Children.Add(new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(new TextBlock { Text = "Elige y edita el color", FontSize = 22, Margin = new Thickness(0, 0, 0, 8) });

        root.Children.Add(_plane);
        // Angle 0 runs left to right, so white fades out as X grows, matching saturation rising
        // with X in Pick.
        var white = new Rectangle { Fill = new LinearGradientBrush(Colors.White, Colors.Transparent, 0) };
        // Angle 90 runs top to bottom, so black deepens as Y grows, matching value falling with Y.
        var black = new Rectangle { Fill = new LinearGradientBrush(Colors.Transparent, Colors.Black, 90) };
        // Children draw in order, so the hue fill is at the bottom and the marker stays on top of
        // both gradients.
        foreach (UIElement child in new UIElement[] { _hueBase, white, black, _marker }) _plane.Children.Add(child);
        _plane.SizeChanged += (_, _) =>
        {
            // Canvas does not stretch its children, so the three layers are resized by hand on
            // each size change.
            foreach (var layer in new[] { _hueBase, white, black }) { layer.Width = _plane.ActualWidth; layer.Height = _plane.ActualHeight; }
            UpdateMarker();
        };
        // Capturing the mouse keeps a drag working outside the plane; Pick clamps the position
        // back inside.
        _plane.MouseLeftButtonDown += (_, e) => { _plane.CaptureMouse(); Pick(e); e.Handled = true; };
        _plane.MouseMove += (_, e) => { if (_plane.IsMouseCaptured && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) Pick(e); };
        _plane.MouseLeftButtonUp += (_, e) => { _plane.ReleaseMouseCapture(); e.Handled = true; };

        root.Children.Add(new TextBlock { Text = "Tonalidad", Margin = new Thickness(0, 10, 0, 4) });
        var strip = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        // Seven stops at 0, 60 … 360 degrees; the last equals the first, so the strip wraps back
        // to red.
        for (int i = 0; i <= 6; i++) strip.GradientStops.Add(new GradientStop(ColorMath.FromHsv(i * 60, 1, 1), i / 6.0));
        root.Children.Add(new Border { Height = 10, Background = strip, CornerRadius = new CornerRadius(4) });
        root.Children.Add(_hue);
        // Only the hue changes and saturation and value are kept; keepHue stops the hue being
        // recomputed from RGB, which carries no hue for greys or black.
        _hue.ValueChanged += (_, e) => { if (_updating) return; _h = e.NewValue; Refresh(ColorMath.FromHsv(_h, _s, _v), true); };

        var rgb = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        for (int i = 0; i < 3; i++)
        {
            rgb.ColumnDefinitions.Add(new ColumnDefinition());
            var panel = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0) };
            panel.Children.Add(new TextBlock { Text = new[] { "R", "G", "B" }[i] });
            panel.Children.Add(new[] { _r, _g, _b }[i]);
            AutomationProperties.SetName(new[] { _r, _g, _b }[i], new[] { "R", "G", "B" }[i]);
            // Each box re-reads all three, so a half-typed value such as empty or 256 fails the
            // parse and nothing updates.
            new[] { _r, _g, _b }[i].TextChanged += (_, _) => ReadRgb();
            Grid.SetColumn(panel, i); rgb.Children.Add(panel);
        }
        root.Children.Add(rgb);

        var hexRow = new Grid(); hexRow.ColumnDefinitions.Add(new ColumnDefinition()); hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        hexRow.Children.Add(_hex); Grid.SetColumn(_sample, 1); hexRow.Children.Add(_sample);
        root.Children.Add(hexRow);
        AutomationProperties.SetName(_hex, "HEX");
        _hex.TextChanged += (_, _) =>
        {
            if (_updating) return;
            var valid = ConstructionTableStyle.ValidColor(_hex.Text);
            // An invalid hex only turns the border orange-red; the other fields keep the last
            // valid colour.
            _hex.BorderBrush = valid ? Palette("BorderSoft") : Brushes.OrangeRed;
            if (valid) Refresh((Color)ColorConverter.ConvertFromString(_hex.Text)!);
        };

        var swatches = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var color in new[] { "#04284F", "#06417C", "#075DB1", "#0879E6", "#1196FF", "#38B4FF", "#70CFFF", "#ABE6FF", "#E8FBFF", "#000000", "#FFFFFF", "#FF0000" })
        {
            var button = new Button { Width = 38, Height = 32, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(2), ToolTip = color };
            button.Content = new Border { Background = (Brush)new BrushConverter().ConvertFromString(color)!, Width = 24, Height = 20, CornerRadius = new CornerRadius(3) };
            // foreach gives each iteration its own color variable, so every button applies its own
            // swatch.
            button.Click += (_, _) => Refresh((Color)ColorConverter.ConvertFromString(color)!);
            swatches.Children.Add(button);
        }
        root.Children.Add(swatches);

        // An empty or invalid initial value falls back to black; hue, saturation and value are
        // then derived from the colour.
        Refresh(ConstructionTableStyle.ValidColor(initial) ? (Color)ColorConverter.ConvertFromString(initial)! : Colors.Black, false);
        AddAction("Cancelar", () => DialogResult = false, false, true);
        AddAction("Usar color", () => {
            // Checked again because a box can hold text that was never applied, e.g. R "300" while
            // hex still shows the last valid colour.
            if (!ConstructionTableStyle.ValidColor(_hex.Text) || System.Linq.Enumerable.Any(new[] { _r, _g, _b }, box => !byte.TryParse(box.Text, out _)))
            { GeoSiteNotice.Display("Revisa el color", "Introduce RGB de 0 a 255 y un color con formato #RRGGBB.", this); return; }
            DialogResult = true;
        }, true, false);
    }

    private void Pick(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(_plane);
        // Math.Max(1, …) avoids division by zero before layout; a click at (150, 42) on a 300×210
        // plane gives s 0.5 and v 1 − 0.2 = 0.8.
        _s = Math.Clamp(p.X / Math.Max(1, _plane.ActualWidth), 0, 1);
        _v = 1 - Math.Clamp(p.Y / Math.Max(1, _plane.ActualHeight), 0, 1);
        Refresh(ColorMath.FromHsv(_h, _s, _v), true);
    }

    private void UpdateMarker()
    {
        // Subtracting 5 centres the 10-pixel marker on the picked point.
        Canvas.SetLeft(_marker, _s * _plane.ActualWidth - 5);
        Canvas.SetTop(_marker, (1 - _v) * _plane.ActualHeight - 5);
    }

    private void ReadRgb()
    {
        if (_updating) return;
        if (byte.TryParse(_r.Text, out var r) && byte.TryParse(_g.Text, out var g) && byte.TryParse(_b.Text, out var b)) Refresh(Color.FromRgb(r, g, b), false);
    }

    private void Refresh(Color color, bool keepHue = false)
    {
        _updating = true;
        try
        {
            if (!keepHue) { var hsv = ColorMath.ToHsv(color); _h = hsv[0]; _s = hsv[1]; _v = hsv[2]; }
            // Always written as #RRGGBB in upper case; alpha is dropped.
            _hex.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            _hex.BorderBrush = Palette("BorderSoft");
            _r.Text = color.R.ToString(CultureInfo.InvariantCulture);
            _g.Text = color.G.ToString(CultureInfo.InvariantCulture);
            _b.Text = color.B.ToString(CultureInfo.InvariantCulture);
            // Set while _updating is true, so the slider's handler returns without acting.
            _hue.Value = _h;
            _hueBase.Fill = new SolidColorBrush(ColorMath.FromHsv(_h, 1, 1));
            _sample.Background = new SolidColorBrush(color);
            UpdateMarker();
        }
        finally { _updating = false; }
    }
}
