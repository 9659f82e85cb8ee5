using System.Text;
using Autodesk.Revit.DB;
using QRCoder;

namespace Scan2View;

/// <summary>
/// Renders and places a QR code on each project sheet. One QR image instance per sheet, tracked
/// through QrStorage by the sheet it belongs to.
///
/// On syncing sheets the QR is positioned in one of these ways, decided sheet by sheet:
///
///   * TITLE BLOCK PLACEHOLDER - if the sheet's title block draws lines or filled regions on the
///     "QR Placeholder" subcategory, the QR becomes the largest square centred in that box. The box
///     is read from the instance geometry; when that yields nothing, the family document is scanned
///     and the box is projected through the instance transform, so rotated instances work too.
///
///   * TITLE BLOCK PARAMETERS - otherwise "QR X", "QR Y" (offsets from the title block origin) and
///     "QR Size" move and resize the image when the title block carries them.
///
///   * DEFAULT - a new image takes the position and width of an image already placed on another
///     sheet, or else sits at a fixed margin from the sheet's lower-left corner.
/// </summary>
public static class QrService
{
    /// <summary>
    /// Revit stores lengths in feet, with 304.8 mm per foot; 20 mm is about 0.0656 ft.
    /// </summary>
    private const double MmToFt = 1.0 / 304.8;

    // Margin from the lower-left corner of the title block (or sheet outline) to the QR's
    // lower-left corner for images placed without any other guidance.
    private const double MarginFt = 20.0 * MmToFt;

    // Sheet parameter value that turns the QR off on that sheet.
    public const string DisableKeyword = "none";

    // Title block parameter marking the title block as QR-enabled; a Yes/No value of No turns the QR
    // off, an image-type value receives the sheet's QR image.
    public const string TbMarker = "QR Code";
    /// <summary>
    /// QR X and QR Y place the image centre relative to the title block's location point, and QR
    /// Size sets the width. All three must be double (length) parameters to take effect.
    /// </summary>
    public const string TbX = "QR X";
    public const string TbY = "QR Y";
    public const string TbSize = "QR Size";

    // Collects placement details while set; null when no diagnostics are wanted.
    public static StringBuilder? Diagnostics;

    // Subcategory (line style) the title block family uses to draw the placeholder box.
    public const string PlaceholderSubcategory = "QR Placeholder";

    // Per-build cache: family id -> (min,max) of its placeholder box in family coordinates.
    // Null when a family's placeholder couldn't be found.
    private static readonly Dictionary<ElementId, (XYZ Min, XYZ Max)?> FamilyBoxes = new();

    /// <summary>
    /// The folder is created on every access, so callers can write or enumerate without checking
    /// that it exists.
    /// </summary>
    private static string ImageDir
    {
        get
        {
            string dir = Path.Combine(Log.DataDir, "images");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The link that should be on this sheet right now, or null when none applies.
    /// Precedence: sheet override > project default.
    /// </summary>
    public static string? GetEffectiveLink(Document doc, ViewSheet sheet)
    {
        // A non-empty sheet value always beats the project default. "none", in any casing,
        // disables the QR on that sheet rather than falling back.
        string? sheetVal = QrParams.Read(sheet);
        if (sheetVal != null)
            return string.Equals(sheetVal, DisableKeyword, StringComparison.OrdinalIgnoreCase) ? null : NormalizeUrl(sheetVal);

        string? projectVal = QrParams.Read(doc.ProjectInformation);
        return projectVal != null ? NormalizeUrl(projectVal) : null;
    }

    /// <summary>
    /// What the settings dialog's preview shows: the project default if set, else the first sheet
    /// that resolves to a link.
    /// </summary>
    public static string? GetEffectiveLinkForPreview(Document doc)
    {
        // The preview shows the project default even when every sheet overrides or disables it.
        string? projectVal = QrParams.Read(doc.ProjectInformation);
        if (projectVal != null)
            return NormalizeUrl(projectVal);

        // Sheets are visited in collector order, and the first one that resolves to a link wins.
        foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
        {
            string? link = GetEffectiveLink(doc, sheet);
            if (link != null)
                return link;
        }

        return null;
    }

    // "www.example.com" has no scheme and opens as a filesystem path when clicked - assume https.
    public static string NormalizeUrl(string link)
    {
        link = link.Trim();
        if (link.Contains("://") || link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return link;
        if (link.Contains(".") && !link.Contains(" "))
            return "https://" + link;
        return link;
    }

    public static FamilyInstance? GetTitleBlock(Document doc, ViewSheet sheet)
    {
        // When several title blocks sit on one sheet, only the first one found is used.
        return new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .OfType<FamilyInstance>()
            .FirstOrDefault();
    }

    /// <summary>
    /// A parameter on the title block INSTANCE with a family TYPE fallback.
    /// </summary>
    /// <param name="tb">The title block.</param>
    /// <param name="name">Parameter name.</param>
    /// <returns>The parameter, or null when the instance and its type both lack it.</returns>
    public static Parameter? TbParam(FamilyInstance? tb, string name)
    {
        // The instance value takes precedence over the type value. A null tb gives null.
        return tb?.LookupParameter(name) ?? tb?.Symbol?.LookupParameter(name);
    }

    /// <summary>
    /// True when at least one title block instance in the project carries the marker parameter or
    /// draws a placeholder box.
    /// </summary>
    public static bool AnyTitleBlockHasMarker(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .OfType<FamilyInstance>()
            .Any(tb => HasMarker(doc, tb));
    }

    /// <summary>
    /// A title block is marked when it has the marker parameter, or when a placeholder box can be
    /// found in it on the view that owns it.
    /// </summary>
    /// <param name="doc">The project document.</param>
    /// <param name="tb">The title block being considered.</param>
    /// <returns>True when the title block is marked.</returns>
    private static bool HasMarker(Document doc, FamilyInstance tb)
    {
        // The marker parameter's mere presence marks the title block, whatever its value or
        // storage type.
        if (TbParam(tb, TbMarker) != null)
            return true;

        // The owner view is the sheet the title block is placed on.
        if (doc.GetElement(tb.OwnerViewId) is View ownerView)
            return FindPlaceholder(doc, tb, ownerView).HasValue;
        return false;
    }

    private static string Mm(double feet) => (feet / MmToFt).ToString("0.0");

    /// <summary>
    /// The placeholder box of a title block in sheet coordinates, or null when it has none.
    /// </summary>
    public static (XYZ Min, XYZ Max)? FindPlaceholder(Document doc, FamilyInstance? tb, View sheet)
    {
        if (tb == null)
            return null;

        GeometryElement? geometry = null;
        // Tried in order until one yields geometry: view-specific, then including hidden objects,
        // then with no view. A throwing attempt is logged and the next one is tried.
        Func<Options>[] attempts =
        {
            () => new Options { View = sheet },
            () => new Options { View = sheet, IncludeNonVisibleObjects = true },
            () => new Options(),
        };
        foreach (Func<Options> makeOptions in attempts)
        {
            try
            {
                geometry = tb.get_Geometry(makeOptions());
            }
            catch (Exception ex)
            {
                Diagnostics?.AppendLine($"  get_Geometry failed: {ex.GetType().Name}: {ex.Message}");
            }
            if (geometry != null)
                break;
        }

        if (geometry == null)
        {
            Diagnostics?.AppendLine("  title block geometry: NONE, using family scan");
            return FromFamilyCache(tb);
        }

        // Bounds start at the extremes, so the first added point sets all four.
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        bool found = false;
        // Every style name met during the walk is collected, only for the diagnostics line.
        var seen = new SortedSet<string>();

        bool IsPlaceholderStyle(ElementId? styleId)
        {
            if (styleId == null || styleId == ElementId.InvalidElementId)
                return false;
            if (doc.GetElement(styleId) is not GraphicsStyle style)
                return false;
            string categoryName = style.GraphicsStyleCategory?.Name ?? "?";
            seen.Add($"{style.GraphicsStyleType}:{categoryName}");
            // Matched by subcategory name, ignoring case, so the family must use exactly "QR
            // Placeholder".
            return string.Equals(categoryName, PlaceholderSubcategory, StringComparison.OrdinalIgnoreCase);
        }

        void Add(XYZ p)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
            found = true;
        }

        void Walk(GeometryElement element)
        {
            foreach (GeometryObject obj in element)
            {
                switch (obj)
                {
                    case GeometryInstance instance:
                        // Nested instance geometry comes back already transformed, so all points
                        // stay in sheet coordinates.
                        Walk(instance.GetInstanceGeometry());
                        break;
                    case Curve curve:
                        if (IsPlaceholderStyle(curve.GraphicsStyleId))
                            foreach (XYZ p in curve.Tessellate())
                                Add(p);
                        break;
                    case PolyLine polyLine:
                        if (IsPlaceholderStyle(polyLine.GraphicsStyleId))
                            foreach (XYZ p in polyLine.GetCoordinates())
                                Add(p);
                        break;
                    case Solid solid:
                        foreach (Face face in solid.Faces)
                        {
                            // A solid's face counts when either the solid or that face carries the
                            // placeholder style.
                            if (IsPlaceholderStyle(solid.GraphicsStyleId) || IsPlaceholderStyle(face.GraphicsStyleId))
                                foreach (XYZ p in face.Triangulate().Vertices)
                                    Add(p);
                        }
                        break;
                    case Face face:
                        if (IsPlaceholderStyle(face.GraphicsStyleId))
                            foreach (XYZ p in face.Triangulate().Vertices)
                                Add(p);
                        break;
                    case Mesh mesh:
                        if (IsPlaceholderStyle(mesh.GraphicsStyleId))
                            foreach (XYZ p in mesh.Vertices)
                                Add(p);
                        break;
                }
            }
        }

        Walk(geometry);

        if (Diagnostics != null)
        {
            Diagnostics.AppendLine($"  title block '{tb.Symbol?.FamilyName}' styles seen: {string.Join(", ", seen)}");
            Diagnostics.AppendLine(found
                ? $"  placeholder box mm: ({Mm(minX)}, {Mm(minY)}) -> ({Mm(maxX)}, {Mm(maxY)})"
                : "  placeholder: NOT FOUND");
        }

        // A box thinner than 0.0001 ft on either axis, such as a single line, counts as not found
        // and falls back to the family scan.
        if (!found || maxX - minX < 0.0001 || maxY - minY < 0.0001)
            return FromFamilyCache(tb);

        return (new XYZ(minX, minY, 0), new XYZ(maxX, maxY, 0));
    }

    public static void ClearFamilyCache()
    {
        FamilyBoxes.Clear();
    }

    /// <summary>
    /// Opens each editable title block family not yet cached and records its placeholder box.
    /// Only runs outside a transaction on a writable document.
    /// </summary>
    public static void PrimeFamilyCache(Document doc)
    {
        // EditFamily cannot run while a transaction is open, and read-only documents are skipped.
        // In both cases the cache keeps whatever it already held.
        if (doc.IsModifiable || doc.IsReadOnly)
            return;

        // Yields one entry per family even when many instances share it. Cached families,
        // including failed ones stored as null, are not reopened until ClearFamilyCache runs.
        List<Family> families = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .OfType<FamilyInstance>()
            .Select(tb => tb.Symbol?.Family)
            .Where(f => f != null && f.IsEditable)
            .GroupBy(f => f!.Id)
            .Select(g => g.First()!)
            .Where(f => !FamilyBoxes.ContainsKey(f.Id))
            .ToList();

        foreach (Family family in families)
        {
            Document? familyDoc = null;
            try
            {
                // The family document is only read here and is closed without saving in finally.
                familyDoc = doc.EditFamily(family);
                FamilyBoxes[family.Id] = ScanFamily(familyDoc);
                (XYZ Min, XYZ Max)? box = FamilyBoxes[family.Id];
                string described = box.HasValue
                    ? $"({Mm(box.Value.Min.X)}, {Mm(box.Value.Min.Y)}) -> ({Mm(box.Value.Max.X)}, {Mm(box.Value.Max.Y)}) mm"
                    : "not found";
                Log.Write("Family '" + family.Name + "': placeholder " + described);
            }
            catch (Exception ex)
            {
                // A failed scan is cached as null so it is not retried on every sync.
                FamilyBoxes[family.Id] = null;
                Log.Write("Family '" + family.Name + "' scan failed: " + ex.Message);
            }
            finally
            {
                familyDoc?.Close(false);
            }
        }
    }

    private static (XYZ Min, XYZ Max)? ScanFamily(Document familyDoc)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        bool found = false;

        void Add(XYZ p)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
            found = true;
        }

        bool IsPlaceholderCategory(ElementId? categoryId)
        {
            if (categoryId != null && categoryId != ElementId.InvalidElementId)
                return string.Equals(Category.GetCategory(familyDoc, categoryId)?.Name, PlaceholderSubcategory, StringComparison.OrdinalIgnoreCase);
            return false;
        }

        // These boxes are in family coordinates; FromFamilyCache maps them onto the sheet.
        foreach (Element element in new FilteredElementCollector(familyDoc).WhereElementIsNotElementType())
        {
            if (element is CurveElement curveElement)
            {
                // Lines are matched by their line style, and filled regions by their subcategory
                // parameter.
                if (curveElement.LineStyle is GraphicsStyle style
                    && string.Equals(style.GraphicsStyleCategory?.Name, PlaceholderSubcategory, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (XYZ p in curveElement.GeometryCurve.Tessellate())
                        Add(p);
                }
            }
            else if (element is FilledRegion region)
            {
                if (IsPlaceholderCategory(region.get_Parameter(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY)?.AsElementId()))
                {
                    foreach (CurveLoop loop in region.GetBoundaries())
                        foreach (Curve edge in loop)
                            foreach (XYZ p in edge.Tessellate())
                                Add(p);
                }
            }
        }

        // Uses the same degenerate-box rule as FindPlaceholder.
        if (!found || maxX - minX < 0.0001 || maxY - minY < 0.0001)
            return null;

        return (new XYZ(minX, minY, 0), new XYZ(maxX, maxY, 0));
    }

    private static (XYZ Min, XYZ Max)? FromFamilyCache(FamilyInstance? tb)
    {
        Family? family = tb?.Symbol?.Family;
        if (family == null || !FamilyBoxes.TryGetValue(family.Id, out (XYZ Min, XYZ Max)? cached) || !cached.HasValue)
            return null;

        // Only the two stored corners are transformed. The result is re-sorted because a rotated
        // or mirrored instance can swap which corner is smaller.
        Transform transform = tb!.GetTransform();
        XYZ a = transform.OfPoint(cached.Value.Min);
        XYZ b = transform.OfPoint(cached.Value.Max);
        (XYZ Min, XYZ Max) box = (
            new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), 0),
            new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), 0));
        Diagnostics?.AppendLine($"  placeholder (family scan) mm: ({Mm(box.Min.X)}, {Mm(box.Min.Y)}) -> ({Mm(box.Max.X)}, {Mm(box.Max.Y)})");
        return box;
    }

    /// <summary>
    /// Creates, refreshes, moves or removes the QR image on one sheet so it matches the sheet's
    /// effective link. Runs inside the caller's transaction.
    /// </summary>
    public static SyncOutcome SyncSheet(Document doc, ViewSheet sheet, SyncContext ctx, bool force)
    {
        // Placeholder sheets and templates never get a QR.
        if (sheet == null || !sheet.IsValidObject || sheet.IsPlaceholder || sheet.IsTemplate)
            return SyncOutcome.Skipped;

        FamilyInstance? tb = GetTitleBlock(doc, sheet);
        string? link = GetEffectiveLink(doc, sheet);
        Parameter? marker = TbParam(tb, TbMarker);
        // Once any title block in the project is marked, a sheet whose title block is unmarked, or
        // that has none, gets no QR.
        if (ctx.Gated && (tb == null || !HasMarker(doc, tb)))
            link = null;
        // A Yes/No marker set to No turns the QR off regardless of the link.
        if (marker != null && marker.StorageType == StorageType.Integer && marker.AsInteger() == 0)
            link = null;

        QrState? state = QrStorage.Read(sheet);
        ImageInstance? image = FindInstance(doc, sheet, state);
        // Without a link, the image, its type if no other instance uses it, and the stored state
        // are all removed.
        if (link == null)
        {
            if (state == null && image == null)
                return SyncOutcome.Unchanged;
            if (image != null)
                DeleteInstanceAndType(doc, image);
            QrStorage.Clear(sheet);
            return SyncOutcome.Removed;
        }

        // The signature combines the link and the style, so a change to either re-renders the
        // image.
        string signature = link + "|" + ctx.Style.Signature;
        SyncOutcome outcome = SyncOutcome.Unchanged;
        // state is non-null whenever image is, because FindInstance returns null when there is no
        // state.
        if (force || image == null || state!.Link != signature)
        {
            // ImageTypeSource.Link keeps a reference to the PNG file path written just before.
            var options = new ImageTypeOptions(WritePng(sheet, link, ctx.Style), false, ImageTypeSource.Link);
            if (image != null)
            {
                // The width is captured before the reload and written back, so the size on the
                // sheet does not follow the new bitmap.
                double width = image.Width;
                ((ImageType)doc.GetElement(image.GetTypeId())).ReloadFrom(options);
                image.Width = width;
                outcome = SyncOutcome.Updated;
            }
            else
            {
                ImageType imageType = ImageType.Create(doc, options);
                TryRename(imageType, "QR - " + sheet.SheetNumber);
                // A new image copies position and width from a QR on another sheet, so sheets line
                // up. Without one, it goes 20 mm in from the lower-left corner at the style's
                // size.
                ImageInstance? existing = FindAnyTrackedInstance(doc, sheet.Id);
                XYZ location = existing?.GetLocation(BoxPlacement.BottomLeft) ?? DefaultLocation(doc, sheet, tb);
                double width = existing != null ? existing.Width : ctx.Style.SizeMm * MmToFt;
                image = ImageInstance.Create(doc, sheet, imageType.Id, new ImagePlacementOptions(location, BoxPlacement.BottomLeft));
                image.Width = width;
                outcome = SyncOutcome.Created;
            }
            // State is written only after a render, so an unchanged sheet keeps its stored
            // signature and id.
            QrStorage.Write(sheet, signature, image.Id);
        }

        if (Diagnostics != null)
        {
            BoundingBoxXYZ? tbBox = tb?.get_BoundingBox(sheet);
            Diagnostics.AppendLine("Sheet " + sheet.SheetNumber + ": title block " + (tb == null ? "NONE" : tb.Id.ToString())
                + (tbBox != null ? $", tb box mm ({Mm(tbBox.Min.X)}, {Mm(tbBox.Min.Y)}) -> ({Mm(tbBox.Max.X)}, {Mm(tbBox.Max.Y)})" : ""));
        }

        // The non-short-circuit | makes both calls run on every sync. Title block placement
        // therefore overrides the copied or default position.
        bool changed = ApplyTitleBlockPlacement(doc, sheet, tb, image) | AssignImageParam(tb, image.GetTypeId());
        if (Diagnostics != null)
        {
            XYZ at = image.GetLocation(BoxPlacement.BottomLeft);
            Diagnostics.AppendLine($"  QR now at mm ({Mm(at.X)}, {Mm(at.Y)}), width {Mm(image.Width)}");
        }

        // A move or image-parameter change alone still reports Updated.
        if (changed && outcome == SyncOutcome.Unchanged)
            outcome = SyncOutcome.Updated;
        return outcome;
    }

    /// <summary>
    /// Fits the image into the title block's placeholder box, or else applies the title block's
    /// QR X / QR Y / QR Size parameters. Returns true when the image moved or resized.
    /// </summary>
    private static bool ApplyTitleBlockPlacement(Document doc, ViewSheet sheet, FamilyInstance? tb, ImageInstance image)
    {
        (XYZ Min, XYZ Max)? placeholder = FindPlaceholder(doc, tb, sheet);
        if (placeholder.HasValue)
        {
            XYZ min = placeholder.Value.Min;
            XYZ max = placeholder.Value.Max;
            // Example: a 40 x 30 mm box gives a 30 mm square whose lower-left corner sits 5 mm in
            // from the box's left edge.
            double side = Math.Min(max.X - min.X, max.Y - min.Y);
            XYZ corner = new XYZ((min.X + max.X - side) / 2, (min.Y + max.Y - side) / 2, 0);
            bool moved = false;
            // Width is set before location, so the bottom-left placement below uses the final
            // size.
            if (Math.Abs(image.Width - side) > 1e-6)
            {
                image.Width = side;
                moved = true;
            }
            XYZ current = image.GetLocation(BoxPlacement.BottomLeft);
            if (!new XYZ(current.X, current.Y, 0).IsAlmostEqualTo(corner))
            {
                image.SetLocation(corner, BoxPlacement.BottomLeft);
                moved = true;
            }
            return moved;
        }

        if (tb?.Location is not LocationPoint origin)
            return false;

        bool changed = false;
        Parameter? size = TbParam(tb, TbSize);
        // A size of zero or less is ignored.
        if (size != null && size.StorageType == StorageType.Double && size.AsDouble() > 1e-6
            && Math.Abs(image.Width - size.AsDouble()) > 1e-6)
        {
            image.Width = size.AsDouble();
            changed = true;
        }

        Parameter? x = TbParam(tb, TbX);
        Parameter? y = TbParam(tb, TbY);
        // X and Y apply only together and place the image centre, whereas the placeholder path
        // sets the bottom-left corner.
        if (x != null && x.StorageType == StorageType.Double && y != null && y.StorageType == StorageType.Double)
        {
            XYZ target = new XYZ(origin.Point.X + x.AsDouble(), origin.Point.Y + y.AsDouble(), 0);
            XYZ current = image.GetLocation(BoxPlacement.Center);
            if (!new XYZ(current.X, current.Y, 0).IsAlmostEqualTo(target))
            {
                image.SetLocation(target, BoxPlacement.Center);
                changed = true;
            }
        }
        return changed;
    }

    // Points the title block's image-type marker parameter at the sheet's QR image type.
    private static bool AssignImageParam(FamilyInstance? tb, ElementId imageTypeId)
    {
        // Only the instance parameter is considered, and it must hold an ElementId. A Yes/No
        // marker is left alone.
        Parameter? param = tb?.LookupParameter(TbMarker);
        if (param == null || param.IsReadOnly || param.StorageType != StorageType.ElementId)
            return false;
        if (param.AsElementId() == imageTypeId)
            return false;
        try
        {
            // A failed or throwing Set counts as no change.
            return param.Set(imageTypeId);
        }
        catch
        {
            return false;
        }
    }

    public static ImageInstance? FindInstance(Document doc, ViewSheet sheet, QrState? state)
    {
        if (state?.InstanceId == null || state.InstanceId == ElementId.InvalidElementId)
            return null;

        // A stored id is ignored unless it still resolves to an image owned by this same sheet.
        if (doc.GetElement(state.InstanceId) is not ImageInstance image || !(image.OwnerViewId == sheet.Id))
            return null;
        return image;
    }

    private static ImageInstance? FindAnyTrackedInstance(Document doc, ElementId excludeSheet)
    {
        foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
        {
            if (sheet.Id == excludeSheet)
                continue;
            ImageInstance? image = FindInstance(doc, sheet, QrStorage.Read(sheet));
            if (image != null)
                return image;
        }
        return null;
    }

    /// <summary>
    /// The title block's bounding box on the sheet, or the sheet outline when there is no title block.
    /// </summary>
    public static (XYZ Min, XYZ Max) SheetExtents(Document doc, ViewSheet sheet, FamilyInstance? tb = null)
    {
        tb ??= GetTitleBlock(doc, sheet);
        BoundingBoxXYZ? box = tb?.get_BoundingBox(sheet);
        if (box != null)
            return (box.Min, box.Max);

        BoundingBoxUV outline = sheet.Outline;
        return (new XYZ(outline.Min.U, outline.Min.V, 0), new XYZ(outline.Max.U, outline.Max.V, 0));
    }

    private static XYZ DefaultLocation(Document doc, ViewSheet sheet, FamilyInstance? tb)
    {
        XYZ min = SheetExtents(doc, sheet, tb).Min;
        return new XYZ(min.X + MarginFt, min.Y + MarginFt, 0);
    }

    /// <summary>
    /// Removes every tracked QR image, its state, unused QR image types and the PNG files written
    /// for those sheets. Returns the number of images deleted.
    /// </summary>
    public static int RemoveAll(Document doc)
    {
        int removed = 0;
        var clearedSheets = new List<string>();
        // Materialised first because sheets' images and state are changed inside the loop.
        foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList())
        {
            QrState? state = QrStorage.Read(sheet);
            if (state == null)
                continue;
            ImageInstance? image = FindInstance(doc, sheet, state);
            if (image != null)
            {
                DeleteInstanceAndType(doc, image);
                removed++;
            }
            QrStorage.Clear(sheet);
            // The UniqueId is kept for the PNG cleanup below; it matches the file-name prefix used
            // in WritePng.
            clearedSheets.Add(sheet.UniqueId);
        }

        var used = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(ImageInstance)).Select(e => e.GetTypeId()));
        // Any type named with the "QR - " prefix given in SyncSheet is deleted when no instance
        // uses it, whichever sheet it came from.
        List<ElementId> orphanTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(ImageType))
            .Where(t => t.Name.StartsWith("QR - ", StringComparison.Ordinal) && !used.Contains(t.Id))
            .Select(t => t.Id)
            .ToList();
        if (orphanTypes.Count > 0)
            doc.Delete(orphanTypes);

        foreach (string uniqueId in clearedSheets)
        {
            // Best effort: a file that cannot be deleted is simply left in place.
            foreach (string file in Directory.GetFiles(ImageDir, uniqueId + "_*.png"))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
        return removed;
    }

    private static void DeleteInstanceAndType(Document doc, ImageInstance instance)
    {
        ElementId typeId = instance.GetTypeId();
        doc.Delete(instance.Id);
        // The type is deleted only when no remaining instance still uses it.
        if (!new FilteredElementCollector(doc).OfClass(typeof(ImageInstance)).Any(e => e.GetTypeId() == typeId)
            && doc.GetElement(typeId) != null)
        {
            doc.Delete(typeId);
        }
    }

    private static string WritePng(ViewSheet sheet, string link, QrStyle style)
    {
        // Renders at 20 pixels per module.
        byte[] png = QrRenderer.Render(link, style, 20);
        // The name is the sheet UniqueId plus a hash of link and style, so a new link or style
        // writes a new file. RemoveAll deletes files by this prefix.
        string path = Path.Combine(ImageDir, sheet.UniqueId + "_" + Hash(link + style.Signature) + ".png");
        File.WriteAllBytes(path, png);
        return path;
    }

    public static byte[] RenderPng(string text, int pixelsPerModule)
    {
        // A plain black-and-white PNG with level L error correction, independent of QrStyle.
        QRCodeData data = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.L, false, false, QRCodeGenerator.EciMode.Default, -1);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule, true);
    }

    private static string Hash(string s) => Compat.ShortHash(s, 10);

    private static void TryRename(Element element, string name)
    {
        try
        {
            // If renaming throws, the type keeps its default name, and RemoveAll's "QR - " prefix
            // match will not find it.
            element.Name = name;
        }
        catch
        {
        }
    }
}
