/*
 * Turns an ordered list of surveyed points in absolute shared easting and northing into a Revit
 * property line, either by creating one or by reshaping an existing one. Both paths build the same
 * single closed loop, have Revit validate it, and refuse it if another property line already has
 * an equal single loop. The update path runs inside a sub-transaction, so the caller must already
 * have a transaction open. Each point is placed by offsetting it from a control point whose shared
 * coordinates and internal position are both known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Ui;

namespace MelteRio.GeoSite.Services;

/// <summary>Convierte un levantamiento en un linderismo nativo de Revit.</summary>
public static class PropertyLineService
{
    /// <summary>Crea PropertyLine nativa cuyo contorno interno queda en coordenadas comunes.</summary>
    public static PropertyLine CreateFromAbsoluteSharedCoordinates(
        Document doc,
        IReadOnlyList<SurveyPoint> points,
        double controlEastingMeters,
        double controlNorthingMeters,
        XYZ controlInternalPoint)
    {
        var loops = BuildBoundaryFromAbsoluteSharedCoordinates(
            doc, points, controlEastingMeters, controlNorthingMeters, controlInternalPoint);
        if (!RevitCompatibility.IsValidBoundary(loops))
        {
            throw new InvalidOperationException(
                "Revit rechazó el contorno como límite válido de Property Line.");
        }
        // Duplicates are rejected before creation, so no second element appears for the same
        // polygon.
        RejectDuplicate(doc, loops);
        var propertyLine = RevitCompatibility.Create(doc, loops);
        return propertyLine;
    }

    /// <summary>Recalcula el contorno de una Property Line existente desde coordenadas compartidas absolutas.</summary>
    public static void UpdateBoundaryFromAbsoluteSharedCoordinates(
        Document doc,
        PropertyLine propertyLine,
        IReadOnlyList<SurveyPoint> points,
        double controlEastingMeters,
        double controlNorthingMeters,
        XYZ controlInternalPoint)
    {
        var loops = BuildBoundaryFromAbsoluteSharedCoordinates(
            doc, points, controlEastingMeters, controlNorthingMeters, controlInternalPoint);
        if (!RevitCompatibility.IsValidBoundary(loops))
        {
            throw new InvalidOperationException(
                "Revit rechazó el contorno recalculado de Property Line.");
        }
        // The line being updated is excluded so its current boundary does not count as a duplicate
        // of itself.
        RejectDuplicate(doc, loops, propertyLine.Id);
        using var transaction = new SubTransaction(doc);
        transaction.Start();
        // View settings are captured and generated documentation is cleared before the boundary
        // changes, then rebuilt after it.
        var viewSettings = DocumentationViewSettings.Capture(doc, new[] { propertyLine });
        DocumentationViewSettings.ClearGenerated(doc, viewSettings);
        RevitCompatibility.SetBoundary(propertyLine, loops);
        // Regeneration follows the boundary change, so the source save and the documentation
        // rebuild run against the new geometry.
        doc.Regenerate();
        ProjectCatalogService.SaveSource(propertyLine, points);
        DocumentationViewSettings.Regenerate(doc, viewSettings);
        transaction.Commit();
    }

    static void RejectDuplicate(Document doc, IList<CurveLoop> loops, ElementId except = null)
    {
        foreach (var existing in new FilteredElementCollector(doc)
                     .OfClass(typeof(PropertyLine))
                     .Cast<PropertyLine>())
        {
            if (existing.Id == except)
            {
                continue;
            }
            var existingLoops = RevitCompatibility.GetBoundary(existing);
            // Only single-loop boundaries are compared. Multi-loop property lines never match.
            if (loops.Count == 1
                && existingLoops.Count == 1
                && BoundaryEquivalence.Same(
                    loops[0].ToList(),
                    existingLoops[0].ToList()))
            {
                throw new InvalidOperationException(
                    $"Este polígono ya existe: lindero {existing.Id.Value}. " +
                    "Selecciónalo en POLÍGONOS; no se creó otro duplicado.");
            }
        }
    }

    /// <summary>Construye el contorno cerrado Line/Arc desde coordenadas compartidas absolutas.</summary>
    public static IList<CurveLoop> BuildBoundaryFromAbsoluteSharedCoordinates(
        Document doc,
        IReadOnlyList<SurveyPoint> points,
        double controlEastingMeters,
        double controlNorthingMeters,
        XYZ controlInternalPoint)
    {
        var transform = SharedCoordinateTransform2D.FromDocument(doc);
        var loop = new CurveLoop();
        // The index wraps with modulo to close the loop. With 4 points, index 3 joins back to
        // point 0. An empty list yields one empty loop, left for IsValidBoundary to judge.
        for (var index = 0; index < points.Count; index++)
        {
            var from = SharedPointToInternal(
                points[index],
                controlEastingMeters,
                controlNorthingMeters,
                controlInternalPoint,
                transform);
            var to = SharedPointToInternal(
                points[(index + 1) % points.Count],
                controlEastingMeters,
                controlNorthingMeters,
                controlInternalPoint,
                transform);
            // A repeated consecutive point, or a single-point list whose point joins itself, makes
            // a zero-length segment and throws.
            if (from.DistanceTo(to) < 0.000001)
            {
                throw new InvalidOperationException(
                    $"Segmento inválido entre P{points[index].Number} y " +
                    $"P{points[(index + 1) % points.Count].Number}.");
            }
            if (points[index].OutgoingArc != null)
            {
                // The arc is fixed by its two ends plus the resolved arc's point at parameter 0.5,
                // mapped through the same transform.
                var middle = SharedPointToInternal(
                    SurveyArcMath.Resolve(
                        points[index],
                        points[(index + 1) % points.Count]).At(0.5),
                    controlEastingMeters,
                    controlNorthingMeters,
                    controlInternalPoint,
                    transform);
                loop.Append(Arc.Create(from, to, middle));
            }
            else
            {
                loop.Append(Line.CreateBound(from, to));
            }
        }
        return [loop];
    }

    /// <summary>Convierte coordenadas compartidas absolutas en el sistema interno de Revit sin mover el proyecto.</summary>
    public static XYZ SharedPointToInternal(
        SurveyPoint point,
        double controlEastingMeters,
        double controlNorthingMeters,
        XYZ controlInternalPoint,
        SharedCoordinateTransform2D transform)
    {
        // For example, a point at E 1010, N 2005 with the control at 1000, 2000 gives a delta of
        // (10, 5) metres. The transform turns that into an internal vector, which is then added to
        // the control's X and Y.
        var deltaEast = point.EastingMeters - controlEastingMeters;
        var deltaNorth = point.NorthingMeters - controlNorthingMeters;
        var internalDelta = transform.SharedDeltaMetersToInternalVector(deltaEast, deltaNorth);
        // Z is taken from the control point, so the whole boundary lies flat at that height.
        return new XYZ(
            controlInternalPoint.X + internalDelta.X,
            controlInternalPoint.Y + internalDelta.Y,
            controlInternalPoint.Z);
    }
}
