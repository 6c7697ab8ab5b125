/*
 * Lets the user pick a traverse file in the Windows open dialog and turns a chosen or pasted path
 * into a full path that exists, has an accepted extension and opens for reading. Open picks a
 * start folder (the last folder used, else Downloads, else Documents), shows the dialog and passes
 * the result through ResolveReadableFile. Any exception on that path becomes a notice and a null
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.UI;

public static class SourceFilePicker
{
    /// <summary>
    /// The comparer is case-insensitive, so "DATA.CSV" passes the same as "data.csv".
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".csv", ".txt", ".tsv", ".xlsx", ".xls", ".pdf" };
    /// <summary>
    /// Static, so it is shared by every Open call for the life of the process; it stays null until
    /// a file is accepted.
    /// </summary>
    private static string? _lastDirectory;

    public static string ResolveReadableFile(string directory, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Selecciona un archivo o pega su ruta.");
        // Surrounding quotes from a pasted path are stripped and variables expanded, so
        // "\"%TEMP%\\a.csv\"" becomes the temp folder path plus a.csv.
        var expanded = Environment.ExpandEnvironmentVariables(text.Trim().Trim('"'));
        // A relative path resolves against the given directory, not the process working directory.
        var full = Path.GetFullPath(Path.IsPathRooted(expanded) ? expanded : Path.Combine(directory, expanded));
        if (!File.Exists(full)) throw new FileNotFoundException("No se encontró el archivo seleccionado.");
        if (!Extensions.Contains(Path.GetExtension(full))) throw new InvalidOperationException("Selecciona Excel, CSV, TXT, TSV o PDF con texto seleccionable.");
        // Opening and closing the stream at once proves read access; FileShare.ReadWrite lets a
        // file another program holds open still pass, while an access failure throws to the
        // caller.
        using (new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
        return full;
    }

    public static string? Open(Window owner)
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var initial = _lastDirectory is not null && Directory.Exists(_lastDirectory) ? _lastDirectory
            : Directory.Exists(downloads) ? downloads : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var dialog = new OpenFileDialog
        {
            Title = UiLanguage.Current.Choose("3DS GeoSite · Cargar derrotero", "3DS GeoSite · Open traverse"),
            Filter = UiLanguage.Current.Choose("Archivos compatibles (*.csv;*.txt;*.tsv;*.xlsx;*.xls;*.pdf)|*.csv;*.txt;*.tsv;*.xlsx;*.xls;*.pdf|CSV (*.csv)|*.csv|Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Texto (*.txt;*.tsv)|*.txt;*.tsv|PDF (*.pdf)|*.pdf", "Supported files (*.csv;*.txt;*.tsv;*.xlsx;*.xls;*.pdf)|*.csv;*.txt;*.tsv;*.xlsx;*.xls;*.pdf|CSV (*.csv)|*.csv|Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Text (*.txt;*.tsv)|*.txt;*.tsv|PDF (*.pdf)|*.pdf"),
            InitialDirectory = initial,
            Multiselect = false,
            CheckFileExists = true,
            CheckPathExists = true,
            ValidateNames = true,
            RestoreDirectory = true
        };
        try
        {
            if (dialog.ShowDialog(owner) != true) return null;
            var full = ResolveReadableFile(initial, dialog.FileName);
            // Only set after the file passes validation, so a rejected file never changes the next
            // start folder.
            _lastDirectory = Path.GetDirectoryName(full);
            return full;
        }
        catch (Exception ex)
        {
            MelteRio.GeoSite.Branding.GeoSiteNotice.Display("No se pudo abrir el archivo", ex.Message, owner);
            return null;
        }
    }
}
