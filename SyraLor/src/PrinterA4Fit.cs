/*
 * Fits rendered page images to A4 paper. Prepare walks a page list and, through FitContent, finds
 * each image's inked area with InkBox, then redraws that area on new 200-dpi A4 bitmaps with 10 mm
 * margins. Content slightly taller than one page is squeezed onto it, while longer content is cut
 * at blank rows into several pages. Images with no ink, or already full A4 pages with correct
 * margins, are left as they are. At print time Draw scales an image to fit the sheet and centres
 * it via Place, correcting for the printer's hard margins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace SyraLor
{
    /// <summary>
    /// قياس صفحات A4 لأي طابعة: الصورة تُوسَّط على الصفحة كاملة مع تعويض هامش الطابعة الفعلي،
    /// ومحتوى كل صفحة يُعاد تخطيطه على A4 بهامش 10 مم، ويُقسَّم الطويل منه على عدة صفحات.
    /// </summary>
    internal static class PrinterA4Fit
    {
        /// <summary>هامش المحتوى (مم) في مخرج A4.</summary>
        public const float MarginMm = 10f;

        /// <summary>
        /// Height-to-width ratio of A4, about 1.4143.
        /// </summary>
        private const float A4Ratio = (float)(297.0 / 210.0);
        /// <summary>
        /// Resolution of bitmaps produced by RenderPage; at 200 dpi an A4 page is 1654 by 2339
        /// pixels.
        /// </summary>
        private const int OutDpi = 200;
        /// <summary>
        /// Content may overflow one page's height by up to this fraction and still be squeezed
        /// vertically onto it instead of being split.
        /// </summary>
        private const float Squeeze = 0.06f;
        /// <summary>
        /// Full pages are always squeezed onto one page; overflow beyond this fraction makes their
        /// squeeze uniform in both axes.
        /// </summary>
        private const float SqueezeFull = 0.08f;

        /// <summary>
        /// Scales the image by the smaller of the two page-to-image ratios and centres it, then
        /// subtracts the hard margins because drawing coordinates start at the printable origin,
        /// not the sheet corner. Invalid sizes return the whole page shifted by the margins.
        /// </summary>
        public static RectangleF Place(float pw, float ph, float hx, float hy, int iw, int ih)
        {
            if (iw <= 0 || ih <= 0 || pw <= 0 || ph <= 0)
                return new RectangleF(-hx, -hy, pw, ph);
            // E.g. page 800x1100 and image 400x1100: k = min(2, 1) = 1, giving a 400x1100 box at x
            // = 200 - hx, y = -hy.
            float k = Math.Min(pw / iw, ph / ih);
            float dw = iw * k, dh = ih * k;
            return new RectangleF((pw - dw) / 2f - hx, (ph - dh) / 2f - hy, dw, dh);
        }

        /// <summary>هل هذا العمل يغطي صفحة A4 كاملة (نسبة 297/210)، بتسامح 1.5% تقريباً على النسبة؟</summary>
        public static bool IsFullPage(int iw, int ih)
        {
            if (iw <= 0 || ih <= 0) return false;
            float ratio = (float)ih / iw;
            // 0.021214286 is 1.5% of A4Ratio; an image of 1654x2339 gives 1.4141, well inside.
            return Math.Abs(ratio - A4Ratio) <= 0.021214286f;
        }

        public static void Draw(PrintPageEventArgs e, Image img)
        {
            Rectangle pb = e.PageBounds;
            float pw = pb.Width, ph = pb.Height;
            float hx = 0, hy = 0;
            // If reading page settings throws, whatever margins were read before the failure are
            // used, zero otherwise.
            try
            {
                hx = e.PageSettings.HardMarginX;
                hy = e.PageSettings.HardMarginY;
                RectangleF pa = e.PageSettings.PrintableArea;
                // In portrait, a PrintableArea offset lying within one unit above the hard margin
                // replaces it, keeping the finer value; landscape keeps the hard margins as read.
                if (!e.PageSettings.Landscape)
                {
                    if (pa.X >= hx && pa.X < hx + 1f) hx = pa.X;
                    if (pa.Y >= hy && pa.Y < hy + 1f) hy = pa.Y;
                }
            }
            catch { }
            RectangleF dst = Place(pw, ph, hx, hy, img.Width, img.Height);
            e.Graphics.DrawImage(img, dst,
                new RectangleF(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
        }

        /// <summary>يعيد تخطيط كل صفحة على A4 بهامش ثابت، ويقسّم الطويلة منها إلى عدة صفحات.</summary>
        public static void Prepare(List<Image> pages)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                Image src = pages[i];
                if (src == null) continue;
                List<Image> parts = null;
                // A page with no ink, one already laid out correctly, or one whose layout throws
                // yields null or no parts and keeps its original image.
                try { parts = FitContent(src); } catch { parts = null; }
                if (parts == null || parts.Count == 0) continue;
                pages[i] = parts[0];
                for (int p = 1; p < parts.Count; p++)
                    pages.Insert(i + p, parts[p]);
                // Skips past the inserted parts: a page at i = 0 split into 3 parts fills indices
                // 0 to 2, i becomes 2, and the loop resumes at 3.
                i += parts.Count - 1;
                // The source is disposed only when it has been replaced by new parts.
                try { src.Dispose(); } catch { }
            }
        }

        /// <summary>هل هوامش المحتوى قرب 10 مم يساراً ويميناً وأعلى، والأسفل لا يقل عن 9 مم؟</summary>
        public static bool MarginsOk(int iw, int ih, Rectangle box)
        {
            // Converts pixel margins to millimetres assuming the image spans 210 by 297 mm; e.g.
            // width 2100 gives 0.1 mm per pixel, so a left edge at column 100 is 10 mm.
            float xScale = 210f / iw, yScale = 297f / ih;
            float l = box.Left * xScale, r = (iw - box.Right) * xScale;
            float t = box.Top * yScale, b = (ih - box.Bottom) * yScale;
            return l >= 9f && l <= 11.5f && r >= 9f && r <= 11.5f
                && Math.Abs(l - r) <= 1f
                && t >= 9f && t <= 11.5f && b >= 9f;
        }

        /// <summary>صندوق الحبر في الصورة، مع علامة لكل صف فيه حبر.</summary>
        private static bool InkBox(Image src, out Rectangle box, out bool[] rowInk)
        {
            int w = src.Width, h = src.Height;
            rowInk = new bool[h];
            box = Rectangle.Empty;
            int minX = w, maxX = -1, minY = h, maxY = -1;
            // Drawing onto a white 32-bit canvas makes transparent pixels count as white rather
            // than as ink.
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White); // صور الشفافية: الخلفية بيضاء صريحة
                    g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, w, h, GraphicsUnit.Pixel);
                }
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int stride = Math.Abs(bd.Stride);
                    byte[] px = new byte[stride];
                    for (int y = 0; y < h; y++)
                    {
                        // Row addresses use the signed Stride so bottom-up bitmaps are also walked
                        // correctly, while the copy length uses its absolute value.
                        Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), px, 0, stride);
                        bool any = false;
                        for (int x = 0; x < w; x++)
                        {
                            int o = x * 4;
                            // Bytes are in blue, green, red order; the weights 29, 150 and 77 sum
                            // to 256, so the shift yields luminance from 0 to 255, and below 160
                            // counts as ink.
                            int lum = (px[o] * 29 + px[o + 1] * 150 + px[o + 2] * 77) >> 8;
                            if (lum < 160)
                            {
                                any = true;
                                if (x < minX) minX = x;
                                if (x > maxX) maxX = x;
                            }
                        }
                        if (any)
                        {
                            rowInk[y] = true;
                            if (y < minY) minY = y;
                            maxY = y;
                        }
                    }
                }
                finally { bmp.UnlockBits(bd); }
            }
            // No pixel darker than the threshold means no ink, and the caller leaves the page
            // unchanged.
            if (maxX < minX || maxY < minY) return false;
            box = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
            return true;
        }

        /// <summary>يعيد تخطيط محتوى الصورة على صفحات A4 بهامش 10 مم.</summary>
        private static List<Image> FitContent(Image src)
        {
            Rectangle box;
            bool[] rowInk;
            if (!InkBox(src, out box, out rowInk)) return null;
            // صفحة كاملة بهوامش سليمة لا تحتاج إعادة تخطيط
            bool fullPage = IsFullPage(src.Width, src.Height);
            if (fullPage && MarginsOk(src.Width, src.Height, box)) return null;

            // At 200 dpi: pageW = 1654, pageH = 2339 and margin about 78.74 px, leaving a content
            // area of about 1496.5 by 2181.5 px.
            int pageW = (int)Math.Round(210.0 / 25.4 * OutDpi);
            int pageH = (int)Math.Round(297.0 / 25.4 * OutDpi);
            float margin = 10f / 25.4f * OutDpi; // 10 مم

            float contentW = pageW - 2 * margin;
            float contentH = pageH - 2 * margin;
            float scaleX = contentW / box.Width;
            // المقياس العمودي يساوي الأفقي ما لم يُضغط الطول ليتسع في صفحة واحدة
            float scale = scaleX;
            float fitH = box.Height * scaleX;
            float squeeze = fullPage ? SqueezeFull : Squeeze;
            // E.g. a 1000x1500 box: scaleX about 1.4965 and fitH about 2245, under 6% over, so
            // scale becomes 2181.5/1500 and only the height shrinks. A non-full page beyond the
            // allowance keeps scale = scaleX and is split.
            if (fitH > contentH)
            {
                if (fullPage || fitH <= contentH * (1f + squeeze))
                {
                    scale = contentH / box.Height; // ضغط الطول إلى صفحة واحدة
                    if (fitH > contentH * (1f + squeeze))
                        scaleX = scale; // الضغط كبير: نسبة ثابتة في الاتجاهين
                }
            }
            float left = (pageW - box.Width * scaleX) / 2f;
            // Number of source rows that fit on one output page at the vertical scale; the 0.01
            // absorbs float error before flooring.
            int partMaxH = Math.Max(1, (int)Math.Floor(contentH / scale + 0.01f));

            List<Image> parts = new List<Image>();
            int y = box.Top;
            int bottom = box.Bottom;
            while (y < bottom)
            {
                while (y < bottom && !rowInk[y]) y++;
                if (y >= bottom) break;
                int take = Math.Min(partMaxH, bottom - y);
                int end = y + take;
                if (end < bottom)
                {
                    // القطع عند صف فارغ في آخر خُمس الجزء إن وُجد
                    int min = y + (int)(take * 0.8);
                    int t = end;
                    while (t > min && rowInk[t - 1]) t--;
                    if (t > min) end = t;
                }
                int last = end;
                while (last > y + 1 && !rowInk[last - 1]) last--;
                parts.Add(RenderPage(src, new Rectangle(box.Left, y, box.Width, last - y),
                    pageW, pageH, left, margin, scaleX, scale));
                y = end;
            }
            return parts;
        }

        /// <summary>يرسم جزءاً من الصورة بمقياسين أفقي وعمودي في صفحة جديدة.</summary>
        private static Image RenderPage(Image src, Rectangle part,
            int pageW, int pageH, float left, float top, float sx, float sy)
        {
            // Returns a new white A4 bitmap at OutDpi that the caller owns, with the part
            // stretched by sx and sy into place at (left, top).
            Bitmap bmp = new Bitmap(pageW, pageH, PixelFormat.Format24bppRgb);
            bmp.SetResolution(OutDpi, OutDpi);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                RectangleF dst = new RectangleF(left, top, part.Width * sx, part.Height * sy);
                g.DrawImage(src, dst,
                    new RectangleF(part.X, part.Y, part.Width, part.Height), GraphicsUnit.Pixel);
            }
            return bmp;
        }
    }
}
