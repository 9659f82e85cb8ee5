using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Scan2View;

/// <summary>Opens the in-product help and about window.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class HelpCommand : IExternalCommand
{
    /// <summary>
    /// Static so a second click finds the open window. Closed clears it so the next click creates a
    /// new one.
    /// </summary>
    private static HelpWindow _open;

    public Result Execute(ExternalCommandData cmd, ref string message, ElementSet elements)
    {
        // Reuse the window if it's already open.
        if (_open != null) { _open.Activate(); return Result.Succeeded; }

        _open = new HelpWindow();
        // An owned WPF window stays above Revit and minimises with it.
        new System.Windows.Interop.WindowInteropHelper(_open).Owner = cmd.Application.MainWindowHandle;
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        return Result.Succeeded;
    }
}
