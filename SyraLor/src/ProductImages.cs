/*
 * Stores and reads product photos as JPEG files in the "images" subfolder of a data folder, naming
 * each file from either a product id or a normalised barcode. Reads strip any "?" tail and refuse
 * names that fail SafeFileName, so a request cannot point outside that folder. Saves accept only
 * data that starts like a JPEG and go through Write, which stages a ".tmp" file and swaps it in.
 * ImportFolder ties these together: it saves barcode-named photos from a folder, also stores each
 * under the id of the shop product carrying that barcode, and reports counts as JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyraLor
{
    /// <summary>
    /// The shop's own product photos in &lt;data&gt;\images: "p&lt;id&gt;.jpg" by product id and
    /// "b&lt;barcode&gt;.jpg" by normalised barcode (the cloud cache keeps "y&lt;barcode&gt;.jpg" in
    /// yun-img). A product refers to its photo as "img/&lt;file&gt;"; /media/&lt;file&gt; serves it.
    /// </summary>
    public static class ProductImages
    {
        public static string Dir(string dataDir)
        {
            // With a null dataDir this yields the relative path "images"; ReadFile and Write
            // refuse an empty dataDir before they get here.
            return Path.Combine(dataDir ?? "", "images");
        }

        public static string FileNameForId(string id)
        {
            StringBuilder sb = new StringBuilder();
            string s = id ?? "";
            // Letters and digits only (at most 40), like the removal log's ids.
            for (int i = 0; i < s.Length && sb.Length < 40; i++)
            {
                char c = s[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) sb.Append(c);
            }
            return sb.Length == 0 ? "" : "p" + sb.ToString() + ".jpg";
        }

        public static string FileNameForBarcode(string bc)
        {
            string b = YunImg.NormBarcode(bc);
            // Empty when YunImg.NormBarcode leaves nothing, which makes ReadBarcode return null
            // and SaveBarcodeJpeg return false.
            return b.Length == 0 ? "" : "b" + b + ".jpg";
        }

        /// <summary>
        /// A plain .jpg/.jpeg file name that stays inside the folder: letters, digits, space and
        /// "-_.()", no leading dot, no "..".
        /// </summary>
        public static bool SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 120) return false;
            if (name[0] == '.' || name[0] == ' ' || name.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // No slash, backslash or colon passes this set, so Path.Combine with the images
                // folder cannot leave it; char.IsLetterOrDigit also admits non-ASCII letters.
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.' && c != ' ' && c != '(' && c != ')') return false;
            }
            return name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The bytes of a photo by file name (a "?v=" tail is ignored), or null.</summary>
        public static byte[] ReadFile(string dataDir, string name)
        {
            if (string.IsNullOrEmpty(dataDir) || name == null) return null;
            int q = name.IndexOf('?');
            // "p12.jpg?v=3" is read as "p12.jpg".
            if (q >= 0) name = name.Substring(0, q);
            if (!SafeFileName(name)) return null;
            try
            {
                string f = Path.Combine(Dir(dataDir), name);
                // A missing file and any I/O error both come back as null.
                if (!File.Exists(f)) return null;
                return File.ReadAllBytes(f);
            }
            catch { return null; }
        }

        public static byte[] ReadBarcode(string dataDir, string bc)
        {
            string fn = FileNameForBarcode(bc);
            return fn.Length == 0 ? null : ReadFile(dataDir, fn);
        }

        /// <summary>Stores the photo of product id; the product's reference ("img/p&lt;id&gt;.jpg"), or "" if not stored.</summary>
        public static string SaveJpeg(string dataDir, string id, byte[] jpeg)
        {
            string fn = FileNameForId(id);
            if (fn.Length == 0 || !IsJpeg(jpeg)) return "";
            // The "img/" reference is returned only when the write succeeded.
            return Write(dataDir, fn, jpeg) ? "img/" + fn : "";
        }

        public static bool SaveBarcodeJpeg(string dataDir, string bc, byte[] jpeg)
        {
            string fn = FileNameForBarcode(bc);
            if (fn.Length == 0 || !IsJpeg(jpeg)) return false;
            return Write(dataDir, fn, jpeg);
        }

        /// <summary>
        /// Takes the photos of a folder whose file names are barcodes (.jpg/.jpeg, or .png/.bmp
        /// turned into JPEG): each is stored under its barcode, and under the product's id when
        /// the shop has a product with that barcode.
        /// </summary>
        public static string ImportFolder(string dataDir, string shopFile, string folder)
        {
            folder = (folder ?? "").Trim();
            if (folder.Length == 0 || !Directory.Exists(folder)) return "{\"ok\":false,\"error\":\"folder\"}";
            // The barcode-to-id map is built once, before any file is looked at.
            Dictionary<string, string> idByBc = ShopIdsByBarcode(shopFile);
            int total = 0, saved = 0, matched = 0, skipped = 0;
            string[] files;
            try { files = Directory.GetFiles(folder); }
            catch (Exception ex) { return "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message) + "}"; }
            for (int i = 0; i < files.Length; i++)
            {
                string ext = (Path.GetExtension(files[i]) ?? "").ToLowerInvariant();
                // Files with other extensions are ignored and not counted in total.
                if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp") continue;
                total++;
                string bc = YunImg.NormBarcode(Path.GetFileNameWithoutExtension(files[i]));
                byte[] jpg = null;
                try
                {
                    FileInfo fi = new FileInfo(files[i]);
                    // A file is read only if its name normalises to a barcode and it is between 32
                    // bytes and 20 MiB; otherwise jpg stays null and the file counts as skipped.
                    if (bc.Length > 0 && fi.Length >= 32 && fi.Length <= 20L * 1024 * 1024)
                        jpg = ToJpeg(File.ReadAllBytes(files[i]));
                }
                catch { jpg = null; }
                // Every counted file ends up in exactly one of saved or skipped, so total equals
                // saved plus skipped.
                if (jpg == null || !SaveBarcodeJpeg(dataDir, bc, jpg)) { skipped++; continue; }
                saved++;
                string id;
                // matched counts a barcode found in the shop whatever SaveJpeg returns for the id
                // copy.
                if (idByBc.TryGetValue(bc, out id))
                {
                    matched++;
                    SaveJpeg(dataDir, id, jpg);
                }
            }
            // For example, 5 images with 4 stored and 2 known to the shop give
            // {"ok":true,"total":5,"saved":4,"matched":2,"skipped":1}.
            return "{\"ok\":true,\"total\":" + total.ToString(CultureInfo.InvariantCulture)
                + ",\"saved\":" + saved.ToString(CultureInfo.InvariantCulture)
                + ",\"matched\":" + matched.ToString(CultureInfo.InvariantCulture)
                + ",\"skipped\":" + skipped.ToString(CultureInfo.InvariantCulture) + "}";
        }

        static Dictionary<string, string> ShopIdsByBarcode(string shopFile)
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // A missing or unreadable shop file leaves the map empty, so an import still saves
                // barcode photos with matched at 0.
                if (string.IsNullOrEmpty(shopFile) || !File.Exists(shopFile)) return m;
                byte[] shop = ShopTicketSync.UnwrapShopEnvelope(File.ReadAllBytes(shopFile));
                List<string> rows = ShopTicketSync.ObjectsInArray(shop, "products");
                for (int i = 0; i < rows.Count; i++)
                {
                    string bc = YunImg.NormBarcode(ShopTicketSync.JsonStr(rows[i], "barcode"));
                    // The first product with a given barcode wins; later products with the same
                    // normalised barcode are passed over.
                    if (bc.Length == 0 || m.ContainsKey(bc)) continue;
                    // The id is read first as a bare JSON value such as a number, then as a quoted
                    // string.
                    string id = (ShopTicketSync.JsonBare(rows[i], "id") ?? "").Trim();
                    if (id.Length == 0) id = (ShopTicketSync.JsonStr(rows[i], "id") ?? "").Trim();
                    if (id.Length > 0) m[bc] = id;
                }
            }
            catch { }
            return m;
        }

        static bool IsJpeg(byte[] b)
        {
            // Only the length and the two-byte JPEG start marker are checked, not the rest of the
            // image.
            return b != null && b.Length >= 32 && b[0] == 0xFF && b[1] == 0xD8;
        }

        static byte[] ToJpeg(byte[] raw)
        {
            // JPEG input is returned unchanged rather than re-encoded.
            if (IsJpeg(raw)) return raw;
            try
            {
                using (MemoryStream src = new MemoryStream(raw))
                using (Image img = Image.FromStream(src))
                using (MemoryStream dst = new MemoryStream())
                {
                    // PNG and BMP are decoded and re-encoded as JPEG with System.Drawing; any
                    // decode failure returns null.
                    img.Save(dst, ImageFormat.Jpeg);
                    byte[] j = dst.ToArray();
                    return IsJpeg(j) ? j : null;
                }
            }
            catch { return null; }
        }

        static bool Write(string dataDir, string fn, byte[] data)
        {
            if (string.IsNullOrEmpty(dataDir)) return false;
            try
            {
                string dir = Dir(dataDir);
                Directory.CreateDirectory(dir);
                string f = Path.Combine(dir, fn), tmp = f + ".tmp";
                // The data goes to a ".tmp" file beside the target first, so the target is never
                // left half written.
                File.WriteAllBytes(tmp, data);
                // An existing photo is swapped out with File.Replace, keeping no backup; a new one
                // is simply moved into place.
                if (File.Exists(f)) File.Replace(tmp, f, null);
                else File.Move(tmp, f);
                return true;
            }
            catch { return false; }
        }
    }
}
