/*
 * Shows a license status window with the license state, account details, remaining entitlement and
 * reconnection time, in Spanish or English. Refresh rebuilds every label from
 * LicenseConnection.Snapshot and NativeLicenseClient.Shared.Account. It runs once at the end of
 * the constructor and again, through the dispatcher, whenever the UI language or the shared
 * license client raises Changed, and on every tick of a one-second timer. Closing the window stops
 * the timer and detaches both event handlers. The validate action renews the license and then
 * refreshes, while the change-key action raises ChangeKey and closes the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.UI;

public sealed class GeoSiteLicenseStatusWindow : MelteRioWindow
{
    /// <summary>
    /// Headline label for the license state, coloured green only when the snapshot state is exactly
    /// "ACTIVE" and with the error brush otherwise.
    /// </summary>
    private readonly TextBlock _state = new()
    {
        FontSize = 25,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0,18,0,10)
    };

    private readonly TextBlock _details = new()
    {
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0,0,0,20)
    };

    private readonly Button _validate;
    private readonly Button _change;
    private readonly Button _close;
    private readonly Button _language;
    private readonly Button _store;
    /// <summary>
    /// Ticks once per second so the remaining-time countdowns keep updating even when no Changed
    /// event arrives.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// The action buttons are created with empty captions because Refresh fills in every caption in
    /// the current language, so Refresh has to run only after all buttons are assigned.
    /// </summary>
    public GeoSiteLicenseStatusWindow() : base("FENDELOR GeoSite · Licencia")
    {
        Width = 730;
        Height = 580;
        MinWidth = 620;
        MinHeight = 520;
        var root = new StackPanel();
        var brand = new StackPanel { Orientation = Orientation.Horizontal };
        brand.Children.Add(new Image
        {
            Source = GeoSiteBranding.GetIcon(256),
            Width = 64,
            Height = 64,
            Margin = new(0,0,14,0)
        });

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock
        {
            Text = "FENDELOR GEOSITE",
            FontSize = 24,
            FontWeight = FontWeights.Bold
        });
        titles.Children.Add(new TextBlock
        {
            Text = "V1.0.1 · Revit 2026",
            Foreground = Palette("AccentText")
        });
        brand.Children.Add(titles);
        _language = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0,0,0,10)
        };
        // Only switches the language setting, flipping between "es" and "en". The button captions
        // change later, when UiLanguage raises Changed and Refresh runs.
        _language.Click += (_, _) =>
            UiLanguage.Current.Set(UiLanguage.Current.English ? "es" : "en");
        root.Children.Add(_language);
        root.Children.Add(brand);
        root.Children.Add(_state);
        root.Children.Add(_details);
        root.Children.Add(new MelteRioContactFooter());
        Body.Children.Add(new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The returned task is discarded, and ValidateNow handles a failed renewal itself by
        // showing an error message.
        _validate = AddAction("", () => _ = ValidateNow());
        _change = AddAction("", () =>
        {
            // ChangeKey is raised before Close, so subscribers run while this window is still
            // open.
            ChangeKey?.Invoke(this, EventArgs.Empty);
            Close();
        });
        _store = AddAction("", () => ProductStore.Open(this));
        _close = AddAction("", Close);
        UiLanguage.Current.Changed += Changed;
        NativeLicenseClient.Shared.Changed += Changed;
        _timer.Tick += Changed;
        _timer.Start();
        // The shared language and license objects outlive this window. Without detaching here,
        // they would keep calling Changed and refreshing a closed window.
        Closed += (_, _) =>
        {
            _timer.Stop();
            UiLanguage.Current.Changed -= Changed;
            NativeLicenseClient.Shared.Changed -= Changed;
        };
        Refresh();
    }

    public event EventHandler? ChangeKey;

    /// <summary>
    /// BeginInvoke queues Refresh on the window's dispatcher instead of running it inline. This
    /// keeps every control update on the UI thread, whichever thread raised the event.
    /// </summary>
    private void Changed(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Each call replaces the language button content with newly built elements. The button offers
    /// the language that is not active, so in English it reads "Español".
    /// </summary>
    private void Refresh()
    {
        var snapshot = LicenseConnection.Snapshot;
        var en = UiLanguage.Current.English;
        var account = NativeLicenseClient.Shared.Account;
        var globe = new StackPanel { Orientation = Orientation.Horizontal };
        var path = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M12 2A10 10 0 1 0 12 22A10 10 0 1 0 12 2 M2 12H22 M4 7H20 M4 17H20 M12 2C5 6 5 18 12 22 M12 2C19 6 19 18 12 22"),
            Stroke = Palette("TextMuted"),
            StrokeThickness = 1.2,
            Width = 20,
            Height = 20,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Margin = new(0,0,8,0)
        };
        globe.Children.Add(
            path);
        globe.Children.Add(new TextBlock
        {
            Text = en ? "Español" : "English",
            VerticalAlignment = VerticalAlignment.Center
        });
        _language.Content = globe;
        // The state word comes from GeoSiteLicenseWindow.StateText and is upper-cased
        // culture-invariantly after the localized "LICENSE " prefix.
        _state.Text = UiLanguage.Current.Choose(
            "LICENCIA ",
            "LICENSE ") + GeoSiteLicenseWindow.StateText(snapshot, en).ToUpperInvariant();
        _state.Foreground = snapshot.State == "ACTIVE"
            ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(105, 225, 153))
            : Palette("ErrorBrush");
        // If there is no account, the name and email block is left out. A "Permanent" plan shows a
        // fixed label instead of a countdown, and the "Unlimited" reconnection mode replaces the
        // reconnect-before countdown with a no-deadline message.
        _details.Text =
            (account is null
                ? ""
                : $"{account.FirstName} {account.LastName}\n{account.Email}\n\n") +
            UiLanguage.Current.Choose("Vigencia restante: ", "Time remaining: ") +
            (snapshot.Plan == "Permanent"
                ? UiLanguage.Current.Choose("Permanente", "Permanent")
                : GeoSiteLicenseWindow.Remaining(snapshot.EntitlementExpiresAtUtc, en)) +
            "\n" +
            UiLanguage.Current.Choose(
                "Próxima validación: ",
                "Next validation: ") +
            (snapshot.ReconnectionMode ==
                "Unlimited"
                    ? UiLanguage.Current.Choose(
                        "Sin límite de reconexión",
                        "No reconnection deadline")
                    : GeoSiteLicenseWindow.Remaining(
                        snapshot.ReconnectBeforeUtc,
                        en)) +
            "\n\n" +
            UiLanguage.Current.Choose(
                "Tu licencia habilita las herramientas de GeoSite. Puedes activar otra clave o visitar la tienda desde esta ventana.",
                "Your license enables GeoSite tools. Activate another key or visit the store from this window.");
        _validate.Content = UiLanguage.Current.Choose(
            "VALIDAR AHORA",
            "VALIDATE NOW");
        _change.Content = UiLanguage.Current.Choose(
            "ACTIVAR OTRA CLAVE",
            "ACTIVATE ANOTHER KEY");
        _store.Content = UiLanguage.Current.Choose("TIENDA", "STORE");
        _close.Content = UiLanguage.Current.Choose("CERRAR", "CLOSE");
    }

    /// <summary>
    /// The button is disabled for the whole renewal so repeated clicks cannot start overlapping
    /// RenewAsync calls. Whether renewal succeeds or fails, the finally block re-enables the button
    /// and refreshes the display.
    /// </summary>
    private async Task ValidateNow()
    {
        _validate.IsEnabled = false;
        try { await NativeLicenseClient.Shared.RenewAsync(true); }
        catch
        {
            _details.Text = UiLanguage.Current.Choose(
                "No se pudo validar. Comprueba tu conexión.",
                "Could not validate. Check your connection.");
        }
        finally { _validate.IsEnabled = true; Refresh(); }
    }
}
