using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Bearing labels: each segment of a property line carries its bearing and length (from shared coordinates)
/// in the parameter the bearing tags show.
/// </summary>
public static class BearingLabelService
{
    public const string FieldName = "3DS_RUMBO";

    /// <summary>Brings every property line's bearing labels up to date.</summary>
    public static void EnsureLoaded(Document doc)
    {
        var lines = new FilteredElementCollector(doc).OfClass(typeof(PropertyLine)).Cast<PropertyLine>().ToList();
        if (lines.Count == 0) return;
        using var tx = new Transaction(doc, "3DS GeoSite · Rumbos de linderos");
        tx.Start();
        foreach (var line in lines) Synchronize(doc, line);
        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit no confirmó los rumbos de los linderos.");
    }

    public static void Synchronize(Document doc, PropertyLine line)
    {
        double M(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
        foreach (var segment in line.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_SitePropertyLineSegment))
                     .Select(doc.GetElement).OfType<CurveElement>())
        {
            var curve = segment.GeometryCurve;
            var start = doc.ActiveProjectLocation.GetProjectPosition(curve.GetEndPoint(0));
            var end = doc.ActiveProjectLocation.GetProjectPosition(curve.GetEndPoint(1));
            string text = SurveyBearing.FromDelta(M(end.EastWest - start.EastWest), M(end.NorthSouth - start.NorthSouth)) +
                          $"  {M(curve.Length):F3} m";
            var field = segment.LookupParameter(FieldName);
            if (field is not null && field.AsString() != text) field.Set(text);
        }
    }
}
