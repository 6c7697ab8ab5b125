namespace MelteRio.GeoSite.Models;

/// <summary>Fila de la tabla de origen tal como se leyó, con sus errores.</summary>
public sealed class DerroteroSourceRow
{
    public int SourceRowNumber { get; set; }
    public string RawText { get; set; } = "";
    public int? StartPointNumber { get; set; }
    public int? EndPointNumber { get; set; }
    public double? StartEastingMeters { get; set; }
    public double? StartNorthingMeters { get; set; }
    public double? EndEastingMeters { get; set; }
    public double? EndNorthingMeters { get; set; }
    public string Bearing { get; set; } = "";
    public double? ReportedDistanceMeters { get; set; }
    public List<string> Errors { get; set; } = new();
}

/// <summary>Rumbo y distancia de origen de un tramo recto, con sus extremos.</summary>
public sealed record SurveySourceLeg(string EndLabel, double StartEast, double StartNorth,
    double EndEast, double EndNorth, string? Bearing, string? Distance);

public sealed class SurveyArc
{
    public int EndPointNumber { get; set; }
    public int? CenterPointNumber { get; set; }
    public double CenterEastingMeters { get; set; }
    public double CenterNorthingMeters { get; set; }
    public double? ReportedRadiusMeters { get; set; }
    public double? ReportedLengthMeters { get; set; }
    public bool Clockwise { get; set; }

    public SurveyArc Clone() => (SurveyArc)MemberwiseClone();
}

/// <summary>Celda de la tabla de origen completada por cálculo, no leída.</summary>
public sealed record CalculatedSurveyCell(int Row, int Column, string Reason);
