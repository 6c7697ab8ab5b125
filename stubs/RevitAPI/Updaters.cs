// Stand-in for the Revit API (Autodesk.Revit.DB): updaters that run when a transaction commits additions or
// deletions their triggers match, not Revit.
namespace Autodesk.Revit.DB
{
    public class AddInId(Guid guid) { public Guid Guid { get; } = guid; }
    public record UpdaterId(AddInId AddInId, Guid Guid);
    public enum ChangePriority { Annotations, Views }
    public class ChangeType { internal bool Addition { get; init; } }
    public class UpdaterData { internal UpdaterData(Document document) => this.document = document; readonly Document document; public Document GetDocument() => document; }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public partial class Element
    {
        public static ChangeType GetChangeTypeElementAddition() => new() { Addition = true };
        public static ChangeType GetChangeTypeElementDeletion() => new() { Addition = false };
    }

    public static class UpdaterRegistry
    {
        static readonly Dictionary<UpdaterId, (IUpdater Updater, List<(ElementFilter Filter, ChangeType Change)> Triggers)> registered = new();
        public static bool IsUpdaterRegistered(UpdaterId id) { lock (registered) return registered.ContainsKey(id); }
        public static void UnregisterUpdater(UpdaterId id) { lock (registered) registered.Remove(id); }
        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            lock (registered)
                if (!registered.TryAdd(updater.GetUpdaterId(), (updater, new()))) throw new InvalidOperationException("The updater is already registered.");
        }
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) { lock (registered) registered[id].Triggers.Add((filter, change)); }
        /// <summary>Runs each updater whose trigger matches an element the transaction added or deleted.</summary>
        internal static void Run(Document document, List<Element> before)
        {
            var added = document.Elements.Except(before).ToList();
            var deleted = before.Except(document.Elements).ToList();
            List<IUpdater> due;
            lock (registered)
                due = registered.Values.Where(r => r.Triggers.Any(t => (t.Change.Addition ? added : deleted).Any(t.Filter.Passes))).Select(r => r.Updater).ToList();
            // Due updaters run in registration order and their change priority is never read,
            // unlike Revit, which orders updaters by it.
            foreach (var updater in due) updater.Execute(new UpdaterData(document));
        }
    }
}
