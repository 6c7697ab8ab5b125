/*
 * Validates and returns the chosen printed text height, picks one from the view scale, and sizes a
 * marker circle from the text height.
 */
namespace MelteRio.GeoSite.Services;

/// <summary>Maps the user's selection or an automatic scale table into printed millimetres.</summary>
public static class PointAnnotationSizing
{
    public static double TextMillimeters(double selectedMillimeters,int scale)
    {
        if(!double.IsFinite(selectedMillimeters) || selectedMillimeters<=0 || scale<=0)
            throw new ArgumentException("Revisa el tipo de texto y la escala de la vista.");
        return selectedMillimeters;
    }
    /// <summary>
    /// Scale 100 or below gives 2 mm, up to 250 gives 4 mm, and above that 6 mm.
    /// </summary>
    public static double AutomaticTextMillimeters(int scale)=>scale<=100?2:scale<=250?4:6;
    /// <summary>
    /// Eighty percent of the text height, never below 2 mm, so 6 mm text gives 4.8 mm.
    /// </summary>
    public static double CircleMillimeters(double textMillimeters)=>Math.Max(2,textMillimeters*.8);
}
