/*
 * Supplies the shared look of the add-in's windows: a logo bitmap cached per size, a borderless
 * themed window base with a title bar, a body and an action row, a notice dialog built on that
 * base, and native frame settings. GetIcon crops one embedded PNG and renders it into a square
 * bitmap once per requested size. MelteRioWindow uses that bitmap for its icon and title bar, and
 * calls NativeWindowFrame.Attach so that corners, border and clip follow the window state. Text
 * goes through the static Localize delegate when constructors set it, again on Loaded, and
 * whenever RefreshLanguages raises the shared event. GeoSiteNotice fills Body and Actions and is
 * shown modally through Display or Confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace MelteRio.GeoSite.Branding;

public static class GeoSiteBranding
{
    /// <summary>
    /// Manifest resource name of the logo. GetIcon throws InvalidOperationException if the assembly
    /// does not embed it under exactly this name.
    /// </summary>
    private const string ResourceName = "MelteRio.GeoSite.Branding.Official.png";
    /// <summary>
    /// Cache of rendered icons keyed by pixel size, so the PNG is decoded only the first time a
    /// given size is requested.
    /// </summary>
    private static readonly Dictionary<int, BitmapSource> Icons = new();

    /// <summary>
    /// Returns a square pixels×pixels logo bitmap. Sizes 16 to 512 inclusive are accepted, and the
    /// result is frozen and reused on later calls with the same size.
    /// </summary>
    public static BitmapSource GetIcon(int pixels)
    {
        if (pixels is < 16 or > 512)
            throw new ArgumentOutOfRangeException(nameof(pixels));

        // A cache hit returns the same frozen instance, so callers share one bitmap per size.
        if (Icons.TryGetValue(pixels, out BitmapSource? cached))
            return cached;

        using Stream stream = typeof(GeoSiteBranding).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("No se encontró el logo oficial de GeoSite.");
        // OnLoad reads the whole image while the stream is open, so the image stays usable after
        // the using block disposes the stream.
        var source = (BitmapSource)BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames[0];
        // Only this 936×914 region of the embedded image is drawn, and all later geometry is in
        // units of this crop.
        var crop = new CroppedBitmap(source, new Int32Rect(160, 130, 936, 914));
        crop.Freeze();

        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            // The 936-unit width is scaled to pixels-1 so that the 0.5 horizontal offset leaves
            // half a pixel free on each side. For 32 px, scale = 31/936 ≈ 0.0331.
            double scale = (pixels - 1d) / 936d;
            // Centres the shorter 914-unit height vertically. For 32 px the scaled height is about
            // 30.27, giving a top offset of about (32-30.27)/2 ≈ 0.86.
            context.PushTransform(new TranslateTransform(0.5, (pixels - 914d * scale) / 2d));
            context.PushTransform(new ScaleTransform(scale, scale));
            // Rounds the corners with a 168-unit radius in crop space, which at 32 px comes to
            // about 5.6 px.
            context.PushClip(new RectangleGeometry(new Rect(0, 0, 936, 914), 168, 168));
            context.DrawImage(crop, new Rect(0, 0, 936, 914));
            // Pops the clip, scale and translate in the reverse order of the pushes.
            context.Pop();
            context.Pop();
            context.Pop();
        }

        // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly pixels
        // wide and high.
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the cached bitmap immutable before it is stored and handed out.
        bitmap.Freeze();
        Icons.Add(pixels, bitmap);
        return bitmap;
    }
}

public class MelteRioWindow : Window
{
    /// <summary>
    /// Translation hook applied to every user-visible string. The default returns the text
    /// unchanged until the host assigns another function.
    /// </summary>
    public static Func<string, string> Localize { get; set; } = text => text;

    /// <summary>
    /// Static, so one RefreshLanguages call re-translates every open MelteRioWindow that has
    /// subscribed.
    /// </summary>
    private static event EventHandler? LanguageRefresh;
    public static void RefreshLanguages() => LanguageRefresh?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Runs on Loaded and on each language refresh, translating the title and then the literal text
    /// found in the visual tree.
    /// </summary>
    private void TranslateContent(object? sender, EventArgs args)
    {
        // Keeps the brand prefix literal and passes only the part after it to Localize.
        Title = Title.StartsWith("FENDELOR GeoSite · ", StringComparison.Ordinal)
            ? "FENDELOR GeoSite · " + Localize(Title["FENDELOR GeoSite · ".Length..]) : Localize(Title);
        Title = Localize(Title);
        Walk(this);

        static void Walk(DependencyObject node)
        {
            // Skips TextBlocks created by control templates and TextBlocks whose Text is bound.
            // String Button content and bound text such as the title bar are handled elsewhere, so
            // this avoids translating them a second time.
            if (node is TextBlock text && text.TemplatedParent is null
                && !BindingOperations.IsDataBound(text, TextBlock.TextProperty))
                text.Text = Localize(text.Text);
            if (node is Button { Content: string content })
                ((Button)node).Content = Localize(content);
            if (node is Expander { Header: string header })
                ((Expander)node).Header = Localize(header);
            if (node is FrameworkElement { ToolTip: string tip } element)
                element.ToolTip = Localize(tip);

            // Depth-first over the visual tree, so only elements already realized (for example
            // after Loaded) are reached.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                Walk(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// Middle row where subclasses place their content.
    /// </summary>
    public Grid Body { get; } = new();
    /// <summary>
    /// Bottom row of right-aligned buttons that AddAction fills.
    /// </summary>
    public WrapPanel Actions { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
    };

    public MelteRioWindow(string title)
    {
        title = Localize(title);
        Title = title; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13; UseLayoutRounding = true; SnapsToDevicePixels = true;
        // Caps the size to the work area minus a 24-unit margin. On a 728-high work area the
        // height stays 460, while on a 400-high one it becomes 376 and MinHeight falls to 280.
        Width = Math.Min(640, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(460, SystemParameters.WorkArea.Height - 24);
        MinWidth = Math.Min(420, Width);
        MinHeight = Math.Min(280, Height);
        MaxHeight = SystemParameters.WorkArea.Height; MaxWidth = SystemParameters.WorkArea.Width;
        // Loads Theme.xaml from this assembly. Palette, FindResource and the button styles below
        // depend on it, so it must be merged before any of them run.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/" + typeof(MelteRioWindow).Assembly.GetName().Name + ";component/UI/Theme.xaml")
        });
        Background = Palette("BlueDark"); Foreground = Palette("TextMain");
        Icon = GeoSiteBranding.GetIcon(32);
        // Replaces the system frame. The 34-unit caption height matches the first grid row, so
        // that row acts as the draggable title bar.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 34,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            UseAeroCaptionButtons = false
        });
        // Attached before TranslateContent is added, so on Loaded the frame handler runs first.
        NativeWindowFrame.Attach(this);
        Loaded += TranslateContent;
        // The subscription to the static event lasts until Closed removes it.
        LanguageRefresh += TranslateContent;
        Closed += (_, _) => LanguageRefresh -= TranslateContent;

        // The outer border takes the 12-unit corner radius and the 1-unit border, which
        // NativeWindowFrame later resets to 0 when the window is maximized.
        var shell = new Border
        {
            Background = Background,
            BorderBrush = Palette("BorderSoft"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };
        var root = new Grid();
        shell.Child = root;
        Content = shell;

        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var title_bar = new Grid();
        title_bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        title_bar.ColumnDefinitions.Add(new ColumnDefinition());
        title_bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title_bar.Children.Add(new Image
        {
            Source = GeoSiteBranding.GetIcon(36), Width = 18, Height = 18,
            Margin = new Thickness(10, 0, 0, 0)
        });
        var title_text = new TextBlock
        {
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Bound to Title so that retitling and language refresh show up here. Because the binding
        // exists, Walk leaves this TextBlock alone.
        title_text.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = this });
        Grid.SetColumn(title_text, 1);
        title_bar.Children.Add(title_text);
        var close = new Button
        {
            Content = "×", FontSize = 22, Style = (Style)FindResource("ChromeCloseButton"), ToolTip = Localize("Cerrar")
        };
        // Without this the caption area would take the mouse input and the close button could not
        // be clicked.
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        title_bar.Children.Add(close);
        root.Children.Add(new Border { Background = Palette("Surface"), CornerRadius = new CornerRadius(12, 12, 0, 0), Child = title_bar });

        Body.Margin = new Thickness(22, 18, 22, 10);
        Grid.SetRow(Body, 1); root.Children.Add(Body);

        var actions = new Border
        {
            BorderBrush = Palette("BorderSoft"), BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            Padding = new Thickness(22, 12, 22, 10), Child = Actions
        };
        Grid.SetRow(actions, 2); root.Children.Add(actions);

        // Escape closes the window without setting DialogResult, so ShowDialog returns
        // false-or-null and Confirm reports false.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; } };
    }

    /// <summary>
    /// FindResource throws if the theme does not define the key.
    /// </summary>
    protected Brush Palette(string name) => (Brush)FindResource(name);

    /// <summary>
    /// Adds a localized button to the action row. Primary buttons get the "PrimaryButton" style and
    /// become the Enter default; the others use the implicit Button style. A cancel button also
    /// responds to Escape.
    /// </summary>
    public Button AddAction(string text, Action action, bool primary = false, bool cancel = false)
    {
        var button = new Button
        {
            Content = Localize(text),
            Margin = new Thickness(8, 0, 0, 4),
            MinWidth = 100,
            Style = (Style)FindResource(primary ? "PrimaryButton" : typeof(Button)),
            IsCancel = cancel,
            IsDefault = primary
        };
        button.Click += (_, _) => action();
        Actions.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Chooses the owner in order: a visible WPF window, then a native handle, and otherwise
    /// centring on the screen, since CenterOwner needs an owner.
    /// </summary>
    public void SetOwner(Window? owner, nint handle = default)
    {
        if (owner is not null && owner.IsVisible)
            Owner = owner;
        else if (handle != nint.Zero)
            new WindowInteropHelper(this).Owner = handle;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
}

/// <summary>Aviso modal corporativo empleado por los módulos de GeoSite.</summary>
public sealed class GeoSiteNotice : MelteRioWindow
{
    /// <summary>
    /// The base receives the prefixed title for the window caption, while the unprefixed, localized
    /// title is shown as the large heading.
    /// </summary>
    public GeoSiteNotice(string title, string message, string? details = null, bool error = false, bool confirm = false)
        : base("FENDELOR GeoSite · " + title)
    {
        title = Localize(title); message = Localize(message);
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = title, FontSize = 21, TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette(error ? "ErrorBrush" : "AccentText"),
            Margin = new Thickness(0, 0, 0, 12)
        });
        content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 21 });
        // The details block appears only when details has non-whitespace text; it is read-only,
        // scrolls, and is collapsed inside an expander.
        if (!string.IsNullOrWhiteSpace(details))
        {
            var detail = new TextBox
            {
                Text = details, IsReadOnly = true, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 200
            };
            content.Children.Add(new Expander { Header = Localize("Ver detalles"), Content = detail,
                Margin = new Thickness(0, 16, 0, 0), Foreground = Palette("AccentText") });
        }
        Body.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

        if (confirm)
        {
            // In confirm mode Enter selects CANCELAR, overriding AddAction's defaults, so the
            // non-default choice needs an explicit click on CONTINUAR.
            AddAction("CANCELAR", () => DialogResult = false, cancel: true).IsDefault = true;
            AddAction("CONTINUAR", () => DialogResult = true, primary: true).IsDefault = false;
        }
        else
        {
            AddAction("ENTENDIDO", () => DialogResult = true, primary: true).IsDefault = true;
        }
    }

    /// <summary>
    /// Shows a one-button notice modally and blocks until it closes. The result is not reported.
    /// </summary>
    public static void Display(string title, string message, Window? owner = null,
        nint handle = default, string? details = null, bool error = false)
    {
        var dialog = new GeoSiteNotice(title, message, details, error, false);
        dialog.SetOwner(owner, handle);
        dialog.ShowDialog();
    }

    public static bool Confirm(string title, string message, Window? owner = null)
    {
        var dialog = new GeoSiteNotice(title, message, null, false, true);
        dialog.SetOwner(owner);
        // True only when CONTINUAR set DialogResult; cancel, Escape and the close button all yield
        // false.
        return dialog.ShowDialog() == true;
    }
}

/// <summary>
/// Keeps the window's native DWM attributes and its content clip matched to its current state.
/// </summary>
internal static class NativeWindowFrame
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint window, int attribute, ref uint value, int size);

    public static void Attach(Window window)
    {
        // The native handle exists from SourceInitialized on. Loaded, activation and state changes
        // re-apply because the settings depend on focus and maximized state.
        window.SourceInitialized += (_, _) => Apply(window);
        window.Loaded += (_, _) =>
        {
            // Re-clips after each resize, since the clip geometry is fixed to the content's size
            // at the moment it is built.
            if (window.Content is Border frame && frame.Child is FrameworkElement content)
                content.SizeChanged += (_, _) => ClipContent(window, frame, content);
            Apply(window);
        };
        window.Activated += (_, _) => Apply(window);
        window.Deactivated += (_, _) => Apply(window);
        window.StateChanged += (_, _) => Apply(window);
    }

    public static void Apply(Window window)
    {
        // Clips content first, then skips the native calls while no handle exists yet.
        if (!OperatingSystem.IsWindows()) return;
        if (window.Content is Border frame && frame.Child is FrameworkElement content)
            ClipContent(window, frame, content);
        nint handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return;

        const uint DWMWCP_DONOTROUND = 1;
        const uint DWMWCP_ROUND = 2;
        const uint DWMWA_COLOR_NONE = 0xFFFFFFFE;
        uint noBorder = DWMWA_COLOR_NONE;
        uint captionColor = 0x00532F0C;
        uint darkMode = 1;
        // Maximized windows get square corners and all others rounded, matching the radius that
        // ClipContent uses.
        uint corners = window.WindowState == WindowState.Maximized ? DWMWCP_DONOTROUND : DWMWCP_ROUND;
        // The return codes are not checked; they are only written into the log entry below.
        int corners_result = DwmSetWindowAttribute(handle, 33, ref corners, sizeof(uint));
        int border_result = DwmSetWindowAttribute(handle, 34, ref noBorder, sizeof(uint));
        int caption_result = DwmSetWindowAttribute(handle, 35, ref captionColor, sizeof(uint));
        int dark_mode_result = DwmSetWindowAttribute(handle, 20, ref darkMode, sizeof(uint));
        Services.GeoSiteLog.Write("WINDOW_FRAME_APPLIED", System.Text.Json.JsonSerializer.Serialize(new
        { border = border_result, caption = caption_result, darkMode = dark_mode_result, corners = corners_result }));
    }

    private static void ClipContent(Window window, Border frame, FrameworkElement content)
    {
        bool maximized = window.WindowState == WindowState.Maximized;
        // Example: a normal window has radius 12 and border 1, so the content clip uses 11 and
        // fits inside the border; when maximized both are 0.
        double radius = maximized ? 0 : 12;
        const double borderThickness = 1;
        frame.CornerRadius = new CornerRadius(radius);
        frame.BorderThickness = new Thickness(maximized ? 0 : 1);
        var chrome = WindowChrome.GetWindowChrome(window);
        // Keeps the chrome's hit-test corners equal to the drawn radius.
        if (chrome is not null) chrome.CornerRadius = new CornerRadius(radius);
        double innerRadius = Math.Max(0, radius - borderThickness);
        var clip = new System.Windows.Media.RectangleGeometry(
            new Rect(content.RenderSize), innerRadius, innerRadius);
        clip.Freeze();
        content.Clip = clip;
        content.ClipToBounds = true;
    }
}
