/*
 * Drives the WPF installer window through scripted Install, Update and Uninstall passes, saving
 * PNG snapshots and a JSON summary into the given folder. It first seeds an existing installation
 * whose engine the Update and Uninstall passes reuse, while Install gets a fresh target directory.
 * Each pass reads and sets the window's private fields and methods by reflection. It checks the
 * terms gate, switches language both ways, checks the contact footer, simulates a busy state and a
 * completion, then shrinks the window to its minimum size before closing it. Any failed check
 * throws at once, so the results file and the PASS line are reached only when every check passed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace MelteRio.Setup;
internal static class InstallerUiTests
{
    /// <summary>
    /// Returns 0 on success and reports failure only by throwing. WPF requires the calling thread
    /// to be STA for the windows created here.
    /// </summary>
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var checks = new List<object>(); string full = Path.GetFullPath(folder);
        // Seeds an installation under Installed so the Update and Uninstall passes, which reuse
        // this engine, have something to act on.
        string ix = Path.Combine(full, "Installed"); InstallerTests.CopyLegacy(ix);
        var e = new InstallEngine(ix, Path.Combine(full, "Maintenance"), InstallerWindow.Payload());
        e.Install(InstallEngine.Years, true, "es", _ => { }, false, null);
        void Capture(InstallerWindow w, string name)
        {
            // Pumping first lets layout settle so ActualWidth and ActualHeight are real sizes
            // rather than zero, which RenderTargetBitmap would reject.
            Pump();
            var visual = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            // Renders the root Border at 96 DPI, so the snapshot holds only the window's content
            // and not the system frame.
            visual.Render((Border)w.Content);
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(visual));
            using var s = File.Create(Path.Combine(full, name + ".png")); png.Save(s);
        }
        // The entry is added before throwing, but the throw ends Run before results.json is
        // written, so a failure shows only as the exception message naming the check.
        void Check(string name, bool ok) { checks.Add(new { name, ok }); if (!ok) throw new Exception(name); }
        // Looks up a private instance field by its exact name. The null-forgiving operators mean a
        // renamed field or a null value surfaces as a NullReferenceException.
        object Field(InstallerWindow w, string name) => typeof(InstallerWindow).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(w)!;
        void Language(InstallerWindow w, string lang)
        {
            var label = (TextBlock)Field(w, "languageLabel");
            // The label names the language a click would switch to, so clicking only when it
            // matches the requested language makes the call a no-op when that language is already
            // active.
            if ((lang == "en" && label.Text == "English") || (lang == "es" && label.Text == "Español"))
                ((Button)Field(w, "language")).RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));
            Pump();
        }
        void Pump()
        {
            // Invoking an empty action at ApplicationIdle priority blocks until pending
            // higher-priority work, such as layout and rendering, has run.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        // A solid brush counts as red when its red channel exceeds both others. For example,
        // (200,40,40) passes, gray (128,128,128) fails, and non-solid brushes never pass.
        bool Red(Brush? brush) => brush is SolidColorBrush c && c.Color.R > c.Color.G && c.Color.R > c.Color.B;
        // The installer language and the app's private language state must be independent.
        string app = Path.Combine(full, "app-language.txt"); File.WriteAllText(app, "app-language-sentinel");
        // The sentinel file is passed through the environment so later checks can confirm that
        // switching the installer language never rewrites it.
        Environment.SetEnvironmentVariable("MELTERIO_GEOSITE_LANGUAGE_FILE", app);
        Environment.SetEnvironmentVariable("MELTERIO_GEOSITE_LOG_DIR", Path.Combine(full, "Logs"));
        // OnExplicitShutdown keeps the Application alive after each window closes, so the next
        // pass can open a new one.
        var app2 = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        foreach (string kind in new[] { "Install", "Update", "Uninstall" })
        {
            // Resetting to Spanish before each pass makes every window start in Spanish, which the
            // "Lee los términos" check depends on.
            System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("es-ES");
            var engine = kind == "Install" ? new InstallEngine(Path.Combine(full, "Fresh"), Path.Combine(full, "Maintenance"), InstallerWindow.Payload()) : e;
            var w = new InstallerWindow(true, kind == "Uninstall", engine); w.Show(); Pump();

            var language = (Button)Field(w, "language"); var run = (Button)Field(w, "run");
            _ = (TextBox)Field(w, "terms"); var accept = (System.Windows.Controls.CheckBox)Field(w, "accept");
            var choices = (Dictionary<int, System.Windows.Controls.CheckBox>)Field(w, "choices");
            var contact = (MelteRio.GeoSite.UI.MelteRioContactFooter)Field(w, "contact");
            Check(kind + " acceptance starts unchecked", accept.IsChecked != true);
            if (kind != "Uninstall")
            {
                // Clicking run while the terms are unaccepted must produce the red validation
                // state and leave busy false.
                run.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent)); Pump();
                var label = (TextBlock)accept.Content;
                Check(kind + " missing terms has red checkbox label", Red(label.Foreground));
                Check(kind + " missing terms has red field", Red(((Border)Field(w, "acceptFrame")).BorderBrush));
                Check(kind + " explicit read and accept message", ((TextBlock)Field(w, "termsError")).IsVisible && ((TextBlock)Field(w, "termsError")).Text.Contains("Lee los términos"));
                Check(kind + " missing terms stops before busy", (bool)Field(w, "busy") == false);
                Capture(w, kind + "-TermsRequired-es");
                Language(w, "en");
                Check(kind + " missing terms remains red in English", Red(label.Foreground) && ((TextBlock)Field(w, "termsError")).Text.StartsWith("Read the terms"));
                Capture(w, kind + "-TermsRequired-en");
                Language(w, "es");
                accept.IsChecked = true; Pump();
                Check(kind + " accepting clears red warning", !((TextBlock)Field(w, "termsError")).IsVisible && !Red(label.Foreground));
            }
            else Check("Uninstall does not require terms", ((Border)Field(w, "acceptFrame")).Visibility == Visibility.Collapsed);
            // Unchecking 2026 sets a known selection that the language loop then requires to
            // survive each switch.
            accept.IsChecked = true; choices[2026].IsChecked = false;
            Check(kind + " globe exists in language pill", language.Content is StackPanel sp && sp.Children.OfType<Viewbox>().Any());
            Check(kind + " contact area visible", contact.IsVisible && contact.ActualWidth > 0 && contact.ActualHeight > 0);
            Check(kind + " no idle progress rectangle", ((ProgressBar)Field(w, "progress")).Visibility == Visibility.Collapsed);
            foreach (string lang in new[] { "es", "en" })
            {
                Language(w, lang);
                Check(kind + " " + lang + " selection retained", choices[2026].IsChecked == false);
                Check(kind + " " + lang + " app language independent", File.ReadAllText(app) == "app-language-sentinel");
                Check(kind + " " + lang + " contact translated", ((TextBlock)contact.FindName("ContactTitleTextBlock")).Text == (lang == "es" ? "Conecta con FENDELOR." : "Connect with FENDELOR.") );
                Check(kind + " " + lang + " contact link captions translated", ((Button)contact.FindName("WebsiteButton")).Content?.ToString() == (lang == "es" ? "Página web ↗" : "Website ↗") && ((Button)contact.FindName("StoreButton")).Content?.ToString() == (lang == "es" ? "Tienda ↗" : "Store ↗"));
                // A radius of 11 with the point (0.1, 0.1) outside the clip proves the top-left
                // corner is actually cut away.
                var shell = (FrameworkElement)((Border)w.Content).Child; Check(kind + " " + lang + " rounded frame clip", shell.Clip is RectangleGeometry rr && rr.RadiusX == 11 && !rr.FillContains(new System.Windows.Point(.1, .1)));
                Capture(w, kind + "-" + lang);
            }
            // Walks the footer's visual tree and treats each button's string Tag as its
            // destination. Exactly seven are required, each an absolute https or mailto URI.
            var destinations = Descendants(contact).OfType<Button>().Where(b => b.Tag is string).Select(b => (string)b.Tag!).ToArray();
            Check(kind + " contact has seven valid destinations", destinations.Length == 7 && destinations.All(s => Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto)));
            Check(kind + " contact uses public Cloudflare shop", destinations.Contains("https://studio-shop.example/#tienda") && !destinations.Any(s => s.Contains("chatgpt.site") || s.Contains("payhip")));
            // Language remains usable while busy.
            typeof(InstallerWindow).GetField("busy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(w, true);
            Language(w, "es"); Language(w, "en");
            Check(kind + " language available while busy", language.IsEnabled && ((TextBlock)Field(w, "status")).Text == "Working…");
            typeof(InstallerWindow).GetField("busy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(w, false);
            // Calling the private Complete method simulates success, so nothing is installed or
            // removed.
            typeof(InstallerWindow).GetMethod("Complete", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(w, null); Pump();
            foreach (string lang in new[] { "es", "en" })
            {
                Language(w, lang);
                Check(kind + " " + lang + " exactly one bottom close action", w.Actions.Children.OfType<Button>().Count(b => b.IsVisible) == 1 && ((Button)run).Content?.ToString() == (lang == "es" ? "Cerrar" : "Close") );
                Check(kind + " " + lang + " success message", ((TextBlock)Field(w, "status")).Text == (lang == "es" ? "Proceso terminado." : "Process completed.") );
                var status = (TextBlock)Field(w, "status");
                // Compares, in window coordinates, the status block's bottom edge with the
                // footer's top edge, so the message must sit fully above the contact area.
                Check(kind + " " + lang + " success visible above contact", status.TranslatePoint(new System.Windows.Point(0, status.ActualHeight), w).Y <= contact.TranslatePoint(new System.Windows.Point(0, 0), w).Y);
                Capture(w, kind + "-Complete-" + lang);
            }
            // A deliberately narrow wrapped contact proves nothing is cut off. Closing is also exercised here.
            w.Width = w.MinWidth; w.Height = w.MinHeight; Pump();
            Check(kind + " narrow contact fits window", contact.ActualWidth < w.ActualWidth && contact.ActualHeight < w.ActualHeight);
            Capture(w, kind + "-Narrow"); w.Close(); Pump();
        }
        File.WriteAllText(Path.Combine(full, "results.json"), System.Text.Json.JsonSerializer.Serialize(new { total = checks.Count, checks, note = "Installer WPF preview tests, including missing-terms validation and simulated successful completion. No real installed product or account was changed; no contact links were opened." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        app2.Shutdown(); Console.WriteLine(checks.Count + " PASS"); return 0;
    }
    static IEnumerable<DependencyObject> Descendants(DependencyObject item)
    {
        // Yields descendants depth-first in pre-order, each child before its own children,
        // recursing once per level of the tree.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++) { var child = VisualTreeHelper.GetChild(item, i); yield return child; foreach (var grandchild in Descendants(child)) yield return grandchild; }
    }
}
