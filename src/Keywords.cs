/*
 * Turns the user's rule text into KeyRules, then colors a visible slice of a line by running every
 * rule over the whole line. Hue numbers are indexes shared by Ja, En, Dark and Light, and Col
 * turns a hue into a color suited to the background. Load and Save keep the rule text in settings
 * as one key per line; Parse turns that text into rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixvavex
{
    /// <summary>
    /// One coloring rule: a pattern and the hue its matches get.
    /// </summary>
    internal class KeyRule
    {
        /// <summary>
        /// Case-insensitive, with a 200 ms match timeout that Paint catches.
        /// </summary>
        public Regex Rx;
        /// <summary>
        /// Index into Ja, En, Dark and Light.
        /// </summary>
        public int Hue;
        public string Text;    // as written, for the info bar
    }

    /// <summary>
    /// Words a log reader wants highlighted, each in a named color, written
    /// one "color word" rule per line and kept in the settings file.
    /// </summary>
    internal static class Keywords
    {
        /// <summary>
        /// Position is the hue, so Ja, En and both palettes must keep the same order and length.
        /// </summary>
        public static readonly string[] Ja = {
            "赤", "橙", "黄", "緑", "青", "水", "紫", "灰" };
        public static readonly string[] En = {
            "red", "orange", "yellow", "green", "blue", "cyan", "purple", "gray" };

        public const string Default = "# 1 行に「色 言葉」。色：赤 橙 黄 緑 青 水 紫 灰。/…/ で囲むと正規表現\n赤 down\n赤 error\n赤 failed\n黄 warning\n緑 up";

        private static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }
        // One color per hue, for dark and for light backgrounds.
        private static readonly Color[] Dark = {
            C(224, 108, 117), C(209, 154, 102), C(229, 192, 123), C(152, 195, 121),
            C(97, 175, 239), C(86, 182, 194), C(198, 120, 221), C(138, 144, 153) };
        private static readonly Color[] Light = {
            C(192, 57, 43), C(179, 92, 0), C(154, 116, 0), C(46, 125, 50),
            C(31, 95, 191), C(0, 131, 143), C(123, 63, 181), C(112, 112, 112) };

        /// <summary>
        /// A background brighter than 0.5 gets the deeper Light palette. The hue is reduced modulo
        /// 8, so it never indexes past the array.
        /// </summary>
        public static Color Col(int hue, Color bg)
        {
            bool light = bg.GetBrightness() > .5f;
            return (light ? Light : Dark)[hue % Dark.Length];
        }

        /// <summary>
        /// Japanese names must match exactly, while English ones ignore case, so "Red" and "RED"
        /// both give 0.
        /// </summary>
        private static int HueOf(string name)
        {
            for (int i = 0; i < Ja.Length; i++)
                if (name == Ja[i] || string.Equals(name, En[i], StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>
        /// Reads one rule per line ("color word", or "color /regex/"); blank
        /// lines and lines starting with # are skipped. Each problem is added
        /// to errors with its line number.
        /// </summary>
        public static List<KeyRule> Parse(string text, List<string> errors)
        {
            var list = new List<KeyRule>();
            if (string.IsNullOrEmpty(text)) return list;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                // Splits at the first space, tab or ideographic space. The rest is trimmed, so
                // extra spaces before the word are allowed.
                int sp = t.IndexOfAny(new[] { ' ', '\t', '\u3000' });
                string err = null;
                if (sp < 0) err = L.T("「色 言葉」の形になっていません", "Not in the form \"color word\"");
                else
                {
                    int hue = HueOf(t.Substring(0, sp));
                    string word = t.Substring(sp + 1).Trim();
                    if (hue < 0)
                        err = L.F("色「{0}」がわかりません", "Unknown color \"{0}\"", t.Substring(0, sp));
                    else if (word.Length == 0)
                        err = L.T("言葉がありません", "No word");
                    else
                    {
                        // "//" has length 2, so it is matched as a word rather than as an empty
                        // regex. A bad pattern throws ArgumentException, which becomes the error
                        // for this line.
                        try {
                            // /…/ is a regex; anything else is matched as a word.
                            string pat = word.Length > 2 && word[0] == '/' && word[word.Length - 1] == '/'
                                ? word.Substring(1, word.Length - 2)
                                : Marker.WordPattern(word);
                            list.Add(new KeyRule {
                                Hue = hue, Text = word,
                                Rx = new Regex(pat, RegexOptions.IgnoreCase
                                                  | RegexOptions.CultureInvariant,
                                               TimeSpan.FromMilliseconds(200)) });
                        } catch (ArgumentException ex) {
                            err = L.T("正規表現が正しくありません：", "Invalid regular expression: ") + ex.Message;
                        }
                    }
                }
                // i + 1 counts blank and # lines too, so the number matches the line in the text.
                // errors may be null, in which case problems are dropped.
                if (err != null && errors != null) errors.Add(L.F("{0} 行目：", "Line {0}: ", i + 1) + err);
            }
            return list;
        }

        /// <summary>
        /// Colors the n characters of s starting at from: hue[i] gets the hue
        /// of the first rule that matches there, or -1. The whole line is
        /// matched, so a match may begin before the visible part. Lines longer
        /// than 20000 characters are left uncolored.
        /// </summary>
        public static void Paint(List<KeyRule> rules, string s, int from, int n, int[] hue)
        {
            // hue must hold at least n entries; it is reset first, so no earlier result survives.
            for (int i = 0; i < n; i++) hue[i] = -1;
            if (s.Length == 0 || s.Length > 20000) return;
            foreach (KeyRule r in rules)
            {
                Match m;
                // A rule that times out is skipped for this line only; the other rules still run.
                try { m = r.Rx.Match(s); } catch (RegexMatchTimeoutException) { continue; }
                while (m.Success)
                {
                    // Zero-length matches color nothing.
                    if (m.Length > 0)
                    {
                        // Only the visible part; the first rule to reach a
                        // character keeps it.
                        int a = Math.Max(m.Index, from), b = Math.Min(m.Index + m.Length, from + n);
                        for (int p = a; p < b; p++) if (hue[p - from] < 0) hue[p - from] = r.Hue;
                        // Later matches only lie further right, so matching stops once one starts
                        // past the visible part.
                        if (m.Index >= from + n) break;
                    }
                    try { m = m.NextMatch(); } catch (RegexMatchTimeoutException) { break; }
                }
            }
        }

        // ---- settings ---------------------------------------------------

        // Stored as Count and Rule1..RuleN, one line per key.
        public static string Load(Ini o)
        {
            // A missing Count means nothing was saved, so Default is used; Count 0 gives empty
            // text and no rules.
            int n = o.GetInt("Keywords", "Count", -1);
            if (n < 0) return Default;
            var sb = new StringBuilder();
            for (int i = 1; i <= n; i++)
            {
                if (i > 1) sb.Append('\n');
                sb.Append(o.Get("Keywords", "Rule" + i, "") ?? "");
            }
            return sb.ToString();
        }
        public static void Save(Ini o, string text)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            int n = lines.Length;
            // Trailing blank lines are not stored.
            while (n > 0 && lines[n - 1].Trim().Length == 0) n--;
            // Load reads only Rule1 to RuleCount, so Count decides how many lines come back.
            o.Set("Keywords", "Count", n.ToString());
            for (int i = 0; i < n; i++)
                o.Set("Keywords", "Rule" + (i + 1), lines[i].TrimEnd());
        }
    }
}
