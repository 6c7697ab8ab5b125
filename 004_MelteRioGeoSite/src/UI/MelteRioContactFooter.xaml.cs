/*
 * Footer buttons carry their target address in Tag, and one shared handler opens it with the
 * shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MelteRio.GeoSite.Branding;

namespace MelteRio.GeoSite.UI;

public partial class MelteRioContactFooter : UserControl
{
    public MelteRioContactFooter() { InitializeComponent(); }

    private void OpenLink_Click(object sender, RoutedEventArgs args)
    {
        var link = (sender as Button)?.Tag as string;
        // Only absolute https or mailto addresses open; anything else is ignored silently.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "mailto")) return;
        try { Process.Start(new ProcessStartInfo(link!) { UseShellExecute = true }); }
        catch (Exception error) { GeoSiteNotice.Display("No se pudo abrir el enlace", "Puedes usar la dirección directamente: " + link, Window.GetWindow(this), 0, error.Message); }
    }
}
