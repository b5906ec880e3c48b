/*
 * Reads a file into a string, and records in a DocFile how it was encoded so the text can be
 * written back the same way. Load reads all bytes, and either lets Detect choose an encoding and
 * BOM length or takes a forced encoding. It then decodes the text and picks the dominant line
 * ending. The Enc, Bom and Eol fields then drive Save. Stamp and Len, taken after each load or
 * save, let ChangedOutside spot writes by other programs, and CanEncode tells beforehand whether
 * the text survives the chosen code page.
 */
using System;
using System.IO;
using System.Text;

namespace Ixvavex
{
    // ================================================================= 文字コード
    // 対応コードページと、文字コード・バイナリの判定。
    // 自動判定は UTF-8（BOM・無印とも）/ Shift_JIS / EUC-JP / ISO-2022-JP / UTF-16 に対応。
    // メモリ上のテキストは常に LF。改行コード（CRLF/LF/CR）は保存時に復元する。
    internal class DocFile
    {
        /// <summary>
        /// The offered code pages, each with its own label in EncName.
        /// </summary>
        public static readonly int[] CodePages = { 65001, 932, 51932, 50220, 1200, 1201 };
        // UTF-8（BOMはDocFile.Bomで別管理）
        public Encoding Enc = new UTF8Encoding(false);
        public string Path;
        /// <summary>
        /// Stays CRLF when the loaded text has no line break at all.
        /// </summary>
        public string Eol = "\r\n";
        public bool Bom;
        public bool MixedEol;
        /// <summary>
        /// The last write time in UTC, taken at load or save; ChangedOutside compares it together
        /// with Len.
        /// </summary>
        public DateTime Stamp;

        public static string EncName(int cp)
        {
            // Several code pages share one label, for example 20932 and 51932 both read EUC-JP.
            // Any other page uses the framework's web name, or "CP" plus the number if the page
            // cannot be created.
            switch (cp)
            {
                case 65001: return "UTF-8";
                case 1200: return "UTF-16LE";
                case 1201: return "UTF-16BE";
                case 932: return "Shift_JIS";
                case 20932: case 51932: return "EUC-JP";
                case 50220: case 50221: case 50222: return "JIS";
            }
            try { return System.Text.Encoding.GetEncoding(cp).WebName; } catch { return "CP" + cp; }
        }
        /// <summary>
        /// " BOM" is added only for UTF-8, so a UTF-16 file read with a BOM shows just its plain
        /// name.
        /// </summary>
        public string EncLabel { get { return EncName(Enc.CodePage) + (Bom && Enc.CodePage == 65001 ? " BOM" : ""); } }
        public string EolLabel { get { return Eol == "\r\n" ? "CRLF" : (Eol == "\n" ? "LF" : "CR"); } }

        public static Encoding Get(int cp)
        {
            // A code page the framework cannot create falls back to Encoding.Default instead of
            // throwing.
            if (cp == 65001) return new UTF8Encoding(false);
            try { return Encoding.GetEncoding(cp); } catch { return Encoding.Default; }
        }

        // ファイル読込サイズの上限（これ以上はエディタに送らない）
        public const long MaxBytes = 200L * 1024 * 1024;
        /// <summary>
        /// -1 means no size has been recorded, and ChangedOutside then reports no change.
        /// </summary>
        public long Len = -1;          // 元ファイルの長さ（外部変更検出の一段目）

        // 本体 ----------------------------------------------------- 読み込み
        public static string Load(string path, Encoding force, out DocFile doc, out bool binary)
        {
            binary = false;
            doc = new DocFile { Path = path };
            byte[] b;
            // The wide share flags let the file be read while another program holds it open for
            // writing or deletion.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // The size is checked before allocating; the message shows the limit in MB
                // (MaxBytes >> 20 = 200).
                if (fs.Length > MaxBytes)
                    throw new IOException(L.F("大きすぎて開けません（{0} MB まで）", "Too large to open (up to {0} MB)", MaxBytes >> 20));
                b = new byte[fs.Length];
                int off = 0;
                // Read may return fewer bytes than asked, so the read loops; if the file shrinks
                // meanwhile, Read returns 0 and the array is trimmed to what was read.
                while (off < b.Length)
                {
                    int n = fs.Read(b, off, b.Length - off);
                    if (n <= 0) break;
                    off += n;
                }
                if (off < b.Length) Array.Resize(ref b, off);
            }
            // On failure Stamp keeps its default and Len stays -1, so later outside-change checks
            // are skipped.
            try { FileInfo fi = new FileInfo(path); doc.Stamp = fi.LastWriteTimeUtc; doc.Len = fi.Length; } catch { }
            int bom;
            Encoding used = Detect(b, out bom, out binary);
            // A forced encoding overrides both detection and the binary verdict. Its BOM is
            // skipped only when the leading bytes match that encoding's own mark, so forcing
            // Shift_JIS on a file with a UTF-8 BOM decodes those three bytes as text.
            if (force != null)
            {
                used = force;
                binary = false;
                bom = 0;
                if (force.CodePage == 65001 && b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) bom = 3;
                else if (force.CodePage == 1200 && b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) bom = 2;
                else if (force.CodePage == 1201 && b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) bom = 2;
            }
            // For binary data, doc keeps its default encoding and line ending, and no text is
            // returned.
            if (binary) return null;
            doc.Enc = used;
            doc.Bom = bom > 0;
            // Decoding starts after the BOM bytes, so the mark never appears in the text.
            string text = used.GetString(b, bom, b.Length - bom);

            // 改行コードは多数決で決める。
            int crlf = 0, lf = 0, cr = 0;
            // A "\r\n" pair counts once as CRLF, and the index skips past its '\n'.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\r')
                {
                    if (i + 1 < text.Length && text[i + 1] == '\n') { crlf++; i++; }
                    else cr++;
                }
                else if (c == '\n') lf++;
            }
            // Ties go to CRLF, then LF: 3 CRLF against 3 LF gives CRLF, and 2 LF against 2 CR
            // gives LF.
            if (crlf + lf + cr > 0) doc.Eol = crlf >= lf && crlf >= cr ? "\r\n" : (lf >= cr ? "\n" : "\r");
            // 2 種類以上混じっていればステータスバーで知らせる
            doc.MixedEol = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0) > 1;
            // The text comes back with its original line breaks untouched.
            return text;
        }

        // 指定した文字コードでバイト列にできない文字があるか。
        // 厳密な変換で例外になれば対応外。通った場合も読み戻して一致するかを確かめる。
        public bool CanEncode(string text)
        {
            // The Unicode encodings can represent any string, so they always pass.
            int cp = Enc.CodePage;
            if (cp == 65001 || cp == 1200 || cp == 1201) return true;
            try
            {
                // A separate instance with an exception fallback is needed because Enc would
                // silently substitute characters it cannot map.
                Encoding strict = System.Text.Encoding.GetEncoding(cp,
                    EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
                strict.GetByteCount(text);   // 対応外の文字で例外になる
            }
            catch (EncoderFallbackException)
            {
                return false;                // 厳密判定で対応外が見つかった
            }
            catch { return true; }           // 厳密判定を使えない場合は対応とみなす
            // GetBytes の結果を読み戻し、変化していれば対応外の文字が含まれている
            try { return Enc.GetString(Enc.GetBytes(text)) == text; }
            catch { return false; }
        }

        // 保存 ----------------------------------------------------- 上書き（一時ファイル経由・可能なら原子的置換）
        public void Save(string path, string text)
        {
            // Encoding.GetBytes never writes a preamble, so the BOM bytes are prepended here from
            // the Bom flag. For a code page with no known mark, the prefix stays empty.
            byte[] body = Enc.GetBytes(text);
            byte[] pre = new byte[0];
            if (Bom)
                pre = Enc.CodePage == 65001 ? new byte[] { 0xEF, 0xBB, 0xBF }
                    : Enc.CodePage == 1200 ? new byte[] { 0xFF, 0xFE }
                    : Enc.CodePage == 1201 ? new byte[] { 0xFE, 0xFF } : pre;
            // Records whether the write through the temporary file succeeded.
            bool done = false;
            // An existing file is written to a sibling ".vega-tmp" file and swapped in with
            // File.Replace; passing null as the backup path keeps no backup copy.
            if (File.Exists(path))
            {
                string tmp = path + ".vega-tmp";
                try
                {
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        fs.Write(pre, 0, pre.Length);
                        fs.Write(body, 0, body.Length);
                    }
                    File.Replace(tmp, path, null);
                    done = true;
                }
                catch
                {
                    // On any failure the temporary file is removed, and the code falls through to
                    // overwriting the target directly.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            }
            // New files, and existing files whose replace failed, are written in place with
            // FileMode.Create, which truncates the old content.
            if (!done)
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                { fs.Write(pre, 0, pre.Length); fs.Write(body, 0, body.Length); }
            // Path, Stamp and Len are refreshed so that this save is not later reported as an
            // outside change.
            Path = path;
            try { FileInfo fi = new FileInfo(path); Stamp = fi.LastWriteTimeUtc; Len = fi.Length; } catch { }
        }

        public bool ChangedOutside()
        {
            // Without a path or a recorded length there is nothing to compare.
            if (Path == null || Len < 0) return false;
            // A deleted file, or one whose attributes cannot be read, counts as unchanged. Any
            // difference in UTC write time or in length counts as changed.
            try { FileInfo fi = new FileInfo(Path); return fi.Exists && (fi.LastWriteTimeUtc != Stamp || fi.Length != Len); }
            catch { return false; }
        }

        // ============================================================= 判定
        // 戻り値は、バイナリでないと分かったときの候補文字コード。
        // バイナリの疑い（NUL を含む等）の場合は binary = true。

        // binary: UTF16らしくなく、NUL を含む or C0 制御が多い
        public static Encoding Detect(byte[] b, out int bom, out bool binary)
        {
            // The BOM tests run first and win over any byte statistics.
            bom = 0;
            binary = false;
            // BOM 付き UTF-8
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                bom = 3;
                return new UTF8Encoding(false);
            }
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            {
                bom = 2;
                return Encoding.Unicode;          // UTF-16 LE
            }
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            {
                bom = 2;
                return Encoding.BigEndianUnicode;    // UTF-16 BE
            }

            // The NUL and control-byte statistics look only at the first 64 KiB.
            int limit = Math.Min(b.Length, 65536);
            int nulEven = 0, nulOdd = 0, ctrl = 0;
            bool high = false;
            // Bytes 0x07 to 0x0D and ESC (0x1B) are not counted as control bytes, so tabs, line
            // breaks and JIS escapes don't make text look binary. Any byte of 0x80 or more sets
            // high.
            for (int i = 0; i < limit; i++)
            {
                if (b[i] == 0)
                {
                    // NULs are split by offset parity. ASCII stored as UTF-16LE puts a NUL in the
                    // odd byte of each pair, and UTF-16BE puts it in the even byte.
                    if ((i & 1) == 0) nulEven++; else nulOdd++;
                }
                else if (b[i] < 0x07 || (b[i] > 0x0D && b[i] < 0x20 && b[i] != 0x1B))
                    ctrl++;
                else if (b[i] >= 0x80)
                    high = true;
            }
            // UTF-16 らしい（ASCII的な文字が片側だけ NUL）
            if (limit >= 4 && nulOdd > limit / 4 && nulEven < limit / 50)
                return Encoding.Unicode;
            // This is the big-endian mirror of the test above. Example with limit 1000: more than
            // 250 NULs at one parity and fewer than 20 at the other selects that byte order.
            if (limit >= 4 && nulEven > limit / 4 && nulOdd < limit / 50)
                return Encoding.BigEndianUnicode;
            // Otherwise a single NUL, or control bytes above 5% of the scanned bytes (more than 50
            // of 1000), marks the data as binary.
            if (nulEven + nulOdd > 0 || ctrl > limit / 20)
            {
                binary = true;
                return Encoding.ASCII;   // 編集時には使われない（保存もしない前提）
            }

            // JIS（ISO-2022-JP）: ESC $ 系がある
            for (int i = 0; i + 2 < limit; i++)
            {
                // Any ESC followed by '$' or '(' within the first 64 KiB selects JIS (code page
                // 50220) before UTF-8 is considered.
                if (b[i] == 0x1B && (b[i + 1] == 0x24 || b[i + 1] == 0x28))
                    return Get(50220);
            }

            // ASCII と UTF-8 の判定は、途中までの走査で済まさず最後まで見る
            // （「先頭は ASCII、後ろに日本語」の UTF-8 を Shift_JIS に誤判定しないため）
            if (!high)
                for (int i = limit; i < b.Length; i++) if (b[i] >= 0x80) { high = true; break; }
            // When no high byte occurs anywhere in the file, the result is BOM-less UTF-8.
            if (!high) return new UTF8Encoding(false); // 純 ASCII はまず UTF-8
            try
            {
                // The throwing decoder rejects any invalid sequence across the whole buffer, so
                // only fully valid UTF-8 reaches the return.
                UTF8Encoding st = new UTF8Encoding(false, true); // 厳密 UTF-8
                st.GetCharCount(b, 0, b.Length);
                return new UTF8Encoding(false);          // 有効な UTF-8（無印扱い）
            }
            catch { }
            // Reached only if strict UTF-8 fails. Over the first 1 MiB it counts byte pairs
            // fitting Shift_JIS lead and trail ranges, and EUC-JP pairs including the 0x8E
            // half-width kana prefix. Every offset is tested, so the pairs overlap.
            int sjs = 0, eucj = 0, scan = Math.Min(b.Length, 1048576);
            for (int i = 0; i + 1 < scan; i++)
            {
                byte a = b[i], c = b[i + 1];
                if (((a >= 0x81 && a <= 0x9F) || (a >= 0xE0 && a <= 0xFC))
                    && ((c >= 0x40 && c <= 0x7E) || (c >= 0x80 && c <= 0xFC))) sjs++;
                if (a >= 0xA1 && a <= 0xFE && c >= 0xA1 && c <= 0xFE) eucj++;
                if (a == 0x8E && c >= 0xA1 && c <= 0xDF) eucj++;
            }
            // Ties, including no matches at all, choose Shift_JIS.
            return eucj > sjs ? Get(51932) : Get(932);
        }
    }
}
