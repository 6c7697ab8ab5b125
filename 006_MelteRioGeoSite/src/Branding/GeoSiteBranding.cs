/*
 * Builds square application icons from the logo image embedded in the assembly. GetIcon crops that
 * image, draws it scaled and vertically centred inside a rounded clip, and renders the drawing
 * into a frozen bitmap that is cached per size.
 */
using System.IO;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelteRio.GeoSite.Branding;

public static class GeoSiteBranding
{
    private const string ResourceName = "MelteRio.GeoSite.Branding.Official.png";

    /// <summary>
    /// Keyed by pixel size, so each size is decoded and rendered once, and later calls get the same
    /// frozen bitmap.
    /// </summary>
    private static readonly Dictionary<int, BitmapSource> Icons = [];

    public static BitmapSource GetIcon(int pixels)
    {
        if (pixels is < 16 or > 512) throw new ArgumentOutOfRangeException(nameof(pixels));
        if (Icons.TryGetValue(pixels, out var existing)) return existing;
        using var stream = typeof(GeoSiteBranding).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("No se encontró el logo oficial de GeoSite.");
        var source = new CroppedBitmap(BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], new System.Windows.Int32Rect(160, 130, 936, 914));
        source.Freeze();
        var visual = new DrawingVisual();
        // The 936-wide crop maps to pixels minus one, with a half-pixel margin on each side. For
        // 32 pixels the scale is 31/936 ≈ 0.0331, so the 914-high crop becomes about 30.3 high and
        // is moved down about 0.86 to centre it.
        var scale = (pixels - 1.0) / 936.0;
        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new TranslateTransform(0.5, (pixels - 914.0 * scale) / 2));
            context.PushTransform(new ScaleTransform(scale, scale));
            // The clip is pushed after the scale, so the 168 radius is in source units and shrinks
            // with the image.
            context.PushClip(new RectangleGeometry(new System.Windows.Rect(0, 0, 936, 914), 168, 168));
            context.DrawImage(source, new System.Windows.Rect(0, 0, 936, 914));
            context.Pop();
            context.Pop();
            context.Pop();
        }

        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        Icons.Add(pixels, bitmap);
        return bitmap;
    }
}
