/*
 * Runs Revit's built-in Rotate Project North command and answers its task dialog automatically,
 * one operation at a time. Start checks the active view, queues dialog result codes, subscribes
 * Dialog and Changed, and posts the command; Dialog answers the matching task dialog with the
 * current code, and Changed notes edits to the tracked document. OnHostIdle then posts any
 * remaining code, gives up after a timeout, or refreshes session state and reports to the window.
 * All state lives in the static _pending, which Release clears while unsubscribing both handlers.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.UI;
namespace MelteRio.GeoSite.Services;

public static class NativeProjectNorthCommand
{
    /// <summary>
    /// Null means idle; Start creates it and Release clears it, so IsPending blocks a second Start
    /// until the current one ends.
    /// </summary>
    private static Pending? _pending;
    public static bool IsPending => _pending is not null;
    private static RevitCommandId Command => RevitCommandId.LookupPostableCommandId(PostableCommand.RotateProjectNorth);

    /// <summary>
    /// IEEERemainder brings the angle into -180..180. For example, 450 becomes 90, so steps is 1
    /// and the result is [1001], while -90 gives [1002]. 540 becomes -180 (steps -2), which falls
    /// to the default [1003]. Zero steps returns an empty array, which Start reports as a no-op.
    /// </summary>
    public static int[] OptionsForDegrees(double degrees)
    {
        if (!double.IsFinite(degrees)) throw new InvalidOperationException("El giro debe ser un número finito.");
        var normalized = Math.IEEERemainder(degrees, 360.0);
        var steps = (int)Math.Round(normalized / 90.0);
        // A tolerance of 1e-7 degrees rejects anything that is not a whole quarter turn; 45 rounds
        // to steps 0 and leaves a remainder of 45, so it throws.
        if (Math.Abs(normalized - steps * 90.0) > 1e-7)
            throw new InvalidOperationException(UiLanguage.Current.Choose("El giro numérico nativo de norte de proyecto admite múltiplos de 90°. Para otro ángulo usa ALINEAR LÍNEA O PLANO SELECCIONADO con una referencia existente.", "Native numeric Project North rotation accepts multiples of 90°. For another angle use ALIGN SELECTED LINE OR PLANE with an existing reference."));
        return steps switch
        {
            0 => Array.Empty<int>(),
            1 => [1001],
            -1 => [1002],
            _ => [1003]
        };
    }

    public static string Rotate(UIApplication app, double degrees)
        => Start(app, OptionsForDegrees(degrees));

    public static string Align(UIApplication app)
        => Start(app, [1004]);

    /// <summary>
    /// Checks run in a fixed order: no pending run, a non-template plan view looking straight down
    /// (|Z| of at least 0.99999), and Project North mode. Only after these does a zero-step request
    /// return without posting anything.
    /// </summary>
    private static string Start(UIApplication app, int[] options)
    {
        if (IsPending) throw new InvalidOperationException("Revit todavía está ejecutando el giro anterior.");
        var doc = app.ActiveUIDocument.Document;
        if (doc.IsFamilyDocument || doc.ActiveView is not ViewPlan { IsTemplate: false } plan || Math.Abs(plan.ViewDirection.Z) < 0.99999)
            throw new InvalidOperationException(UiLanguage.Current.Choose("Abre una vista de planta del proyecto.", "Open a project plan view."));
        var northModeParameter = plan.get_Parameter(BuiltInParameter.PLAN_VIEW_NORTH);
        // A missing parameter yields null, which is not 0, so it is rejected the same way as True
        // North.
        if (northModeParameter?.AsInteger() != 0)
            throw new InvalidOperationException(UiLanguage.Current.Choose("La vista está en Norte real. Cambia su orientación a Norte de proyecto para girar el proyecto; GeoSite conserva la orientación elegida.", "The view uses True North. Set its orientation to Project North before rotating the project; GeoSite preserves the chosen orientation."));
        if (options.Length == 0)
            return UiLanguage.Current.Choose("Giro de 0°: no se modificó el proyecto.", "0° rotation: the project was not changed.");
        if (!app.CanPostCommand(Command)) throw new InvalidOperationException("Termina el comando activo de Revit antes de girar el proyecto.");
        _pending = new Pending { App = app, Document = doc, Options = new Queue<int>(options) };
        // Both handlers are attached before posting so the command's dialog and edits cannot be
        // missed.
        app.DialogBoxShowing += Dialog;
        app.Application.DocumentChanged += Changed;
        // If posting fails, Release detaches the handlers and clears the state before the
        // exception propagates.
        try { Post(_pending); }
        catch { Release(); throw; }
        // PostCommand only queues the command, so this message returns before any rotation;
        // OnHostIdle completes the work later.
        return UiLanguage.Current.Choose("Revit está girando el norte de proyecto…", "Revit is rotating Project North…");
    }

    /// <summary>
    /// Callers guarantee the queue is non-empty. DialogSeen and PostedUtc are reset for each round
    /// so OnHostIdle can time out each one separately.
    /// </summary>
    private static void Post(Pending state)
    {
        state.Option = state.Options.Dequeue();
        state.DialogSeen = false;
        state.PostedUtc = DateTime.UtcNow;
        state.App.PostCommand(Command);
        GeoSiteLog.Write("NATIVE_PROJECT_NORTH_POSTED", $"Option={state.Option}; Document={state.Document.Title}");
    }

    private static void Dialog(object? sender, DialogBoxShowingEventArgs args)
    {
        // Ignores every dialog except the project-rotation task dialog raised while an operation
        // is pending.
        if (_pending is not { } state || args is not TaskDialogShowingEventArgs dialog || dialog.DialogId != "TaskDialog_Rotate_Project") return;
        state.DialogSeen = true;
        // OverrideResult supplies the queued code as the dialog's answer.
        dialog.OverrideResult(state.Option);
        GeoSiteLog.Write("NATIVE_PROJECT_NORTH_OPTION", state.Option.ToString());
    }

    private static void Changed(object? sender, DocumentChangedEventArgs args)
    {
        // The flag is never reset during an operation, so a change in any round counts toward the
        // final message.
        if (_pending is { } state && args.GetDocument().Equals(state.Document)) state.Changed = true;
    }

    public static void OnHostIdle(UIApplication app)
    {
        // Each idle pass does one thing: abandon, keep waiting, post the next code, or finish.
        if (_pending is not { } state) return;
        try
        {
            // A closed document or a switched active document ends the operation instead of
            // leaving it waiting.
            if (!state.Document.IsValidObject || app.ActiveUIDocument?.Document?.Equals(state.Document) != true)
            { Finish("El proyecto activo cambió; se liberó la operación de norte."); return; }
            if (!state.DialogSeen)
            {
                // With no dialog after 30 seconds the operation is abandoned; before that, the
                // pass simply returns and the next idle tries again.
                if ((DateTime.UtcNow - state.PostedUtc).TotalSeconds > 30) Finish("Revit no inició el giro de proyecto. No se sustituyó por un cambio de norte real.");
                return;
            }
            if (state.Options.Count > 0) { Post(state); return; }
            // Cached live state, including drafts, is discarded before fresh state is pushed, so
            // the UI reflects the rotated project.
            GeoSiteSession.InvalidateLiveState(alsoDrafts: true);
            GeoSiteSession.PushLiveState(state.App);
            Finish(state.Changed
                ? UiLanguage.Current.Choose("Norte de proyecto actualizado mediante la herramienta nativa de Revit.", "Project North updated with Revit's native tool.")
                : UiLanguage.Current.Choose("Operación de norte finalizada sin cambios.", "North operation ended without changes."));
        }
        catch (Exception ex)
        { GeoSiteLog.Write("NATIVE_PROJECT_NORTH_ERROR", ex.Message, ex); Finish(ex.Message); }
    }

    /// <summary>
    /// Gives the pending run one idle pass; if it is still waiting, it is ended so a new command is
    /// not blocked by IsPending.
    /// </summary>
    public static void RecoverFromExternalCommand(UIApplication app)
    {
        if (_pending is null) return;
        OnHostIdle(app);
        if (_pending is not null)
            Finish(UiLanguage.Current.Choose("La espera anterior de norte se liberó. Revisa la orientación actual antes de aplicar otro giro.", "The previous north operation wait was released. Review the current orientation before applying another rotation."));
    }

    /// <summary>
    /// State is released first. UI updates are then queued on the window's own dispatcher and
    /// skipped when no window exists.
    /// </summary>
    private static void Finish(string text)
    {
        Release();
        var window = GeoSiteSession.Window;
        window?.Dispatcher.BeginInvoke(() => { window.SetBusy(false); window.RestoreAfterRevit(); window.SetStatus(text); });
        GeoSiteLog.Write("NATIVE_PROJECT_NORTH_FINISHED", text);
    }

    public static void Release()
    {
        // _pending is nulled before unsubscribing, and a call when idle returns without effect, so
        // repeated calls do nothing.
        var state = _pending;
        _pending = null;
        if (state is null) return;
        state.App.DialogBoxShowing -= Dialog;
        state.App.Application.DocumentChanged -= Changed;
    }

    private sealed class Pending
    {
        public required UIApplication App;
        public required Document Document;
        public required Queue<int> Options;
        public int Option;
        public bool DialogSeen;
        public bool Changed;
        public DateTime PostedUtc;
    }
}
