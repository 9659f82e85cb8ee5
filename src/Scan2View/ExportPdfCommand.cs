using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Scan2View;

/// <summary>
/// Exports sheets to one PDF with a clickable link over each QR code: the sheets selected in
/// the Project Browser, or every sheet with a QR.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class ExportPdfCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cmd, ref string message, ElementSet elements)
    {
        var uidoc = cmd.Application.ActiveUIDocument;
        var doc = uidoc.Document;

        var sheets = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<ViewSheet>().ToList();
        if (sheets.Count == 0)
            sheets = Sync.AllSheets(doc)
                .Where(s => QrService.FindInstance(doc, s, QrStorage.Read(s)) != null)
                .ToList();
        if (sheets.Count == 0)
        {
            TaskDialog.Show("Scan2View",
                "No sheet has a QR code. Run Update QR Codes first, or select the sheets to export.");
            return Result.Cancelled;
        }

        // One combined PDF named after the model, next to it (Documents when never saved).
        string folder = string.IsNullOrEmpty(doc.PathName)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(doc.PathName);
        var options = new PDFExportOptions { FileName = doc.Title, Combine = true };
        doc.Export(folder, sheets.Select(s => s.Id).ToList(), options);
        string path = Path.Combine(folder, options.FileName + ".pdf");

        // Pages come in the order exported, one per sheet; PDF points with the origin bottom-left.
        int links = 0;
        using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
        {
            for (int i = 0; i < sheets.Count && i < pdf.PageCount; i++)
            {
                var sheet = sheets[i];
                var qr = QrService.FindInstance(doc, sheet, QrStorage.Read(sheet));
                var link = QrService.GetEffectiveLink(doc, sheet);
                if (qr == null || link == null) continue;

                var page = pdf.Pages[i];
                var (min, max) = QrService.SheetExtents(doc, sheet);
                XPoint OnPage(XYZ p) => new(
                    (p.X - min.X) / (max.X - min.X) * page.Width.Point,
                    (p.Y - min.Y) / (max.Y - min.Y) * page.Height.Point);
                page.AddWebLink(new PdfRectangle(OnPage(qr.GetLocation(BoxPlacement.BottomLeft)),
                    OnPage(qr.GetLocation(BoxPlacement.TopRight))), link);
                links++;
            }
            pdf.Save(path);
        }

        TaskDialog.Show("Scan2View", $"Exported {sheets.Count} sheet(s) to:\n{path}\n\nAdded {links} QR link(s).");
        return Result.Succeeded;
    }
}
