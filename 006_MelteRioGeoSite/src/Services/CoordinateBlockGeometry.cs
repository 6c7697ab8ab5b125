/*
 * Static box arithmetic for coordinate blocks: it offsets a caption box against a coordinate box,
 * merges two boxes, and tests whether gap-padded text stays off a symbol.
 */
using System;

namespace MelteRio.GeoSite.Services;

public static class CoordinateBlockGeometry
{
    /// <summary>
    /// Example: coordinates Left 10 and Top 5, caption Left 2 and Bottom 1, gap 0.5 give offset (8,
    /// 4.5).
    /// </summary>
    public static DocumentationLayout.Point CaptionOffset(DocumentationLayout.Box coordinates,DocumentationLayout.Box caption,double rowGap)
        =>new DocumentationLayout.Point(coordinates.Left-caption.Left,coordinates.Top+rowGap-caption.Bottom);
    public static DocumentationLayout.Box Union(DocumentationLayout.Box a,DocumentationLayout.Box b)=>new DocumentationLayout.Box(Math.Min(a.Left,b.Left),Math.Min(a.Bottom,b.Bottom),
        Math.Max(a.Right,b.Right),Math.Max(a.Top,b.Top));
    public static bool Clear(DocumentationLayout.Box text,DocumentationLayout.Box symbol,double gap)=>!text.Expand(gap).Overlaps(symbol);
}
