/*
 * Runs each ribbon command through Model.Run, and the auto-update through the idling event, then
 * checks two things: what the command printed, and what it left in the document. That means the QR
 * image instances and their image types, each sheet's stored record and the project's pause flag.
 * Every test builds fresh Models, so each command starts on a known project. The tests share
 * static state, so they run one at a time.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using Xunit;
using static Scan2View.Tests.Model;

namespace Scan2View.Tests;

/// <summary>One test a job, each run as the program runs it.</summary>
public class JobTests
{
    [Fact]
    public void UpdateQrCodes_RemovesTheQrOfASheetSetToNone_AndLiftsThePause()
    {
        // Without "QR Link" bound, Update refuses with Cancelled and points the user to Settings.
        var unbound = new Model(bind: false);
        var (refused, told) = unbound.Run<UpdateAllCommand>();
        Assert.Equal(Result.Cancelled, refused);
        Assert.Contains("Open 'Settings' first", told);

        var m = new Model(sheets: 1);
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        m.PlaceQr(m.Sheets[0], Mm(20, 20));
        // The project is paused before the sheet's link is set, so the asserts below show a full
        // Update both removes the QR and clears the pause.
        m.Edit(() => QrProjectState.SetDisabled(m.Doc, true));
        // Mixed-case "None" still counts as the word that hides a sheet's QR.
        m.SetLink(m.Sheets[0], "None");

        var (result, summary) = m.Run<UpdateAllCommand>();

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("Removed: 1", summary);
        Assert.Null(m.Qr(m.Sheets[0]));
        Assert.Null(QrStorage.Read(m.Sheets[0]));
        // The QR's image type goes as well, not only the instance placed on the sheet.
        Assert.Equal(0, m.QrImageTypes);
        Assert.False(QrProjectState.IsDisabled(m.Doc));

        // A placeholder box gates sheets like the 'QR Code' parameter, and the summary says so.
        var boxed = new Model(sheets: 1, draw: f => Box(f, 300, 20, 360, 60, QrService.PlaceholderSubcategory));
        // This title block draws only the placeholder box, with no border and no 'QR Code'
        // parameter, and the summary's explanation of which sheets get a QR names both gates.
        Assert.Contains("'QR Code' parameter or a 'QR Placeholder' box.", boxed.Run<UpdateAllCommand>().Said);
    }

    [Fact]
    public void DeleteQrCodes_AnsweredNoKeepsAll_AnsweredYesRemovesAllAndPauses()
    {
        var m = new Model();
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        m.PlaceQr(m.Sheets[0], Mm(20, 20));
        m.PlaceQr(m.Sheets[1], Mm(20, 20));

        // The command reads its confirmation from Console.In, which Run fills from input; "n"
        // cancels, removes nothing and sets no pause.
        Assert.Equal(Result.Cancelled, m.Run<DeleteAllCommand>(input: "n\n").Result);
        Assert.NotNull(m.Qr(m.Sheets[0]));
        Assert.False(QrProjectState.IsDisabled(m.Doc));

        // After "yes" the project is paused, the opposite of Update in the first test, which lifts
        // the pause.
        var (result, said) = m.Run<DeleteAllCommand>(input: "yes\n");

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("Deleted 2 QR code(s)", said);
        Assert.All(m.Sheets, s => Assert.Null(QrStorage.Read(s)));
        Assert.Empty(new FilteredElementCollector(m.Doc).OfClass(typeof(ImageInstance)));
        Assert.Equal(0, m.QrImageTypes);
        Assert.True(QrProjectState.IsDisabled(m.Doc));
    }

    [Fact]
    public void SetPosition_SavesTheCentreToTheTitleBlockAndMovesOtherUnpinnedQrs()
    {
        var m = new Model(sheets: 3);
        m.Edit(() =>
        {
            m.TitleBlock.AddParameter(QrService.TbX, 0.0);
            m.TitleBlock.AddParameter(QrService.TbY, 0.0);
            m.TitleBlock.AddParameter(QrService.TbSize, 0.0);
            // Every sheet's title block sits at (10, 5) mm, so the saved values must be relative
            // to that point, not to the sheet origin.
            foreach (var s in m.Sheets) ((LocationPoint)m.TitleBlockOn(s).Location).Point = Mm(10, 5);
        });
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        // Worked numbers: bottom-left (350, 30) mm at 35 mm wide puts the centre at (367.5, 47.5)
        // mm. Less the title block's (10, 5), QR X should become 357.5 mm and QR Y 42.5 mm.
        var placed = m.PlaceQr(m.Sheets[0], Mm(350, 30), widthMm: 35);
        var other = m.PlaceQr(m.Sheets[1], Mm(20, 20));
        var pinned = m.PlaceQr(m.Sheets[2], Mm(20, 20));
        // A pinned QR must stay where it is.
        m.Edit(() => pinned.Pinned = true);
        var centre = placed.GetLocation(BoxPlacement.Center);

        var (result, said) = m.Run<MatchPositionCommand>(m.Sheets[0]);

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("Moved 1 other QR code(s)", said);
        Assert.True(other.GetLocation(BoxPlacement.Center).IsAlmostEqualTo(centre));
        Assert.Equal(placed.Width, other.Width, 9);
        Assert.Equal(centre.X - 10 * MmToFt, m.TitleBlock.LookupParameter(QrService.TbX).AsDouble(), 9);
        Assert.Equal(centre.Y - 5 * MmToFt, m.TitleBlock.LookupParameter(QrService.TbY).AsDouble(), 9);
        Assert.True(pinned.GetLocation(BoxPlacement.BottomLeft).IsAlmostEqualTo(Mm(20, 20)));

        // A later sync of the moved sheet finds its QR already where the saved parameters put it,
        // so it reports Unchanged and leaves it there.
        Assert.Equal(SyncOutcome.Unchanged, m.Sync(m.Sheets[1]));
        Assert.True(other.GetLocation(BoxPlacement.Center).IsAlmostEqualTo(centre));

        var bare = new Model(sheets: 1);
        // With no QR on the active sheet the command cancels.
        var (cancelled, told) = bare.Run<MatchPositionCommand>();
        Assert.Equal(Result.Cancelled, cancelled);
        Assert.Contains("Open a sheet that has a QR code", told);
    }

    [Fact]
    public void ExportPdf_LinksEachQrOnItsPage_OrOnlyTheSelectedSheets()
    {
        var m = new Model(sheets: 3);
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example/tower");
        m.SetLink(m.Sheets[1], "https://garvirel.example/a102");
        m.PlaceQr(m.Sheets[0], Mm(20, 20), widthMm: 40);
        m.PlaceQr(m.Sheets[1], Mm(350, 200), widthMm: 30);
        // The PDF takes the model's name and folder: Tower.rvt in Dir.
        string pdfPath = Path.Combine(Dir, "Tower.pdf");

        var (result, said) = m.Run<ExportPdfCommand>();

        Assert.Equal(Result.Succeeded, result);
        Assert.Contains(pdfPath, said);
        Assert.Contains("Added 2 QR link(s)", said);
        using (var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(2, pdf.PageCount);
            AssertLink(pdf.Pages[0], "https://garvirel.example/tower", 20, 20, 40);
            AssertLink(pdf.Pages[1], "https://garvirel.example/a102", 350, 200, 30);
        }

        // Selecting a sheet limits the export to it; the same file is written again, now with one
        // page.
        m.Run<ExportPdfCommand>(selected: m.Sheets[1]);
        using (var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(1, pdf.PageCount);
            AssertLink(pdf.Pages[0], "https://garvirel.example/a102", 350, 200, 30);
        }

        // A project with no QR and no selection exports nothing.
        var (cancelled, told) = new Model().Run<ExportPdfCommand>();
        Assert.Equal(Result.Cancelled, cancelled);
        Assert.Contains("Run Update QR Codes first", told);
    }

    // One web link over the QR's square at (x, y) mm, width mm, on an A3 page (1 mm = 72 / 25.4 pt).
    private static void AssertLink(PdfPage page, string uri, double x, double y, double width)
    {
        // Exactly one annotation per page; its URI sits in the action dictionary under /A.
        var link = Assert.Single(page.Annotations.Cast<PdfAnnotation>());
        Assert.Equal(uri, link.Elements.GetDictionary("/A").Elements.GetString("/URI"));
        const double pt = 72 / 25.4;
        // A 420 mm wide page shows the sheet's extents map onto the full A3 page.
        Assert.Equal(420 * pt, page.Width.Point, 3);
        var r = link.Rectangle;
        // Example: x 20 with width 40 gives 56.693 to 170.079 points. PDF's origin is bottom-left
        // like the sheet's, so y is scaled the same way with no flip.
        double[] want = { x * pt, y * pt, (x + width) * pt, (y + width) * pt }, got = { r.X1, r.Y1, r.X2, r.Y2 };
        for (int i = 0; i < 4; i++) Assert.Equal(want[i], got[i], 3);
    }

    [Fact]
    public void SettingsSetUp_BindsQrLinkToSheetsAndProjectInformation()
    {
        var m = new Model(bind: false);
        // Diagnose names each category the parameter is missing from; null means nothing is
        // missing.
        Assert.Contains("missing on: Project Information, Sheets", QrParams.Diagnose(m.Doc));

        // EnsureBound runs inside Edit's transaction, as Settings runs it.
        m.Edit(() => QrParams.EnsureBound(m.Doc));

        Assert.True(QrParams.IsBound(m.Doc));
        Assert.Null(QrParams.Diagnose(m.Doc));
    }

    [Fact]
    public void AutoUpdate_RemovesTheQrOfASheetSetToNoneOnIdling_UnlessPaused()
    {
        var m = new Model();
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        m.PlaceQr(m.Sheets[0], Mm(20, 20));
        m.PlaceQr(m.Sheets[1], Mm(20, 20));
        var ui = new UIControlledApplication(new Autodesk.Revit.ApplicationServices.ControlledApplication(m.App),
            new AddInId(System.Guid.NewGuid()));
        // The updater hooks this application's idling event. It is unregistered in finally because
        // the registry is static and shared with later tests.
        var updater = new QrUpdater(ui.ActiveAddInId);
        updater.Register(ui);
        try
        {
            m.SetLink(m.Sheets[0], "none");
            // Changing the link alone does not remove the QR; removal waits for the next idle.
            Assert.NotNull(m.Qr(m.Sheets[0]));
            ui.RaiseIdling();
            Assert.Null(m.Qr(m.Sheets[0]));

            // While paused, the idle pass leaves sheet 1's QR although its link is now "none".
            m.Edit(() => QrProjectState.SetDisabled(m.Doc, true));
            m.SetLink(m.Sheets[1], "none");
            ui.RaiseIdling();
            Assert.NotNull(m.Qr(m.Sheets[1]));
        }
        finally
        {
            updater.Unregister(ui);
        }
    }
}
