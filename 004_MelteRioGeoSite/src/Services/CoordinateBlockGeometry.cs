/*
 * Helpers for placing a caption above a coordinate block, and for testing whether text clears a
 * symbol.
 */
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class CoordinateBlockGeometry
{
    /// <summary>
    /// Returns the shift that lines up the caption's left edge with the block's left edge and puts
    /// its bottom rowGap above the block's top.
    /// </summary>
    public static DocumentationLayout.Point CaptionOffset(
        DocumentationLayout.Box coordinates,
        DocumentationLayout.Box caption,
        double rowGap) =>
        new(coordinates.Left - caption.Left, coordinates.Top + rowGap - caption.Bottom);

    /// <summary>
    /// The smallest box holding both.
    /// </summary>
    public static DocumentationLayout.Box Union(DocumentationLayout.Box a, DocumentationLayout.Box b) =>
        new(
            Math.Min(a.Left, b.Left),
            Math.Min(a.Bottom, b.Bottom),
            Math.Max(a.Right, b.Right),
            Math.Max(a.Top, b.Top));

    /// <summary>
    /// True only when text, expanded by gap, does not overlap the symbol.
    /// </summary>
    public static bool Clear(
        DocumentationLayout.Box text,
        DocumentationLayout.Box symbol,
        double gap) => !text.Expand(gap).Overlaps(symbol);
}
