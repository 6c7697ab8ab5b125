/*
 * Builds a scrollable warning dialog that the caller reads through DialogResult: true means create
 * the boundary anyway, false means cancel. The constructor sizes the window to the screen and
 * stacks wrapped text blocks in a scroll viewer inside Body. It then adds the two actions. Each
 * message picks its Spanish or English wording through the current UI language.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.UI;

/// <summary>Warning shown before creating a boundary from a traverse that contains errors.</summary>
public sealed class CurveReviewCreationWindow : MelteRioWindow
{
    public CurveReviewCreationWindow(DerroteroDataset dataset, bool native)
        : base("3DS GeoSite · Lindero para revisión")
    {
        var text = UiLanguage.Current;
        // Caps the size at 780 by 550 but keeps 24 px clear of the work area. For example, a 700
        // px wide work area gives a width of 676.
        Width = Math.Min(780, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(550, SystemParameters.WorkArea.Height - 24);
        StackPanel content = new();
        var scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Body.Children.Add(scroll);
        Add(text.Choose(
            "El derrotero contiene errores. Contrasta los datos con la fuente original antes de usarlo.",
            "The traverse contains errors. Check its data against the original source before using it."),
            true);
        // The native flag decides which outcome is described: a property line with arcs drawn as
        // chords, or open drafting-view segments.
        Add(native
            ? text.Choose(
                "Se creará una línea de propiedad marcada para revisión. Los arcos incompatibles se representarán por la cuerda entre sus extremos.",
                "A property line marked for review will be created. Inconsistent arcs will be represented by their chords.")
            : text.Choose(
                "Se dibujarán los tramos legibles en una vista de diseño. Los arcos incompatibles aparecerán en rojo por su cuerda y los tramos sin coordenadas quedarán abiertos.",
                "Readable segments will be drawn in a drafting view. Inconsistent arcs will appear as red chords, and segments with missing coordinates will remain open."));
        // Lists one error per line. If there are no errors, the text block is empty.
        Add(string.Join(Environment.NewLine, dataset.Errors), false);
        // Cancel is the default button, so pressing Enter backs out rather than creating
        // unreviewed geometry.
        var cancel = AddAction(text.Choose("Cancelar", "Cancel"), () => { DialogResult = false; }, false, true);
        cancel.IsDefault = true;
        var accept = AddAction(text.Choose("Crear sin corregir", "Create without corrections"), () => { DialogResult = true; }, true, false);
        accept.IsDefault = false;

        // Each call adds a paragraph to the shared scroll content. The warning flag chooses the
        // ErrorBrush colour instead of TextMain.
        void Add(string input, bool warning = false)
        {
            content.Children.Add(new TextBlock
            {
                Text = input,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
                Foreground = Palette(warning ? "ErrorBrush" : "TextMain")
            });
        }
    }
}
