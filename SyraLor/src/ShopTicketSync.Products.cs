/*
 * Edits a merchant file held as UTF-8 JSON bytes by splicing byte ranges instead of parsing it
 * into a tree. Products in the "products" array are found by uid, then id, then barcode.
 * UpsertProduct then chooses one of three actions: a minimal diff patch for gap-fill records, a
 * field-by-field merge for partial records, or a whole-object replacement that carries over disk
 * stock, packQty and codes the incoming object lacks. Unmatched named records are put at the front
 * of the array. The "deletedProducts" array is filtered or unioned and capped at 8000 entries.
 * When a bracket match or lookup fails, the methods return the input array unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyraLor
{
    /// <summary>
    /// Mirror exacto de las tiendas de segundo nivel (subtickets en
    /// "<host>_sub.html"). Recibe un despacho "ticket" con el archivo
    /// completo del comerciante (config + folders + products +
    /// adjacentFolders + subFolders) y lo escribe como
    /// "<CommerceId>_sub.pos" exacto. El 1er nivel solo arma el paquete y
    /// lo despacha por IPC; toda la imagen (logos, stickers, paddings,
    /// marquees, fuentes) la payloada el archivo mismo - cero semantica.
    /// </summary>
    public static partial class ShopTicketSync
    {
        // Mirror-first: clave canonica jsPad = claves del disco + orden del shop.
        // Sin anadir material (igual que patch-first = disco + ':set' / 'ins').
        static List<string> MergeKeyOrder(List<string> have, List<string> pageOrder)
        {
            // Keys in pageOrder that are not on disk, null, or repeated are dropped, so the first
            // pass keeps the shop's order for disk keys only. The result holds each distinct disk
            // key once.
            var haveSet = new HashSet<string>(have, StringComparer.Ordinal);
            var outKeys = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (pageOrder != null)
            {
                for (int i = 0; i < pageOrder.Count; i++)
                {
                    string k = pageOrder[i];
                    if (k == null || !haveSet.Contains(k) || seen.Contains(k))
                        continue;
                    outKeys.Add(k);
                    seen.Add(k);
                }
            }
            // Each disk key the page did not list is inserted right after its nearest earlier disk
            // key already placed. Example: have [a,b,c,d] and pageOrder [c,a,x] first gives [c,a];
            // b follows a to give [c,a,b]; d's predecessor c sits at 0, giving [c,d,a,b].
            for (int j = 0; j < have.Count; j++)
            {
                string k = have[j];
                if (seen.Contains(k))
                    continue;
                // With no earlier disk key placed, the key goes to the front.
                int pos = 0;
                for (int p = j - 1; p >= 0; p--)
                {
                    int hit = outKeys.IndexOf(have[p]);
                    if (hit >= 0) { pos = hit + 1; break; }
                }
                outKeys.Insert(pos, k);
                seen.Add(k);
            }
            return outKeys;
        }

        static bool EmptyRawValue(byte[] v)
        {
            if (v == null) return true;
            // Null, whitespace only, an empty JSON string literal, and the literal null all count
            // as empty.
            string t = Encoding.UTF8.GetString(v).Trim();
            return t.Length == 0 || t == "\"\"" || t == "null";
        }

        static bool FindProductSpanByUid(byte[] data, string uid,
            out int start, out int end)
        {
            start = end = -1;
            if (string.IsNullOrEmpty(uid)) return false;
            // The needle is the compact form with no space after the colon, and the uid is
            // inserted as given.
            return FindProductSpan(data, new string[] { "\"uid\":\"" + uid + "\"" },
                out start, out end);
        }

        // Misma llave de negocio que loadAll (uid -> id -> barcode).
        static bool LocateProduct(byte[] file, string obj,
            out int start, out int end)
        {
            start = end = -1;
            if (file == null || string.IsNullOrEmpty(obj)) return false;
            // The id is read first as a bare value and then as a quoted string. An id of "0" is
            // treated as no id in both the lookup and the dupBarcode rule.
            string uid = JsonStr(obj, "uid");
            string id = JsonBare(obj, "id");
            if (id.Length == 0) id = JsonStr(obj, "id");
            string bc = JsonStr(obj, "barcode");
            if (uid.Length > 0 && FindProductSpanByUid(file, uid, out start, out end))
                return true;
            if (id.Length > 0 && id != "0"
                && FindProductSpanById(file, id, out start, out end))
                return true;
            // Lista taxativa tiene precedencia sobre dupBarcode: el mismo codigo
            // en otra posicion/sucursal NO debe actualizar este registro (es otro
            // producto).
            string dup = JsonBare(obj, "dupBarcode");
            // Returning false here makes callers treat the record as new instead of matching
            // another product by barcode.
            if ((dup == "true" || dup == "1") && (uid.Length > 0 || (id.Length > 0 && id != "0")))
                return false;
            if (bc.Length > 0 && FindProductSpanByBarcode(file, bc, out start, out end))
                return true;
            return false;
        }

        public static bool IsGapFill(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return false;
            // Only the bare values true or 1 set the flag.
            string v = JsonBare(obj, "gapFill");
            return v == "true" || v == "1";
        }

        public static string WithoutGapFill(string obj)
        {
            if (!IsGapFill(obj)) return obj;
            var s = obj;
            // Each leading-comma form is tried before its trailing-comma form. A middle member
            // therefore loses its own comma without touching its neighbours' commas, and a first
            // member loses the comma that follows it. Only these compact spellings are removed.
            s = s.Replace(",\"gapFill\":true", "");
            s = s.Replace(",\"gapFill\":1", "");
            s = s.Replace("\"gapFill\":true,", "");
            s = s.Replace("\"gapFill\":1,", "");
            return s;
        }

        static bool ProductNamesEmpty(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return true;
            // A non-blank value in any of the five name keys makes the record nameable. Callers
            // use a true result to refuse appending a product with no name.
            if (JsonStr(obj, "name").Trim().Length > 0) return false;
            if (JsonStr(obj, "nameEs").Trim().Length > 0) return false;
            if (JsonStr(obj, "nameZh").Trim().Length > 0) return false;
            if (JsonStr(obj, "name_es").Trim().Length > 0) return false;
            if (JsonStr(obj, "name_zh").Trim().Length > 0) return false;
            return true;
        }

        static bool ProductLooksLikePatch(string obj)
        {
            if (string.IsNullOrEmpty(obj)) return false;
            string ui = JsonBare(obj, "importUpsert");
            // An explicit importUpsert flag forces a field-by-field merge even when every basic
            // key is present.
            if (ui == "true" || ui == "1") return true;
            // Si falta alguna llave basica, el registro es parcial: se mezcla campo por campo.
            if (obj.IndexOf("\"name\":", StringComparison.OrdinalIgnoreCase) < 0
                && obj.IndexOf("\"name\" :", StringComparison.OrdinalIgnoreCase) < 0)
                return true;
            if (obj.IndexOf("\"price\":", StringComparison.OrdinalIgnoreCase) < 0
                && obj.IndexOf("\"price\" :", StringComparison.OrdinalIgnoreCase) < 0)
                return true;
            if (obj.IndexOf("\"category\":", StringComparison.OrdinalIgnoreCase) < 0
                && obj.IndexOf("\"category\" :", StringComparison.OrdinalIgnoreCase) < 0)
                return true;
            if (obj.IndexOf("\"stock\":", StringComparison.OrdinalIgnoreCase) < 0
                && obj.IndexOf("\"stock\" :", StringComparison.OrdinalIgnoreCase) < 0
                && obj.IndexOf("\"stockShop\":", StringComparison.OrdinalIgnoreCase) < 0
                && obj.IndexOf("\"stockShop\" :", StringComparison.OrdinalIgnoreCase) < 0)
                return true;
            return false;
        }

        static bool SkipPatchKey(string key)
        {
            // Control flags and the identity keys id and uid are never written into the disk
            // object, so a patch cannot change which record it targets. The comparison ignores
            // case, and an empty key is skipped.
            if (string.IsNullOrEmpty(key)) return true;
            if (string.Equals(key, "importUpsert", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(key, "importPatch", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(key, "stockSet", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(key, "hostMirror", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(key, "deleted", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(key, "id", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(key, "uid", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static byte[] MergeProductPatch(byte[] data, int start, int end, string patch)
        {
            // The patch text is walked by hand as a flat object. Whitespace and commas are
            // skipped, and a quoted key is read while honouring backslash escapes. The walk then
            // advances to the colon, takes the raw value text up to where SkipJsonValueStr stops,
            // and hands the pair to PatchFieldValue. Parsing stops at the first token that is not
            // a quote.
            if (data == null || string.IsNullOrEmpty(patch) || start < 0 || end < start)
                return data;
            // objEnd is passed by ref, so each field write can move the end bound that the next
            // write uses.
            int objEnd = end;
            int p = 0;
            if (p < patch.Length && patch[p] == '{') p++;
            int guard = 0;
            // Members past the 400th are not applied.
            while (p < patch.Length && guard++ < 400)
            {
                while (p < patch.Length && (patch[p] == ' ' || patch[p] == '\n'
                    || patch[p] == '\r' || patch[p] == '\t' || patch[p] == ','))
                    p++;
                if (p >= patch.Length || patch[p] == '}') break;
                if (patch[p] != '"') break;
                p++;
                int ks = p;
                while (p < patch.Length)
                {
                    if (patch[p] == '\\' && p + 1 < patch.Length) { p += 2; continue; }
                    if (patch[p] == '"') break;
                    p++;
                }
                if (p < ks) break;
                string key = patch.Substring(ks, p - ks);
                if (p < patch.Length && patch[p] == '"') p++;
                while (p < patch.Length && patch[p] != ':') p++;
                if (p < patch.Length && patch[p] == ':') p++;
                while (p < patch.Length && (patch[p] == ' ' || patch[p] == '\t')) p++;
                int vs = p;
                p = SkipJsonValueStr(patch, p);
                if (p < vs) break;
                string val = patch.Substring(vs, p - vs);
                if (!SkipPatchKey(key))
                    data = PatchFieldValue(data, start, ref objEnd, key, val, true);
            }
            return data;
        }

        static byte[] AppendProduct(byte[] file, string obj)
        {
            // Without a "products" array the file is returned unchanged. The object is spliced in
            // at the position of the current first element, so new products go to the front.
            int open = FindArrayOpen(file, "products");
            if (open < 0) return file;
            int first = SkipWs(file, open + 1);
            var sb = new StringBuilder();
            sb.Append(obj);
            // A separating comma is added only when an object already follows, so an empty array
            // stays valid JSON.
            if (first < file.Length && file[first] == '{') sb.Append(',');
            return Splice(file, first, Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>Hueco en disco: el shop no sabia stock/pack → no truncar la máquina.</summary>
        static bool GapJsonKey(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return false;
            // This is a presence test on the quoted name anywhere in the text, ignoring case. A
            // string value spelled like the key also counts.
            return json.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Inyecta stock/packQty desde el objeto en disco si el obj del shop no lo trajo.</summary>
        internal static string CarryDiskStock(string diskObj, string obj)
        {
            // Stock is carried over only when the incoming object has neither stock key and the
            // disk object has at least one.
            if (string.IsNullOrEmpty(diskObj) || string.IsNullOrEmpty(obj)) return obj;
            if (GapJsonKey(obj, "stockShop") || GapJsonKey(obj, "stock")) return obj;
            if (!GapJsonKey(diskObj, "stockShop") && !GapJsonKey(diskObj, "stock")) return obj;
            int brace = obj.LastIndexOf('}');
            if (brace < 0) return obj;
            var sb = new StringBuilder();
            string[] keys = { "stock", "stockShop", "stockWarehouse" };
            for (int k = 0; k < keys.Length; k++)
            {
                if (!GapJsonKey(diskObj, keys[k])) continue;
                // Each stock value is copied as raw text, and only when it parses as an
                // invariant-culture number.
                string raw = JsonBare(diskObj, keys[k]).Trim();
                if (raw.Length == 0) continue;
                double n;
                if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out n)) continue;
                sb.Append(",\"").Append(keys[k]).Append("\":").Append(raw);
            }
            // The disk timestamp is copied as an escaped string only when the incoming object
            // lacks one.
            if (GapJsonKey(diskObj, "stockUpdatedAt") && !GapJsonKey(obj, "stockUpdatedAt"))
            {
                string su = JsonStr(diskObj, "stockUpdatedAt");
                if (su.Length > 0)
                    sb.Append(",\"stockUpdatedAt\":\"")
                      .Append(su.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            }
            if (sb.Length == 0) return obj;
            // The additions go before the last closing brace. Example: {"name":"A"} with disk
            // "stock":5 becomes {"name":"A","stock":5}.
            string pre = obj.Substring(0, brace).TrimEnd();
            // Every addition starts with a comma, so the first one is dropped when the object had
            // no members.
            if (pre.EndsWith("{")) sb.Remove(0, 1);
            return pre + sb.ToString() + obj.Substring(brace);
        }

        /// <summary>Hueco: el shop no trajo packQty pero la maquina si — no truncar (pedido 2026-10).</summary>
        internal static string CarryDiskPackQty(string diskObj, string obj)
        {
            if (string.IsNullOrEmpty(diskObj) || string.IsNullOrEmpty(obj)) return obj;
            // packQty is injected only when the incoming object lacks it and the disk object has
            // it.
            if (GapJsonKey(obj, "packQty") || !GapJsonKey(diskObj, "packQty")) return obj;
            string raw = JsonBare(diskObj, "packQty").Trim();
            if (raw.Length == 0) return obj;
            double pq;
            // !(pq >= 1) rejects values below 1 and also NaN. Example: disk packQty 0.5 is not
            // carried, while 12 is appended as ,"packQty":12.
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out pq) || !(pq >= 1))
                return obj;
            int brace = obj.LastIndexOf('}');
            if (brace < 0) return obj;
            string pre = obj.Substring(0, brace).TrimEnd();
            string add = (pre.EndsWith("{") ? "" : ",") +
                         "\"packQty\":" + raw;
            return pre + add + obj.Substring(brace);
        }

        static void GapAppendStr(StringBuilder sb, ref bool any, string key, string value)
        {
            // The any flag puts commas between members but never before the first one. Only
            // backslash and quote are escaped.
            if (any) sb.Append(',');
            any = true;
            sb.Append('"').Append(key).Append("\":\"")
              .Append((value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
        }

        static bool GapNumsClose(string want, string have)
        {
            // Texts that are equal ignoring case count as the same, including two blanks.
            string w = (want ?? "").Trim();
            string h = (have ?? "").Trim();
            if (string.Equals(w, h, StringComparison.OrdinalIgnoreCase)) return true;

            // A blank wanted value never matches a non-blank disk value. A blank disk value counts
            // as 0, so want "0" against a missing field is equal while want "5" differs.
            if (w.Length == 0) return false;
            if (h.Length == 0) h = "0";
            double wn, hn;
            // Numbers within 0.0001 count as equal, so "2.50" matches "2.5".
            return double.TryParse(w, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out wn) &&
                   double.TryParse(h, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out hn) &&
                   Math.Abs(wn - hn) < 0.0001;
        }

        static bool GapNumDiff(string slice, string incoming, string key, out string want)
        {
            want = "";
            if (!GapJsonKey(incoming, key)) return false;
            // This is true only when the incoming object has the key with a non-blank, non-null
            // value that differs from the slice. want then holds the raw number text to write.
            want = JsonBare(incoming, key).Trim();
            if (want.Length == 0 || want == "null") return false;
            return !GapNumsClose(want, JsonBare(slice, key));
        }

        /// <summary>PATCH-FIRST: en hueco, el slice del .pos manda. Shop solo
        /// llena vacíos/ceros OBVIOS; datos operativos → 0 patch.</summary>
        static string GapAlignPatch(string slice, string incoming)
        {
            // The result is a patch object holding only the fields where the incoming record
            // differs from the disk slice, or null when nothing differs. Numbers are written as
            // raw text and strings escaped.
            if (string.IsNullOrEmpty(slice) || string.IsNullOrEmpty(incoming)) return null;
            var sb = new StringBuilder();
            sb.Append('{');
            bool any = false;
            string inSupp = JsonStr(incoming, "supplier").Trim();
            // supplier and name are sent only when non-blank and are compared case-sensitively.
            // shortCode is compared ignoring case.
            if (inSupp.Length > 0 &&
                !string.Equals(inSupp, JsonStr(slice, "supplier").Trim(), StringComparison.Ordinal))
                GapAppendStr(sb, ref any, "supplier", inSupp);
            string inSc = JsonStr(incoming, "shortCode").Trim();
            if (inSc.Length > 0 &&
                !string.Equals(inSc, JsonStr(slice, "shortCode").Trim(), StringComparison.OrdinalIgnoreCase))
                GapAppendStr(sb, ref any, "shortCode", inSc);
            // category and subcategory are sent whenever the key is present and the value differs,
            // even when the value is empty, so they can be cleared.
            if (GapJsonKey(incoming, "category"))
            {
                string v = JsonStr(incoming, "category");
                if (!string.Equals(v, JsonStr(slice, "category"), StringComparison.Ordinal))
                    GapAppendStr(sb, ref any, "category", v);
            }
            if (GapJsonKey(incoming, "subcategory"))
            {
                string v = JsonStr(incoming, "subcategory");
                if (!string.Equals(v, JsonStr(slice, "subcategory"), StringComparison.Ordinal))
                    GapAppendStr(sb, ref any, "subcategory", v);
            }
            string inName = JsonStr(incoming, "name").Trim();
            if (inName.Length > 0 &&
                !string.Equals(inName, JsonStr(slice, "name").Trim(), StringComparison.Ordinal))
                GapAppendStr(sb, ref any, "name", inName);
            string w;
            if (GapNumDiff(slice, incoming, "price", out w))
            {
                if (any) sb.Append(',');
                any = true;
                sb.Append("\"price\":").Append(w);
            }
            if (GapNumDiff(slice, incoming, "cost", out w))
            {
                if (any) sb.Append(',');
                any = true;
                sb.Append("\"cost\":").Append(w);
            }
            // stockShop wins over stock as the source. Both disk fields are then written to the
            // same value unless both already match it. Example: want 7 with disk stock 7 and
            // stockShop 5 writes "stock":7,"stockShop":7.
            string stockKey = GapJsonKey(incoming, "stockShop") ? "stockShop"
                : (GapJsonKey(incoming, "stock") ? "stock" : "");
            if (stockKey.Length > 0)
            {
                string want = JsonBare(incoming, stockKey).Trim();
                if (want.Length > 0 && want != "null")
                {
                    bool same = GapNumsClose(want, JsonBare(slice, "stockShop")) &&
                                GapNumsClose(want, JsonBare(slice, "stock"));
                    if (!same)
                    {
                        if (any) sb.Append(',');
                        any = true;
                        sb.Append("\"stock\":").Append(want).Append(",\"stockShop\":").Append(want);
                    }
                }
            }
            if (GapNumDiff(slice, incoming, "minStock", out w))
            {
                if (any) sb.Append(',');
                any = true;
                sb.Append("\"minStock\":").Append(w);
            }
            if (GapNumDiff(slice, incoming, "maxStock", out w))
            {
                if (any) sb.Append(',');
                any = true;
                sb.Append("\"maxStock\":").Append(w);
            }
            if (GapNumDiff(slice, incoming, "packQty", out w))
            {
                if (any) sb.Append(',');
                any = true;
                sb.Append("\"packQty\":").Append(w);
            }
            // Codes are appended through the same builder and any flag, so comma placement
            // continues correctly.
            GapAlignCodes(sb, ref any, slice, incoming);
            // null tells the caller that the disk slice already mirrors the shop.
            if (!any) return null;
            sb.Append('}');
            return sb.ToString();
        }

        static byte[] UpsertProduct(byte[] file, string obj)
        {
            if (file == null || string.IsNullOrEmpty(obj)) return file;
            // A gap-fill record that has a barcode is matched by barcode only. A match gets the
            // minimal diff patch, and no match means the flag is stripped and the record appended
            // if named.
            if (IsGapFill(obj))
            {
                string gBc = JsonStr(obj, "barcode").Trim();
                if (gBc.Length > 0)
                {
                    int gs2, ge2;
                    if (FindProductSpanByBarcode(file, gBc, out gs2, out ge2))
                    {
                        // The slice runs from the opening to the closing brace, both inclusive.
                        string diskSlice2 = Encoding.UTF8.GetString(file, gs2, ge2 - gs2 + 1);
                        string patch = GapAlignPatch(diskSlice2, obj);
                        if (patch == null) return file; // mirror OK — no importar
                        return MergeProductPatch(file, gs2, ge2, patch);
                    }
                    obj = WithoutGapFill(obj);
                    if (ProductNamesEmpty(obj)) return file;
                    return AppendProduct(file, obj);
                }
                // Without a barcode, a gap-fill record never changes an existing product found by
                // uid or id. It can only be appended.
                obj = WithoutGapFill(obj);
                int gs, ge;
                if (LocateProduct(file, obj, out gs, out ge)) return file;
                if (ProductNamesEmpty(obj)) return file;
                return AppendProduct(file, obj);
            }
            int start, end;
            if (LocateProduct(file, obj, out start, out end))
            {
                // A partial record is merged field by field so keys it omits stay as they are on
                // disk.
                if (ProductLooksLikePatch(obj))
                    return MergeProductPatch(file, start, end, obj);
                string diskSlice = Encoding.UTF8.GetString(file, start, end - start + 1);
                // Each carry step checks presence in obj, so later steps see keys added by earlier
                // ones.
                obj = CarryDiskStock(diskSlice, obj);
                obj = CarryDiskPackQty(diskSlice, obj);
                obj = CarryDiskCodes(diskSlice, obj);
                byte[] ins = Encoding.UTF8.GetBytes(obj);
                // New length is the old length minus the old object's length plus the new object's
                // length. Example: a 100-byte file with the object at 10..29 (20 bytes) and a
                // 25-byte replacement gives 105. Bytes 0..9 are copied, then the new object, then
                // bytes 30..99.
                byte[] dst = new byte[file.Length - (end - start + 1) + ins.Length];
                Buffer.BlockCopy(file, 0, dst, 0, start);
                Buffer.BlockCopy(ins, 0, dst, start, ins.Length);
                Buffer.BlockCopy(file, end + 1, dst, start + ins.Length,
                    file.Length - end - 1);
                return dst;
            }
            // A record that matches nothing and has no name is not appended.
            if (ProductNamesEmpty(obj)) return file;
            return AppendProduct(file, obj);
        }

        static byte[] RemoveProduct(byte[] file, string hint)
        {
            int start, end;
            if (!LocateProduct(file, hint, out start, out end)) return file;
            // The object is removed with exactly one neighbouring comma so the array stays valid.
            int from = start;
            int to = end + 1;
            int after = SkipWs(file, to);
            // A trailing comma is preferred, and whitespace between the object and that comma goes
            // with it. Example: [{A}, {B}] without A becomes [ {B}].
            if (after < file.Length && file[after] == ',') to = after + 1; // quita la ',' al final
            else
            {
                // With no trailing comma, the code walks back over whitespace to a preceding
                // comma. Example: [{A}, {B}] without B becomes [{A}]. If the object was the only
                // element, just its bytes are removed.
                int b = start - 1;
                while (b > 0 && (file[b] == ' ' || file[b] == '\n' || file[b] == '\r' || file[b] == '\t')) b--;
                if (b > 0 && file[b] == ',') from = b; // o '[' o anterior
            }
            byte[] dst = new byte[file.Length - (to - from)];
            Buffer.BlockCopy(file, 0, dst, 0, from);
            Buffer.BlockCopy(file, to, dst, from, file.Length - to);
            return dst;
        }

        static byte[] UpsertArrayObject(byte[] file, string arrayKey, string code, string uid, string obj)
        {
            // code and uid are dereferenced, so callers pass empty strings to disable either key.
            // code matches ignoring case and uid matches exactly, and the first element that hits
            // either one wins.
            if (file == null || string.IsNullOrEmpty(obj)) return file;
            int open = FindArrayOpen(file, arrayKey);
            if (open < 0) return file;
            int close = MatchBracket(file, open);
            if (close < 0) return file;
            int start = -1, end = -1;
            int pos = SkipWs(file, open + 1);
            int guard = 0;
            // The scan covers at most 20000 elements and stops at the first non-object token.
            // Either way, a failed match falls through to inserting a new object.
            while (pos < close && guard++ < 20000)
            {
                pos = SkipWs(file, pos);
                if (pos >= close || file[pos] == ']') break;
                if (file[pos] == ',') { pos++; continue; }
                if (file[pos] != '{') break;
                int obEnd = MatchObject(file, pos);
                if (obEnd < 0) break;
                string txt = Encoding.UTF8.GetString(file, pos, obEnd - pos + 1);
                bool hit = (code.Length > 0 && string.Equals(JsonStr(txt, "code"), code, StringComparison.OrdinalIgnoreCase))
                        || (uid.Length > 0 && string.Equals(JsonStr(txt, "uid"), uid, StringComparison.Ordinal));
                if (hit) { start = pos; end = obEnd; break; }
                pos = obEnd + 1;
            }
            byte[] ins = Encoding.UTF8.GetBytes(obj);
            if (start >= 0) {
                byte[] dst = new byte[file.Length - (end - start + 1) + ins.Length];
                Buffer.BlockCopy(file, 0, dst, 0, start);
                Buffer.BlockCopy(ins, 0, dst, start, ins.Length);
                Buffer.BlockCopy(file, end + 1, dst, start + ins.Length, file.Length - end - 1);
                return dst;
            }
            // As in AppendProduct, a missing object is placed at the front of the array.
            int first = SkipWs(file, open + 1);
            var sb = new StringBuilder();
            sb.Append(obj);
            if (first < file.Length && file[first] == '{') sb.Append(',');
            return Splice(file, first, Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>Busca el objeto de "products" por id exacto.</summary>
        static bool FindProductSpanById(byte[] data, string id, out int start, out int end)
        {
            start = end = -1;
            // The trailing comma or brace on the numeric needles stops id 12 from matching an id
            // of 120. The quoted forms are closed by the quote.
            if (string.IsNullOrEmpty(id) || id == "0") return false;
            return FindProductSpan(data, new string[] {
                "\"id\":" + id + ",", "\"id\":" + id + "}", "\"id\": " + id + ",",
                "\"id\":\"" + id + "\"",
                "\"id\": \"" + id + "\"" },
                out start, out end);
        }

        static bool FindProductSpanByBarcode(byte[] data, string barcode,
            out int start, out int end)
        {
            start = end = -1;
            if (string.IsNullOrEmpty(barcode)) return false;
            // Both the compact form and the single-space form are tried.
            return FindProductSpan(data, new string[] {
                "\"barcode\":\"" + barcode + "\"",
                "\"barcode\": \"" + barcode + "\"" },
                out start, out end);
        }

        static bool FindProductSpan(byte[] data, string[] needles,
            out int start, out int end)
        {
            start = end = -1;
            if (data == null || needles == null) return false;
            // Needles are tried in the given order. The first needle found inside the products
            // array is used, even if a later needle occurs earlier in the file.
            int pk = FindArrayOpen(data, "products");
            if (pk < 0) return false;
            int pkEnd = MatchBracket(data, pk);
            if (pkEnd < 0) return false;
            int np = -1;
            for (int ni = 0; ni < needles.Length; ni++)
            {
                np = IndexOf(data, needles[ni], pk);
                if (np >= 0 && np < pkEnd) break;
                np = -1;
            }
            if (np < 0) return false;
            // The top-level elements are walked until one ends at or after the hit. The hit
            // therefore resolves to the enclosing product even when it lies inside one of that
            // product's nested objects.
            int s = SkipWs(data, pk + 1);
            int eEnd = -1;
            while (true)
            {
                s = SkipWs(data, s);
                if (s >= pkEnd) return false;
                if (data[s] == ',') { s++; continue; }
                if (data[s] != '{') return false;
                eEnd = MatchObject(data, s);
                if (eEnd < 0 || eEnd > pkEnd) return false;
                if (np <= eEnd) break;
                s = eEnd + 1;
            }
            // A hit before the element that was reached lies between elements, not inside an
            // object, so it is rejected.
            if (np < s) return false;
            start = s; end = eEnd; return true;
        }

        /// <summary>Borra de deletedProducts los registros que cumplan drop().</summary>
        public static byte[] DropDeletedProductsWhere(byte[] file, Predicate<string> drop,
            List<string> dropped)
        {
            if (file == null || drop == null) return file;
            // Any malformed element returns the file unchanged. A predicate that throws counts as
            // keep, and removed texts are reported through dropped when that list is given.
            int pk = FindArrayOpenFromEnd(file, "deletedProducts");
            if (pk < 0) return file;
            int pkEnd = MatchBracket(file, pk);
            if (pkEnd < 0) return file;
            var keep = new List<string>();
            int removed = 0;
            int pos = SkipWs(file, pk + 1);
            while (pos < pkEnd)
            {
                pos = SkipWs(file, pos);
                if (pos >= pkEnd) break;
                if (file[pos] == ',') { pos++; continue; }
                if (file[pos] != '{') return file;
                int end = MatchObject(file, pos);
                if (end < 0 || end > pkEnd) return file;
                string txt = Encoding.UTF8.GetString(file, pos, end - pos + 1);
                bool drp = false;
                try { drp = drop(txt); } catch { drp = false; }
                if (drp) { removed++; if (dropped != null) dropped.Add(txt); }
                else keep.Add(txt);
                pos = end + 1;
            }
            if (removed == 0) return file;
            // The kept elements are joined with bare commas and replace everything between the
            // brackets, so the original whitespace inside the array is lost.
            var sb = new StringBuilder();
            for (int i = 0; i < keep.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(keep[i]);
            }
            byte[] repl = Encoding.UTF8.GetBytes(sb.ToString());
            // The bytes up to and including '[' are kept (pk + 1), then the new content, then
            // everything from ']' at pkEnd onward.
            byte[] dstD = new byte[pk + 1 + repl.Length + (file.Length - pkEnd)];
            Buffer.BlockCopy(file, 0, dstD, 0, pk + 1);
            Buffer.BlockCopy(repl, 0, dstD, pk + 1, repl.Length);
            Buffer.BlockCopy(file, pkEnd, dstD, pk + 1 + repl.Length, file.Length - pkEnd);
            return dstD;
        }

        /// <summary>Unión en deletedProducts: agrega los recs nuevos al final y
        /// quita dupes (uid/barcode).</summary>
        public static byte[] AppendDeletedProducts(byte[] file, List<string> recs)
        {
            // This overload has no revive sets, so only entries matching the new records' uid or
            // barcode are replaced.
            return AppendDeletedProducts(file, recs, null, null);
        }

        public static byte[] AppendDeletedProducts(byte[] file, List<string> recs,
            HashSet<string> reviveUids, HashSet<string> reviveBcs)
        {
            if (recs == null) recs = new List<string>();
            // Revive sets can remove matching entries from the deleted list even when no new
            // records are given.
            bool hasRevive = (reviveUids != null && reviveUids.Count > 0)
                          || (reviveBcs != null && reviveBcs.Count > 0);
            if (file == null || (recs.Count == 0 && !hasRevive)) return file;
            var newUids = new HashSet<string>(StringComparer.Ordinal);
            // Barcodes are compared ignoring case and uids exactly.
            var newBcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < recs.Count; i++)
            {
                string u = JsonStr(recs[i], "uid"); if (u.Length > 0) newUids.Add(u);
                string b = JsonStr(recs[i], "barcode").Trim(); if (b.Length > 0) newBcs.Add(b);
            }
            if (reviveUids != null) foreach (string ru in reviveUids) newUids.Add(ru);
            if (reviveBcs != null) foreach (string rb in reviveBcs) newBcs.Add(rb);

            int open = FindArrayOpenFromEnd(file, "deletedProducts");
            // Without an array and without new records, revives have nothing to remove.
            if (open < 0 && recs.Count == 0) return file;

            var kept = new List<string>();
            int dropped = 0;
            int close = -1;
            if (open >= 0)
            {
                close = MatchBracket(file, open);
                if (close < 0) return file;
                int pos = SkipWs(file, open + 1);
                while (pos < close)
                {
                    pos = SkipWs(file, pos);
                    if (pos >= close) break;
                    if (file[pos] == ',') { pos++; continue; }
                    if (file[pos] != '{') return file;
                    int end = MatchObject(file, pos);
                    if (end < 0 || end > close) return file;
                    string obj = Encoding.UTF8.GetString(file, pos, end - pos + 1);
                    string u = JsonStr(obj, "uid");
                    string b = JsonStr(obj, "barcode").Trim();
                    bool dup = (u.Length > 0 && newUids.Contains(u))
                            || (b.Length > 0 && newBcs.Contains(b));
                    if (!dup) kept.Add(obj);
                    else dropped++; // ids/barcodes re-agregados salen del cemetery
                    pos = end + 1;
                }
            }
            // Nothing was added or removed, so the original bytes are returned.
            if (recs.Count == 0 && dropped == 0) return file;
            kept.AddRange(recs);
            // The newest 8000 entries are kept by dropping from the front. Example: 7990 kept plus
            // 20 new is 8010, so the oldest 10 are removed.
            if (kept.Count > 8000) kept.RemoveRange(0, kept.Count - 8000);
            var sb2 = new StringBuilder();
            for (int i = 0; i < kept.Count; i++)
            {
                if (i > 0) sb2.Append(',');
                sb2.Append(kept[i]);
            }
            byte[] rep = Encoding.UTF8.GetBytes(sb2.ToString());
            byte[] dst;
            if (open >= 0)
            {
                // The kept bytes through '[', the rebuilt content, and the bytes from ']' onward
                // are joined.
                dst = new byte[open + 1 + rep.Length + (file.Length - close)];
                Buffer.BlockCopy(file, 0, dst, 0, open + 1);
                Buffer.BlockCopy(rep, 0, dst, open + 1, rep.Length);
                Buffer.BlockCopy(file, close, dst, open + 1 + rep.Length, file.Length - close);
            }
            else
            {
                // Without an array, a new "deletedProducts" member is inserted before the root's
                // last non-whitespace byte, which must be '}'. The leading comma assumes the root
                // object already has members.
                int tail = file.Length - 1;
                while (tail >= 0 && file[tail] <= 0x20) tail--;
                if (tail < 0 || file[tail] != '}') return file;
                byte[] beforeProducts = Encoding.ASCII.GetBytes(",\"deletedProducts\":[");
                byte[] tailArr = Encoding.ASCII.GetBytes("]");
                dst = new byte[file.Length + beforeProducts.Length + rep.Length + tailArr.Length];
                Buffer.BlockCopy(file, 0, dst, 0, tail);
                int at = tail;
                Buffer.BlockCopy(beforeProducts, 0, dst, at, beforeProducts.Length);
                at += beforeProducts.Length;
                Buffer.BlockCopy(rep, 0, dst, at, rep.Length);
                at += rep.Length;
                Buffer.BlockCopy(tailArr, 0, dst, at, tailArr.Length);
                at += tailArr.Length;
                Buffer.BlockCopy(file, tail, dst, at, file.Length - tail);
            }
            return dst;
        }
    }
}
