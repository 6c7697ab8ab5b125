using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;
using MelteRio.GeoSite.Services;
using MelteRio.GeoSite.UI;

namespace MelteRio.GeoSite;

/// <summary>
/// The core's start, which the loader finds by reflection: Execute opens the GeoSite window joined to its external
/// event handler, PushLiveState runs while Revit idles, Shutdown closes what Execute opened.
/// </summary>
public static class CoreEntry
{
    public static int ContractVersion => 1;

    /// <summary>The loader may swap the core only while no GeoSite window is open.</summary>
    public static bool CanReload => GeoSiteSession.Window is null;

    public static Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var app = data.Application;
        NativeProjectNorthCommand.RecoverFromExternalCommand(app);
        if (GeoSiteSession.Window is { } open)
        {
            open.Activate();
            return Result.Succeeded;
        }
        var handler = new GeoSiteExternalEventHandler();
        var externalEvent = ExternalEvent.Create(handler);
        var window = new GeoSiteWindow(new ObservableCollection<SurveyPoint>(), handler, externalEvent);
        handler.AttachWindow(window);
        GeoSiteSession.Window = window;
        PolygonViewFilterService.Register();
        window.Closed += (_, _) =>
        {
            GeoSiteSession.Window = null;
            externalEvent.Dispose();
        };
        window.Show();
        GeoSiteSession.InvalidateLiveState(true);
        GeoSiteSession.PushLiveState(app);
        return Result.Succeeded;
    }

    public static void PushLiveState(UIApplication app)
    {
        NativeProjectNorthCommand.OnHostIdle(app);
        GeoSiteSession.PushLiveState(app);
    }

    public static void Shutdown()
    {
        GeoSiteSession.Window?.Close();
        PolygonViewFilterService.Unregister();
    }
}
