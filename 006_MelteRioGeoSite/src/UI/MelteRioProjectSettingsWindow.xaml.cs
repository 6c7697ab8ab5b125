/*
 * Footer buttons carry a link in their Tag; a click hands an absolute https or mailto address to
 * the shell, and if that throws, a notice shows the address for manual use.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MelteRio.GeoSite.UI
{
    public partial class MelteRioContactFooter : UserControl
    {
        public MelteRioContactFooter()
        {
            InitializeComponent();
        }

        private void OpenLink_Click(object sender, RoutedEventArgs args)
        {
            // Ignores, without any message, a sender that is not a Button with a string Tag, a
            // relative or malformed address, or any other scheme such as http or file.
            if (sender is not Button { Tag: string url }
                || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)
            {
                return;
            }

            try
            {
                // UseShellExecute lets the system's default handler open the address.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Branding.GeoSiteNotice.Display(
                    "No se pudo abrir el enlace",
                    "Puedes usar la dirección directamente: " + url,
                    Window.GetWindow(this),
                    icon: 0,
                    innerException: ex.Message,
                    localCriticalSave: true);
            }
        }
    }
}
