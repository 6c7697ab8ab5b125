/*
 * Registers the add-in with Revit: at startup it adds a GeoSite button to the FENDELOR ARCHITECTS
 * ribbon tab and hooks the Idling event, and at shutdown it unhooks it. Clicking the button runs
 * Command, which hands off to Runtime.Execute. Each Revit entry point catches exceptions, logs
 * them through Runtime.Log and, for startup and command failures, shows a GeoSiteNotice, so errors
 * never reach Revit.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using MelteRio.GeoSite.Branding;

namespace MelteRio.GeoSite.Loader;

public sealed class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication app)
    {
        // A startup failure is shown to the user and returns Cancelled instead of throwing into
        // Revit.
        try { return Start(app); }
        catch (Exception ex)
        {
            Runtime.Log("LOADER_START_ERROR", ex.ToString());
            GeoSiteNotice.Display("No se pudo iniciar GeoSite", ex.Message, details: ex.ToString(), error: true);
            return Result.Cancelled;
        }
    }

    private Result Start(UIControlledApplication app)
    {
        // CreateRibbonTab throws ArgumentException when the tab already exists, so an existing tab
        // is reused.
        try { app.CreateRibbonTab("FENDELOR ARCHITECTS"); } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        // Reuses an existing GeoSite panel so that no duplicate panel is created.
        RibbonPanel? panel = app.GetRibbonPanels("FENDELOR ARCHITECTS").FirstOrDefault(p => p.Name == "GeoSite");
        panel ??= app.CreateRibbonPanel("FENDELOR ARCHITECTS", "GeoSite");

        var button = new PushButtonData(
            "MelteRio.GeoSite.Main", "FENDELOR\nGeoSite",
            typeof(App).Assembly.Location, typeof(Command).FullName!)
        {
            ToolTip = "FENDELOR GeoSite · Derroteros, coordenadas y documentación de terrenos.",
            Image = GeoSiteBranding.GetIcon(16),
            LargeImage = GeoSiteBranding.GetIcon(32)
        };
        panel.AddItem(button);
        app.Idling += Idle;
        Runtime.Log("LOADER_START", typeof(App).Assembly.Location);
        return Result.Succeeded;
    }

    private static void Idle(object? sender, IdlingEventArgs _)
    {
        // Only UIApplication senders are forwarded, and exceptions are logged rather than
        // rethrown.
        if (sender is not UIApplication applications) return;
        try { Runtime.Idle(applications); }
        catch (Exception ex) { Runtime.Log("IDLE_ERROR", ex.ToString()); }
    }

    public Result OnShutdown(UIControlledApplication app)
    {
        // Removes the handler added in Start before Runtime.Shutdown runs.
        app.Idling -= Idle;
        Runtime.Shutdown();
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class Command : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try { return Runtime.Execute(data, ref message, elements); }
        catch (Exception ex)
        {
            Runtime.Log("CORE_OPEN_ERROR", ex.ToString());
            // The notice is owned by Revit's main window through its native handle. The message is
            // emptied so Revit shows no second error.
            GeoSiteNotice.Display("No se pudo abrir GeoSite", ex.Message, handle: data.Application.MainWindowHandle,
                details: ex.ToString(), error: true);
            message = "";
            return Result.Cancelled;
        }
    }
}
