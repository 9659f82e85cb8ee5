/*
 * Checks the rules Update and auto-update rest on, each test on its own small Model. These cover
 * how a sheet's effective link is chosen and normalised, and where a synced QR lands: a
 * placeholder box, a moved and rotated title block, or the QR X/Y/Size parameters. They also cover
 * how the 'QR Code' parameter gates sheets and what the project stores for style and pause.
 * Placement tests start the QR at (20, 20) mm, so a correct placement shows up as Updated and a
 * moved QR.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;
using static Scan2View.Tests.Model;

namespace Scan2View.Tests;

/// <summary>The rules the jobs rest on: which link a sheet gets, where its QR goes, what is stored.</summary>
public class RuleTests
{
    [Fact]
    public void EffectiveLink_SheetOverProject_NoneHides_BareHostGetsHttps()
    {
        var m = new Model();
        // With neither project nor sheet link set there is no link, so no QR.
        Assert.Null(QrService.GetEffectiveLink(m.Doc, m.Sheets[0]));

        m.SetLink(m.Doc.ProjectInformation, " garvirel.example/tower ");
        m.SetLink(m.Sheets[1], "mailto:hello@garvirel.example");
        Assert.Equal("https://garvirel.example/tower", QrService.GetEffectiveLink(m.Doc, m.Sheets[0]));
        Assert.Equal("mailto:hello@garvirel.example", QrService.GetEffectiveLink(m.Doc, m.Sheets[1]));

        // The hide word matches in any case.
        m.SetLink(m.Sheets[1], "NONE");
        Assert.Null(QrService.GetEffectiveLink(m.Doc, m.Sheets[1]));

        // Only bare hosts get a prefix: another scheme, or text with spaces, comes back unchanged.
        Assert.Equal("ftp://garvirel.example", QrService.NormalizeUrl("ftp://garvirel.example"));
        Assert.Equal("see the site", QrService.NormalizeUrl("see the site"));
    }

    [Fact]
    public void Placement_LargestSquareCentredInThePlaceholderBox()
    {
        var m = new Model(sheets: 1, draw: f =>
        {
            Border(f);
            // The placeholder box is 60 by 40 mm, spanning x 300..360 and y 20..60.
            Box(f, 300, 20, 360, 60, QrService.PlaceholderSubcategory);
        });
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        var qr = m.PlaceQr(m.Sheets[0], Mm(20, 20));

        // The largest square is 40 mm, the shorter side. Centred across the 60 mm width it starts
        // at x 330 - 20 = 310, and it fills the height from y 20.
        Assert.Equal(SyncOutcome.Updated, m.Sync(m.Sheets[0]));

        Assert.True(qr.GetLocation(BoxPlacement.BottomLeft).IsAlmostEqualTo(Mm(310, 20)));
        Assert.Equal(40 * MmToFt, qr.Width, 9);
    }

    [Fact]
    public void Placement_FamilyScanFindsThePlaceholderOfAMovedRotatedTitleBlock()
    {
        // A filled region only: the instance gives no geometry, so the family document is scanned.
        var m = new Model(sheets: 1, draw: f =>
        {
            var c = new[] { Mm(300, 20), Mm(360, 20), Mm(360, 60), Mm(300, 60) };
            var edges = new List<Curve>();
            for (int i = 0; i < 4; i++) edges.Add(Line.CreateBound(c[i], c[(i + 1) % 4]));
            new FilledRegion(f, new[] { CurveLoop.Create(edges) }, QrService.PlaceholderSubcategory);
        });
        // The title block is moved to (500, 0) mm and turned a quarter turn, so the placeholder
        // must be carried from family to sheet coordinates.
        var location = (LocationPoint)m.TitleBlockOn(m.Sheets[0]).Location;
        m.Edit(() =>
        {
            location.Point = Mm(500, 0);
            location.Rotation = System.Math.PI / 2;
        });
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        var qr = m.PlaceQr(m.Sheets[0], Mm(20, 20));

        m.Sync(m.Sheets[0]);

        // Box rotated a quarter turn: x 440..480, y 300..360; the 40 mm square centred in it.
        Assert.True(qr.GetLocation(BoxPlacement.BottomLeft).IsAlmostEqualTo(Mm(440, 310)));
        Assert.Equal(40 * MmToFt, qr.Width, 9);
    }

    [Fact]
    public void Placement_TitleBlockQrXYSizeWithoutABox()
    {
        var m = new Model(sheets: 1);
        m.Edit(() =>
        {
            // QR X and QR Y give the QR's centre and QR Size its width, so the QR is centred at
            // (380, 40) mm with its bottom-left at (365, 25).
            m.TitleBlock.AddParameter(QrService.TbX, 380 * MmToFt);
            m.TitleBlock.AddParameter(QrService.TbY, 40 * MmToFt);
            m.TitleBlock.AddParameter(QrService.TbSize, 30 * MmToFt);
        });
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        var qr = m.PlaceQr(m.Sheets[0], Mm(20, 20));

        Assert.Equal(SyncOutcome.Updated, m.Sync(m.Sheets[0]));

        Assert.True(qr.GetLocation(BoxPlacement.Center).IsAlmostEqualTo(Mm(380, 40)));
        Assert.Equal(30 * MmToFt, qr.Width, 9);
    }

    [Fact]
    public void Placement_QrCodeMarkerGatesSheets_AndNoRemovesTheQr()
    {
        var m = new Model();
        FamilySymbol marked = null;
        m.Edit(() =>
        {
            // A second title block family without the 'QR Code' parameter. Only the instance on
            // the new third sheet gets it, set to 1.
            var family = new Family(m.Doc, "A1 Title Block", BuiltInCategory.OST_TitleBlocks);
            Border(family);
            marked = new FamilySymbol(family, "A1");
            m.Sheets.Add(ViewSheet.Create(m.Doc, marked.Id));
        });
        var onOff = m.TitleBlockOn(m.Sheets[2]).AddParameter(QrService.TbMarker, 1);
        m.SetLink(m.Doc.ProjectInformation, "garvirel.example");
        m.PlaceQr(m.Sheets[0], Mm(20, 20));
        m.PlaceQr(m.Sheets[2], Mm(20, 20));

        // Once a title block carries the parameter, sheet 0, whose title block lacks it, loses its
        // QR, while sheet 2 keeps its already current one.
        Assert.Equal(SyncOutcome.Removed, m.Sync(m.Sheets[0]));
        Assert.Equal(SyncOutcome.Unchanged, m.Sync(m.Sheets[2]));
        Assert.NotNull(m.Qr(m.Sheets[2]));

        // Setting the parameter to 0 removes that sheet's QR too.
        m.Edit(() => onOff.Set(0));
        Assert.Equal(SyncOutcome.Removed, m.Sync(m.Sheets[2]));
        Assert.Null(m.Qr(m.Sheets[2]));
    }

    [Fact]
    public void Storage_StyleRoundTripsEveryField_AndSizeFallsBackToTheDefault()
    {
        var m = new Model(sheets: 0);
        var style = new QrStyle
        {
            Primary = "#112233", Eye = "#445566", Background = "#FFEEDD", Transparent = true,
            Modules = ModuleStyle.Dots, EyeFrame = EyeFrameStyle.Leaf, EyeBall = EyeBallStyle.Circle,
            Logo = new byte[] { 1, 2, 3 }, SizeMm = 55,
        };
        m.Edit(() => QrSettingsStore.Save(m.Doc, style));

        var loaded = QrSettingsStore.Load(m.Doc);

        // The signature is what each sheet's stored record holds after the link, so a
        // save-and-load round trip must not change it.
        Assert.Equal(style.Signature, loaded.Signature);
        Assert.Equal(style.Logo, loaded.Logo);
        Assert.Equal(55, loaded.SizeMm);

        // A saved size of 0 loads back as QrStyle's default size.
        m.Edit(() => QrSettingsStore.Save(m.Doc, new QrStyle { SizeMm = 0 }));
        Assert.Equal(new QrStyle().SizeMm, QrSettingsStore.Load(m.Doc).SizeMm);
    }

    [Fact]
    public void Storage_LiftingAPauseThatNeverWasLeavesNoStorage()
    {
        var m = new Model(sheets: 0);

        // Clearing a pause that was never set must create no DataStorage element.
        m.Edit(() => QrProjectState.SetDisabled(m.Doc, false));

        Assert.False(QrProjectState.IsDisabled(m.Doc));
        Assert.Empty(new FilteredElementCollector(m.Doc).OfClass(typeof(DataStorage)));
    }
}
