using System.Windows;
using System.Windows.Controls;

namespace MelteRio.GeoSite.Branding;

/// <summary>The core's notice: a title, a message and, when given, details; a warning shows its title in the error colour.</summary>
public sealed class GeoSiteNotice : MelteRioWindow
{
    private GeoSiteNotice(string title, string message, string? details, bool warning) : base("FENDELOR GeoSite · " + title)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = Localize(title), FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = Palette(warning ? "ErrorBrush" : "AccentText"), Margin = new(0, 0, 0, 12) });
        content.Children.Add(new TextBlock { Text = Localize(message), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(details))
            content.Children.Add(new Expander { Header = Localize("Ver detalles"), Margin = new(0, 16, 0, 0),
                Content = new TextBox { Text = details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200 } });
        Body.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        AddAction("ENTENDIDO", () => DialogResult = true, primary: true);
    }

    /// <summary>
    /// Shows the notice modally. Callers name the details "detail" or "innerException"; a non-zero icon or a
    /// warning shows it as a warning, and a local critical save also writes it to the log.
    /// </summary>
    public static void Display(string title, string message, Window? owner = null, string? detail = null, bool warning = false,
        int icon = 0, string? innerException = null, bool localCriticalSave = false)
    {
        if (localCriticalSave) Services.GeoSiteLog.Write("NOTICE", title + ": " + message + " " + (detail ?? innerException));
        var notice = new GeoSiteNotice(title, message, detail ?? innerException, warning || icon != 0);
        notice.SetOwner(owner);
        notice.ShowDialog();
    }
}
