/*
 * Constant display strings for the product, plus a version string read from the running assembly.
 */
using System.Reflection;

namespace Scan2View;

/// <summary>Single place for the product's display strings.</summary>
public static class Brand
{
    public const string Name = "Scan2View";
    public const string Tagline = "QR codes for Revit sheets";
    public const string Company = "Garvirel";
    public const string Url = "https://vendor.example";
    public const string Email = "hello@vendor.example";
    public const string DocsUrl = "https://scan2view.vendor.example/docs";

    /// <summary>Assembly version, e.g. "1.0.0".</summary>
    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "1.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
