/*
 * Holds the program's current colours in static fields and fills them from settings. Apply picks
 * one of three built-in presets by the theme name in the Colors section. It then sets every public
 * static Color field by reflection, from a valid override in the settings or else from the preset.
 * After that it rebuilds the extension-to-colour table from a shared section and a theme-specific
 * one. On the Light theme those colours are darkened against Bg so they stay readable. NameColor
 * looks file names up in that table, and Items pairs each editable colour with its label for a
 * settings screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Ixvavex
{
    internal static class Theme
    {
        /// <summary>
        /// Apply finds every public static Color field here by its name, so a new field needs a
        /// matching preset key or ini value, or it is set to Color.Empty.
        /// </summary>
        public static Color Bg;
        public static Color BgLog;
        public static Color Border;
        public static Color Divider;

        public static Color Text;
        public static Color TextDir;
        public static Color Dim;
        public static Color Faint;
        public static Color Header;
        public static Color HeaderAct;

        public static Color CursorAct;
        public static Color CursorIna;
        public static Color CursorText;
        public static Color CursorDim;

        public static Color MarkBg;
        public static Color MarkBar;
        public static Color MarkRing;
        public static Color Accent;

        public static Color PopupBg;
        public static Color Ok;
        public static Color Err;
        public static Color Busy;
        public static Color Info;
        public static Color Scroll;

        // 内蔵ビューア
        public static Color FolderIcon;
        public static Color ViewerBg;
        public static Color ViewerText;
        public static Color ViewerLineNo;
        public static Color ViewerAccent;
        public static Color ViewerDim;
        public static Color ViewerCode;
        public static Color ViewerRule;

        /// <summary>
        /// After Apply this is always exactly Dark, Vega or Light, so IsLight can compare it with
        /// an ordinal equality.
        /// </summary>
        public static string Name = "Dark";
        public static bool IsLight { get { return Name == "Light"; } }

        /// <summary>
        /// Theme names and item names both match case-insensitively. Each preset has a six-digit
        /// hex entry for every Color field, so Apply never falls through to Color.Empty for them.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Presets =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Dark", Make(
                "Bg=1C1C1C","BgLog=191919","Border=383838","Divider=2A2A2A",
                "Text=D4D4D4","TextDir=ECECEC","Dim=808080","Faint=5A5A5A","Header=9A9A9A","HeaderAct=E0E0E0",
                "CursorAct=23506D","CursorIna=303030","CursorText=FFFFFF","CursorDim=C8D6E5",
                "MarkBg=3D3522","MarkBar=F0B84A","MarkRing=E0B341","Accent=2BB5AE",
                "PopupBg=252526","Ok=5CB86E","Err=F14C4C","Busy=E0B341","Info=808080","Scroll=444444","FolderIcon=D9B24C",
                "ViewerBg=1C1C1C","ViewerText=D4D4D4","ViewerLineNo=5A5A5A","ViewerAccent=2BB5AE","ViewerDim=8A8A8A","ViewerCode=2C2C2C","ViewerRule=3A3A3A") },
            { "Vega", Make(
                "Bg=1C1C1C","BgLog=191919","Border=383838","Divider=2A2A2A",
                "Text=D4D4D4","TextDir=ECECEC","Dim=808080","Faint=5A5A5A","Header=9A9A9A","HeaderAct=E8EAF2",
                "CursorAct=1E2D7A","CursorIna=2A2D38","CursorText=FFFFFF","CursorDim=C3CCF5",
                "MarkBg=3D3522","MarkBar=F0B84A","MarkRing=E0B341","Accent=7D95FF",
                "PopupBg=232427","Ok=5CB86E","Err=F14C4C","Busy=E0B341","Info=808080","Scroll=444444","FolderIcon=D9B24C",
                "ViewerBg=1C1C1C","ViewerText=D4D4D4","ViewerLineNo=5A5A5A","ViewerAccent=7D95FF","ViewerDim=8A8A8A","ViewerCode=2C2C2C","ViewerRule=3A3A3A") },
            { "Light", Make(
                "Bg=F7F6F2","BgLog=EFEDE7","Border=D6D3CB","Divider=E5E2DA",
                "Text=2E2C29","TextDir=1E1D1B","Dim=78746D","Faint=A29D94","Header=6B6761","HeaderAct=1E1D1B",
                "CursorAct=D2E4EC","CursorIna=E8E5DE","CursorText=1E1D1B","CursorDim=4A5868",
                "MarkBg=F5EACB","MarkBar=C98F14","MarkRing=B8820F","Accent=0D8080",
                "PopupBg=FBFAF7","Ok=2E8F4A","Err=C8402F","Busy=B8820F","Info=78746D","Scroll=CCC8BF","FolderIcon=D1A83F",
                "ViewerBg=F7F6F2","ViewerText=2E2C29","ViewerLineNo=A29D94","ViewerAccent=0B6E6E","ViewerDim=78746D","ViewerCode=E8E5DD","ViewerRule=D9D5CC") }
        };

        // プリセットの色（見つからなければ灰色）
        public static Color Preset(string theme, string item)
        {
            // Any miss, whether an unknown theme, an unknown item or hex that won't parse, yields
            // Gray rather than throwing.
            Dictionary<string, string> preset;
            string hex;
            Color c;
            if (!Presets.TryGetValue(theme, out preset) || !preset.TryGetValue(item, out hex) || !TryParse(hex, out c))
                return Color.Gray;
            return c;
        }

        /// <summary>
        /// Writes RRGGBB in upper case and drops alpha, which is the format TryParse reads back.
        /// </summary>
        public static string Hex(Color c) { return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        /// <summary>
        /// Each argument is split at its first '=', so an item name cannot contain '='; a repeated
        /// name keeps its last value.
        /// </summary>
        static Dictionary<string, string> Make(params string[] kv)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in kv) { int k = s.IndexOf('='); d[s.Substring(0, k)] = s.Substring(k + 1); }
            return d;
        }

        /// <summary>
        /// Allows surrounding spaces and a leading '#', but needs exactly six hex digits; alpha is
        /// always 255. Example: "#102030" parses to v = 0x102030, giving R 16, G 32 and B 48. On
        /// failure c is left as Color.Empty.
        /// </summary>
        public static bool TryParse(string s, out Color c)
        {
            c = Color.Empty;
            if (s == null) return false;
            s = s.Trim().TrimStart('#');
            int v;
            if (s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
            { c = Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255); return true; }
            return false;
        }

        // ini から色を読み込む
        public static void Apply(Ini ini)
        {
            // Whatever the setting says, Name becomes one of the three preset keys; an unknown or
            // empty name falls back to Dark.
            string nm = (ini.Get("Colors", "Theme", "Dark") ?? "Dark").Trim();
            Name = string.Equals(nm, "Light", StringComparison.OrdinalIgnoreCase) ? "Light"
                 : string.Equals(nm, "Vega", StringComparison.OrdinalIgnoreCase) ? "Vega" : "Dark";
            Dictionary<string, string> pr = Presets[Name];
            foreach (FieldInfo f in typeof(Theme).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.FieldType != typeof(Color)) continue;
                Color c;
                string o = ini.Get("Colors", f.Name, null);
                // An ini value wins only if it parses; otherwise the preset value is used, and
                // with neither the field becomes Color.Empty.
                if (!TryParse(o, out c)) TryParse(pr.ContainsKey(f.Name) ? pr[f.Name] : null, out c);
                f.SetValue(null, c);
            }
            // This must run after the colour fields are set, because LoadExt checks IsLight and
            // Readable reads Bg. The shared ExtColors section loads first, then the theme's own
            // section, such as ExtColors.Light, overwrites any extension it repeats.
            ext.Clear(); LoadExt(ini, "ExtColors"); LoadExt(ini, "ExtColors." + Name);
        }

        // ファイル名での色分け（拡張子→色）
        static readonly Dictionary<string, Color> ext = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

        // section のキーは空白・カンマ区切りの拡張子（複数可、'.' は省略可）
        static void LoadExt(Ini ini, string section)
        {
            // A missing section leaves the table as it is; an entry whose value is not a valid
            // colour is skipped.
            Dictionary<string, string> sec;
            if (!ini.Data.TryGetValue(section, out sec)) return;
            foreach (KeyValuePair<string, string> kv in sec)
            {
                Color c;
                if (!TryParse(kv.Value, out c)) continue;
                if (IsLight) c = Readable(c);   // ライト背景でも読める明るさまで落とす
                // Example: the key ".TXT, md log" maps "txt", "md" and "log" to one colour. The
                // names "folder" and "dir" are skipped, since NameColor never colours directories.
                foreach (string e in kv.Key.Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string key = e.TrimStart('.').ToLowerInvariant();
                    if (key == "folder" || key == "dir") continue;
                    ext[key] = c;
                }
            }
        }

        // 背景とのコントラスト比（WCAG）が 3.6:1 に届くまで濃くする
        static Color Readable(Color c)
        {
            // Relative luminance of a colour, from its sRGB channels converted to linear light and
            // weighted 0.2126, 0.7152 and 0.0722.
            Func<Color, double> lum = x =>
            {
                Func<double, double> ch = v => { v /= 255; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); };
                return 0.2126 * ch(x.R) + 0.7152 * ch(x.G) + 0.0722 * ch(x.B);
            };
            // The ratio puts the background luminance on top. That fits the Light theme, where Bg
            // is brighter than the text colour, and LoadExt calls this only when IsLight holds.
            double lb = lum(Bg);
            for (int i = 0; i < 12; i++)
            {
                double cr = (lb + 0.05) / (lum(c) + 0.05);   // contrast ratio
                if (cr >= 3.6) break;
                // Each pass scales every channel by 0.88 and truncates. At most 12 passes run,
                // leaving about 0.88^12 ≈ 0.22 of each original channel, and the ratio is not
                // checked again after the last pass.
                c = Color.FromArgb((int)(c.R * 0.88), (int)(c.G * 0.88), (int)(c.B * 0.88));
            }
            return c;
        }

        public static Color? NameColor(string fileName, bool isDir)
        {
            if (isDir) return null;   // フォルダ名は拡張子で色分けしない
            // GetExtension returns only the last dotted part, so "a.tar.gz" is looked up as "gz",
            // and the case-insensitive table makes ".GZ" match too.
            string e = Path.GetExtension(fileName);
            // A name without an extension, such as "Makefile", gets no colour.
            if (string.IsNullOrEmpty(e)) return null;
            Color c;
            return ext.TryGetValue(e.TrimStart('.'), out c) ? c : (Color?)null;
        }

        // 設定画面の項目一覧（ini の [Colors] に対応）
        public static readonly string[][] Items = new string[][]
        {
            new string[] { "Bg",        L.T("背景", "Background") },
            new string[] { "Text",      L.T("ファイル名の文字", "File name text") },
            new string[] { "TextDir",   L.T("フォルダ名の文字", "Folder name text") },
            new string[] { "Dim",       L.T("サイズ・日付の文字", "Size / date text") },
            new string[] { "Faint",     L.T("薄い文字（件数・時刻など）", "Dim text (counts, times, etc.)") },
            new string[] { "Header",    L.T("パス表示（非操作側）", "Path bar (inactive pane)") },
            new string[] { "HeaderAct", L.T("パス表示（操作側）", "Path bar (active pane)") },
            new string[] { "CursorAct", L.T("カーソル（操作側）", "Cursor (active pane)") },
            new string[] { "CursorIna", L.T("カーソル（非操作側）", "Cursor (inactive pane)") },
            new string[] { "CursorText",L.T("カーソル上の文字", "Text on cursor") },
            new string[] { "CursorDim", L.T("カーソル上のサイズ・日付", "Size / date on cursor") },
            new string[] { "MarkBg",    L.T("マーク行の背景", "Marked row background") },
            new string[] { "MarkBar",   L.T("マークの縦線", "Mark bar") },
            new string[] { "MarkRing",  L.T("マーク＋カーソルの枠", "Mark + cursor outline") },
            new string[] { "Border",    L.T("外枠", "Outer frame") },
            new string[] { "Divider",   L.T("区切り線", "Separators") },
            new string[] { "Accent",    L.T("強調色（操作側の下線など）", "Accent (active-pane underline, etc.)") },
            new string[] { "BgLog",     L.T("ログの背景", "Log background") },
            new string[] { "PopupBg",   L.T("ポップアップの背景", "Popup background") },
            new string[] { "Ok",        L.T("ログ：成功", "Log: success") },
            new string[] { "Err",       L.T("ログ：失敗", "Log: failure") },
            new string[] { "Busy",      L.T("ログ：処理中", "Log: busy") },
            new string[] { "Info",      L.T("ログ：情報", "Log: info") },
            new string[] { "Scroll",    L.T("スクロールバー", "Scrollbar") },
            new string[] { "FolderIcon",L.T("フォルダアイコン", "Folder icon") },
            new string[] { "ViewerBg",  L.T("内蔵ビュア：背景", "Viewer: background") },
            new string[] { "ViewerText",L.T("内蔵ビュア：文字", "Viewer: text") },
            new string[] { "ViewerLineNo",L.T("内蔵ビュア：行番号", "Viewer: line numbers") },
            new string[] { "ViewerAccent",L.T("内蔵ビュア：強調（記号・リンク）", "Viewer: accent (bullets, links)") },
            new string[] { "ViewerDim", L.T("内蔵ビュア：薄い文字（引用）", "Viewer: dim text (quotes)") },
            new string[] { "ViewerCode", L.T("内蔵ビュア：コードの背景", "Viewer: code background") },
            new string[] { "ViewerRule", L.T("内蔵ビュア：区切り線", "Viewer: rules") },
        };
    }
}
