using Autodesk.Revit.DB;
namespace MelteRio.GeoSite.Services;

/// <summary>
/// Finds the model-space direction of true north and measures a direction's angle as seen in a
/// view. Both compute from dot products and a 2×2 determinant.
/// </summary>
public static class NorthOrientationService
{
    public static XYZ TrueNorthDirection(Document doc)
    {
        var location = doc.ActiveProjectLocation;
        var origin = location.GetProjectPosition(XYZ.Zero);
        var eastPoint = location.GetProjectPosition(XYZ.BasisX);
        var northPoint = location.GetProjectPosition(XYZ.BasisY);
        // These are the shared east/north changes produced by unit steps along project X and Y.
        double ex=eastPoint.EastWest-origin.EastWest, ny=northPoint.EastWest-origin.EastWest, nx=eastPoint.NorthSouth-origin.NorthSouth, nz=northPoint.NorthSouth-origin.NorthSouth;
        double determinant=ex*nz-ny*nx;
        if (Math.Abs(determinant)<1e-9) throw new InvalidOperationException("No se pudo determinar la dirección del norte real.");
        // Invert Revit's North/South-East/West coordinate matrix to get the project X and Y axes that point North.
        return new XYZ(-ny/determinant,ex/determinant,0).Normalize();
    }

    /// <summary>
    /// Sine comes from the right axis and cosine from the up axis, so the angle is measured
    /// clockwise from up; RightDirection itself gives 90.
    /// </summary>
    public static double AngleInView(XYZ direction, View view)
    {
        double sine = direction.DotProduct(view.RightDirection);
        double cosine = direction.DotProduct(view.UpDirection);
        if (sine*sine+cosine*cosine < 1e-12) throw new InvalidOperationException("La dirección no se puede representar en esta vista.");
        double degrees = Math.Atan2(sine, cosine) * 180.0 / Math.PI;
        // Tiny rounding residues snap to exactly 0.
        return Math.Abs(degrees) < .0000001 ? 0 : degrees;
    }
}
