/*
 * Keeps INI settings in memory as section-to-key-to-value maps with case-insensitive names, loads
 * them from a file in whichever encoding decodes, and writes them back. Load starts with an empty
 * section name, so keys that come before any header go into section "". Save writes a temporary
 * file, which then replaces or becomes the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixvavex
{
    internal class Ini
    {
        public Dictionary<string, Dictionary<string, string>> Data =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static Ini Load(string path)
        {
            Ini ini = new Ini();
            // A missing file or empty path gives an empty Ini rather than an error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return ini;
            string sec = "";
            foreach (string raw in ReadAllLinesAuto(path))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith(";")) continue;
                // A header replaces the current section. Its name is not trimmed inside the
                // brackets, so "[ A ]" names section " A ".
                if (t.StartsWith("[") && t.EndsWith("]")) sec = t.Substring(1, t.Length - 2);
                else
                {
                    // The split uses the untrimmed line. The key is trimmed, but the value keeps
                    // any spaces after '='. Lines with no '=', or with '=' first, are skipped, and
                    // a repeated key keeps its last value.
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    ini.Set(sec, raw.Substring(0, eq).Trim(), raw.Substring(eq + 1));
                }
            }
            return ini;
        }

        // Try strict UTF-8 (dropping a BOM), fall back to CP932, then the
        // system default encoding.
        public static string[] ReadAllLinesAuto(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            try
            {
                // The strict decoder throws on invalid bytes, and that exception triggers the
                // fallback, so a file that is valid UTF-8 never reaches CP932.
                string s = new UTF8Encoding(false, true).GetString(b);
                if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
                // Turning CRLF into LF before splitting keeps the usual line ends out of values. A
                // trailing newline produces a final empty line, which Load skips.
                return s.Replace("\r\n", "\n").Split('\n');
            }
            catch (DecoderFallbackException)
            {
                try { return Encoding.GetEncoding(932).GetString(b).Replace("\r\n", "\n").Split('\n'); }
                catch { return Encoding.Default.GetString(b).Replace("\r\n", "\n").Split('\n'); }
            }
        }

        public string Get(string sec, string key, string def = null)
        {
            Dictionary<string, string> d;
            string v;
            return (Data.TryGetValue(sec, out d) && d.TryGetValue(key, out v)) ? v : def;
        }

        public int GetInt(string sec, string key, int def)
        {
            int v;
            // A missing or non-numeric value, such as "12px", returns def.
            return int.TryParse(Get(sec, key, ""), out v) ? v : def;
        }

        public void Set(string sec, string key, string val)
        {
            Dictionary<string, string> d;
            // A section is created the first time a key is set in it.
            if (!Data.TryGetValue(sec, out d)) { d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Data[sec] = d; }
            d[key] = val;
        }

        public void Save(string path)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> sec in Data)
            {
                // Section "" is written as "[]", which Load reads back as section "", so keys
                // without a header round-trip.
                sb.Append("[").Append(sec.Key).Append("]\r\n");
                foreach (KeyValuePair<string, string> kv in sec.Value)
                    sb.Append(kv.Key).Append("=").Append(kv.Value).Append("\r\n");
                sb.Append("\r\n");
            }
            // Because the text goes to path.tmp first, a failed write leaves the existing file as
            // it was. The output is UTF-8 with a BOM, which ReadAllLinesAuto strips on reload.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(true));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
