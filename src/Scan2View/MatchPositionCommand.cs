using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Scan2View;

/// <summary>
/// Drag a sheet's QR code somewhere and run this: it saves that position to the
/// title block (so new sheets get it) and moves every other sheet's QR code
/// to match exactly. Pinned QR codes are not moved.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class MatchPositionCommand : IExternalCommand
{
    /// <summary>
    /// Only a writable Double parameter can take the length values set below. A missing, read-only
    /// or text parameter leaves the position unsaved.
    /// </summary>
    private static bool Writable(Parameter p) =>
        p != null && !p.IsReadOnly && p.StorageType == StorageType.Double;

    public Result Execute(ExternalCommandData cmd, ref string message, ElementSet elements)
    {
        var uidoc = cmd.Application.ActiveUIDocument;
        var doc = uidoc.Document;

        // Needs both a sheet view and an existing QR on it. That QR's centre and width become the
        // reference for every other sheet.
        if (uidoc.ActiveView is not ViewSheet sheet ||
            QrService.FindInstance(doc, sheet, QrStorage.Read(sheet)) is not { } current)
        {
            TaskDialog.Show("Scan2View",
                "Open a sheet that has a QR code, place it where you want, then run this again.");
            return Result.Cancelled;
        }

        // The reference point is the QR image's centre.
        var p = current.GetLocation(BoxPlacement.Center);
        var size = current.Width;

        string savedTo = null;
        int moved = 0;
        var ctx = SyncContext.For(doc);

        // Reset in finally so a failed transaction never leaves the updater suspended.
        QrUpdater.Suspended = true;
        try
        {
            using var t = new Transaction(doc, "Set QR position");
            t.Start();

            // Save as the title block's default offset (and size, if it has one).
            var tb = QrService.GetTitleBlock(doc, sheet);
            var px = QrService.TbParam(tb, "QR X");
            var py = QrService.TbParam(tb, "QR Y");
            // Offsets are stored relative to the title block's insertion point. For example, a QR
            // centre at (2.0, 0.5) with the title block at (0, 0.1) stores X 2.0 and Y 0.4, in
            // Revit's internal feet.
            if (tb?.Location is LocationPoint tbp && Writable(px) && Writable(py))
            {
                px.Set(p.X - tbp.Point.X);
                py.Set(p.Y - tbp.Point.Y);
                var ps = QrService.TbParam(tb, "QR Size");
                // Size is optional: it is saved only when the type has a writable 'QR Size'.
                if (Writable(ps)) ps.Set(size);
                // A non-null savedTo selects which message is shown afterwards.
                savedTo = $"{tb.Symbol.FamilyName} : {tb.Symbol.Name}";
            }

            foreach (var other in Sync.AllSheets(doc))
            {
                // The source sheet keeps its QR exactly as placed.
                if (other.Id == sheet.Id) continue;
                if (QrService.FindInstance(doc, other, QrStorage.Read(other)) is not { } qr || qr.Pinned)
                    continue;

                // Width is set first so the centre placement uses the final size.
                qr.Width = size;
                qr.SetLocation(p, BoxPlacement.Center);
                // Synced without force after the move, unlike Sync.RunAll, which forces every
                // sheet.
                QrService.SyncSheet(doc, other, ctx, force: false);
                moved++;
            }

            t.Commit();
        }
        finally
        {
            QrUpdater.Suspended = false;
        }

        TaskDialog.Show("Scan2View",
            (savedTo != null
                ? $"Position saved to title block type '{savedTo}'. New sheets will follow it.\n\n"
                : "This title block has no 'QR X' / 'QR Y' parameters, so the position isn't saved for new sheets.\n\n") +
            $"Moved {moved} other QR code(s).");
        return Result.Succeeded;
    }
}
