namespace MelteRio.GeoSite.Models;

public enum GeoSiteRequestType
{
    SelectReferencePoint,
    CreatePropertyLine,
    CreateAndGeoreference,
    SetBaseCoordinates,
    AlignSurveyToProjectBase,
    SetTrueNorthAngle,
    CaptureTrueNorthDirection,
    RotateProjectNorth,
    CaptureProjectNorthDirection,
    CaptureProjectNorthReference,
    SelectAngleReferenceInModel,
    MeasureLengthInModel,
    SelectLevelAnchor,
    RefreshProjectCatalog,
    SelectExistingTraverse,
    ApplyPropertyLineStyle,
    GenerateDocumentation,
    RefreshPolygonViewFilters,
    CreatePolygonPlans,
    CreateConstructionTable,
    RegenerateConstructionTable,
    GenerateConstructionTables,
    RegenerateConstructionTables
}

public sealed class GeoSiteRequest
{
}
