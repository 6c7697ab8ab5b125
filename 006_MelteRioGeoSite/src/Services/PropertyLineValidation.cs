/*
 * Carries the results of checking a Revit property line against expected points: overall error
 * maxima, area and perimeter comparisons, and per-vertex and per-arc readings.
 */
using System.Collections.Generic;

namespace MelteRio.GeoSite.Services;

public sealed class PropertyLineValidationResult
{
    public int VertexCount { get; init; }
    public double MaxHorizontalErrorMeters { get; init; }
    public double MaxVerticalErrorMeters { get; init; }
    public double AreaRevitSquareMeters { get; init; }
    public double PerimeterRevitMeters { get; init; }
    public double AreaDifferenceSquareMeters { get; init; }
    public double PerimeterDifferenceMeters { get; init; }
    /// <summary>
    /// This and VerticalErrorMeters are nullable, so a reading can carry horizontal values without
    /// any vertical comparison.
    /// </summary>
    public double? ExpectedElevationMeters { get; init; }
    public List<PropertyLineVertexReading> Vertices { get; init; } = [];
    public List<PropertyLineArcReading> Arcs { get; init; } = [];
}

/// <summary>
/// Links an arc to the point numbers at its start and end, with its radius, length and centre
/// position.
/// </summary>
public sealed record PropertyLineArcReading(int StartPointNumber, int EndPointNumber,
    double RadiusMeters, double LengthMeters,
    double CenterEastingMeters, double CenterNorthingMeters);

public sealed class PropertyLineVertexReading
{
    public int PointNumber { get; init; }
    public int NativeVertexIndex { get; init; }
    public double EastingMeters { get; init; }
    public double NorthingMeters { get; init; }
    public double SharedElevationMeters { get; init; }
    public double HorizontalErrorMeters { get; init; }
    public double? VerticalErrorMeters { get; init; }
}
