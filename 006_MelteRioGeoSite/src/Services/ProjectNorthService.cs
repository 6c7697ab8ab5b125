/*
 * Works out and applies north orientation in Revit: it reads a planar direction from a picked
 * reference, turns that direction into the smallest clockwise turn that squares it to Project
 * North or True North, and commits a True North change through the active project location.
 * ReferenceDirection picks the reference and hands it to DirectionFromReference, whose result
 * feeds RotationForAxis or TrueNorthRotationForAxis. Native Project North turns go to
 * NativeProjectNorthCommand, and ReleasePending hands release to the same command.
 * ProjectStateService reads base point, survey point and north data into a snapshot without
 * starting a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Ui;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Servicio de orientación del Norte: dirección de referencias seleccionadas,
/// giro nativo del Norte de proyecto y giro del Norte real.
/// </summary>
public static class ProjectNorthService
{
    /// <summary>
    /// Extensible storage schema id; an element holding a valid entity of this schema counts as a
    /// temporary axis.
    /// </summary>
    static readonly Guid AxisGuid = new Guid("F61E902D-CF2A-4358-9E02-97FFB7F90614");
    /// <summary>Identifica el eje provisional creado solo para nativo.</summary>
    public static bool IsTemporaryAxis(Element element)
    {
        // If the schema was never registered in this session, Lookup returns null and no element
        // can be a temporary axis.
        var schema = Schema.Lookup(AxisGuid);
        return schema != null && element.GetEntity(schema).IsValid();
    }

    public static void ReleasePending()
    {
        NativeProjectNorthCommand.Release();
    }

    /// <summary>Giro horario mínimo [-90,90] que deja la dirección de planta del eje vertical (norte) o horizontal (este) respecto al Norte de PROYECTO.</summary>
    public static double RotationForAxis(XYZ direction, bool horizontal)
    {
        var planar = new XYZ(direction.X, direction.Y, 0);
        // A vertical or zero-length direction has no plan bearing, so the angle below would be
        // meaningless.
        if (planar.GetLength() < 0.000001)
        {
            throw new InvalidOperationException("La referencia no tiene una dirección en planta.");
        }
        // Angle from the internal X axis in degrees, range (-180, 180].
        var measured = Math.Atan2(direction.Y, direction.X) * 180.0 / Math.PI;
        var target = horizontal ? 0.0 : 90.0;
        // The loops fold the turn into [-90, 90] because an axis has no sense. For example, (1,1)
        // read as vertical gives 90-45 = 45, and (-1,0) read as horizontal gives 0-180 = -180,
        // which folds to 0.
        var rotation = target - measured;
        while (rotation > 90) { rotation -= 180; }
        while (rotation < -90) { rotation += 180; }
        return rotation;
    }

    /// <summary>Diferencia que hay que aplicar para dejar la geometría alineada con el Norte VERDADERO.</summary>
    public static double TrueNorthRotationForAxis(Document doc, XYZ direction, bool horizontal)
    {
        var angle = RotationForAxis(direction, horizontal);
        // Current shared-coordinate angle in degrees, taken off so the result is relative to True
        // North.
        var current = SharedCoordinatesService.GetCurrentAngleRadians(doc) * 180.0 / Math.PI;
        // Remainder by 180 keeps the answer in [-90, 90]. For example, a project-relative turn of
        // 30 with a current angle of 50 gives -20.
        return Math.IEEERemainder(angle - current, 180);
    }

    public static XYZ ReferenceDirection(UIDocument ui)
    {
        // Throws the Revit cancellation exception if the user escapes. Nothing is caught here.
        var reference = ui.Selection.PickObject(
            ObjectType.PointOnElement,
            UiLanguage.Current.Choose("FENDELOR GeoSite: selecciona una línea, arista, muro o plano de referencia", "FENDELOR GeoSite: select a line, edge, wall or reference plane"));
        return DirectionFromReference(ui.Document, reference, ui.ActiveView);
    }

    public static XYZ DirectionFromReference(
        Document doc,
        Reference reference,
        View view)
    {
        // Without the ArgumentException catch, references that cannot be resolved to geometry
        // would fail. Left null, they still reach the element-based checks below.
        var element = doc.GetElement(reference.ElementId) ?? throw new InvalidOperationException("La referencia seleccionada ya no existe.");
        GeometryObject geometry = null;
        try
        {
            geometry = element.GetGeometryObjectFromReference(reference);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
        }
        GeoSiteLog.Write(
            "PROJECT_NORTH_REFERENCE",
            $"Element={element.Id.Value}; Type={element.GetType().FullName}; Category={element.Category?.Id.Value}; Geometry={geometry?.GetType().Name ?? "none"}");

        // Checks run from most to least specific, and the first straight line found wins.
        // Reference planes come first and use their own end points, whatever face was picked.
        if (element is ReferencePlane plane)
        {
            return plane.FreeEnd - plane.BubbleEnd;
        }

        if (geometry is Line geometryLine)
        {
            return geometryLine.Direction;
        }
        if (geometry is Edge edge && edge.AsCurve() is Line edgeLine)
        {
            return edgeLine.Direction;
        }
        if (element is CurveElement curveElement && curveElement.GeometryCurve is Line curveLine)
        {
            return curveLine.Direction;
        }
        if (element.Location is LocationCurve locationCurve && locationCurve.Curve is Line locatedLine)
        {
            return locatedLine.Direction;
        }
        // A horizontal face has a normal parallel to Z, so the cross product is zero and the face
        // falls through to the later checks.
        if (geometry is PlanarFace face)
        {
            // Para una cara vertical de muro la normal es perpendicular;
            // el eje deseado es su cruz con Z.
            var wallDirection = face.FaceNormal.CrossProduct(XYZ.BasisZ);
            if (wallDirection.GetLength() > 0.000001)
            {
                return wallDirection;
            }
        }
        if (element is PropertyLine boundary)
        {
            // A property line can have many segments, so the one nearest the picked point is
            // taken. An arc there is not accepted.
            var nearest = RevitCompatibility.GetBoundary(boundary)
                .SelectMany(l => l)
                .OrderBy(c => c.Distance(reference.GlobalPoint))
                .FirstOrDefault();
            if (nearest is Line boundaryLine)
            {
                return boundaryLine.Direction;
            }
        }

        if (element.Category?.Id.Value == (long)BuiltInCategory.OST_Lines)
        {
            // Geometry is read in the current view, with hidden objects included. This catches
            // curves that sit only inside nested instances.
            var curveSet = new Options { View = view, IncludeNonVisibleObjects = true };
            var curves = ReferenceCurves(element.get_Geometry(curveSet), Transform.Identity).ToList();
            // A single curve is used directly. With several curves, the one nearest the picked
            // point is chosen. With none, or with no picked point, the result is null and the
            // throw below is reached.
            var curve = curves.Count == 1
                ? curves[0]
                : reference.GlobalPoint is XYZ point
                    ? curves.OrderBy(c => c.Distance(point)).FirstOrDefault()
                    : null;
            if (curve is Line analyticalLine)
            {
                return analyticalLine.Direction;
            }
        }

        throw new InvalidOperationException(UiLanguage.Current.Choose("Selecciona una referencia recta o una cara vertical. Para otras referencias usa CAPTURAR EJE CON 2 PUNTOS.", "Select a straight reference or vertical face. For other references use PICK AXIS WITH 2 POINTS."));
    }

    /// <summary>
    /// Flattens curves out of nested geometry instances into model coordinates. Solids and other
    /// objects are skipped.
    /// </summary>
    static IEnumerable<Curve> ReferenceCurves(GeometryElement geometry, Transform transform)
    {
        if (geometry == null) { yield break; }
        foreach (var item in geometry)
        {
            if (item is Curve straight)
            {
                yield return straight.CreateTransformed(transform);
            }
            else if (item is GeometryInstance instance)
            {
                // The parent transform is multiplied by the instance transform, so curves two
                // levels deep get both placements.
                foreach (var nested in ReferenceCurves(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform)))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Hands the turn straight to the native command. The returned string is that command's
    /// message.
    /// </summary>
    public static string PrepareNativeRotation(
        UIApplication app,
        double degrees)
    {
        return NativeProjectNorthCommand.Rotate(app, degrees);
    }

    public static string AlignProjectView(
        UIApplication app,
        double degrees,
        XYZ referenceDirection = null,
        bool horizontal = false)
    {
        // Any reference direction is refused. Only the plain degree turn is passed on to the
        // native command.
        if (referenceDirection != null)
        {
            throw new InvalidOperationException("Usa ALINEAR LÍNEA O PLANO SELECCIONADO para elegir una referencia nativa una sola vez.");
        }
        return NativeProjectNorthCommand.Rotate(app, degrees);
    }

    /// <summary>Aplica en una transacción pública solo el ángulo geográfico true North.</summary>
    public static string ApplyTrueNorthRotation(Document doc, double degrees)
    {
        // NaN or infinity would corrupt the stored project angle.
        if (!double.IsFinite(degrees))
        {
            throw new InvalidOperationException("El giro debe ser un número finito.");
        }
        // Any whole multiple of 360, such as 360 or -720, leaves the remainder at zero. It returns
        // without opening a transaction.
        if (Math.Abs(Math.IEEERemainder(degrees, 360.0)) < 0.000000001)
        {
            return UiLanguage.Current.Choose("Giro de 0°: no se modificó el norte real.", "0° rotation: True North was not changed.");
        }

        var position = doc.ActiveProjectLocation;
        // The same internal point is used to read and to write the position, so the turn pivots
        // about it.
        var anchor = GeographicControlService.InternalPoint(doc);
        var current = position.GetProjectPosition(anchor);
        // The new angle is wrapped to [-π, π]. For example, 170° plus 20° is stored as -170°.
        var angle = Math.IEEERemainder(
            current.Angle + degrees * Math.PI / 180.0,
            Math.PI * 2.0);

        using var transaction = new Transaction(doc, "FENDELOR GeoSite · Norte real");
        transaction.Start();
        // Before the location moves, native vertex identity is captured for every property line
        // that has stored survey source points.
        foreach (var boundary in new FilteredElementCollector(doc)
                     .OfClass(typeof(PropertyLine))
                     .Cast<PropertyLine>()
                     .Where(ProjectCatalogService.HasSource))
        {
            NativeVertexIdentityService.Capture(
                boundary,
                ProjectCatalogService.ReadTraverse(boundary).Points);
        }

        // ProjectLocation.SetProjectPosition rota la posición nativa de forma
        // anclada. Conservar East/North/Elevation deja intacto el vínculo
        // geográfico de toda la geometría EWNS del modelo.
        position.SetProjectPosition(
            anchor,
            new ProjectPosition(
                current.EastWest,
                current.NorthSouth,
                current.Elevation,
                angle));
        // Regeneration comes before the orientation refresh and the plan margins, so both see the
        // rotated location.
        doc.Regenerate();
        DocumentationService.RefreshOrientation(doc);
        foreach (var plan in new FilteredElementCollector(doc)
                     .OfClass(typeof(ViewPlan))
                     .Cast<ViewPlan>()
                     .Where(v => !v.IsTemplate))
        {
            // Every non-template plan gets a documentation margin of 30.
            PolygonPlanService.EnsureDocumentationMargin(doc, plan, 30);
        }

        // A commit that does not end as Committed is reported as an error rather than a success
        // message.
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(
                "Revit no confirmó el cambio de norte real.");
        }

        // Cached live state is dropped only after a successful commit.
        GeoSiteSession.InvalidateLiveState(true);
        return UiLanguage.Current.Choose(
            $"Norte real actualizado: {angle * 180.0 / Math.PI:F4}°. La orientación de las vistas y la geometría del modelo se conservaron.",
            $"True North updated: {angle * 180.0 / Math.PI:F4}°. View orientations and model geometry were preserved.");
    }
}

/// <summary>Lectura pura y accesible del Norte oficial para revisión y accesibilidad.</summary>
public static class ProjectStateService
{
    /// <summary>Lee Base, Survey y Norte sin modificar el proyecto.</summary>
    public static ProjectStateSnapshot Read(Document doc)
    {
        var projectBase = BasePoint.GetProjectBasePoint(doc);
        var survey = BasePoint.GetSurveyPoint(doc);
        var location = doc.ActiveProjectLocation;
        // The position at the internal origin supplies the project's True North angle.
        var origin = location.GetProjectPosition(XYZ.Zero);
        var projectPosition = location.GetProjectPosition(projectBase.Position);
        var surveyPosition = location.GetProjectPosition(survey.Position);
        var activeView = doc.ActiveView;
        // Compass data only makes sense for a non-template plan that looks straight down.
        // Otherwise the view angles report 0 and the orientation reports "Unavailable".
        var showsPlanCompass =
            activeView is ViewPlan
            && !activeView.IsTemplate
            && Math.Abs(activeView.ViewDirection.Z) > 0.999999;
        return new ProjectStateSnapshot
        {
            DocumentTitle = doc.Title,
            TrueNorthAngleDegrees = origin.Angle * 180.0 / Math.PI,
            ActiveViewName = activeView.Name,
            HasPlanCompass = showsPlanCompass,
            // Orientación propia de la vista de planta: 1 = Norte REAL,
            // otro valor = Norte de PROYECTO. Local a la vista, no al proyecto.
            ViewNorthOrientation = showsPlanCompass
                ? (activeView.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH)?.AsInteger() == 1
                    ? "TrueNorth" : "ProjectNorth") : "Unavailable",
            ProjectNorthViewDegrees = showsPlanCompass
                ? NorthOrientationService.AngleInView(XYZ.BasisY, activeView) : 0,
            TrueNorthViewDegrees = showsPlanCompass
                ? NorthOrientationService.AngleInView(
                    NorthOrientationService.TrueNorthDirection(doc), activeView) : 0,
            ProjectBaseEastingMeters = ToMeters(projectPosition.EastWest),
            ProjectBaseNorthingMeters = ToMeters(projectPosition.NorthSouth),
            ProjectBaseElevationMeters = ToMeters(projectPosition.Elevation),
            ProjectBaseInternalXMeters = ToMeters(projectBase.Position.X),
            ProjectBaseInternalYMeters = ToMeters(projectBase.Position.Y),
            ProjectBaseInternalZMeters = ToMeters(projectBase.Position.Z),
            SurveyEastingMeters = ToMeters(surveyPosition.EastWest),
            SurveyNorthingMeters = ToMeters(surveyPosition.NorthSouth),
            SurveyElevationMeters = ToMeters(surveyPosition.Elevation),
            SurveyInternalXMeters = ToMeters(survey.Position.X),
            SurveyInternalYMeters = ToMeters(survey.Position.Y),
            SurveyInternalZMeters = ToMeters(survey.Position.Z),
            SurveyPinned = survey.Pinned,
            SurveyClipped = survey.Clipped
        };
    }

    /// <summary>Convierte longitud interna de Revit a metros para lectura.</summary>
    static double ToMeters(double internalFeet) =>
        UnitUtils.ConvertFromInternalUnits(internalFeet, UnitTypeId.Meters);
}
