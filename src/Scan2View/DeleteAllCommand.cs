/*
 * Asks for confirmation, then in one transaction removes every generated QR code and stores a
 * project-level disabled flag, reporting how many were removed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Scan2View;

[Transaction(TransactionMode.Manual)]
public sealed class DeleteAllCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cmd, ref string message, ElementSet elements)
    {
        var doc = cmd.Application.ActiveUIDocument.Document;

        var dlg = new TaskDialog("Delete QR Codes")
        {
            MainInstruction = "Delete all generated QR codes from every sheet?",
            MainContent = "Auto-update is paused for this project until you click Update QR Codes. " +
                          "QR Link values and style settings are kept.",
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.No,
        };
        // Default button is No, so pressing Enter or closing the dialog cancels without touching
        // the document.
        if (dlg.Show() != TaskDialogResult.Yes) return Result.Cancelled;

        // Set before the transaction starts and cleared in finally, so an exception from RemoveAll
        // or Commit cannot leave it raised.
        QrUpdater.Suspended = true;
        int removed;
        try
        {
            using var t = new Transaction(doc, "Delete QR codes");
            t.Start();
            removed = QrService.RemoveAll(doc);
            // Written inside the same transaction as the deletion, so both commit or neither does.
            QrProjectState.SetDisabled(doc, true);
            t.Commit();
        }
        finally
        {
            QrUpdater.Suspended = false;
        }

        TaskDialog.Show("Scan2View", $"Deleted {removed} QR code(s). Auto-update is paused.");
        return Result.Succeeded;
    }
}
