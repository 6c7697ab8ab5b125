/*
 * Shows a password entry with an eye button that swaps between a masked PasswordBox and a plain
 * TextBox stacked in the same Grid cell. Toggle copies the text between the two boxes and then
 * sets which one is visible. The _sync flag stops those programmatic copies, and Clear, from
 * raising Changed, so listeners only hear about user edits. DrawEye rebuilds the button icon,
 * tooltip and accessible name after each state change.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.UI;

/// <summary>One-click switch between masked and explicitly revealed credential entry.</summary>
public sealed class AccountPasswordField : Grid
{
    private readonly PasswordBox _masked;
    private readonly TextBox _revealed;
    private readonly Button _eye;
    private bool _visible;
    /// <summary>
    /// True only while this class writes to the boxes itself; both change handlers check it before
    /// raising Changed.
    /// </summary>
    private bool _sync;
    public event EventHandler? Changed;
    /// <summary>
    /// Reads from whichever box is active, because the hidden box can hold stale or cleared text.
    /// </summary>
    public string Password => _visible ? _revealed.Text : _masked.Password;
    public bool IsRevealed => _visible;
    public AccountPasswordField()
    {
        // The right padding of 46 keeps typed text clear of the button, which is 38 wide with a 5
        // right margin.
        _masked = new PasswordBox { MaxLength = 128, MinHeight = 42, Padding = new Thickness(11, 8, 46, 8), BorderThickness = new Thickness(0) };
        _revealed = new TextBox { MaxLength = 128, MinHeight = 42, Padding = new Thickness(11, 8, 46, 8), BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed };
        // Not focusable, so a click toggles without taking focus from the text; Toggle then moves
        // focus itself.
        _eye = new Button { Width = 38, MinHeight = 30, Padding = new Thickness(8), Margin = new Thickness(0, 3, 5, 3), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        // Replaces the default template so the box draws no chrome of its own; the content host
        // must keep the PART_ContentHost name.
        _masked.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='PasswordBox'><Border Background='Transparent' Padding='{TemplateBinding Padding}'><ScrollViewer x:Name='PART_ContentHost'/></Border></ControlTemplate>");
        Children.Add(_masked); Children.Add(_revealed); Children.Add(_eye);
        _eye.Click += (_, _) => Toggle();
        _masked.PasswordChanged += (_, _) => { if (!_sync) Changed?.Invoke(this, EventArgs.Empty); };
        _revealed.TextChanged += (_, _) => { if (!_sync) Changed?.Invoke(this, EventArgs.Empty); };
        // Brushes are looked up on Loaded, when the control can reach resources from its
        // ancestors.
        Loaded += (_, _) =>
        {
            foreach (var item in new Control[] { _masked, _revealed })
            {
                item.Background = Brushes.Transparent; item.Foreground = (System.Windows.Media.Brush)FindResource("TextMain");
            }
            _masked.CaretBrush = _revealed.CaretBrush = (System.Windows.Media.Brush)FindResource("AccentText");
            DrawEye();
        };
    }

    public void Clear()
    {
        _sync = true;
        _masked.Clear(); _revealed.Clear();
        _sync = false; _visible = false;
        _masked.Visibility = Visibility.Visible; _revealed.Visibility = Visibility.Collapsed;
        DrawEye();
    }

    /// <summary>
    /// Does nothing if the text is already masked.
    /// </summary>
    public void Conceal() { if (_visible) Toggle(); }
    public void Toggle()
    {
        _sync = true;
        // Clears the TextBox after copying the text back, so plain text does not linger in the
        // hidden control.
        if (_visible) { _masked.Password = _revealed.Text; _revealed.Clear(); }
        else _revealed.Text = _masked.Password;
        _visible = !_visible;
        _masked.Visibility = _visible ? Visibility.Collapsed : Visibility.Visible;
        _revealed.Visibility = _visible ? Visibility.Visible : Visibility.Collapsed;
        _sync = false; DrawEye();
        // Puts the caret at the end of the copied text.
        if (_visible) { _revealed.Focus(); _revealed.CaretIndex = _revealed.Text.Length; }
        else _masked!.Focus();
    }

    private void DrawEye()
    {
        string data = _visible
            ? "M2,12 Q12,1 22,12 Q12,23 2,12 M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12"
            : "M3,9 Q12,21 21,9 M4,14 L2,17 M9,17 L8,21 M15,17 L16,21 M20,14 L22,17";
        var outline = new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = TryFindResource("AccentText") as Brush ?? Brushes.LightSkyBlue, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        var icon = new Viewbox { Width = 20, Height = 20, Child = new Canvas { Width = 24, Height = 24, Children = { outline } }, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(1, 1) };
        _eye.Content = icon;
        _eye.ToolTip = UiLanguage.Current.Choose(_visible ? "Ocultar contraseña" : "Mostrar contraseña", _visible ? "Hide password" : "Show password");
        // The tooltip text is also used as the automation name, so screen readers announce the
        // action the button will perform next.
        AutomationProperties.SetName(_eye, _eye.ToolTip!.ToString());
        // Before load, the icon is drawn with no animation; after load, each redraw scales the
        // icon vertically from 0.15 to 1 over 100 ms.
        if (IsLoaded) ((ScaleTransform)icon.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.15, 1, TimeSpan.FromMilliseconds(100)));
    }
}
