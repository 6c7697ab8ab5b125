/*
 * Defines a mutable report holding four counts, starting at zero, and warnings.
 */
using System.Collections.Generic;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    private sealed partial class LayoutContext
    {
    }

    public sealed class Report
    {
        public int Traverses { get; set; }

        public int Created { get; set; }

        public int Reused { get; set; }

        public int AreasUpdated { get; set; }

        /// <summary>
        /// Starts empty, not null, so warnings can be appended without a check.
        /// </summary>
        public List<string> Warnings { get; set; } = [];
    }
}
