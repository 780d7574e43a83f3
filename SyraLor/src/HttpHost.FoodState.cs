using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace SyraLor
{
    public sealed partial class HttpHost
    {
        /// <summary>Guards the restaurant state: tabs, layout, config and the op journal.</summary>
        private readonly object _foodLock = new object();

        /// <summary>One waiter's line of the day report (/api/food/day).</summary>
        sealed class FoodDayRow
        {
            public string Name = "";
            /// <summary>Tab ids with a pay that day, each counted once.</summary>
            public HashSet<string> Tabs = new HashSet<string>(StringComparer.Ordinal);
            public int Pays;
            public double Pax, Sales, TipCash, TipCard;
            public double VoidQty, VoidAmt, GiftAmt;
        }

        /// <summary>
        /// The 576-dot paper the host draws comandas, slips and bills on (80 mm at 203 dpi):
        /// black on white, text sizes in pixels, x in dots from the left edge. The sheet grows
        /// as the drawing goes down; Done cuts it to the height used.
        /// </summary>
        sealed class Fd11Paper : IDisposable
        {
            const int Width = 576, MaxHeight = 20000;
            Bitmap _bmp;
            Graphics _g;

            public Fd11Paper()
            {
                _bmp = NewSheet(1600);
                _g = Open(_bmp);
            }

            static Bitmap NewSheet(int h)
            {
                Bitmap b = new Bitmap(Width, h);
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.White);
                return b;
            }

            static Graphics Open(Bitmap b)
            {
                Graphics g = Graphics.FromImage(b);
                g.SmoothingMode = SmoothingMode.None;
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                return g;
            }

            // The sheet doubles until the bottom fits, keeping what is already drawn.
            void Room(float bottom)
            {
                int need = (int)Math.Ceiling(bottom) + 8;
                if (need <= _bmp.Height || _bmp.Height >= MaxHeight) return;
                int h = _bmp.Height;
                while (h < need && h < MaxHeight) h = Math.Min(MaxHeight, h * 2);
                Bitmap b = NewSheet(h);
                using (Graphics g = Graphics.FromImage(b)) g.DrawImageUnscaled(_bmp, 0, 0);
                _g.Dispose(); _bmp.Dispose();
                _bmp = b; _g = Open(b);
            }

            static Font FontOf(string t, float px, bool bold, bool italic)
            {
                FontStyle st = (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular);
                // Kitchen tickets keep ideographic names, which Arial has no glyphs for.
                return new Font(FdHasHan(t) ? "Microsoft YaHei" : "Arial", px, st, GraphicsUnit.Pixel);
            }

            /// <summary>Filled black box; text drawn over it with inv = true comes out white.</summary>
            public void Box(float x, float y, float w, float h)
            {
                Room(y + h);
                _g.FillRectangle(Brushes.Black, x, y, w, h);
            }

            public float W(string t, float px, bool bold, bool italic)
            {
                if (string.IsNullOrEmpty(t)) return 0f;
                using (Font f = FontOf(t, px, bold, italic))
                    return _g.MeasureString(t, f, PointF.Empty, StringFormat.GenericTypographic).Width;
            }

            public void T(string t, float px, bool bold, bool italic, float x, float y, char align)
            {
                T(t, px, bold, italic, x, y, align, false);
            }

            /// <summary>align: 'l' x is the left edge, 'c' the centre, 'r' the right edge.</summary>
            public void T(string t, float px, bool bold, bool italic, float x, float y, char align, bool inv)
            {
                if (string.IsNullOrEmpty(t)) return;
                Room(y + px * 1.4f);
                using (Font f = FontOf(t, px, bold, italic))
                {
                    float w = _g.MeasureString(t, f, PointF.Empty, StringFormat.GenericTypographic).Width;
                    float left = align == 'c' ? x - w / 2f : (align == 'r' ? x - w : x);
                    _g.DrawString(t, f, inv ? Brushes.White : Brushes.Black, left, y, StringFormat.GenericTypographic);
                }
            }

            /// <summary>Greedy word wrap to maxW; a word wider than a line is cut by characters.
            /// Always at least one line.</summary>
            public List<string> Wrap(string t, float px, bool bold, bool italic, float maxW)
            {
                List<string> lines = new List<string>();
                string[] words = (t ?? "").Replace('\r', ' ').Replace('\n', ' ').Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string cur = "";
                foreach (string word0 in words)
                {
                    string word = word0;
                    string next = cur.Length == 0 ? word : cur + " " + word;
                    if (W(next, px, bold, italic) <= maxW) { cur = next; continue; }
                    if (cur.Length > 0) { lines.Add(cur); cur = ""; }
                    while (word.Length > 1 && W(word, px, bold, italic) > maxW)
                    {
                        int n = word.Length - 1;
                        while (n > 1 && W(word.Substring(0, n), px, bold, italic) > maxW) n--;
                        lines.Add(word.Substring(0, n));
                        word = word.Substring(n);
                    }
                    cur = word;
                }
                if (cur.Length > 0 || lines.Count == 0) lines.Add(cur);
                return lines;
            }

            /// <summary>The drawing cut to height h, as a new bitmap the caller disposes.</summary>
            public Bitmap Done(float h)
            {
                int height = Math.Max(1, Math.Min(_bmp.Height, (int)Math.Ceiling(h)));
                _g.Flush();
                return _bmp.Clone(new Rectangle(0, 0, Width, height), _bmp.PixelFormat);
            }

            public void Dispose()
            {
                if (_g != null) { _g.Dispose(); _g = null; }
                if (_bmp != null) { _bmp.Dispose(); _bmp = null; }
            }
        }
    }
}
