using MelteRio.GeoSite.Localization;

namespace MelteRio.GeoSite.Models;

/// <summary>What ProjectCatalogService reads from the active project for the window's lists.</summary>
public sealed class ProjectCatalog
{
    public string DocumentTitle { get; set; } = "";
    public long ActiveViewId { get; set; }
    public List<CatalogOption> DocumentationViews { get; set; } = new();
    public List<ConstructionViewOption> ConstructionViews { get; set; } = new();
    public List<CatalogOption> PlanLevels { get; set; } = new();
    public List<CatalogOption> PolygonPlans { get; set; } = new();
    public List<long> PlanBoundaryIds { get; set; } = new();
    public PropertyLineStyle? LineStyle { get; set; }
    public List<ExistingTraverse> Traverses { get; set; } = new();
    public List<CatalogOption> BearingTypes { get; set; } = new();
    public List<CatalogOption> NorthTypes { get; set; } = new();
    public List<CatalogOption> CoordinateTypes { get; set; } = new();
    public List<CatalogOption> AreaTypes { get; set; } = new();
    public List<CatalogOption> LinePatterns { get; set; } = new();
    public List<string> OpenProjects { get; set; } = new();
}

/// <summary>The 3DS_PROPERTY_LINE style as the project holds it.</summary>
public sealed class PropertyLineStyle
{
    public string ColorHex { get; set; } = "";
    public int Weight { get; set; }
    public long PatternId { get; set; }
}

/// <summary>A project element offered in a list: its id, its label and whether the active view uses it.</summary>
public sealed class CatalogOption
{
    public long Id { get; set; }
    public string Label { get; set; } = "";
    public bool IsUsed { get; set; }
    public string DisplayLabel => UiLanguage.Current.Text(Label);
}

/// <summary>A property line of the project with the vertices read back from it.</summary>
public sealed class ExistingTraverse : System.ComponentModel.INotifyPropertyChanged
{
    private string _viewScale = "";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public long ElementId { get; set; }
    public string UniqueId { get; set; } = "";
    public string Label { get; set; } = "";
    public double AreaSquareMeters { get; set; }
    public List<SurveyPoint> Points { get; set; } = new();
    public string NumberingEvidence { get; set; } = "";
    /// <summary>Its vertices come from GeoSite's own source or identities, not from the native boundary order.</summary>
    public bool IsReally3DSPropertyLine { get; set; }
    /// <summary>The scale typed (or picked from a preset) for this boundary's own plan, kept while the list refreshes.</summary>
    public string ViewScale
    {
        get => _viewScale;
        set { _viewScale = value; PropertyChanged?.Invoke(this, new(nameof(ViewScale))); }
    }
    public string DisplayLabel => UiLanguage.Current.Text(Label);
}

/// <summary>A construction-table view and the boundary it belongs to.</summary>
public sealed class ConstructionViewOption
{
    public long ViewId { get; set; }
    public string BoundaryUniqueId { get; set; } = "";
    public string Label { get; set; } = "";
    public string DisplayLabel => UiLanguage.Current.Text(Label);
}

/// <summary>Base point, survey point and north of the active project, as ProjectStateService reads them.</summary>
public sealed record ProjectStateSnapshot
{
    public string DocumentTitle { get; set; } = "";
    public double TrueNorthAngleDegrees { get; set; }
    public string ActiveViewName { get; set; } = "";
    public bool HasPlanCompass { get; set; }
    public string ViewNorthOrientation { get; set; } = "";
    public double ProjectNorthViewDegrees { get; set; }
    public double TrueNorthViewDegrees { get; set; }
    public double ProjectBaseEastingMeters { get; set; }
    public double ProjectBaseNorthingMeters { get; set; }
    public double ProjectBaseElevationMeters { get; set; }
    public double ProjectBaseInternalXMeters { get; set; }
    public double ProjectBaseInternalYMeters { get; set; }
    public double ProjectBaseInternalZMeters { get; set; }
    public double SurveyEastingMeters { get; set; }
    public double SurveyNorthingMeters { get; set; }
    public double SurveyElevationMeters { get; set; }
    public double SurveyInternalXMeters { get; set; }
    public double SurveyInternalYMeters { get; set; }
    public double SurveyInternalZMeters { get; set; }
    public bool SurveyPinned { get; set; }
    public bool SurveyClipped { get; set; }
}
