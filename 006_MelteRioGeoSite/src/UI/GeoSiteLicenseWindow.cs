/*
 * Collects an account email, password and optional licence key, and on the primary action signs in
 * only if no account is held yet, then asks the shared licence client to activate either that key
 * or a trial. The state heading is rebuilt after every attempt, whether it succeeded or failed. It
 * also rebuilds whenever the client raises Changed, for as long as the window is open. StateText
 * and Remaining are static helpers that turn a snapshot state or an end date into words in either
 * language.
 */
using System.Windows;
using System.Windows.Controls;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.UI;

/// <summary>
/// The licence access screen: sign in to the FENDELOR account, then activate a key or the trial. Every step goes to
/// the licence service through NativeLicenseClient; a refusal is shown as the service words it.
/// </summary>
public sealed class GeoSiteLicenseWindow : MelteRioWindow
{
    private readonly TextBox _email = new() { MinHeight = 32, Margin = new(0, 4, 0, 10) };
    private readonly AccountPasswordField _password = new() { Margin = new(0, 4, 0, 10) };
    private readonly TextBox _key = new() { MinHeight = 32, Margin = new(0, 4, 0, 10) };
    private readonly TextBlock _state = new() { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 12) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    /// <summary>
    /// Set only by RequestTrial and never cleared here, so once set, every later activation in this
    /// window asks for the trial even if a key is typed.
    /// </summary>
    private bool _trial;

    public GeoSiteLicenseWindow() : base("FENDELOR GeoSite · Licencia")
    {
        Width = 560; Height = 560; MinWidth = 460; MinHeight = 480;
        var en = UiLanguage.Current.English;
        var root = new StackPanel();
        root.Children.Add(_state);
        root.Children.Add(new TextBlock { Text = en ? "Account email" : "Correo de la cuenta" });
        root.Children.Add(_email);
        root.Children.Add(new TextBlock { Text = en ? "Password" : "Contraseña" });
        root.Children.Add(_password);
        root.Children.Add(new TextBlock { Text = en ? "Licence key (leave it empty for the trial)" : "Clave de licencia (vacía para la prueba)" });
        root.Children.Add(_key);
        root.Children.Add(_message);
        Body.Children.Add(new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The task is discarded; Activate catches its own errors and writes them into the message
        // line.
        AddAction(en ? "ACTIVATE" : "ACTIVAR", () => _ = Activate(), primary: true);
        AddAction(en ? "CLOSE" : "CERRAR", Close, cancel: true);
        NativeLicenseClient.Shared.Changed += Changed;
        // Unsubscribing on close stops the shared client from refreshing a window that is gone.
        Closed += (_, _) => NativeLicenseClient.Shared.Changed -= Changed;
        Refresh();
    }

    /// <summary>The next activation asks for the trial instead of a key.</summary>
    public void RequestTrial()
    {
        _trial = true;
        _message.Text = UiLanguage.Current.Choose("Inicia sesión y pulsa ACTIVAR para solicitar la prueba.", "Sign in and press ACTIVATE to request the trial.");
    }

    /// <summary>
    /// The refresh is queued on the dispatcher so it runs on the UI thread, whatever thread raises
    /// Changed.
    /// </summary>
    private void Changed(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Refresh);

    private void Refresh() =>
        _state.Text = UiLanguage.Current.Choose("LICENCIA ", "LICENSE ") + StateText(LicenseConnection.Snapshot, UiLanguage.Current.English).ToUpperInvariant();

    private async Task Activate()
    {
        try
        {
            // Sign-in is skipped when an account is already held, so the email and password fields
            // matter only until the first successful sign-in.
            if (NativeLicenseClient.Shared.Account is null)
                await NativeLicenseClient.Shared.SignInAccountAsync(_email.Text.Trim(), _password.Password);
            // The trial is asked for when RequestTrial was called or the trimmed key is empty; a
            // key of only spaces trims to nothing and so also requests the trial.
            await NativeLicenseClient.Shared.ActivateAccountLicenseAsync(_key.Text.Trim(), _trial || _key.Text.Trim().Length == 0);
            _message.Text = UiLanguage.Current.Choose("Licencia activada.", "License activated.");
        }
        catch (Exception ex) { _message.Text = ex.Message; }
        finally { Refresh(); }
    }

    /// <summary>The licence state as the user reads it.</summary>
    public static string StateText(LicenseClientSnapshot snapshot, bool english) => snapshot.State switch
    {
        "ACTIVE" => english ? "active" : "activa",
        "EXPIRED" => english ? "expired" : "vencida",
        "LICENSE_REVOKED" => english ? "revoked" : "revocada",
        "ACCOUNT_SUSPENDED" => english ? "account suspended" : "cuenta suspendida",
        "ACCOUNT_CLOSED" => english ? "account closed" : "cuenta cerrada",
        _ => english ? "not activated" : "sin activar"
    };

    /// <summary>Whole days (or hours on the last day) until the date; a dash when there is none.</summary>
    public static string Remaining(DateTimeOffset? until, bool english)
    {
        if (until is not { } end) return "—";
        var left = end - DateTimeOffset.UtcNow;
        // An end at or before now reads as expired rather than as a zero or negative count.
        if (left <= TimeSpan.Zero) return english ? "expired" : "vencida";
        // Days are truncated but hours are rounded up: 2.9 days left shows "2 days", and 5.2 hours
        // shows "6 hours", so the last hour never reads as 0.
        return left.TotalDays >= 1
            ? $"{(int)left.TotalDays} {(english ? "days" : "días")}"
            : $"{(int)Math.Ceiling(left.TotalHours)} {(english ? "hours" : "horas")}";
    }
}
