/*
 * A WPF dialog for browsing folders and picking one source file whose extension is in an allowed
 * set. The constructor builds the controls into the five rows of Body; place buttons, the path
 * box, double-click and Enter all lead to NavigateAsync or Accept. NavigateAsync lists a folder on
 * a worker thread and uses the shared revision counter _navigation and the _closed flag to drop
 * results that arrive late. Accept checks the file through ResolveReadableFile, stores
 * SelectedPath and sets DialogResult. The static Open method is a separate route through the
 * shell's OpenFileDialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using MelteRio.GeoSite.Branding;
using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.UI;

/// <summary>Dialogo interno sin permisos ni resultados de Windows Forms.</summary>
public sealed class SourceFilePicker : MelteRioWindow
{
    /// <summary>
    /// Matching ignores case, so "DATA.CSV" passes; the same set filters the listing and validates
    /// the file that is finally accepted.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".txt", ".tsv", ".xlsx", ".xls", ".pdf"
    };

    private readonly TextBox _path;
    private readonly TextBox _file;
    private readonly ListBox _entries;
    private readonly TextBlock _status;
    private readonly Button _open;
    /// <summary>
    /// Stays empty until a navigation succeeds; relative names typed by the user are joined to it.
    /// </summary>
    private string _directory = "";
    /// <summary>
    /// Every NavigateAsync call takes the next value, and closing the window bumps it too, so only
    /// the newest navigation may touch the controls.
    /// </summary>
    private int _navigation;
    private bool _closed;
    /// <summary>
    /// Set only by a successful Accept; it stays null if the dialog is cancelled.
    /// </summary>
    public string? SelectedPath { get; private set; }

    public SourceFilePicker() : base("Orbis GeoSite · Cargar fuente")
    {
        _path = new TextBox();
        _file = new TextBox();
        _entries = new ListBox { DisplayMemberPath = "Label" };
        _status = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
        // Each size is capped at MaxWidth or MaxHeight minus 24, and the minimum is never allowed
        // to exceed the chosen size.
        Width = Math.Min(860, MaxWidth - 24);
        Height = Math.Min(660, MaxHeight - 24);
        MinWidth = Math.Min(620, Width);
        MinHeight = Math.Min(440, Height);

        // Rows are: place buttons (row 0 by default), path line, the star-sized list, status text
        // and the file name box.
        foreach (var length in new[]
        {
            GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto
        })
        {
            Body.RowDefinitions.Add(new RowDefinition { Height = length });
        }
        var places = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Directory.GetParent returns null at a drive root, so "C:\" stays "C:\", while
        // "C:\Data\In" goes up to "C:\Data".
        AddPlace("↑ SUBIR", () => string.IsNullOrEmpty(_directory) ? _directory : Directory.GetParent(_directory)?.FullName ?? _directory);
        // The path is built by joining the user profile with "Downloads", not looked up as a known
        // folder.
        AddPlace("DESCARGAS", () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        AddPlace("DOCUMENTOS", () => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddPlace("ESCRITORIO", () => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Body.Children.Add(places);

        var pathLine = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        pathLine.ColumnDefinitions.Add(new ColumnDefinition());
        pathLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _path.ToolTip = "Escribe o pega una carpeta o la ruta completa de un archivo.";
        _path.KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await NavigateOrSelectAsync(_path.Text); }
        };
        pathLine.Children.Add(_path);
        var go = new Button { Content = "IR", Margin = new Thickness(8, 0, 0, 0), MinWidth = 60 };
        go.Click += async (_, _) => await NavigateOrSelectAsync(_path.Text);
        Grid.SetColumn(go, 1);
        pathLine.Children.Add(go);
        Grid.SetRow(pathLine, 1);
        Body.Children.Add(pathLine);

        _entries.Background = Palette("CardBrush");
        _entries.Foreground = Palette("TextMain");
        _entries.BorderBrush = Palette("BorderSoft");
        _entries.BorderThickness = new Thickness(1);
        _entries.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        var itemStyle = new System.Windows.Style(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Palette("TextMain")));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 7, 8, 7)));
        // A null focus visual removes the dotted focus rectangle from items.
        itemStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null!));
        itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        // This template replaces the default item chrome with a rounded Border whose background is
        // bound to the item's Background, so the trigger setters below are what actually show.
        var itemBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        itemBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
        itemBorder.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var itemContent = new FrameworkElementFactory(typeof(ContentPresenter));
        itemContent.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 7, 10, 7));
        itemBorder.AppendChild(itemContent);
        itemStyle.Setters.Add(new Setter(Control.TemplateProperty,
            new ControlTemplate(typeof(ListBoxItem)) { VisualTree = itemBorder }));
        var itemSelected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        itemSelected.Setters.Add(new Setter(Control.BackgroundProperty, Palette("BlueSoft")));
        itemStyle.Triggers.Add(itemSelected);
        // It is added after the selection trigger, so a selected item under the mouse shows
        // Surface rather than BlueSoft.
        var itemHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        itemHover.Setters.Add(new Setter(Control.BackgroundProperty, Palette("Surface")));
        itemStyle.Triggers.Add(itemHover);
        _entries.ItemContainerStyle = itemStyle;
        // Selecting a folder clears the file box; CARGAR ARCHIVO then sees empty text and opens
        // that folder instead of failing.
        _entries.SelectionChanged += (_, _) =>
        { if (_entries.SelectedItem is Entry entry) _file.Text = entry.Folder ? "" : entry.Name; };
        _entries.MouseDoubleClick += async (_, e) =>
        {
            // ContainerFromElement maps the clicked element to its item, so double-clicks on empty
            // space or the scroll bar do nothing.
            if (e.OriginalSource is DependencyObject d
                && ItemsControl.ContainerFromElement(_entries, d) is ListBoxItem item
                && item.Content is Entry entry)
            {
                if (entry.Folder) await NavigateAsync(entry.FullPath); else Accept(entry.FullPath);
            }
        };
        _entries.KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && _entries.SelectedItem is Entry entry)
            {
                e.Handled = true;
                if (entry.Folder) await NavigateAsync(entry.FullPath); else Accept(entry.FullPath);
            }
        };
        Grid.SetRow(_entries, 2);
        Body.Children.Add(_entries);

        _status.Margin = new Thickness(0, 8, 0, 8);
        _status.Foreground = Palette("TextMuted");
        Grid.SetRow(_status, 3);
        Body.Children.Add(_status);

        _file.ToolTip = "Nombre de archivo o ruta completa. Puedes pegar una ruta directamente.";
        _file.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Accept(_file.Text); } };
        Grid.SetRow(_file, 4);
        Body.Children.Add(_file);

        AddAction("CANCELAR", () => DialogResult = false, cancel: true);
        // With an empty file box and a folder selected it navigates into the folder; otherwise the
        // typed text goes to Accept.
        _open = AddAction("CARGAR ARCHIVO", async () =>
        {
            if (string.IsNullOrWhiteSpace(_file.Text) && _entries.SelectedItem is Entry selected && selected.Folder)
                await NavigateAsync(selected.FullPath);
            else Accept(_file.Text);
        }, fill: true);
        // Bumping the counter on close makes any navigation still in progress fail its revision
        // check and leave the controls alone.
        Closed += (_, _) => { _closed = true; _navigation++; };
        // The first listing is Downloads when that folder exists, otherwise Documents.
        Loaded += async (_, _) =>
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            await NavigateAsync(Directory.Exists(downloads) ? downloads
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        };

        void AddPlace(string text, Func<string> path)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(12, 7, 12, 7) };
            b.Click += async (_, _) => await NavigateAsync(path());
            places.Children.Add(b);
        }
    }

    private void Status(string text, bool error = false)
    {
        _status.Text = Localize(text);
        _status.Foreground = Palette(error ? "ErrorBrush" : "TextMuted");
    }
    /// <summary>
    /// The outer spaces go first, then the quotes, so a pasted "  \"%USERPROFILE%\\a.csv\"  "
    /// becomes the expanded full path.
    /// </summary>
    private static string Normalize(string text) => Environment.ExpandEnvironmentVariables(
        text.Trim().Trim('"'));

    /// <summary>
    /// A relative entry is joined to the current folder; an existing file is accepted at once, and
    /// anything else is treated as a folder to open.
    /// </summary>
    private async Task NavigateOrSelectAsync(string path)
    {
        path = Normalize(path);
        if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(_directory))
            path = Path.Combine(_directory, path);
        if (File.Exists(path)) { Accept(path); return; }
        await NavigateAsync(path);
    }

    public async Task NavigateAsync(string path)
    {
        // The revision taken here is compared after the await; if another navigation started
        // meanwhile, this result is discarded.
        int revision = ++_navigation;
        _open.IsEnabled = false;
        _entries.IsEnabled = false;
        // UI state is set before awaiting the enumeration, so a slow volume cannot leave the
        // dialog looking like it ignored the click while the previous folder is still selected.
        Status("Leyendo carpeta…");
        try
        {
            string resolved = Path.GetFullPath(Normalize(path));
            // Take(2001) runs before sorting, so the kept entries follow enumeration order, and
            // the extra 2001st entry only signals that the folder holds more.
            var folders = await Task.Run(() => Directory.EnumerateFileSystemEntries(resolved)
                .Select(p => new Entry(Path.GetFileName(p), p, Directory.Exists(p)))
                .Where(e => e.Folder || Extensions.Contains(Path.GetExtension(e.FullPath)))
                .Take(2001)
                .OrderByDescending(e => e.Folder)
                .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList());
            // A stale or post-close result returns here; the finally block also skips re-enabling,
            // because the newer navigation owns the controls.
            if (_closed || revision != _navigation) return;
            _directory = resolved;
            _path.Text = resolved;
            _file.Text = "";
            // Folders are sorted first, then names ignoring case in the current culture; at most
            // 2000 are shown.
            _entries.ItemsSource = folders.Take(2000).ToList();
            Status((folders.Count > 2000 ? Localize("Se muestran 2000 elementos. Pega una ruta para abrir otro archivo.") + "\n" : "")
                + "CSV · TXT · TSV · XLSX · XLS · PDF");
        }
        catch (Exception ex) { if (!_closed && revision == _navigation) Status("No se pudo abrir la carpeta: " + ex.Message, true); }
        finally
        {
            // Only the latest navigation re-enables the controls, which also happens after a
            // failed read so the user can try another path.
            if (!_closed && revision == _navigation)
            {
                _open.IsEnabled = true;
                _entries.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// On failure the message appears in the status line, false is returned and the dialog stays
    /// open.
    /// </summary>
    public bool Accept(string text)
    {
        try
        {
            SelectedPath = ResolveReadableFile(_directory, text);
            DialogResult = true;
            return true;
        }
        catch (Exception ex) { Status(ex.Message, true); return false; }
    }

    /// <summary>
    /// Checks run in order: empty text, existence, extension, then a read-open. With an empty
    /// directory, Path.Combine leaves a relative name as is and GetFullPath resolves it against the
    /// process's current directory.
    /// </summary>
    public static string ResolveReadableFile(string directory, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Selecciona un archivo o pega su ruta.");
        string entered = Normalize(text);
        string full = Path.GetFullPath(Path.IsPathRooted(entered) ? entered : Path.Combine(directory, entered));
        if (!File.Exists(full)) throw new FileNotFoundException("No se encontró el archivo seleccionado.");
        if (!Extensions.Contains(Path.GetExtension(full)))
            throw new InvalidOperationException("Selecciona Excel, CSV, TXT, TSV o PDF con texto seleccionable.");
        // Opening for read with FileShare.ReadWrite proves the file can be read even while another
        // program has it open for writing; the stream is disposed at once, and any failure
        // surfaces as an exception for Accept to show.
        using (new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
        return full;
    }

    /// <summary>Native Windows open file dialog — shows the shell's standard file list.</summary>
    public static string? Open(System.Windows.Window owner)
    {
        // The first filter entry covers all six extensions together; the result is null when the
        // user cancels.
        var dialog = new OpenFileDialog
        {
            Title = Localization.UiLanguage.Current.Choose("Cargar derrotero", "Load survey table"),
            Filter = "Derroteros|*.csv;*.txt;*.tsv;*.xlsx;*.xls;*.pdf"
                   + "|CSV|*.csv|Excel|*.xlsx;*.xls|PDF|*.pdf|Texto|*.txt;*.tsv",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Folder marks directories; Label, shown through DisplayMemberPath, prefixes folders with an
    /// arrow and files with spaces so names line up.
    /// </summary>
    public sealed record Entry(string Name, string FullPath, bool Folder)
    {
        public string Label => (Folder ? "▸  " : "    ") + Name;
    }
}
