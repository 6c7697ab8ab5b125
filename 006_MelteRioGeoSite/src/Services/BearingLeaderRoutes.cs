/*
 * Builds twelve leader paths from an anchor to a text box. Each of four attachment points, at the
 * box's side midpoints shifted by the gap, gets one right-angle path and two paths with a
 * 45-degree first leg. Right-angle paths sort first, shorter first within each group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteRio.GeoSite.Services;

/// <summary>Pure leader route candidates from an anchor point to the attachment sides of a label, orthogonal first, then shortest.</summary>
public static class BearingLeaderRoutes
{
    public sealed record Route(DocumentationLayout.Point Bend, DocumentationLayout.Point Attachment, bool Diagonal, double Length);

    public static IEnumerable<Route> Candidates(DocumentationLayout.Point anchor, DocumentationLayout.Box text, double gap)
    {
        var attachments = new[] { new DocumentationLayout.Point(text.Left - gap, (text.Bottom + text.Top) / 2), new DocumentationLayout.Point(text.Right + gap, (text.Bottom + text.Top) / 2), new DocumentationLayout.Point((text.Left + text.Right) / 2, text.Top + gap), new DocumentationLayout.Point((text.Left + text.Right) / 2, text.Bottom - gap) };
        var routes = new List<Route>();
        for (var i = 0; i < attachments.Length; i++)
        {
            // Indexes 0 and 1 are the left and right attachments, reached by a final horizontal
            // leg; 2 and 3 end with a vertical leg.
            var a = attachments[i]; var horizontal = i < 2;
            var ortho = horizontal ? new DocumentationLayout.Point(anchor.X, a.Y) : new DocumentationLayout.Point(a.X, anchor.Y);
            routes.Add(new Route(ortho, a, false, (ortho - anchor).Length + (a - ortho).Length));
            foreach (var side in new[] { 1, -1 })
            {
                // The bend is offset along X by the whole Y difference, so the first leg runs at
                // 45 degrees: anchor (0,0) and attachment (10,4) give bends (4,4) and (-4,4).
                var bend = horizontal ? new DocumentationLayout.Point(anchor.X + side * Math.Abs(a.Y - anchor.Y), a.Y) : new DocumentationLayout.Point(a.X, anchor.Y + side * Math.Abs(a.X - anchor.X));
                routes.Add(new Route(bend, a, true, (bend - anchor).Length + (a - bend).Length));
            }
        }
        return routes.OrderBy(r => r.Diagonal).ThenBy(r => r.Length);
    }
}
