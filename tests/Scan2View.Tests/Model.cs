using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// Static state (the updater registry, the family cache, Console.In) is shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scan2View.Tests;

/// <summary>
/// A user's project built with the Revit stand-in: A3 sheets on one title block type, "QR Link" bound as
/// Settings binds it, and QRs set up as an earlier Update would have left them.
/// </summary>
internal sealed class Model
{
    /// <summary>
    /// 1 ft is exactly 304.8 mm.
    /// </summary>
    public const double MmToFt = 1 / 304.8;
    public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Scan2View.Tests")).FullName;
    /// <summary>
    /// Written once per test run and linked by every PlaceQr.
    /// </summary>
    private static readonly string Png = WritePng();

    public readonly Application App = new();
    public readonly Document Doc;
    public FamilySymbol TitleBlock;
    public List<ViewSheet> Sheets;

    /// <param name="draw">What the title block family draws besides nothing; default its A3 border.</param>
    public Model(int sheets = 2, bool bind = true, Action<Family> draw = null)
    {
        // Every model uses the same file name, so exported files such as Tower.pdf land at a known
        // path.
        Doc = new Document(App, Path.Combine(Dir, "Tower.rvt"));
        QrService.ClearFamilyCache();   // as App does when a family loads
        Edit(() =>
        {
            var family = new Family(Doc, "A3 Title Block", BuiltInCategory.OST_TitleBlocks);
            (draw ?? Border)(family);
            TitleBlock = new FamilySymbol(family, "A3");
            // All sheets share one title block type, so parameters added to TitleBlock apply to
            // every sheet.
            Sheets = Enumerable.Range(0, sheets).Select(_ => ViewSheet.Create(Doc, TitleBlock.Id)).ToList();
            if (bind) QrParams.EnsureBound(Doc);
        });
    }

    public static XYZ Mm(double x, double y) => new(x * MmToFt, y * MmToFt, 0);

    public static void Box(Family family, double x0, double y0, double x1, double y1, string subcategory)
    {
        var c = new[] { Mm(x0, y0), Mm(x1, y0), Mm(x1, y1), Mm(x0, y1) };
        // (i + 1) % 4 joins the last corner back to the first, closing the box.
        for (int i = 0; i < 4; i++) new CurveElement(family, Line.CreateBound(c[i], c[(i + 1) % 4]), subcategory);
    }

    public static void Border(Family family) => Box(family, 0, 0, 420, 297, "Title Blocks");

    public void Edit(Action change)
    {
        using var t = new Transaction(Doc, "Test");
        t.Start();
        change();
        t.Commit();
    }

    public void SetLink(Element e, string link) => Edit(() => e.get_Parameter(QrParams.LinkGuid).Set(link));

    public FamilyInstance TitleBlockOn(ViewSheet sheet) => QrService.GetTitleBlock(Doc, sheet);

    /// <summary>A QR on the sheet, up to date with its link and style, so a sync never re-renders it.</summary>
    public ImageInstance PlaceQr(ViewSheet sheet, XYZ bottomLeft, double widthMm = 40)
    {
        ImageInstance image = null;
        Edit(() =>
        {
            var type = ImageType.Create(Doc, new ImageTypeOptions(Png, false, ImageTypeSource.Link));
            type.Name = "QR - " + sheet.SheetNumber;
            image = ImageInstance.Create(Doc, sheet, type.Id, new ImagePlacementOptions(bottomLeft, BoxPlacement.BottomLeft));
            image.Width = widthMm * MmToFt;
            // The record key is the sheet's effective link plus the current style signature. It
            // must be written after the link and style are set, or the next sync sees the QR as
            // stale.
            QrStorage.Write(sheet, QrService.GetEffectiveLink(Doc, sheet) + "|" + QrSettingsStore.Load(Doc).Signature, image.Id);
        });
        return image;
    }

    public ImageInstance Qr(ViewSheet sheet) => QrService.FindInstance(Doc, sheet, QrStorage.Read(sheet));

    public int QrImageTypes => new FilteredElementCollector(Doc).OfClass(typeof(ImageType)).Count();

    /// <summary>Syncs one sheet as auto-update does.</summary>
    public SyncOutcome Sync(ViewSheet sheet)
    {
        var ctx = SyncContext.For(Doc);
        var outcome = SyncOutcome.Skipped;
        // Syncs inside a transaction, as Process does, with force false.
        Edit(() => outcome = QrService.SyncSheet(Doc, sheet, ctx, force: false));
        return outcome;
    }

    /// <summary>Runs a ribbon command as Revit runs its button; returns its result and what its dialogs said.</summary>
    public (Result Result, string Said) Run<T>(ViewSheet active = null, string input = "", params ViewSheet[] selected)
        where T : IExternalCommand, new()
    {
        var uiDoc = new UIDocument(Doc) { ActiveView = active ?? Sheets[0] };
        uiDoc.Selection.SetElementIds(selected.Select(s => s.Id).ToList());
        var data = new ExternalCommandData { Application = new UIApplication(App) { ActiveUIDocument = uiDoc } };
        // Command dialogs write to Console.Out here. Their text is captured and returned as Said.
        var (said, stdout) = (new StringWriter(), Console.Out);
        Console.SetOut(said);
        // Answers for prompts such as the delete confirmation. The next Run replaces them.
        Console.SetIn(new StringReader(input));
        try
        {
            string message = "";
            return (new T().Execute(data, ref message, new ElementSet()), said.ToString());
        }
        finally
        {
            // Restores the console even when the command throws.
            Console.SetOut(stdout);
        }
    }

    private static string WritePng()
    {
        string path = Path.Combine(Dir, "qr.png");
        File.WriteAllBytes(path, QrService.RenderPng("https://garvirel.example", 1));
        return path;
    }
}
