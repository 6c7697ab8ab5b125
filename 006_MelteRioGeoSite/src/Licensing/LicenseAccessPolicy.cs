/*
 * Decides whether a GeoSite request may run under the current license. A fixed set of request
 * types needs an active license, and every other type always passes. One Allows overload checks a
 * given snapshot and honours an enforcement switch. The other reads the shared connection and
 * client state and always enforces.
 */
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Licensing;

public static class LicenseAccessPolicy
{
    public static bool RequiresLicense(GeoSiteRequestType type) => type is
        GeoSiteRequestType.CreatePropertyLine or
        GeoSiteRequestType.CreateAndGeoreference or
        GeoSiteRequestType.SetBaseCoordinates or
        GeoSiteRequestType.AlignSurveyToProjectBase or
        GeoSiteRequestType.SetTrueNorthAngle or
        GeoSiteRequestType.RotateProjectNorth or
        GeoSiteRequestType.CaptureProjectNorthReference or
        GeoSiteRequestType.ApplyPropertyLineStyle or
        GeoSiteRequestType.GenerateDocumentation or
        GeoSiteRequestType.GenerateConstructionTables or
        GeoSiteRequestType.RegenerateConstructionTables or
        GeoSiteRequestType.CreatePolygonPlans or
        GeoSiteRequestType.RefreshPolygonViewFilters;

    /// <summary>
    /// This passes when enforcement is off, when the type needs no license, or when the snapshot
    /// state is exactly "ACTIVE" (the match is case-sensitive). For example, with enforce false,
    /// CreatePropertyLine is allowed whatever the state is.
    /// </summary>
    public static bool Allows(GeoSiteRequestType type, LicenseClientSnapshot snapshot, bool enforce) =>
        !enforce || !RequiresLicense(type) || snapshot.State is "ACTIVE";

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a licensed type needs all three conditions: an
    /// "ACTIVE" shared snapshot, a non-null account and a configured client.
    /// </summary>
    public static bool Allows(GeoSiteRequestType type) =>
        !RequiresLicense(type) ||
        LicenseConnection.Snapshot.State is "ACTIVE" &&
        NativeLicenseClient.Shared.Account is not null && NativeLicenseClient.Shared.Configured;

    /// <summary>
    /// The message is rebuilt on each read, so it follows whichever UI language is current at that
    /// moment.
    /// </summary>
    public static string Message => Localization.UiLanguage.Current.Choose(
        "Esta operación requiere una licencia vigente. Abre LICENCIA para vincular o validar tu cuenta. Los elementos existentes se conservan.",
        "This operation requires a valid license. Open LICENSE to connect or validate your account. Existing elements are preserved.");
}

public sealed record LicenseClientSettings(
    string PortalUrl,
    string ProductId,
    bool NativeActivationEnabled,
    string ApiBaseUrl);
