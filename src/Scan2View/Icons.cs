using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Scan2View;

/// <summary>
/// Ribbon and window icons, each at the size asked for. The art is not part of the source yet,
/// so each is a blank (transparent) placeholder of that size.
/// </summary>
public static class Icons
{
    public static ImageSource Update(int size) => Blank(size);
    public static ImageSource ExportPdf(int size) => Blank(size);
    public static ImageSource Settings(int size) => Blank(size);
    public static ImageSource SetPosition(int size) => Blank(size);
    public static ImageSource Delete(int size) => Blank(size);
    public static ImageSource Help(int size) => Blank(size);
    public static ImageSource AppMark(int size) => Blank(size);

    private static ImageSource Blank(int size)
    {
        var bmp = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, new byte[size * size * 4], size * 4);
        bmp.Freeze();
        return bmp;
    }
}
