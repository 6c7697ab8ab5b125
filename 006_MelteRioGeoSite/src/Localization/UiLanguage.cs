/*
 * Loads embedded Spanish/English text pairs when the type is first used and builds lookups in both
 * directions. It also restores the saved language choice. XAML text binds to the indexer through
 * TranslateExtension. Set raises change notifications so every bound string refreshes, then saves
 * the choice to a file. Text translates free strings in either direction, falling back to
 * translating line by line and then to numbered-placeholder templates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Markup;
using MelteRio.GeoSite.Services;

namespace MelteRio.GeoSite.Localization;

public sealed class UiLanguage : INotifyPropertyChanged
{
    /// <summary>
    /// This is the single shared instance, built on first access. A missing embedded resource or
    /// bad JSON makes that first access fail.
    /// </summary>
    public static UiLanguage Current { get; } = new();
    private readonly Dictionary<string, Entry> _catalog = null!;
    /// <summary>
    /// _english maps Spanish text to English, and _spanish is its inverse, used when translating
    /// back.
    /// </summary>
    private readonly Dictionary<string, string> _english;
    private readonly Dictionary<string, string> _spanish;
    private readonly List<Entry> _messages;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? Changed;
    public string Code { get; private set; } = "es";
    public bool English => Code == "en";
    public string SwitchLabel => English ? "Español" : "English";
    /// <summary>
    /// An unknown key comes back as the key itself. {version} becomes the assembly version cut to
    /// three parts, or "1.0.1" when the assembly has no version.
    /// </summary>
    public string this[string key] =>
        (_catalog.TryGetValue(key, out var item) ? English ? item.en : item.es : key)
            .Replace("{version}", typeof(UiLanguage).Assembly.GetName().Version?.ToString(3) ?? "1.0.1", StringComparison.Ordinal)
            .Replace("{year}", "2026", StringComparison.Ordinal);
    private UiLanguage()
    {
        using var catalogStream = typeof(UiLanguage).Assembly.GetManifestResourceStream("MelteRio.GeoSite.Localization.catalog.json")!;
        _catalog = JsonSerializer.Deserialize<Dictionary<string, Entry>>(catalogStream)
                   ?? throw new InvalidDataException("Missing language catalog");
        // Grouping by the Spanish text keeps the first English for duplicate Spanish strings,
        // which avoids a duplicate-key exception in ToDictionary.
        _english = _catalog.Values
            .GroupBy(e => e.es, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().en, StringComparer.Ordinal);
        // These fixed pairs overwrite any catalog translation of the same Spanish text.
        foreach (var p in new Dictionary<string, string>
        {
            ["Cerrar"] = "Close",
            ["Ver detalles"] = "Details",
            ["CANCELAR"] = "CANCEL",
            ["CONTINUAR"] = "CONTINUE",
            ["ENTENDIDO"] = "OK",
            ["Abre un proyecto de Revit antes de iniciar GeoSite."] = "Open a Revit project before starting GeoSite.",
            ["Sin proyecto activo"] = "No active project",
            ["VISTA PREVIA · SIN CONEXIÓN A REVIT"] = "PREVIEW · NOT CONNECTED TO REVIT",
            ["Vista previa de interfaz. Las acciones sobre el modelo requieren Revit {year}."] = "Interface preview. Model actions require Revit {year}.",
            ["Proyecto activo actualizado. La referencia física vuelve al Project Base Point."] = "Active project updated. The physical reference returns to the Project Base Point.",
            ["GeoSite usará el Project Base Point como referencia física."] = "GeoSite will use the Project Base Point as its physical reference.",
            ["Lectura vacía. Carga un archivo o elige un lindero en POLÍGONOS. Los elementos de Revit se conservan."] = "No data loaded. Load a file or choose a boundary in POLYGONS. Revit elements are preserved.",
            ["Revit todavía está procesando la operación anterior."] = "Revit is still processing the previous operation.",
            ["Esta acción requiere un proyecto abierto en Revit {year}."] = "This action requires an open Revit {year} project.",
            ["Selecciona al menos una vista para documentar."] = "Select at least one view to document.",
            ["Selecciona al menos una vista de planta para documentar."] = "Select at least one plan view to document.",
            ["No se encontraron linderos nativos en este proyecto."] = "No native property boundaries were found in this project.",
            ["La separación debe ser un número positivo."] = "Spacing must be a positive number.",
            ["Revisa el color: HEX o tres valores de 0 a 255."] = "Check the color: HEX or three values from 0 to 255.",
            ["Leyendo linderos y tipos del proyecto…"] = "Reading project boundaries and types…",
            ["Distribuyendo documentación…"] = "Placing documentation…",
            ["Seleccionando lindero…"] = "Selecting boundary…"
        })
            _english[p.Key] = p.Value;
        using var messageStream = typeof(UiLanguage).Assembly.GetManifestResourceStream("MelteRio.GeoSite.Localization.messages.json")!;
        _messages = JsonSerializer.Deserialize<List<Entry>>(messageStream)!;
        // Only messages without placeholders go into the exact map; entries with a "{" are kept
        // for template matching.
        foreach (var exact in _messages.Where(e => !e.es.Contains('{')))
            _english[exact.es] = exact.en;
        // When several Spanish strings share one English value, the first one enumerated becomes
        // the reverse translation.
        _spanish = _english.GroupBy(p => p.Value, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);
        try
        {
            // Only a file whose trimmed content is "en" selects English. A missing file or any
            // other content keeps Spanish, and read errors are logged.
            if (File.Exists(PreferencePath) && File.ReadAllText(PreferencePath).Trim() == "en") Code = "en";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            GeoSiteLog.Write("LANGUAGE_READ_ERROR", "Defaulting to Spanish.", ex);
        }
    }
    public static string PreferencePath
    {
        get
        {
            // The override is used only when it is a fully qualified path; a relative value falls
            // back to the local application data file.
            var overridePath = Environment.GetEnvironmentVariable("MELTERIO_GEOSITE_LANGUAGE_FILE");
            return overridePath is { } && Path.IsPathFullyQualified(overridePath)
                ? overridePath
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Example Studio", "GeoSite", "language.txt");
        }
    }
    /// <summary>
    /// Unlike the indexer, this replaces {year} but not {version}.
    /// </summary>
    public string Text(string source)
    {
        var translated = TranslateText(source);
        return translated.Replace("{year}", "2026", StringComparison.Ordinal);
    }
    private string TranslateText(string source)
    {
        if (string.IsNullOrEmpty(source)) return source;
        // In English mode the source is looked up as Spanish. In Spanish mode it is looked up as
        // English to recover the Spanish text.
        if (English && _english.TryGetValue(source, out var translated)) return translated;
        if (!English && _spanish.TryGetValue(source, out var spanish)) return spanish;
        // Each line is translated on its own through Text and rejoined with "\n", so multi-line
        // messages built from known lines still translate.
        if (source.Contains('\n'))
            return string.Join("\n", source.Split('\n').Select(Text));
        // Each placeholder template becomes an anchored regex, with every {n} replaced by a lazy
        // group named pn. For example, if the source template is "Se crearon {0} vistas" and the
        // output is "Created {0} views", then "Se crearon 3 vistas" captures p0 = "3" and yields
        // "Created 3 views".
        foreach (var entry in _messages.Where(e => e.es.Contains('{')))
        {
            var template = English ? entry.es : entry.en;
            var output = English ? entry.en : entry.es;
            var matches = Regex.Matches(template, @"\{(\d+)\}");
            var pattern = Regex.Escape(template);
            foreach (Match marker in matches)
                pattern = pattern.Replace(Regex.Escape(marker.Value), "(?<p" + marker.Groups[1].Value + ">.+?)");
            var match = Regex.Match(source, "^" + pattern + "$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            if (match.Success)
                return Regex.Replace(output, @"\{(\d+)\}", m => match.Groups["p" + m.Groups[1].Value].Value);
        }
        // Text that matches nothing is returned unchanged.
        return source;
    }
    public string Choose(string spanish, string english) => English ? english : spanish;
    /// <summary>Switches the language for every open window; false when the preference could not be saved.</summary>
    public bool Set(string code)
    {
        // Any code other than "en" is normalized to "es".
        Code = code == "en" ? "en" : "es";
        // Notifying Binding.IndexerName refreshes every binding made through the indexer. The
        // notifications fire before saving, so the UI switches even when the save fails.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code)));
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            File.WriteAllText(PreferencePath, Code);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            GeoSiteLog.Write("LANGUAGE_WRITE_ERROR", Code, ex);
            return false;
        }
    }
    /// <summary>
    /// The lowercase names must match the JSON property names "es" and "en" exactly for
    /// deserialization to fill them.
    /// </summary>
    private sealed record Entry(string es, string en);
}

/// <summary>
/// Provides a one-way binding to the indexer path "[Key]" on the shared instance, so the text
/// updates whenever Set changes the language.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TranslateExtension : MarkupExtension
{
    public string Key { get; set; }
    public TranslateExtension(string key) => Key = key;
    public override object ProvideValue(IServiceProvider provider) =>
        new Binding("[" + Key + "]")
        {
            Source = UiLanguage.Current,
            Mode = BindingMode.OneWay
        }.ProvideValue(provider);
}
