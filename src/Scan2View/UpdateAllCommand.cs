/*
 * Ribbon command that runs the full QR sync and shows its summary, but only once the QR Link
 * parameter is bound to the project.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Scan2View;

[Transaction(TransactionMode.Manual)]
public sealed class UpdateAllCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cmd, ref string message, ElementSet elements)
    {
        var doc = cmd.Application.ActiveUIDocument.Document;

        // SettingsCommand is what binds the parameter, so this points the user there instead of
        // syncing.
        if (!QrParams.IsBound(doc))
        {
            TaskDialog.Show("Scan2View",
                "Open 'Settings' first to add the QR Link parameter to this project.");
            return Result.Cancelled;
        }

        TaskDialog.Show("Scan2View", Sync.RunAll(doc));
        return Result.Succeeded;
    }
}
