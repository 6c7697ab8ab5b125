/*
 * Moves a Revit project's shared coordinate system so chosen internal points take given easting,
 * northing and elevation in meters, then checks the outcome. SetSharedCoordinatesAtPoint is the
 * one method that writes the location: it converts meters to internal feet, calls
 * SetProjectPosition and records the values through GeographicControlService.Save.
 * SetProjectBaseCoordinates keeps the current angle and changes only the translation.
 * SetTrueNorthDegrees keeps the control point's current shared position and changes only the
 * angle, then realigns the Survey Point through AlignSurveyPointToProjectBase. ValidatePolygon
 * measures how far survey points, placed through PropertyLineService, end up from their target
 * coordinates.
 */
using System;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

public record CoordinateValidationResult(double MaxHorizontalErrorMeters, double MaxVerticalErrorMeters);

public static class SharedCoordinatesService
{
    /// <summary>
    /// Ubica un punto interno de Revit en unas coordenadas compartidas protegidas.
    /// Revit 2026 usa ProjectLocation.SetProjectPosition(XYZ, ProjectPosition).
    /// </summary>
    public static void SetSharedCoordinatesAtPoint(
        Document doc,
        XYZ internalPoint,
        double eastingMeters,
        double northingMeters,
        double elevationMeters,
        double angleRadians)
    {
        var location = doc.ActiveProjectLocation;

        // Distances are converted from meters to internal feet, while the angle is passed in
        // radians unchanged.
        var position = new ProjectPosition(
            UnitUtils.ConvertToInternalUnits(eastingMeters, UnitTypeId.Meters),
            UnitUtils.ConvertToInternalUnits(northingMeters, UnitTypeId.Meters),
            UnitUtils.ConvertToInternalUnits(elevationMeters, UnitTypeId.Meters),
            angleRadians);

        location.SetProjectPosition(internalPoint, position);
        // Stores the requested meter values as given, not values read back from Revit.
        GeographicControlService.Save(doc, eastingMeters, northingMeters, elevationMeters);
    }

    public static double GetCurrentAngleRadians(Document doc)
    {
        // The origin is only a sample point here; only the angle of the result is used.
        var current = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        return current.Angle;
    }

    /// <summary>
    /// Ajusta las coordenadas compartidas del punto base interno, conservando el vector público Norte.
    /// </summary>
    public static void SetProjectBaseCoordinates(
        Document doc,
        double eastingMeters,
        double northingMeters,
        double elevationMeters)
    {
        var basePoint = BasePoint.GetProjectBasePoint(doc);
        // Passing the existing angle means only the base point's shared coordinates move, not true
        // north.
        var angle = GetCurrentAngleRadians(doc);

        SetSharedCoordinatesAtPoint(
            doc,
            basePoint.Position,
            eastingMeters,
            northingMeters,
            elevationMeters,
            angle);
    }

    /// <summary>
    /// Rota el norte de proyecto en torno al punto de control.
    /// Revit conserva las coordenadas compartidas del punto interno y modifica el ángulo.
    /// </summary>
    public static void SetTrueNorthDegrees(Document doc, double degrees)
    {
        var internalControl = GeographicControlService.InternalPoint(doc);
        // Reading the control point's current shared position and writing it back with a new angle
        // keeps that point fixed while the rotation changes.
        var current = doc.ActiveProjectLocation.GetProjectPosition(internalControl);
        // Degrees become radians folded into (-π, π]; for example 270° gives 4.712 rad, which
        // becomes -1.571 rad.
        var radians = NormalizeRadians(degrees * Math.PI / 180.0);

        SetSharedCoordinatesAtPoint(
            doc,
            internalControl,
            UnitUtils.ConvertFromInternalUnits(current.EastWest, UnitTypeId.Meters),
            UnitUtils.ConvertFromInternalUnits(current.NorthSouth, UnitTypeId.Meters),
            UnitUtils.ConvertFromInternalUnits(current.Elevation, UnitTypeId.Meters),
            radians);

        // Regenerates so the new location is in effect before the Survey Point is moved and
        // measured.
        doc.Regenerate();
        AlignSurveyPointToProjectBase(doc, true);
    }

    /// <summary>
    /// Alinea el Survey Point interno con el Base Point interno.
    /// Si clipAfterMove=true, el SP queda Unpinned y Clipped.
    /// Si clipAfterMove=false, queda Unpinned y Unclipped, que es el estado operativo de Ajustar cota.
    /// No modifica coordenadas compartidas ni ángulo al final de la operación.
    /// </summary>
    public static void AlignSurveyPointToProjectBase(Document doc, bool clipAfterMove)
    {
        doc.Regenerate();

        var basePoint = BasePoint.GetProjectBasePoint(doc);
        var surveyPoint = BasePoint.GetSurveyPoint(doc);
        // Records the base point's shared position before any move, so the checks at the end can
        // prove that the move left it unchanged.
        var expected = doc.ActiveProjectLocation.GetProjectPosition(basePoint.Position);

        // A pinned Survey Point blocks MoveElement, so pin and clip are cleared first; each
        // regenerate is followed by fetching the elements again.
        if (surveyPoint.Pinned) surveyPoint.Pinned = false;
        if (surveyPoint.Clipped) surveyPoint.Clipped = false;
        doc.Regenerate();

        basePoint = BasePoint.GetProjectBasePoint(doc);
        surveyPoint = BasePoint.GetSurveyPoint(doc);

        var delta = basePoint.Position - surveyPoint.Position;
        // Moves only when the points are more than 1e-9 feet apart.
        if (delta.GetLength() > 1e-9)
            ElementTransformUtils.MoveElement(doc, surveyPoint.Id, delta);

        doc.Regenerate();
        surveyPoint = BasePoint.GetSurveyPoint(doc);
        surveyPoint.Pinned = false;
        if (clipAfterMove) surveyPoint.Clipped = true;
        doc.Regenerate();

        basePoint = BasePoint.GetProjectBasePoint(doc);
        surveyPoint = BasePoint.GetSurveyPoint(doc);

        var separation = UnitUtils.ConvertFromInternalUnits(
            basePoint.Position.DistanceTo(surveyPoint.Position),
            UnitTypeId.Meters);

        // The tolerance is 5 mm of separation, and the final pin and clip state must match what
        // was requested.
        if (separation > 0.005 || surveyPoint.Pinned || surveyPoint.Clipped != clipAfterMove)
        {
            throw new InvalidOperationException(
                $"Revit no confirmó Survey Point alineado y Libre · {(clipAfterMove ? "Clipped" : "Unclipped")}. Separación: {separation:0.######} m.");
        }

        var after = doc.ActiveProjectLocation.GetProjectPosition(basePoint.Position);
        var deltaEw = UnitUtils.ConvertFromInternalUnits(Math.Abs(after.EastWest - expected.EastWest), UnitTypeId.Meters);
        var deltaNs = UnitUtils.ConvertFromInternalUnits(Math.Abs(after.NorthSouth - expected.NorthSouth), UnitTypeId.Meters);
        var deltaEl = UnitUtils.ConvertFromInternalUnits(Math.Abs(after.Elevation - expected.Elevation), UnitTypeId.Meters);

        // Each shared axis must stay within 5 mm. The angle difference is normalized first, so a
        // change of exactly 2π counts as zero.
        if (Math.Max(deltaEw, Math.Max(deltaNs, deltaEl)) > 0.005 ||
            Math.Abs(NormalizeRadians(after.Angle - expected.Angle)) > 1e-9)
        {
            throw new InvalidOperationException(
                "El movimiento del Survey Point alteró la relación de coordenadas compartidas. Se cancela la operación.");
        }
    }

    /// <summary>
    /// For each point, maps its shared coordinates to an internal point relative to the anchor and
    /// insertion point, then reads the shared position back. Horizontal error is the plan distance:
    /// errors of 0.003 and 0.004 m give 0.005 m. Every point is compared against the same expected
    /// elevation. An empty list returns (0, 0).
    /// </summary>
    public static CoordinateValidationResult ValidatePolygon(
        Document doc,
        System.Collections.Generic.IReadOnlyList<Models.SurveyPoint> points,
        Models.SurveyPoint anchor,
        XYZ insertionPoint,
        double expectedElevationMeters)
    {
        var location = doc.ActiveProjectLocation;
        // Built once from the current location and reused for every point.
        var transform = SharedCoordinateTransform2D.FromDocument(doc);
        double maxHorizontal = 0;
        double maxVertical = 0;

        foreach (var sp in points)
        {
            var internalPoint = PropertyLineService.SharedPointToInternal(sp, anchor.EastingMeters, anchor.NorthingMeters, insertionPoint, transform);
            var actualPos = location.GetProjectPosition(internalPoint);
            var actualEast = UnitUtils.ConvertFromInternalUnits(actualPos.EastWest, UnitTypeId.Meters);
            var actualNorth = UnitUtils.ConvertFromInternalUnits(actualPos.NorthSouth, UnitTypeId.Meters);
            var actualElev = UnitUtils.ConvertFromInternalUnits(actualPos.Elevation, UnitTypeId.Meters);
            var errE = actualEast - sp.EastingMeters;
            var errN = actualNorth - sp.NorthingMeters;
            var errZ = actualElev - expectedElevationMeters;
            var horiz = Math.Sqrt(errE * errE + errN * errN);
            maxHorizontal = Math.Max(maxHorizontal, horiz);
            maxVertical = Math.Max(maxVertical, Math.Abs(errZ));
        }

        return new CoordinateValidationResult(maxHorizontal, maxVertical);
    }

    /// <summary>
    /// Adds or subtracts 2π until the value lies in (-π, π]; for example 3.5π becomes 1.5π and then
    /// -0.5π.
    /// </summary>
    private static double NormalizeRadians(double angle)
    {
        while (angle > Math.PI) angle -= 2.0 * Math.PI;
        while (angle < -Math.PI) angle += 2.0 * Math.PI;
        return angle;
    }
}
