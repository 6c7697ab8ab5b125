// Stand-in for the Revit API (Autodesk.Revit.UI and .UI.Events): a plain host model, not Revit.
using Autodesk.Revit.DB;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string? ToolTip { get; set; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public List<PushButtonData> Items { get; } = new();
        public PushButtonData AddItem(PushButtonData item) { Items.Add(item); return item; }
    }

    /// <summary>The application as the host hands it to OnStartup: ribbon and Idling.</summary>
    public class UIControlledApplication
    {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new();
        public UIControlledApplication(UIApplication application) => Application = application;
        public UIApplication Application { get; }
        public IReadOnlyDictionary<string, List<RibbonPanel>> Tabs => tabs;
        public event EventHandler<Events.IdlingEventArgs>? Idling;
        public void CreateRibbonTab(string name)
        {
            if (tabs.ContainsKey(name)) throw new Exceptions.ArgumentException("Tab already exists: " + name);
            tabs[name] = new();
        }
        public List<RibbonPanel> GetRibbonPanels(string tab) =>
            tabs.TryGetValue(tab, out var panels) ? panels.ToList() : throw new Exceptions.ArgumentException("No tab " + tab);
        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            var panel = new RibbonPanel(tab, name);
            // An unknown tab gives a KeyNotFoundException here and a repeated panel name is
            // accepted, unlike Revit, which throws an ArgumentException for both.
            tabs[tab].Add(panel);
            return panel;
        }
        /// <summary>Host side: raises Idling with the UIApplication as sender, as Revit does.</summary>
        public void RaiseIdling() => Idling?.Invoke(Application, new Events.IdlingEventArgs());
    }

    public class UIApplication
    {
        public UIApplication(Document? active = null) { if (active != null) ActiveUIDocument = new UIDocument(active); Application = active?.Application ?? new(); }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument? ActiveUIDocument { get; set; }
        public nint MainWindowHandle { get; set; }
        public event EventHandler<Events.DialogBoxShowingEventArgs>? DialogBoxShowing;
        /// <summary>Host side: the commands posted and not yet run.</summary>
        public Queue<RevitCommandId> Posted { get; } = new();
        /// <summary>
        /// Always true here, unlike Revit, which answers false when the command cannot be posted at
        /// that moment.
        /// </summary>
        public bool CanPostCommand(RevitCommandId command) => true;
        public void PostCommand(RevitCommandId command) => Posted.Enqueue(command);
        /// <summary>Host side: shows a dialog, which handlers may answer.</summary>
        public void ShowDialog(Events.DialogBoxShowingEventArgs dialog) => DialogBoxShowing?.Invoke(this, dialog);
    }

    public enum PostableCommand { RotateProjectNorth }
    public class RevitCommandId
    {
        public PostableCommand Command { get; private init; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new() { Command = command };
    }

    public class UIDocument
    {
        public UIDocument(Document document) => Document = document;
        public Document Document { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public Selection.Selection Selection { get; } = new();
        /// <summary>
        /// The active view changes at once here, unlike Revit, where the change waits until control
        /// returns to it.
        /// </summary>
        public void RequestViewChange(View view) => Document.ActiveView = view;
        /// <summary>
        /// Does nothing here; Revit brings the elements into view.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
    public class DialogBoxShowingEventArgs : EventArgs { }
    public class TaskDialogShowingEventArgs(string dialogId) : DialogBoxShowingEventArgs
    {
        public string DialogId { get; } = dialogId;
        public int? Result { get; private set; }
        public bool OverrideResult(int result) { Result = result; return true; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException(string message) : System.ArgumentException(message) { }
    public class OperationCanceledException(string message) : Exception(message) { }
}

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise queues the handler; the host drains the queue and calls Execute(UIApplication).</summary>
    public sealed class ExternalEvent : IDisposable
    {
        static readonly Queue<IExternalEventHandler> Raised = new();
        readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler handler) => this.handler = handler;
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        /// <summary>
        /// Always Accepted here, and a handler raised twice is queued twice, unlike Revit, which
        /// answers Pending while an earlier raise has not yet run.
        /// </summary>
        public ExternalEventRequest Raise() { lock (Raised) Raised.Enqueue(handler); return ExternalEventRequest.Accepted; }
        /// <summary>Host side: the next raised handler, or null.</summary>
        public static IExternalEventHandler? TakeRaised() { lock (Raised) return Raised.Count > 0 ? Raised.Dequeue() : null; }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The selection, and the picks the host (the user) makes; with none left, picking is cancelled as by ESC.</summary>
    public class Selection
    {
        ICollection<ElementId> selected = new List<ElementId>();
        public Queue<XYZ> Points { get; } = new();
        public Queue<Reference> Objects { get; } = new();
        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => selected = ids.ToList();
        public XYZ PickPoint(string prompt) => Points.Count > 0 ? Points.Dequeue() : throw new Exceptions.OperationCanceledException(prompt);
        public Reference PickObject(ObjectType type, string prompt) => Objects.Count > 0 ? Objects.Dequeue() : throw new Exceptions.OperationCanceledException(prompt);
    }
}
