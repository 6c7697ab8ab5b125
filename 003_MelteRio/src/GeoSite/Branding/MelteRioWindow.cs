/*
 * Gives a borderless WPF window a custom look: a rounded, bordered frame, a drawn title bar with
 * icon and close button, a body grid and a footer row for action buttons. NativeWindowFrame hooks
 * the window's lifecycle events and re-applies DWM window attributes and the content clip whenever
 * state or size changes. MelteRioWindow builds the visual tree in its constructor, then passes
 * text through the static Localize delegate when it loads and whenever RefreshLanguages is called.
 * Theme.xaml must be merged before any Palette or style lookup, because those lookups read from
 * it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.Branding;

internal static class NativeWindowFrame
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint window,
        int attribute,
        ref uint value,
        int size);

    /// <summary>
    /// Hooks SourceInitialized, Loaded, Activated, Deactivated and StateChanged so the frame is
    /// re-applied after each of these events. SizeChanged is hooked only once Loaded fires, because
    /// the clip is built from the content's RenderSize and must be rebuilt whenever that size
    /// changes.
    /// </summary>
    public static void Attach(Window window)
    {
        window.SourceInitialized += (_, _) => Apply(window);
        window.Loaded += (_, _) =>
        {
            if (window.Content is Border frame && frame.Child is FrameworkElement content)
            {
                content.SizeChanged += (_, _) => ClipContent(window, frame, content);
            }

            Apply(window);
        };
        window.Activated += (_, _) => Apply(window);
        window.Deactivated += (_, _) => Apply(window);
        window.StateChanged += (_, _) => Apply(window);
    }

    /// <summary>
    /// The clip runs before the handle check, so the WPF-side corners are updated even when the
    /// native window is not created yet. Each DWM call returns a result code; the codes are only
    /// logged, and a failure does not stop the other calls.
    /// </summary>
    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        if (window.Content is Border frame && frame.Child is FrameworkElement content)
        {
            ClipContent(window, frame, content);
        }

        var handle = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized there is no native window, so the DWM calls are skipped and run
        // again on a later event.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var borderColor = 0xfffffffeu;
        var captionColor = 0x00532f0cu;
        var darkMode = 1u;
        // Uses corner value 1 when maximized and 2 otherwise, matching the 0 or 12 radius that
        // ClipContent picks.
        var corner = (uint)(window.WindowState == WindowState.Maximized ? 1 : 2);
        var cornerResult = DwmSetWindowAttribute(handle, 33, ref corner, sizeof(uint));
        var result = DwmSetWindowAttribute(handle, 34, ref borderColor, sizeof(uint));
        var captionResult = DwmSetWindowAttribute(handle, 35, ref captionColor, sizeof(uint));
        var darkModeResult = DwmSetWindowAttribute(handle, 20, ref darkMode, sizeof(uint));
        GeoSiteLog.Write("WINDOW_FRAME_APPLIED", System.Text.Json.JsonSerializer.Serialize(new
        {
            borderColor = result,
            captionColor = captionResult,
            darkMode = darkModeResult,
            cornerPreference = cornerResult
        }));
    }

    /// <summary>
    /// Makes the Border, the WindowChrome and the clip agree on one radius: 12 when normal, 0 when
    /// maximized. The clip radius subtracts the border width so the content sits inside the curved
    /// edge. For example, 12 minus 1 gives 11; when maximized, 0 minus 0 gives 0, and Math.Max
    /// keeps the value from going negative.
    /// </summary>
    private static void ClipContent(Window window, Border frame, FrameworkElement content)
    {
        var radius = window.WindowState == WindowState.Maximized ? 0.0 : 12.0;
        frame.CornerRadius = new CornerRadius(radius);
        frame.BorderThickness = new Thickness(window.WindowState == WindowState.Maximized ? 0 : 1);
        var chrome = WindowChrome.GetWindowChrome(window);
        if (chrome is not null)
        {
            chrome.CornerRadius = new CornerRadius(radius);
        }

        var contentRadius = Math.Max(0, radius - frame.BorderThickness.Left);
        var geometry = new System.Windows.Media.RectangleGeometry(
            new Rect(content.RenderSize),
            contentRadius,
            contentRadius);
        // Freezing makes the geometry read-only, so WPF does not track it for changes. A new
        // geometry is built on each call anyway.
        geometry.Freeze();
        content.Clip = geometry;
        content.ClipToBounds = true;
    }
}

public class MelteRioWindow : Window
{
    /// <summary>
    /// Is static, so one RefreshLanguages call reaches every open window. Each window subscribes in
    /// its constructor and unsubscribes on Closed, so closed windows are not kept alive or
    /// translated.
    /// </summary>
    private static event EventHandler? LanguageRefresh;

    public static void RefreshLanguages() => LanguageRefresh?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Localizes the title and then walks the whole visual tree. TextBlocks that come from a
    /// template or have a bound Text are skipped, so the title-bar text, which is bound to Title,
    /// follows the Title property instead. Buttons, Expander headers and tooltips are translated
    /// only when their value is a plain string.
    /// </summary>
    private void TranslateContent(object? sender, EventArgs args)
    {
        Title = Title.StartsWith("FENDELOR GeoSite · ", StringComparison.Ordinal)
            ? "FENDELOR GeoSite · " + Localize(Title["FENDELOR GeoSite · ".Length..])
            : Localize(Title);
        Title = Localize(Title);
        void Walk(DependencyObject node)
        {
            if (node is TextBlock textBlock && textBlock.TemplatedParent is null
                && !System.Windows.Data.BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty))
            {
                textBlock.Text = Localize(textBlock.Text);
            }

            if (node is Button { Content: string buttonText } button)
            {
                button.Content = Localize(buttonText);
            }

            if (node is Expander { Header: string expanderText } expander)
            {
                expander.Header = Localize(expanderText);
            }

            if (node is FrameworkElement element && element.ToolTip is string toolTipText)
            {
                element.ToolTip = Localize(toolTipText);
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                Walk(VisualTreeHelper.GetChild(node, i));
            }
        }

        Walk(this);
    }

    /// <summary>
    /// Defaults to returning the text unchanged, so windows still show their source strings when no
    /// translator is assigned.
    /// </summary>
    public static Func<string, string> Localize { get; set; } = static text => text;
    public Grid Body { get; } = new();
    public WrapPanel Actions { get; } = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    public MelteRioWindow(string title)
    {
        title = Localize(title);
        Title = title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        FontSize = 13;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // Fits the window inside the work area with a 24-pixel margin. On a 600-pixel-wide work
        // area, Width becomes min(640, 576) = 576 and MinWidth becomes min(420, 576) = 420.
        Width = Math.Min(640, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(460, SystemParameters.WorkArea.Height - 24);
        MinWidth = Math.Min(420, Width);
        MinHeight = Math.Min(280, Height);
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        // Must come before the Palette and FindResource calls below; FindResource throws when a
        // key is not found.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/" + typeof(MelteRioWindow).Assembly.GetName().Name + ";component/UI/Theme.xaml")
        });
        Background = Palette("BlueDark");
        Foreground = Palette("TextMain");
        Icon = GeoSiteBranding.GetIcon(32);
        // CaptionHeight 34 matches the first layout row, so the whole title-bar strip drags the
        // window. A GlassFrameThickness of 0 leaves the frame to the custom Border.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 34,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            UseAeroCaptionButtons = false
        });
        NativeWindowFrame.Attach(this);

        var frame = new Border
        {
            Background = Background,
            BorderBrush = Palette("BorderSoft"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };
        Content = frame;

        var layout = new Grid();
        frame.Child = layout;
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var titleBar = new Grid();
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition());
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleBar.Children.Add(new System.Windows.Controls.Image
        {
            Source = GeoSiteBranding.GetIcon(36),
            Width = 18,
            Height = 18,
            Margin = new Thickness(10, 0, 0, 0)
        });
        var titleText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = this });
        Grid.SetColumn(titleText, 1);
        titleBar.Children.Add(titleText);

        var close = new Button
        {
            Content = "×",
            FontSize = 22,
            Style = (Style)FindResource("ChromeCloseButton"),
            ToolTip = Localize("Cerrar")
        };
        // Without this, the close button lies in the caption area and its clicks would be taken as
        // window dragging.
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        titleBar.Children.Add(close);

        layout.Children.Add(new Border
        {
            Background = Palette("Surface"),
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Child = titleBar
        });

        Body.Margin = new Thickness(22, 18, 22, 10);
        Grid.SetRow(Body, 1);
        layout.Children.Add(Body);

        var footer = new Border
        {
            BorderBrush = Palette("BorderSoft"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            Padding = new Thickness(22, 12, 22, 10),
            Child = Actions
        };
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);

        Loaded += TranslateContent;
        LanguageRefresh += TranslateContent;
        Closed += (_, _) => LanguageRefresh -= TranslateContent;
        // Escape closes the window from anywhere inside it. The preview event runs before child
        // controls see the key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    protected Brush Palette(string name) => (Brush)FindResource(name);

    /// <summary>
    /// Setting fill gives the button the primary look without making it the default button. Only
    /// primary sets IsDefault, so Enter triggers it.
    /// </summary>
    public Button AddAction(string text, Action action, bool primary = false, bool cancel = false, bool fill = false)
    {
        var button = new Button
        {
            Content = Localize(text),
            Margin = new Thickness(8, 0, 0, 4),
            MinWidth = 100,
            Style = primary || fill ? (Style)FindResource("PrimaryButton") : (Style)FindResource(typeof(Button)),
            IsCancel = cancel,
            IsDefault = primary
        };
        button.Click += (_, _) => action();
        Actions.Children.Add(button);
        return button;
    }

    /// <summary>
    /// A hidden owner is ignored. A raw native handle can instead serve as owner, for example one
    /// from a host that is not WPF. With neither, the default CenterOwner has nothing to center on,
    /// so the window centers on the screen.
    /// </summary>
    public void SetOwner(Window? owner, nint handle = default)
    {
        if (owner is not null && owner.IsVisible)
        {
            Owner = owner;
        }
        else if (handle != IntPtr.Zero)
        {
            new WindowInteropHelper(this).Owner = handle;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
