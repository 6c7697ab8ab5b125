using Autodesk.Revit.DB;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

/// <summary>The project the add-in works on, and whether the state shown for it must be read again.</summary>
public static class GeoSiteSession
{
    public static Document? Document { get; private set; }
    /// <summary>Moves on each time the active project changes, so requests made for another project are refused.</summary>
    public static long DocumentContextVersion { get; private set; }
    internal static bool LiveStateStale { get; private set; } = true;
    internal static bool DraftsStale { get; private set; }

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
