namespace MelteRio.GeoSite.Models;

public sealed class ProjectCatalog
{
}

public sealed class CatalogOption
{
}

public sealed class ExistingTraverse
{
}

public sealed class ConstructionViewOption
{
}

public sealed class ProjectStateSnapshot
{
}
