using System;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Representa la relación lineal inversa entre el punto interno de Revit y las coordenadas compartidas.
/// Se calcula usando ProjectLocation.GetProjectPosition. No usa los parámetros locales Este/Norte del Surface.
/// </summary>
public sealed class SharedCoordinateTransform2D
{
    private readonly double _a11;
    private readonly double _a12;
    private readonly double _a21;
    private readonly double _a22;
    private readonly double _det;

    private SharedCoordinateTransform2D(double a11, double a12, double a21, double a22)
    {
        _a11 = a11;
        _a12 = a12;
        _a21 = a21;
        _a22 = a22;
        _det = _a11 * _a22 - _a12 * _a21;

        if (Math.Abs(_det) < 1e-9)
            throw new InvalidOperationException("No se pudo invertir la transformación de coordenadas compartidas.");
    }

    public static SharedCoordinateTransform2D FromDocument(Document doc)
    {
        var location = doc.ActiveProjectLocation;
        var ft = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Meters);

        var pos0 = location.GetProjectPosition(XYZ.Zero);
        var posE = location.GetProjectPosition(new XYZ(ft, 0, 0));
        var posN = location.GetProjectPosition(new XYZ(0, ft, 0));

        var e0 = ToMeters(pos0.EastWest);
        var n0 = ToMeters(pos0.NorthSouth);

        // Jacobiano interno -> compartido.
        double a11 = ToMeters(posE.EastWest) - e0;
        double a21 = ToMeters(posE.NorthSouth) - n0;
        double a12 = ToMeters(posN.EastWest) - e0;
        double a22 = ToMeters(posN.NorthSouth) - n0;

        return new SharedCoordinateTransform2D(a11, a12, a21, a22);
    }

    /// <summary>
    /// Convierte un vector de coordenadas compartidas en metros a vector interno Revit.
    /// </summary>
    public XYZ SharedDeltaMetersToInternalVector(double deltaEastingMeters, double deltaNorthingMeters)
    {
        // Inversa de [dE, dN] = A * [dX, dY].
        var dx = (deltaEastingMeters * _a22 - _a12 * deltaNorthingMeters) / _det;
        var dy = (_a11 * deltaNorthingMeters - deltaEastingMeters * _a21) / _det;

        return new XYZ(
            UnitUtils.ConvertToInternalUnits(dx, UnitTypeId.Meters),
            UnitUtils.ConvertToInternalUnits(dy, UnitTypeId.Meters),
            0);
    }

    private static double ToMeters(double internalFeet) =>
        UnitUtils.ConvertFromInternalUnits(internalFeet, UnitTypeId.Meters);
}
