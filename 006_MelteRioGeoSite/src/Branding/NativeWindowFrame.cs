/*
 * Gives WPF windows a dark, borderless native frame whose rounded corners square off when the
 * window is maximized. Attach hooks window events so that Apply reruns when the handle is created,
 * after load, on focus changes and on state changes. Apply first reshapes the Border that holds
 * the content. Once a native handle exists, it also sets DWM attributes and logs each call's
 * result code.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Shell = System.Windows.Shell;
using FrameworkElement = System.Windows.FrameworkElement;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.Branding;

internal static class NativeWindowFrame
{
    private const int DwmImmersiveDarkMode = 20;
    private const int DwmWindowCornerPreference = 33;
    private const int DwmBorderColor = 34;
    private const int DwmCaptionColor = 35;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref uint value, int size);

    public static void Attach(Window window)
    {
        // SourceInitialized is the first point at which the window handle exists for the DWM
        // calls.
        window.SourceInitialized += (_, _) => Apply(window);
        window.Loaded += (_, _) =>
        {
            if (window.Content is System.Windows.Controls.Border frame &&
                frame.Child is FrameworkElement content)
            {
                // The clip is built from the content's RenderSize, so it has to be rebuilt
                // whenever the content resizes.
                content.SizeChanged += (_, _) => ClipContent(window, frame, content);
            }

            Apply(window);
        };
        window.Activated += (_, _) => Apply(window);
        window.Deactivated += (_, _) => Apply(window);
        window.StateChanged += (_, _) => Apply(window);
    }

    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (window.Content is System.Windows.Controls.Border frame &&
            frame.Child is FrameworkElement content)
        {
            ClipContent(window, frame, content);
        }

        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // Before the handle exists, only the WPF-side clipping above takes effect.
        if (handle == IntPtr.Zero) return;
        uint noBorder = 0xFFFFFFFE;
        uint caption = 0x00532F0C;
        uint dark = 0x00000001;
        // The corner preference differs when maximized, which matches the square corners that
        // ClipContent gives a maximized window.
        var roundedCorners = window.WindowState == WindowState.Maximized ? 1u : 2u;
        var cornerResult = DwmSetWindowAttribute(handle, DwmWindowCornerPreference, ref roundedCorners, sizeof(uint));
        var borderResult = DwmSetWindowAttribute(handle, DwmBorderColor, ref noBorder, sizeof(uint));
        var captionResult = DwmSetWindowAttribute(handle, DwmCaptionColor, ref caption, sizeof(uint));
        var darkModeResult = DwmSetWindowAttribute(handle, DwmImmersiveDarkMode, ref dark, sizeof(uint));
        // Return codes are logged rather than checked, so one failed attribute call does not stop
        // the others from being applied.
        GeoSiteLog.Write("WINDOW_FRAME_APPLIED", JsonSerializer.Serialize(new
        {
            borderResult,
            captionResult,
            darkModeResult,
            cornerResult
        }));
    }

    private static void ClipContent(Window window, System.Windows.Controls.Border frame, FrameworkElement content)
    {
        var maximized = window.WindowState == WindowState.Maximized;
        var radius = maximized ? 0 : 12;
        frame.CornerRadius = new System.Windows.CornerRadius(radius);
        frame.BorderThickness = new System.Windows.Thickness(maximized ? 0 : 1);
        var chrome = Shell.WindowChrome.GetWindowChrome(window);
        if (chrome is not null) chrome.CornerRadius = new System.Windows.CornerRadius(radius);
        // The clip sits inside the border, so its radius is reduced by the border width. A
        // restored window gets 12 minus 1, which is 11, and a maximized window gets 0.
        var clipRadius = Math.Max(0, radius - frame.BorderThickness.Left);
        var clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(content.RenderSize), clipRadius, clipRadius);
        clip.Freeze();
        content.Clip = clip;
        content.ClipToBounds = true;
    }
}
