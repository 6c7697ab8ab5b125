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
    GenerateConstructionTables,
    RegenerateConstructionTables
}

/// <summary>One operation the window hands to GeoSiteExternalEventHandler, with what that operation reads.</summary>
public sealed class GeoSiteRequest
{
    public GeoSiteRequestType Type { get; set; }
    public long DocumentContextVersion { get; set; }
    public List<SurveyPoint> Points { get; set; } = new();
    public double GeoControlEastingMeters { get; set; }
    public double GeoControlNorthingMeters { get; set; }
    public double GeoControlElevationMeters { get; set; }
    public Autodesk.Revit.DB.XYZ? GeoControlInternalPoint { get; set; }
    public bool AlignSurveyToProjectBase { get; set; }
    public double TrueNorthDegrees { get; set; }
    public double ProjectNorthRotationDegrees { get; set; }
    public bool UseCapturedNorthReference { get; set; }
    public bool ProjectNorthHorizontal { get; set; }
    public bool PrepareDocumentationAssets { get; set; }
    public List<long> ExistingLineIds { get; set; } = new();
    public string LineColorHex { get; set; } = "";
    public int LineWeight { get; set; }
    public long LinePatternId { get; set; }
    public string ReferenceProject { get; set; } = "";
    public List<long> DocumentationViewIds { get; set; } = new();
    public long BearingTypeId { get; set; }
    public long CoordinateTypeId { get; set; }
    public long AreaTypeId { get; set; }
    public long PointTextTypeId { get; set; }
    public long NorthTypeId { get; set; }
    public bool PointNamesOnly { get; set; }
    public bool IncludeBearingAnnotations { get; set; }
    public double PointCircleDiameterMillimeters { get; set; }
    public double AnnotationOffsetMillimeters { get; set; }
    public bool DocumentAllTraverses { get; set; }
    public bool CombinedPolygonPlan { get; set; }
    public long PlanLevelId { get; set; }
    public int PlanScale { get; set; }
    public Dictionary<long, int> PolygonPlanScales { get; set; } = new();
    public string PlanLabel { get; set; } = "";
    public string TableSiteLabel { get; set; } = "";
    public bool CreateAdditionalTableView { get; set; }
    public long TableViewId { get; set; }
    public string CoordinateReportFormat { get; set; } = "";
    public long BoundaryId { get; set; }
    public string NorthCategory { get; set; } = "";
    public string NorthFamily { get; set; } = "";
    public string NorthSymbol { get; set; } = "";
    public string BearingCategory { get; set; } = "";
    public string BearingFamily { get; set; } = "";
    public string BearingSymbol { get; set; } = "";
}
