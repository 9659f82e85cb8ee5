// Plays Revit's part for Scan2View, with the Revit stand-in in stubs/: builds a small sample project,
// starts the add-in as Revit does, runs the ribbon commands named on the command line as Revit runs
// a button, and prints each sheet's QR at the end.
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Scan2View.Example;

internal static class Program
{
    private const double MmToFt = 1 / 304.8;

    // Revit runs add-ins on its STA main thread, as WPF needs (the attribute does nothing off Windows).
    [STAThread]
    private static void Main(string[] args)
    {
        var app = new Application();
        var doc = new Document(app, Path.Combine(Path.GetTempPath(), "Scan2View Sample.rvt"));

        // 1. A user's project: three A3 sheets on a title block with Length parameters QR X / QR Y / QR Size;
        //    the project's QR Link, one sheet with its own link, one that says "none".
        XYZ Mm(double x, double y) => new(x * MmToFt, y * MmToFt, 0);
        ViewSheet[] sheets;
        using (var t = new Transaction(doc, "Sample project"))
        {
            t.Start();
            var family = new Family(doc, "A3 Title Block", BuiltInCategory.OST_TitleBlocks);
            var corners = new[] { Mm(0, 0), Mm(420, 0), Mm(420, 297), Mm(0, 297) };
            for (int i = 0; i < 4; i++)
                new CurveElement(family, Line.CreateBound(corners[i], corners[(i + 1) % 4]), "Title Blocks");
            var a3 = new FamilySymbol(family, "A3");
            a3.AddParameter(QrService.TbX, 385 * MmToFt);
            a3.AddParameter(QrService.TbY, 40 * MmToFt);
            a3.AddParameter(QrService.TbSize, 30 * MmToFt);
            sheets = Enumerable.Range(0, 3).Select(_ => ViewSheet.Create(doc, a3.Id)).ToArray();

            QrParams.EnsureBound(doc);   // as Settings binds "QR Link"
            doc.ProjectInformation.get_Parameter(QrParams.LinkGuid).Set("garvirel.example/sample-project");
            sheets[1].get_Parameter(QrParams.LinkGuid).Set("https://garvirel.example/sheet-a102");
            sheets[2].get_Parameter(QrParams.LinkGuid).Set("none");
            t.Commit();
        }

        // 2. Start the add-in as Revit does, with the AddInId of Scan2View.addin.
        var uiApp = new UIControlledApplication(new ControlledApplication(app),
            new AddInId(new Guid("6D1F3B52-0C8E-4A7B-9E2D-4F5A8C1B7E39")));
        App addIn = null;
        if (OperatingSystem.IsWindows())
        {
            addIn = new App();
            addIn.OnStartup(uiApp);
        }
        else
            Console.WriteLine("Not on Windows: the ribbon's icons are WPF, so App.OnStartup (ribbon, auto-update) is skipped.");

        // 3. Run each command named on the command line as Revit runs its button, then let Revit idle.
        var uiDoc = new UIDocument(doc) { ActiveView = sheets[0] };
        var data = new ExternalCommandData { Application = new UIApplication(app) { ActiveUIDocument = uiDoc } };
        foreach (var name in args)
        {
            Console.WriteLine($"\n> {name}");
            var type = typeof(App).Assembly.GetType("Scan2View." + name);
            if (type == null || !typeof(IExternalCommand).IsAssignableFrom(type))
            {
                Console.WriteLine($"No ribbon command '{name}'.");
                continue;
            }
            string message = "";
            try
            {
                var result = ((IExternalCommand)Activator.CreateInstance(type)).Execute(data, ref message, new ElementSet());
                Console.WriteLine($"{name}: {result}");
            }
            catch (Exception ex)
            {
                // Revit reports a command's failure in a dialog of its own.
                Console.WriteLine($"{name} failed: {ex.GetType().Name}: {ex.Message}");
            }
            uiApp.RaiseIdling();
        }

        // 4. Each sheet's QR.
        Console.WriteLine();
        string InMm(XYZ p) => $"({p.X / MmToFt:0.0}, {p.Y / MmToFt:0.0})";
        foreach (var sheet in sheets)
        {
            var qr = QrService.FindInstance(doc, sheet, QrStorage.Read(sheet));
            Console.WriteLine(qr == null
                ? $"{sheet.SheetNumber}: no QR"
                : $"{sheet.SheetNumber}: QR bottom-left {InMm(qr.GetLocation(BoxPlacement.BottomLeft))} mm, " +
                  $"centre {InMm(qr.GetLocation(BoxPlacement.Center))} mm, width {qr.Width / MmToFt:0.0} mm");
        }
        addIn?.OnShutdown(uiApp);
    }
}
