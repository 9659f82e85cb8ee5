/*
 * Registers the add-in's ribbon tab and panel at startup, wiring each button to a command class in
 * this same assembly. It also hooks two background behaviours: a family-load event that clears
 * QrService's family cache, and a QrUpdater kept for the whole session. OnStartup creates and
 * registers the updater, and OnShutdown unregisters it, so the field carries that one updater
 * between the two calls.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Scan2View;

/// <summary>Adds the Scan2View ribbon panel.</summary>
public sealed class App : IExternalApplication
{
    /// <summary>
    /// Stays null if OnStartup throws before creating it, hence the null-conditional call on
    /// shutdown.
    /// </summary>
    private QrUpdater _updater;

    public Result OnStartup(UIControlledApplication app)
    {
        // CreateRibbonTab throws when the tab name is already taken, so the error is swallowed and
        // the panel goes into the existing tab.
        try { app.CreateRibbonTab("Garvirel"); } catch { /* tab may already exist */ }

        var asm = Assembly.GetExecutingAssembly().Location;

        // Each button stores this DLL's path plus the command's full type name, which Revit uses
        // to create the command on click; icon is called at 32 and 16 pixels for the large and
        // small images.
        PushButtonData Btn(string name, string text, Type cmd,
            Func<int, ImageSource> icon, string tip) =>
            new(name, text, asm, cmd.FullName)
            {
                ToolTip = tip,
                LargeImage = icon(32),
                Image = icon(16),
            };

        var panel = app.CreateRibbonPanel("Garvirel", "Scan2View");

        panel.AddItem(Btn("S2vUpdate", "Update\nQR Codes", typeof(UpdateAllCommand),
            Icons.Update,
            "Create or refresh the QR code on every sheet from its 'QR Link' parameter."));

        panel.AddItem(Btn("S2vPdf", "Export\nPDF", typeof(ExportPdfCommand),
            Icons.ExportPdf,
            "Export sheets to PDF with a clickable link over each QR code. Uses the sheets " +
            "selected in the Project Browser, or every sheet with a QR."));

        panel.AddSeparator();

        panel.AddStackedItems(
            Btn("S2vSettings", "Settings", typeof(SettingsCommand),
                Icons.Settings,
                "QR colours, styles, logo and size. Also adds the 'QR Link' parameter to the project."),
            Btn("S2vPosition", "Set Position", typeof(MatchPositionCommand),
                Icons.SetPosition,
                "Drag the QR where you want it on this sheet, then click. Saves the position " +
                "to the title block and moves every sheet's QR to match."),
            Btn("S2vDelete", "Delete QR Codes", typeof(DeleteAllCommand),
                Icons.Delete,
                "Delete every generated QR code from all sheets and pause auto-update until " +
                "'Update QR Codes' is run."));

        panel.AddSeparator();
        panel.AddItem(Btn("S2vHelp", "Help", typeof(HelpCommand),
            Icons.Help,
            "How to use Scan2View, step by step. About Scan2View."));

        // A family load invalidates the cached family lookup.
        app.ControlledApplication.FamilyLoadedIntoDocument +=
            (_, _) => QrService.ClearFamilyCache();

        _updater = new QrUpdater(app.ActiveAddInId);
        _updater.Register(app);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication app)
    {
        _updater?.Unregister(app);
        return Result.Succeeded;
    }
}
