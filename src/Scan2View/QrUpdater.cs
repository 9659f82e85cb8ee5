/*
 * Regenerates QR codes on Revit sheets in two steps: a dynamic model updater notes which sheets a
 * model change touched, and the next Idling event does the actual work. Execute maps changed
 * sheets, title block instances on sheets and Project Information to sheet ids, and adds them to a
 * static per-document queue in Pending. OnIdling takes everything queued, opens one transaction
 * per editable document and calls QrService.SyncSheet for each sheet. While that transaction runs,
 * the static Suspended flag makes Execute ignore the changes it causes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Scan2View
{
    /// <summary>
    /// Keeps sheet QR codes in sync. Changes are only flagged per sheet here and
    /// regenerated on the next idling moment, inside a Transaction we open ourselves.
    /// </summary>
    public sealed class QrUpdater : IUpdater
    {
        private readonly UpdaterId _id;

        // Sheets flagged for regeneration, keyed by document. Idling can fire after the
        // document that triggered it has been closed, so we drop those on the floor.
        private static readonly List<(Document Doc, HashSet<ElementId> Ids)> Pending = new();

        public QrUpdater(AddInId addInId)
        {
            // A fixed GUID keeps the updater id the same in every session, so the
            // IsUpdaterRegistered checks and triggers match the same updater each time.
            _id = new UpdaterId(addInId, new Guid("C1A5E7D2-8F34-4B6A-9E0D-5B2C7A1F4E63"));
        }

        public static bool Suspended { get; set; }

        /// <summary>Wires the updater in.</summary>
        public void Register(UIControlledApplication app)
        {
            if (!UpdaterRegistry.IsUpdaterRegistered(_id))
            {
                // The second argument registers the updater as optional, so documents edited with
                // it do not demand the add-in when it is absent.
                UpdaterRegistry.RegisterUpdater(this, true);

                // Sheets themselves (renames, references changing)
                var sheets = new ElementClassFilter(typeof(ViewSheet));
                UpdaterRegistry.AddTrigger(_id, sheets, Element.GetChangeTypeAny());
                // GetChangeTypeAny covers edits to existing elements only, so new sheets need this
                // separate addition trigger.
                UpdaterRegistry.AddTrigger(_id, sheets, Element.GetChangeTypeElementAddition());

                // Project Information
                var projectInfo = new ElementCategoryFilter(BuiltInCategory.OST_ProjectInformation);
                UpdaterRegistry.AddTrigger(_id, projectInfo, Element.GetChangeTypeAny());

                // Title block instances placed on sheets.
                var titleBlocks = new LogicalAndFilter(
                    new ElementCategoryFilter(BuiltInCategory.OST_TitleBlocks),
                    new ElementIsElementTypeFilter(inverted: true));
                // The inverted type filter keeps only placed instances, so editing a title block
                // type does not fire the updater.
                UpdaterRegistry.AddTrigger(_id, titleBlocks, Element.GetChangeTypeAny());
                UpdaterRegistry.AddTrigger(_id, titleBlocks, Element.GetChangeTypeElementAddition());
            }
            app.Idling += OnIdling;
        }

        public void Unregister(UIControlledApplication app)
        {
            // Detaches the Idling handler first, so no queued work runs after the updater is gone.
            app.Idling -= OnIdling;
            if (UpdaterRegistry.IsUpdaterRegistered(_id))
            {
                UpdaterRegistry.UnregisterUpdater(_id);
            }
        }

        public void Execute(UpdaterData data)
        {
            // Process sets this around its own transaction, so the updater skips the sheet edits
            // that regeneration itself commits.
            if (Suspended) return;

            try
            {
                var doc = data.GetDocument();
                // Documents without the QR parameters bound are ignored entirely.
                if (!QrParams.IsBound(doc)) return;

                // If the project info itself changed, queue every sheet. Otherwise only
                // touch the ones Revit says changed.
                var changed = data.GetModifiedElementIds().Concat(data.GetAddedElementIds()).ToList();

                // Map anything touched down to its sheet.
                IEnumerable<ElementId> sheetIds = changed.Contains(doc.ProjectInformation.Id)
                    ? new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElementIds()
                    : changed.Select(id =>
                    {
                        var el = doc.GetElement(id);
                        if (el is ViewSheet s) return s.Id;
                        // For example, editing a title block placed on a sheet queues that sheet
                        // through its OwnerViewId. A family instance whose owner view is not a
                        // sheet maps to InvalidElementId and is filtered out below.
                        if (el is FamilyInstance fi && doc.GetElement(fi.OwnerViewId) is ViewSheet) return fi.OwnerViewId;
                        return ElementId.InvalidElementId;
                    }).Where(id => id != ElementId.InvalidElementId);

                // The set removes duplicates, so a sheet changed several times before the next
                // idle is synced once.
                var queue = QueueFor(doc);
                foreach (var id in sheetIds) queue.Add(id);
            }
            catch (Exception ex)
            {
                // Exceptions are logged here rather than thrown, so an error never breaks Revit's
                // change processing.
                Log.Write("Updater: " + ex);
            }
        }

        private static HashSet<ElementId> QueueFor(Document doc)
        {
            foreach (var entry in Pending)
            {
                // Entries for closed documents fail IsValidObject and are passed over. They stay
                // in the list until the next idle clears it.
                if (entry.Doc.IsValidObject && entry.Doc.Equals(doc)) return entry.Ids;
            }
            var set = new HashSet<ElementId>();
            Pending.Add((doc, set));
            return set;
        }

        private static void OnIdling(object? sender, IdlingEventArgs e)
        {
            if (Pending.Count == 0) return;

            // Copying and clearing Pending before the loop keeps the list unchanged while it is
            // enumerated. Any entry skipped below is dropped, not queued again.
            var pending = Pending.ToList();
            Pending.Clear();

            foreach (var (doc, ids) in pending)
            {
                // IsModifiable means a transaction is already open, so a new one cannot start.
                // Read-only documents cannot be edited at all.
                if (ids.Count == 0 || !doc.IsValidObject || doc.IsReadOnly || doc.IsModifiable) continue;
                try { Process(doc, ids); }
                catch (Exception ex) { Log.Write("Idling update: " + ex); }
            }
        }

        private static void Process(Document doc, IEnumerable<ElementId> ids)
        {
            // When QR codes are disabled for the project, the queued ids are discarded.
            if (QrProjectState.IsDisabled(doc)) return;

            // One context is built per document and shared by every sheet in this pass.
            var ctx = SyncContext.For(doc);
            Suspended = true;
            try
            {
                using (var t = new Transaction(doc, "Update QR codes"))
                {
                    t.Start();
                    bool any = false;
                    foreach (var id in ids)
                    {
                        // Ids whose sheet was deleted after being queued no longer resolve to a
                        // ViewSheet and are skipped.
                        if (doc.GetElement(id) is not ViewSheet sheet) continue;
                        try
                        {
                            var outcome = QrService.SyncSheet(doc, sheet, ctx, force: false);
                            if (outcome != SyncOutcome.Skipped && outcome != SyncOutcome.Unchanged)
                            {
                                any = true;
                            }
                        }
                        catch (Exception ex) { Log.Write($"Sheet {sheet.SheetNumber}: {ex}"); }
                    }
                    // Rolling back when no sheet was created, updated or removed leaves no empty
                    // entry in the undo history.
                    if (any) t.Commit(); else t.RollBack();
                }
            }
            finally
            {
                // Resetting in finally keeps the updater from staying silenced after a failed
                // transaction.
                Suspended = false;
            }
        }

        public UpdaterId GetUpdaterId() => _id;
        public ChangePriority GetChangePriority() => ChangePriority.Annotations;
        public string GetUpdaterName() => "Scan2View";
        public string GetAdditionalInformation() => "Keeps sheet QR codes in sync with the 'QR Link' parameter.";
    }
}
