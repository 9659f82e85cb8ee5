// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. Raster images: an ImageType
// reads the PNG at its path for the picture's size; an ImageInstance placed on a view keeps that
// aspect when its width changes, and its bottom-left corner stays where it was.
using System;
using System.Buffers.Binary;
using System.IO;

namespace Autodesk.Revit.DB
{
    public enum BoxPlacement { TopLeft, TopRight, BottomLeft, BottomRight, Center }

    public enum ImageTypeSource { Link }

    public class ImageTypeOptions
    {
        /// <summary>
        /// The useRelativePath and sourceType arguments are ignored here, while Revit keeps them on
        /// the image type it makes.
        /// </summary>
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType) { Path = path; }

        public string Path { get; }
    }

    public class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint)
        {
            Location = location;
            PlacementPoint = placementPoint;
        }

        public XYZ Location { get; }
        public BoxPlacement PlacementPoint { get; }
    }

    public class ImageType : ElementType
    {
        private ImageType(Document document) : base(document, BuiltInCategory.OST_RasterImages) { }

        public string Path { get; private set; }
        public int WidthInPixels { get; private set; }
        public int HeightInPixels { get; private set; }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            var type = new ImageType(document);
            type.Load(options.Path);
            document.Add(type);
            type.SetName(System.IO.Path.GetFileName(options.Path));
            return type;
        }

        public void ReloadFrom(ImageTypeOptions options)
        {
            var (path, w, h) = (Path, WidthInPixels, HeightInPixels);
            Document.Modify(this, () => (Path, WidthInPixels, HeightInPixels) = (path, w, h));
            Load(options.Path);
        }

        // The picture's size from the PNG header (IHDR: width and height, big-endian, at bytes 16 and 20).
        private void Load(string path)
        {
            // Only PNG headers are read, so a JPEG or BMP throws ArgumentException here, though
            // Revit accepts those raster formats.
            var head = new byte[24];
            using (var f = File.OpenRead(path))
                if (f.Read(head, 0, 24) < 24 || head[1] != 'P' || head[2] != 'N' || head[3] != 'G')
                    throw new ArgumentException("Not a PNG image: " + path);
            Path = path;
            WidthInPixels = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16));
            HeightInPixels = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20));
        }
    }

    public class ImageInstance : Element
    {
        private readonly ElementId _typeId;
        private XYZ _bottomLeft;
        private double _width;

        private ImageInstance(Document document, ElementId typeId) : base(document, BuiltInCategory.OST_RasterImages)
        {
            _typeId = typeId;
        }

        public override ElementId GetTypeId() => _typeId;

        private ImageType Type => (ImageType)Document.GetElement(_typeId);

        /// <summary>Placed on the view at the type's size at 72 dpi.</summary>
        public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions placementOptions)
        {
            var image = new ImageInstance(document, imageTypeId) { OwnerViewId = view.Id };
            image._width = image.Type.WidthInPixels / 72.0 / 12.0;
            image._bottomLeft = XYZ.Zero;
            document.Add(image);
            image.SetLocation(placementOptions.Location, placementOptions.PlacementPoint);
            return image;
        }

        public double Width
        {
            get => _width;
            set { var old = _width; Document.Modify(this, () => _width = old); _width = value; }
        }

        public double Height => _width * Type.HeightInPixels / Type.WidthInPixels;

        public XYZ GetLocation(BoxPlacement placementPoint)
        {
            var (dx, dy) = Offset(placementPoint);
            return new XYZ(_bottomLeft.X + dx, _bottomLeft.Y + dy, 0);
        }

        public void SetLocation(XYZ location, BoxPlacement placementPoint)
        {
            var old = _bottomLeft;
            Document.Modify(this, () => _bottomLeft = old);
            var (dx, dy) = Offset(placementPoint);
            _bottomLeft = new XYZ(location.X - dx, location.Y - dy, 0);
        }

        // The placement point's offset from the bottom-left corner.
        private (double, double) Offset(BoxPlacement p) => p switch
        {
            BoxPlacement.TopLeft => (0, Height),
            BoxPlacement.TopRight => (Width, Height),
            BoxPlacement.BottomRight => (Width, 0),
            BoxPlacement.Center => (Width / 2, Height / 2),
            _ => (0, 0),
        };
    }
}
