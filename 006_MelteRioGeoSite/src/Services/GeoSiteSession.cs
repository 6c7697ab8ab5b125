using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.UI;

namespace MelteRio.GeoSite.Services;

/// <summary>The project the add-in works on, and whether the state shown for it must be read again.</summary>
public static class GeoSiteSession
{
    public static Document? Document { get; private set; }
    /// <summary>Moves on each time the active project changes, so requests made for another project are refused.</summary>
    public static long DocumentContextVersion { get; private set; }
    internal static bool LiveStateStale { get; private set; } = true;
    internal static bool DraftsStale { get; private set; }
    static ProjectStateSnapshot? _pushedState;
    /// <summary>The open GeoSite window, which the live state goes to.</summary>
    public static GeoSiteWindow? Window { get; set; }

    /// <summary>
    /// Called while Revit idles: a change of project resets the window's context; the state of base point, survey
    /// point and north goes to the window when it changed or was invalidated, and drafts refill its inputs.
    /// </summary>
    public static void PushLiveState(UIApplication app)
    {
        var window = Window;
        if (window is null) return;
        var doc = app.ActiveUIDocument?.Document;
        bool available = doc is { IsValidObject: true, IsFamilyDocument: false };
        if (!ReferenceEquals(doc, Document))
        {
            SynchronizeDocument(doc);
            string title = doc?.Title ?? "", key = doc is null ? "" : doc.PathName.Length > 0 ? doc.PathName : doc.Title;
            window.Dispatcher.BeginInvoke(() => window.SetProjectContext(title, available, key));
        }
        if (!available) return;
        var snapshot = ProjectStateService.Read(doc!);
        if (!LiveStateStale && snapshot.Equals(_pushedState)) return;
        bool drafts = DraftsStale;
        LiveStateStale = DraftsStale = false;
        _pushedState = snapshot;
        window.Dispatcher.BeginInvoke(() => { if (drafts) window.RefillLiveInputs(); window.UpdateLiveState(snapshot); });
    }

    public static void SynchronizeDocument(Document? doc)
    {
        if (ReferenceEquals(doc, Document)) return;
        Document = doc;
        DocumentContextVersion++;
        InvalidateLiveState(true);
    }

    /// <summary>The next live push reads the project again; with drafts, the window's inputs are refilled from it too.</summary>
    public static void InvalidateLiveState(bool alsoDrafts = false)
    {
        LiveStateStale = true;
        DraftsStale |= alsoDrafts;
    }

    public static void TrackPropertyLine(PropertyLine line, IReadOnlyList<SurveyPoint> points, double controlEastingMeters,
        double controlNorthingMeters, XYZ controlInternalPoint)
    {
        InvalidateLiveState();
        GeoSiteLog.Write("PROPERTY_LINE_TRACKED", $"Boundary={line.Id.Value}; points={points.Count}; control=E {controlEastingMeters:F3} N {controlNorthingMeters:F3}");
    }
}
