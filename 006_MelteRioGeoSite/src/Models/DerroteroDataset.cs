/*
 * Holds one survey table read from a source: its points, source rows and cells, the computed area
 * and perimeter, the closure and control-reference figures, and the warnings and errors gathered
 * while checking it. It is a mutable container whose only derived members are IsValid and
 * ToString.
 */
namespace MelteRio.GeoSite.Models;

public sealed class DerroteroDataset
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public List<SurveyPoint> Points { get; set; } = new();
    public int DetectedVertexCount { get; set; }
    /// <summary>Única confirmación leída del cierre; no una copia artificial del Punto 1.</summary>
    public int? ExplicitClosingPoint { get; set; }
    /// <summary>Columnas rayadas/inconsistentes detectadas en el OCR (incluye encabezados).</summary>
    public int OcrPrecisionAnomalies { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public int SourcePageNumber { get; set; }
    public List<DerroteroSourceRow> Rows { get; set; } = new();
    public string OcrEvidence { get; set; } = "";
    public List<List<string>> SourceCells { get; set; } = new();
    public List<List<string>> EditableArrivalRows { get; set; } = new();
    public List<string> AutoAdjustments { get; set; } = new();
    public List<CalculatedSurveyCell> CalculatedCells { get; set; } = new();

    public double? ReportedAreaSquareMeters { get; set; }
    public double CalculatedAreaSquareMeters { get; set; }
    public double CalculatedPerimeterMeters { get; set; }
    /// <summary>
    /// TraverseEvidenceValidator.Compare sets this whenever the table holds any warning or error.
    /// It does not feed into IsValid.
    /// </summary>
    public bool RequiresReview { get; set; }
    public bool RequiresOcrConfirmation { get; set; }
    /// <summary>
    /// Warnings never affect validity. A table with no errors but only two points is invalid, while
    /// one with three points and any number of warnings is valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && Points.Count >= 3;
    public bool NeedsColumnMapping { get; set; }

    public bool RelativeFromBearings { get; set; }
    public double? ClosureErrorMeters { get; set; }
    public int? ControlReferencePointNumber { get; set; }
    public double? ControlReferenceEastingMeters { get; set; }
    public double? ControlReferenceNorthingMeters { get; set; }
    public string ControlReferenceEvidence { get; set; } = "";

    public override string ToString() => Label;
}
