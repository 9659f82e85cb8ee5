// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. Dynamic model update: the
// registry keeps updaters and their triggers, and Transaction.Commit runs each updater whose
// triggers match an element the transaction added or modified, as Revit does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid val) { }
    }

    public class UpdaterId
    {
        private readonly Guid _guid;

        /// <summary>
        /// The add-in id is dropped, so updaters are told apart by their updater GUID alone, while
        /// Revit's UpdaterId pairs the two.
        /// </summary>
        public UpdaterId(AddInId addInId, Guid updaterGUID) { _guid = updaterGUID; }

        public Guid GetGUID() => _guid;
    }

    public enum ChangePriority { Annotations = 16 }

    public class ChangeType
    {
        internal ChangeType(bool addition) { Addition = addition; }
        internal bool Addition { get; }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        private readonly Document _doc;
        private readonly ICollection<ElementId> _added, _modified;

        internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> modified)
        {
            _doc = document;
            _added = added;
            _modified = modified;
        }

        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
    }

    public static class UpdaterRegistry
    {
        private class Entry
        {
            public IUpdater Updater;
            public readonly List<(ElementFilter Filter, ChangeType Change)> Triggers = new();
        }

        private static readonly List<Entry> Entries = new();

        private static Entry Find(UpdaterId id) => Entries.FirstOrDefault(e => e.Updater.GetUpdaterId().GetGUID() == id.GetGUID());

        public static bool IsUpdaterRegistered(UpdaterId id) => Find(id) != null;

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            // The isOptional argument is ignored, while Revit records it to decide whether a
            // document opened without the add-in warns about the missing updater.
            if (IsUpdaterRegistered(updater.GetUpdaterId()))
                throw new InvalidOperationException("The updater is already registered.");
            Entries.Add(new Entry { Updater = updater });
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) =>
            (Find(id) ?? throw new ArgumentException("The updater is not registered.")).Triggers.Add((filter, change));

        /// <summary>
        /// For an id that is not registered, this stub does nothing, while Revit throws.
        /// </summary>
        public static void UnregisterUpdater(UpdaterId id) => Entries.Remove(Find(id));

        internal static void Run(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified)
        {
            foreach (var entry in Entries.ToList())
            {
                List<ElementId> Matching(ICollection<ElementId> ids, bool addition) => ids
                    .Where(id => doc.GetElement(id) is { } e &&
                                 entry.Triggers.Any(t => t.Change.Addition == addition && t.Filter.PassesFilter(e)))
                    .ToList();

                var a = Matching(added, true);
                var m = Matching(modified, false);
                if (a.Count > 0 || m.Count > 0) entry.Updater.Execute(new UpdaterData(doc, a, m));
            }
        }
    }
}
