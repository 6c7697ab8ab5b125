/*
 * Keeps boundaries outside a view's stored selection hidden by filling a per-view selection filter
 * with every element to hide and turning that filter's visibility off. Apply builds or reuses the
 * filter for one view. Register installs an updater that runs when property lines, site elements,
 * imports or links are added or deleted. That updater recomputes the hidden set for each view
 * listed by PolygonPlanService that already carries its filter. Both paths share Excluded, so the
 * hidden set is computed the same way, and a static flag keeps Register and Unregister from
 * repeating their work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services
{
    /// <summary>
    /// Mantiene ocultos en una vista los linderos ajenos a la selección guardada de la vista.
    /// </summary>
    public static class PolygonViewFilterService
    {
        /// <summary>
        /// Fixed add-in and updater ids. Register, Unregister and GetUpdaterId all use this same
        /// value, so the registry sees one updater across calls.
        /// </summary>
        private static readonly UpdaterId UpdaterId = new(
            new AddInId(new Guid("9B01DDDA-6AC4-4BAE-8AC4-D3B070178327")),
            new Guid("D56AB566-93A6-4C58-AB0D-97FF87020519"));

        /// <summary>
        /// Set only after registration and both triggers succeed; cleared by Unregister.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// The name ties one filter to one view through its id. A view with id 12345 yields
        /// 3DS_FILTRO_VISTA_12345, and Apply and the updater both look the filter up by that name.
        /// </summary>
        private static string FilterName(View view)
        {
            return "3DS_FILTRO_VISTA_" + view.Id.Value;
        }

        /// <summary>
        /// Resolves each stored string id and skips any that do not resolve to a property line.
        /// Each line found adds itself and all of its dependent elements, so those stay visible
        /// too.
        /// </summary>
        private static HashSet<ElementId> Included(Document doc, IEnumerable<string> boundaries)
        {
            HashSet<ElementId> included = new();
            foreach (string id in boundaries)
            {
                if (doc.GetElement(id) is not PropertyLine line)
                {
                    continue;
                }

                included.Add(line.Id);
                foreach (ElementId dependentId in line.GetDependentElements(null))
                {
                    included.Add(dependentId);
                }
            }

            return included;
        }

        /// <summary>
        /// Builds the hide list from property lines and non-view-specific site elements missing
        /// from the included set, every import and link instance in the document, and elements
        /// owned by the view whose generated boundary is not in the stored list. View-owned
        /// elements with no generated boundary stay visible.
        /// </summary>
        private static List<ElementId> Excluded(
            Document doc,
            View view,
            List<string> boundaries)
        {
            HashSet<ElementId> included = Included(doc, boundaries);
            List<ElementId> excluded = new FilteredElementCollector(doc)
                .OfClass(typeof(PropertyLine))
                .Where(element => !included.Contains(element.Id))
                .Select(element => element.Id)
                .ToList();

            excluded.AddRange(new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Site)
                .WhereElementIsNotElementType()
                .Where(element => !element.ViewSpecific && !included.Contains(element.Id))
                .Select(element => element.Id));

            excluded.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(ImportInstance))
                .Select(element => element.Id));

            excluded.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Select(element => element.Id));

            excluded.AddRange(new FilteredElementCollector(doc)
                .OwnedByView(view.Id)
                .WhereElementIsNotElementType()
                .Where(element =>
                {
                    string? boundary = DocumentationService.GeneratedBoundary(element);
                    return boundary != null && !boundaries.Contains(boundary);
                })
                .Select(element => element.Id));

            // Distinct removes ids gathered by more than one of the queries above.
            return excluded.Distinct().ToList();
        }

        /// <summary>Hides in a 3DS view every boundary outside its stored selection, through the view's own selection filter.</summary>
        public static void Apply(Document doc, View view)
        {
            // With no stored list (null), nothing is created or hidden.
            List<string> boundaries = PolygonPlanService.Boundaries(view);
            if (boundaries == null)
            {
                return;
            }

            // Reuses the filter named for this view if present, otherwise creates it. Creating and
            // changing elements needs an open transaction.
            SelectionFilterElement filter = new FilteredElementCollector(doc)
                .OfClass(typeof(SelectionFilterElement))
                .Cast<SelectionFilterElement>()
                .FirstOrDefault(f => f.Name == FilterName(view))
                ?? SelectionFilterElement.Create(doc, FilterName(view));
            filter.SetElementIds(Excluded(doc, view, boundaries));
            view.AddFilter(filter.Id);
            // Hiding the filter hides the elements it lists, and those are exactly what Excluded
            // returned.
            view.SetFilterVisibility(filter.Id, false);
        }

        public static void Register()
        {
            if (_registered)
            {
                return;
            }

            // El cargador forzado de AddinManager puede reutilizar la DLL ya
            // residente tras cerrar ScriptEditor. Al recargarse sin una baja
            // explícita del updater, UpdaterRegistry.RegisterUpdater provoca
            // una excepción nativa y Revit se cierra de forma abrupta.
            if (UpdaterRegistry.IsUpdaterRegistered(UpdaterId))
            {
                UpdaterRegistry.UnregisterUpdater(UpdaterId);
            }

            // Passing true registers the updater as optional.
            UpdaterRegistry.RegisterUpdater(new FilterUpdater(), true);
            LogicalOrFilter filter = new(new List<ElementFilter>
            {
                new ElementClassFilter(typeof(PropertyLine)),
                new ElementCategoryFilter(BuiltInCategory.OST_Site),
                new ElementClassFilter(typeof(ImportInstance)),
                new ElementClassFilter(typeof(RevitLinkInstance))
            });

            // Triggers fire only on additions and deletions of these element kinds, not on changes
            // to existing ones.
            UpdaterRegistry.AddTrigger(
                UpdaterId,
                filter,
                Element.GetChangeTypeElementAddition());
            UpdaterRegistry.AddTrigger(
                UpdaterId,
                filter,
                Element.GetChangeTypeElementDeletion());
            _registered = true;
        }

        public static void Unregister()
        {
            // Only unregisters what this class registered. The flag is cleared either way, so a
            // later Register starts fresh.
            if (_registered && UpdaterRegistry.IsUpdaterRegistered(UpdaterId))
            {
                UpdaterRegistry.UnregisterUpdater(UpdaterId);
            }

            _registered = false;
        }

        private sealed class FilterUpdater : IUpdater
        {
            public void Execute(UpdaterData data)
            {
                // When the license policy denies this request type, every filter is left as it is.
                if (!Licensing.LicenseAccessPolicy.Allows(Models.GeoSiteRequestType.RefreshPolygonViewFilters))
                {
                    return;
                }

                Document doc = data.GetDocument();

                foreach (Models.CatalogOption option in PolygonPlanService.ReadViews(doc))
                {
                    View view = (View)doc.GetElement(new ElementId(option.Id));
                    List<string> boundaries =
                        PolygonPlanService.Boundaries(view);
                    SelectionFilterElement? filter = view.GetFilters()
                        .Select(doc.GetElement)
                        .OfType<SelectionFilterElement>()
                        .FirstOrDefault(f => f.Name == FilterName(view));

                    // Views that lack their named filter were never set up by Apply, so they are
                    // skipped rather than given a new filter.
                    if (filter == null)
                    {
                        continue;
                    }

                    List<ElementId> excluded = Excluded(doc, view, boundaries);
                    // Writing only when the id set differs avoids changing the filter when nothing
                    // in the hide list changed.
                    if (!filter.GetElementIds().ToHashSet().SetEquals(excluded))
                    {
                        filter.SetElementIds(excluded);
                    }
                }
            }

            public UpdaterId GetUpdaterId()
            {
                return UpdaterId;
            }

            public ChangePriority GetChangePriority()
            {
                return ChangePriority.Views;
            }

            public string GetUpdaterName()
            {
                return "3DS GeoSite · Filtrado de polígonos por vista";
            }

            public string GetAdditionalInformation()
            {
                return "Mantiene ocultos los linderos ajenos a la selección guardada en cada vista 3DS.";
            }
        }
    }
}
