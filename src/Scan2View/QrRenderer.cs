/*
 * Turns a text into a styled QR code PNG. QRCoder builds the module matrix, and Render sorts each
 * module into data, finder eye or logo area. Data modules go into one geometry through AddModule,
 * the three eyes through DrawEye and the logo through DrawLogo, with every shape traced by
 * RoundRect. The DrawingVisual is then rasterised and PNG-encoded. The colour helpers parse
 * "#RRGGBB", build frozen brushes and measure contrast and luminance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Scan2View
{
    /// Render side only. Colours are WPF Color/Brush here; no UI control type is used.
    public static class QrRenderer
    {
        /// Quiet zone in modules. Keep at 4 even with a fancy style.
        const int Quiet = 4;

        /// Returns PNG bytes.
        public static byte[] Render(string text, QrStyle s, int ppm)
        {
            using QRCodeGenerator gen = new QRCodeGenerator();
            using QRCodeData data = gen.CreateQrCode(text,
                // A logo needs more error-correction headroom.
                s.HasLogo ? QRCodeGenerator.ECCLevel.H : QRCodeGenerator.ECCLevel.Q);

            List<BitArray> m = data.ModuleMatrix;
            int n = m.Count;
            // The matrix already includes the quiet border, so a version 1 code (21 modules) gives
            // n = 29 and core = 21.
            int core = n - 8;                       // 8 = two quiet zones of 4

            // ---- geometry (shared by data modules, eyes and logo) -------------
            bool Dark(int row, int col) => row >= 0 && col >= 0 && row < n && col < n && m[row][col];

            // Three 7x7 finder patterns: top-left, top-right, bottom-left.
            bool InEye(int row, int col)
            {
                // Shifts into core coordinates, so matrix cell (4, 4) becomes (0, 0), the first
                // cell of the top-left eye.
                int r = row - Quiet, c = col - Quiet;
                if (r < 0 || c < 0 || r >= core || c >= core) return false;
                // With core 21, the right-hand eyes cover core columns 14..20 and the bottom eyes
                // cover core rows 14..20.
                bool top = r < 7, left = c < 7, right = c >= core - 7, bottom = r >= core - 7;
                return (top && left) || (top && right) || (bottom && left);
            }

            // Logo block: centred, about 22% of the code width, rounded up to an odd
            // number of modules.
            int logoMods = 0, logoStart = 0;
            // Also clears a one-module ring around the block. The area is square, so swapping row
            // and column gives the same answer. It is always false while logoMods is 0.
            bool InLogo(int x, int y) => logoMods > 0 &&
                x >= logoStart - 1 && x < logoStart + logoMods + 1 &&
                y >= logoStart - 1 && y < logoStart + logoMods + 1;

            if (s.HasLogo)
            {
                // For core 21: 21 * 0.22 = 4.62, which rounds to 5 (odd) and is kept. For core 25:
                // 5.5 rounds to 6, which is then bumped to 7.
                logoMods = (int)Math.Round(core * 0.22);
                if (logoMods % 2 == 0) logoMods++;
                // n is odd, because core is odd and n = core + 8, so an odd logoMods makes n -
                // logoMods even and the block centres exactly. With n = 29 and 5 modules,
                // logoStart = 12.
                logoStart = (n - logoMods) / 2;
            }

            // ---- brushes -------------------------------------------------------
            System.Windows.Media.Brush dark = BrushOf(s.Primary, System.Windows.Media.Colors.Black);
            // An unparsable or empty hex falls back to black for the eyes and white for the
            // background.
            System.Windows.Media.Brush eyeDark = BrushOf(s.Eye, System.Windows.Media.Colors.Black);
            System.Windows.Media.Brush back = BrushOf(s.Background, System.Windows.Media.Colors.White);

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // When Transparent is set, no background is painted and the Pbgra32 bitmap keeps
                // its alpha.
                if (!s.Transparent) dc.DrawRectangle(back, null, new Rect(0, 0, n * ppm, n * ppm));

                // Data modules: one geometry, one fill, far faster than per-module shapes.
                StreamGeometry modules = new StreamGeometry();
                using (StreamGeometryContext g = modules.Open())
                    for (int r = 0; r < n; r++)
                        for (int c = 0; c < n; c++)
                        {
                            // Eyes and the logo area are drawn separately. Dark returns false off
                            // the matrix, so modules on the edge see no neighbour there.
                            if (!Dark(r, c) || InEye(r, c) || InLogo(r, c)) continue;
                            // Column maps to x and row maps to y. The four flags are the
                            // neighbours above, right, below and left.
                            AddModule(g, s.Modules, c * ppm, r * ppm, ppm,
                                Dark(r - 1, c), Dark(r, c + 1), Dark(r + 1, c), Dark(r, c - 1));
                        }
                modules.Freeze();
                dc.DrawGeometry(dark, null, modules);

                // Eyes drawn whole (frame + inner ball).
                foreach (var (r, c) in new[] { (Quiet, Quiet), (Quiet, n - Quiet - 7), (n - Quiet - 7, Quiet) })
                    DrawEye(dc, eyeDark, s, c * ppm, r * ppm, ppm);

                // A transparent code still gets a white plate behind the logo.
                if (s.HasLogo) DrawLogo(dc, s, logoStart * ppm, logoMods * ppm, ppm,
                    s.Transparent ? System.Windows.Media.Brushes.White : back);
            }

            // ---- rasterise -----------------------------------------------------
            var bmp = new RenderTargetBitmap(n * ppm, n * ppm, 96, 96, PixelFormats.Pbgra32);
            // The bitmap is n * ppm pixels square at 96 DPI, for example 29 * 20 = 580 px.
            bmp.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        /// p is the module size in pixels. An adjacent neighbour lets the fluid style
        /// draw a straight edge where two modules meet instead of a seam.
        static void AddModule(StreamGeometryContext g, ModuleStyle style,
                              double x, double y, double p, bool up, bool right, bool down, bool left)
        {
            // Each case adds one closed figure to the shared geometry. Corner radii are passed in
            // the order top-left, top-right, bottom-right, bottom-left.
            switch (style)
            {
                case ModuleStyle.Rounded:
                    {
                        // With p = 20 the inset is 1.2, the side 17.6 and the radius 6, which
                        // leaves a gap between neighbouring modules.
                        double o = p * 0.06, s = p - 2 * o, r = p * 0.30;
                        RoundRect(g, x + o, y + o, s, s, r, r, r, r);
                        break;
                    }
                case ModuleStyle.Dots:
                    {
                        // A radius of half the inset side turns the square into a circle.
                        double o = p * 0.08, s = p - 2 * o;
                        RoundRect(g, x + o, y + o, s, s, s / 2, s / 2, s / 2, s / 2);
                        break;
                    }
                case ModuleStyle.Classy:
                    // leaf: two opposite corners rounded
                    RoundRect(g, x, y, p, p, p * 0.45, 0, p * 0.45, 0);
                    break;
                case ModuleStyle.Fluid:
                    {
                        // Corners rounded only where the module has no dark neighbour
                        // on either adjoining side.
                        double r = p / 2;
                        // For example, a module with a dark neighbour only above keeps square top
                        // corners and rounds its bottom corners by p / 2.
                        RoundRect(g, x, y, p, p,
                            up || left ? 0 : r, up || right ? 0 : r,
                            down || right ? 0 : r, down || left ? 0 : r);
                        break;
                    }
                default:
                    RoundRect(g, x, y, p, p, 0, 0, 0, 0);
                    break;
            }
        }

        static void DrawEye(DrawingContext dc, System.Windows.Media.Brush brush, QrStyle s,
                            double x, double y, double p)
        {
            // Frame: outer 7x7 minus inner 5x5 (even-odd fill).
            var frame = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (StreamGeometryContext g = frame.Open())
            {
                // Circle uses radii of half the outer 7p and inner 5p sides, which yields true
                // rings. Leaf rounds only the top-left and bottom-right corners. Any other style
                // gives square corners.
                var (ro, ri, leaf) = s.EyeFrame switch
                {
                    EyeFrameStyle.Rounded => (p * 2.0, p * 1.2, false),
                    EyeFrameStyle.Circle => (p * 3.5, p * 2.5, false),
                    EyeFrameStyle.Leaf => (p * 2.6, p * 1.6, true),
                    _ => (0.0, 0.0, false)
                };
                if (leaf)
                {
                    // Under even-odd fill the inner 5x5 figure becomes a hole, leaving a frame one
                    // module wide.
                    RoundRect(g, x, y, 7 * p, 7 * p, ro, 0, ro, 0);
                    RoundRect(g, x + p, y + p, 5 * p, 5 * p, ri, 0, ri, 0);
                }
                else
                {
                    RoundRect(g, x, y, 7 * p, 7 * p, ro, ro, ro, ro);
                    RoundRect(g, x + p, y + p, 5 * p, 5 * p, ri, ri, ri, ri);
                }
            }
            frame.Freeze();
            dc.DrawGeometry(brush, null, frame);

            // Inner ball: 3x3 centred in the 7x7.
            var ball = new StreamGeometry();
            using (StreamGeometryContext g = ball.Open())
            {
                // The ball starts two modules in and is three modules wide, leaving a one-module
                // gap inside the frame.
                double bx = x + 2 * p, by = y + 2 * p, bs = 3 * p;
                switch (s.EyeBall)
                {
                    case EyeBallStyle.Rounded: RoundRect(g, bx, by, bs, bs, p * 0.8, p * 0.8, p * 0.8, p * 0.8); break;
                    case EyeBallStyle.Circle: RoundRect(g, bx, by, bs, bs, bs / 2, bs / 2, bs / 2, bs / 2); break;
                    case EyeBallStyle.Leaf: RoundRect(g, bx, by, bs, bs, p * 1.3, 0, p * 1.3, 0); break;
                    default: RoundRect(g, bx, by, bs, bs, 0, 0, 0, 0); break;
                }
            }
            ball.Freeze();
            dc.DrawGeometry(brush, null, ball);
        }

        static void DrawLogo(DrawingContext dc, QrStyle s, double start, double box, double p, System.Windows.Media.Brush pad)
        {
            BitmapImage img = ToBitmap(s.Logo);
            // Background-coloured plate so data modules do not run through the logo.
            dc.DrawRoundedRectangle(pad, null,
                new Rect(start - p * 0.5, start - p * 0.5, box + p, box + p), p, p);

            double inner = box - p * 0.4;
            // Fits the image inside the box less 0.4 modules and keeps its aspect ratio. With box
            // 100, p 20 and a 200x100 image: inner 92, scale 0.46, drawn 92x46 and offset
            // (100-46)/2 = 27 down.
            double scale = Math.Min(inner / img.PixelWidth, inner / img.PixelHeight);
            double w = img.PixelWidth * scale, h = img.PixelHeight * scale;
            dc.DrawImage(img, new Rect(start + (box - w) / 2, start + (box - h) / 2, w, h));
        }

        /// Clockwise round rect with independent corner radii. Corner order is
        /// top-left, top-right, bottom-right, bottom-left.
        static void RoundRect(StreamGeometryContext g, double x, double y, double w, double h,
                              double tl, double tr, double br, double bl)
        {
            // Each side stops short of its corner radius, and an arc closes the corner only when
            // the radius is above zero. Radii above half a side would make segments overlap, and
            // the callers stay within that limit.
            g.BeginFigure(new Point(x + tl, y), true, true);
            g.LineTo(new Point(x + w - tr, y), true, false);
            if (tr > 0) g.ArcTo(new Point(x + w, y + tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, false);
            g.LineTo(new Point(x + w, y + h - br), true, false);
            if (br > 0) g.ArcTo(new Point(x + w - br, y + h), new Size(br, br), 0, false, SweepDirection.Clockwise, true, false);
            g.LineTo(new Point(x + bl, y + h), true, false);
            if (bl > 0) g.ArcTo(new Point(x, y + h - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, true, false);
            g.LineTo(new Point(x, y + tl), true, false);
            if (tl > 0) g.ArcTo(new Point(x + tl, y), new Size(tl, tl), 0, false, SweepDirection.Clockwise, true, false);
        }

        // ---- color / bitmap helpers (WPF only) -------------------------------

        public static BitmapImage ToBitmap(byte[] bytes)
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the whole stream during EndInit, so the image does not depend on the
            // stream afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();   // hand-off between visual trees needs a frozen image
            return bmp;
        }

        /// "#RRGGBB" to Color, or null for anything unusable (caller keeps its default).
        public static System.Windows.Media.Color? ParseColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            // All leading '#' characters are stripped, so "#FFF" fails the length check and
            // returns null.
            string h = hex.Trim().TrimStart('#');
            if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, null, out int v)) return null;
            // For example, 0x1A2B3C splits into R 0x1A, G 0x2B and B 0x3C. The byte casts keep
            // only the low eight bits of each shift.
            return System.Windows.Media.Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        /// Validates and uppercases. Returns null if the input cannot be a colour.
        public static string NormalizeHex(string hex)
        {
            System.Windows.Media.Color? c = ParseColor(hex);
            // For example, " #1a2b3c" becomes "#1A2B3C".
            return c is System.Windows.Media.Color col ? $"#{col.R:X2}{col.G:X2}{col.B:X2}" : null;
        }

        static System.Windows.Media.Brush BrushOf(string hex, System.Windows.Media.Color fallback)
        {
            // The brush is frozen so it can be shared and used in rendering without change
            // tracking.
            var b = new System.Windows.Media.SolidColorBrush(ParseColor(hex) ?? fallback);
            b.Freeze();
            return b;
        }

        /// WCAG contrast ratio, 1..21.
        public static double Contrast(System.Windows.Media.Color a, System.Windows.Media.Color b)
        {
            static double L(System.Windows.Media.Color c)
            {
                // Converts an sRGB channel to linear light: small values are divided by 12.92, the
                // rest go through the 2.4 power curve.
                double ch(byte v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
                return 0.2126 * ch(c.R) + 0.7152 * ch(c.G) + 0.0722 * ch(c.B);
            }
            double p = L(a), q = L(b);
            // The 0.05 offsets bound the ratio. Black against white gives 1.05 / 0.05 = 21, and
            // equal colours give 1.
            return (Math.Max(p, q) + 0.05) / (Math.Min(p, q) + 0.05);
        }

        /// 0 = black, 1 = white.
        public static double Luminance(System.Windows.Media.Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
    }
}
