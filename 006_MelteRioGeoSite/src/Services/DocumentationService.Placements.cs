/*
 * Defines records that layout code uses to describe documentation placements: a cache key for
 * coordinate annotations, and records that pair a property line and segment with prefixes, labels
 * and layout points. Because the cache key is a record, keys with equal values compare equal. Its
 * Deconstruct method returns all eleven values in a fixed order, so callers can unpack them by
 * position.
 */
using Autodesk.Revit.DB;
using DocumentationLayout = MelteRio.GeoSite.Services.DocumentationLayout;
using DocumentationPoint = MelteRio.GeoSite.Services.DocumentationLayout.Point;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services.Infrastructure;
using UI = global::Autodesk.Revit.UI;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    private sealed partial class LayoutContext
    {
        private sealed partial record CoordinateCacheKey
        {
            /// <summary>
            /// End and Shoulder are nullable, so a key with no end point is not equal to one whose
            /// end point is (0, 0, 0).
            /// </summary>
            public (double, double, double)? End { get; init; }

            public (double, double, double)? Shoulder { get; init; }

            public (double, double, double, double) Shared { get; init; }

            public string Style { get; init; }

            /// <summary>
            /// Callers that unpack by position rely on this order, so reordering parameters of the
            /// same type, such as Origin and Text, would silently swap their values.
            /// </summary>
            public void Deconstruct(out long Element, out long Type, out int Scale, out int North, out string Prefix,
                out (double, double, double) Origin, out (double, double, double) Text, out (double, double, double)? End,
                out (double, double, double)? Shoulder, out (double, double, double, double) Shared, out string Style)
            {
                Element = this.Element;
                Type = this.Type;
                Scale = this.Scale;
                North = this.North;
                Prefix = this.Prefix;
                Origin = this.Origin;
                Text = this.Text;
                End = this.End;
                Shoulder = this.Shoulder;
                Shared = this.Shared;
                Style = this.Style;
            }
        }

        private sealed record CoordinatePlacement(Segment Segment, long TypeId, PropertyLine Line, string Prefix);

        /// <summary>
        /// The trailing parameters have defaults: no callout, a null Route, no arc label and
        /// ArcLeaderSide 0. Callers may leave them out.
        /// </summary>
        private sealed record JointTarget(PropertyLine Line, Segment Segment, string Prefix, bool Coordinate,
            DocumentationPoint Bend, DocumentationPoint End, DocumentationPoint Head, double Angle,
            bool Callout = false, List<DocumentationPoint> Route = null, bool ArcLabel = false, int ArcLeaderSide = 0);

        private sealed record PointNamePlacement(Autodesk.Revit.DB.PropertyLine Line, Segment Segment, string Label, DocumentationPoint Head, DocumentationPoint Anchor, List<DocumentationPoint> Path);
    }
}
