namespace MelteRio.GeoSite.Services;

public static class GeoSiteSession
{
}
