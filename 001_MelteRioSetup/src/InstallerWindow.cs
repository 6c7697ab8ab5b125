/*
 * The installer window: choose the Revit years, read and accept the terms, switch between Spanish
 * and English, then install or update with progress, or uninstall. Preview walks the same steps and
 * changes nothing. Payload returns the add-in zip that the build embeds (see MelteRio.Setup.csproj).
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.UI;

namespace MelteRio.Setup;

/// <summary>
/// Window for installing, updating or uninstalling an add-in for the chosen years. All visible text
/// is rebuilt by Refresh from the flags busy, done, missingTerms and failure, so any handler that
/// changes a flag calls Refresh afterwards.
/// </summary>
internal sealed class InstallerWindow : MelteRioWindow
{
    readonly bool preview, uninstall;
    readonly InstallEngine engine;
    string lang = "es";
    bool busy, done, missingTerms;
    string? failure;
    readonly TextBlock heading = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock yearsLabel = new() { Margin = new Thickness(0, 12, 0, 4) };
    readonly TextBlock languageLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock termsError = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock acceptText = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly Button language = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
    readonly Button run;
    readonly TextBox terms = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 0) };
    readonly CheckBox accept = new();
    readonly Border acceptFrame = new() { BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Maps each year in InstallEngine.Years to its checkbox. Run reads the ticked years from here
    /// in the order they were added.
    /// </summary>
    readonly Dictionary<int, CheckBox> choices = new();
    readonly ProgressBar progress = new() { Height = 6, Maximum = 100, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    readonly MelteRioContactFooter contact = new();

    /// <summary>
    /// Reads the embedded resource named "payload.zip" fully into memory. It throws IOException
    /// when the assembly has no such resource.
    /// </summary>
    public static byte[] Payload()
    {
        using var stream = typeof(InstallerWindow).Assembly.GetManifestResourceStream("payload.zip")
            ?? throw new IOException("Payload missing from the installer");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    public InstallerWindow(bool preview, bool uninstall, InstallEngine? engine) : base("FENDELOR GeoSite")
    {
        this.preview = preview; this.uninstall = uninstall;
        // The default engine uses the roaming add-ins folder and a local maintenance folder.
        // Payload is read only when the caller passes no engine, because the right side of ?? runs
        // only on null.
        this.engine = engine ?? new InstallEngine(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENDELOR.GeoSite", "Maintenance"),
            Payload());
        ShowInTaskbar = true; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 640; Height = 640; MinWidth = 460; MinHeight = 560;

        // The Viewbox scales the 16-unit canvas down to 14 units. The canvas draws a circle, a
        // half-width ellipse offset by 4 and a horizontal line at y = 8.
        var globe = new Viewbox { Width = 14, Height = 14, Margin = new Thickness(0, 0, 6, 0), Child = new Canvas
        {
            Width = 16, Height = 16,
            Children =
            {
                new Ellipse { Width = 16, Height = 16, Stroke = Foreground, StrokeThickness = 1.2 },
                new Ellipse { Width = 8, Height = 16, Stroke = Foreground, StrokeThickness = 1.2, Margin = new Thickness(4, 0, 0, 0) },
                new Line { X1 = 0, Y1 = 8, X2 = 16, Y2 = 8, Stroke = Foreground, StrokeThickness = 1.2 },
            }
        } };
        language.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { globe, languageLabel } };
        // Each click swaps between "es" and "en", and Refresh then rewrites every label in the new
        // language.
        language.Click += (_, _) => { lang = lang == "es" ? "en" : "es"; Refresh(); };

        var years = new WrapPanel();
        foreach (int year in InstallEngine.Years)
        {
            // When uninstalling, only installed years start ticked. When installing, a year starts
            // ticked if it is detected or already installed.
            var choice = new CheckBox { Content = "Revit " + year, Margin = new Thickness(0, 0, 16, 0),
                IsChecked = uninstall ? this.engine.Installed(year) : InstallEngine.Detected(year) || this.engine.Installed(year) };
            choices[year] = choice; years.Children.Add(choice);
        }
        accept.Content = acceptText;
        // Ticking the box clears the warning. Unticking never sets it again; only Run does that.
        accept.Checked += (_, _) => { missingTerms = false; Refresh(); };
        acceptFrame.Child = accept;
        // Uninstalling hides the terms and the checkbox, and Run skips the acceptance check in
        // that mode as well.
        if (uninstall) { terms.Visibility = Visibility.Collapsed; acceptFrame.Visibility = Visibility.Collapsed; }

        var top = new DockPanel();
        DockPanel.SetDock(language, Dock.Right);
        top.Children.Add(language); top.Children.Add(heading);
        var content = new StackPanel { Children = { top, yearsLabel, years, terms, acceptFrame, termsError, progress, status, contact } };
        Body.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The button starts with empty content. It must be assigned before the Refresh call at the
        // end of the constructor, because Refresh sets run.Content.
        run = AddAction("", Run, primary: true);
        ((Button)contact.FindName("StoreButton")).Tag = "https://studio-shop.example/#tienda";

        // This cast throws unless the window content is a Border with a FrameworkElement child.
        // The clip is rebuilt on every resize so the rounded 11-unit corners follow the new size.
        var shell = (FrameworkElement)((Border)Content).Child;
        shell.SizeChanged += (_, e) => shell.Clip = new RectangleGeometry(new Rect(e.NewSize), 11, 11);
        Refresh();
    }

    /// <summary>
    /// Returns the Spanish text only when lang is "es", and the English text for any other value.
    /// </summary>
    string T(string es, string en) => lang == "es" ? es : en;

    void Refresh()
    {
        heading.Text = uninstall ? T("Desinstalar FENDELOR GeoSite", "Uninstall FENDELOR GeoSite")
            : T("Instalar o actualizar FENDELOR GeoSite ", "Install or update FENDELOR GeoSite ") + InstallEngine.Version;
        languageLabel.Text = lang == "es" ? "English" : "Español";
        yearsLabel.Text = T("Versiones de Revit", "Revit versions");
        terms.Text = T("Términos de uso de FENDELOR GeoSite (2026-10-26). El complemento se instala para tu usuario de Windows; " +
            "la licencia y la cuenta se gestionan dentro de Revit.",
            "FENDELOR GeoSite terms of use (2026-10-26). The add-in is installed for your Windows user; " +
            "the licence and the account are managed inside Revit.");
        acceptText.Text = T("He leído y acepto los términos", "I have read and accept the terms");
        termsError.Text = T("Lee los términos y marca la casilla para continuar.", "Read the terms and tick the box to continue.");
        termsError.Visibility = missingTerms ? Visibility.Visible : Visibility.Collapsed;
        // FindResource throws if no ErrorBrush resource is found.
        var warning = (Brush)FindResource("ErrorBrush");
        termsError.Foreground = warning;
        acceptText.Foreground = missingTerms ? warning : Foreground;
        acceptFrame.BorderBrush = missingTerms ? warning : Brushes.Transparent;
        // Once done is set, the main button offers to close the window instead of installing or
        // uninstalling.
        run.Content = done ? T("Cerrar", "Close") : uninstall ? T("Desinstalar", "Uninstall") : T("Instalar", "Install");
        // The status shows the first matching case in priority order: busy, then done, then
        // failure, then preview, otherwise empty.
        status.Text = busy ? T("Trabajando…", "Working…")
            : done ? T("Proceso terminado.", "Process completed.")
            : failure is not null ? T("No se completó: ", "Not completed: ") + failure
            : preview ? T("Vista previa: no se cambiará nada.", "Preview: nothing will be changed.") : "";
        ((TextBlock)contact.FindName("ContactTitleTextBlock")).Text = T("Conecta con FENDELOR.", "Connect with FENDELOR.");
        ((Button)contact.FindName("WebsiteButton")).Content = T("Página web ↗", "Website ↗");
        ((Button)contact.FindName("StoreButton")).Content = T("Tienda ↗", "Store ↗");
    }

    void Run()
    {
        // After completion, the same button closes the window. A click while work is running is
        // ignored.
        if (done) { Close(); return; }
        if (busy) return;
        if (!uninstall && accept.IsChecked != true) { missingTerms = true; Refresh(); return; }
        // The list can be empty, and it is passed on to the engine unchanged.
        int[] years = choices.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToArray();
        // busy is set before any work starts, so repeated clicks return at the busy check above. A
        // previous failure is also cleared.
        busy = true; failure = null; progress.Value = 0; progress.Visibility = Visibility.Visible;
        Refresh();
        // Preview goes straight to the finished state without calling the engine.
        if (preview) { Complete(); return; }
        // The language is copied here so that toggling it during the background work cannot change
        // the value passed to Install.
        string chosen = lang;
        // The engine runs on the thread pool. Progress values are posted back to the dispatcher
        // because the bar can only be updated on the UI thread.
        Task.Run(() =>
        {
            if (uninstall) engine.Uninstall(years);
            else engine.Install(years, true, chosen, p => Dispatcher.BeginInvoke(() => progress.Value = p), true, Environment.ProcessPath);
        }).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            // The task's exception is an AggregateException, so the inner message is preferred
            // when there is one. done stays false, which lets the user run again.
            if (t.Exception is { } error) { busy = false; failure = error.InnerException?.Message ?? error.Message; progress.Visibility = Visibility.Collapsed; Refresh(); }
            else Complete();
        }));
    }

    /// <summary>
    /// Marks the work finished, so the next Run closes the window.
    /// </summary>
    void Complete()
    {
        busy = false; done = true;
        progress.Visibility = Visibility.Collapsed;
        Refresh();
    }
}
