/*
 * Runs a full manual refresh of QR codes. Every sheet goes through QrService.SyncSheet with force
 * set, inside one transaction, while the updater flag is raised and a diagnostics buffer collects
 * notes that are logged afterwards. Per-sheet outcomes are tallied into a text summary for a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Scan2View;

/// <summary>Sync helpers shared by the commands.</summary>
internal static class Sync
{
    public static List<ViewSheet> AllSheets(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .ToList();

    /// <summary>Run a full sync (manual command). Returns a summary for the user.</summary>
    public static string RunAll(Document doc)
    {
        var counts = new Dictionary<SyncOutcome, int>();
        var errors = new List<string>();

        QrService.ClearFamilyCache();           // pick up family (re)loads since last sync
        // Fresh buffer for this run only; it is written to the log and reset to null in finally,
        // even if the transaction fails.
        QrService.Diagnostics = new System.Text.StringBuilder();
        var ctx = SyncContext.For(doc);
        QrUpdater.Suspended = true;
        try
        {
            using var t = new Transaction(doc, "Update QR codes");
            t.Start();
            // Clears the disabled flag that DeleteAllCommand sets, so running this resumes
            // auto-update.
            QrProjectState.SetDisabled(doc, false);
            foreach (var sheet in AllSheets(doc))
            {
                // A failure on one sheet is recorded and the loop continues; the other sheets'
                // changes still commit together.
                try
                {
                    var r = QrService.SyncSheet(doc, sheet, ctx, force: true);
                    // ValueOrDefault gives 0 for an outcome not yet seen, so the first hit stores
                    // 1.
                    counts[r] = counts.ValueOrDefault(r) + 1;
                }
                catch (Exception ex)
                {
                    errors.Add($"{sheet.SheetNumber}: {ex.Message}");
                    Log.Write($"Update failed on {sheet.SheetNumber}: {ex}");
                }
            }
            t.Commit();
        }
        finally
        {
            QrUpdater.Suspended = false;
            Log.Write("Update QR Codes diagnostics:\n" + QrService.Diagnostics);
            QrService.Diagnostics = null;
        }

        // Unchanged and Skipped are merged into one line, so 4 unchanged plus 2 skipped prints No
        // QR: 6.
        var response = $"Created: {counts.ValueOrDefault(SyncOutcome.Created)}\n" +
                       $"Updated: {counts.ValueOrDefault(SyncOutcome.Updated)}\n" +
                       $"Removed: {counts.ValueOrDefault(SyncOutcome.Removed)}\n" +
                       $"No QR: {counts.ValueOrDefault(SyncOutcome.Unchanged) + counts.ValueOrDefault(SyncOutcome.Skipped)}";
        response += ctx.Gated
            ? "\n\nOnly sheets whose title block has a 'QR Code' parameter or a 'QR Placeholder' box."
            : "\n\nAll sheets (no title block has a 'QR Code' parameter or a 'QR Placeholder' box).";
        // Only the first 15 failures are listed; every failure is also written to the log in the
        // catch above.
        if (errors.Count > 0) response += "\n\nFailed:\n" + string.Join("\n", errors.Take(15));
        return response;
    }
}
