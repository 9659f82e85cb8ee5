using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Scan2View;

[Transaction(TransactionMode.Manual)]
public sealed class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cmd, ref string message, ElementSet elements)
    {
        var uiApp = cmd.Application;
        var doc = uiApp.ActiveUIDocument.Document;

        // Ensure the QR Link parameter exists before reading it for the default link.
        using (var t = new Transaction(doc, "Set up QR Link parameter"))
        {
            t.Start();
            // Committed on its own before the modal dialog, so the binding is kept even if the
            // user then cancels.
            QrParams.EnsureBound(doc);
            t.Commit();
        }

        // Show any setup problems found.
        var diag = QrParams.Diagnose(doc);
        // Diagnose returns null when there is nothing to report. The settings window opens either
        // way.
        if (diag != null) TaskDialog.Show("Scan2View", diag);

        // Preview uses the effective QR Link, or a sample link.
        var previewLink = QrService.GetEffectiveLinkForPreview(doc) ?? "https://viewer.autodesk.com/";
        var win = new QrSettingsWindow(QrSettingsStore.Load(doc), previewLink);
        new System.Windows.Interop.WindowInteropHelper(win).Owner = uiApp.MainWindowHandle;
        // ShowDialog returns a nullable bool. Closing without confirming gives false or null, and
        // nothing is saved.
        if (win.ShowDialog() != true) return Result.Cancelled;

        using (var t = new Transaction(doc, "Save QR style"))
        {
            t.Start();
            QrSettingsStore.Save(doc, win.Result);
            t.Commit();
        }

        if (win.UpdateSheets)
            TaskDialog.Show("Scan2View", Sync.RunAll(doc));

        return Result.Succeeded;
    }
}
