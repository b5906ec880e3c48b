/*
 * Turns the find bar's options into a Finder and runs it over the lines of a TextBuffer. Make
 * picks one of three modes: MAC address, IPv4 range, or a plain or regex text pattern. In() gives
 * each mode's hits for a single line as FindHit spans. Next, Prev, At, Count and ReplaceAll are
 * all built on In(), so the three modes behave the same everywhere. ReplaceAll joins the changed
 * lines and hands them to the buffer in one call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixvavex
{
    /// <summary>
    /// M is set only for regex-mode hits. IP and MAC hits leave it null, so Expand returns their
    /// replacement text unchanged.
    /// </summary>
    internal sealed class FindHit
    {
        public int Index, Length;
        public Match M;
    }

    /// <summary>
    /// 検索条件を 1 か所にまとめる。通常は Regex.Escape し、不正な正規表現は
    /// エラーを返す。MAC は書き方が違っても同じアドレスを拾い、IPv4 は
    /// x.x.x.x/p に重なるものを拾う。入力で組む正規表現には常にタイムアウトを設ける。
    /// </summary>
    internal sealed class Finder
    {
        /// <summary>
        /// In IP and MAC mode Rx holds only the escaped literal pattern. Their hits come from the
        /// token scanners instead.
        /// </summary>
        public Regex Rx;
        public bool IsRegex;
        // IPv4 レンジ検索: x.x.x.x/p のパターンは、それに重なるもの全部を拾う
        public bool IpMode;
        public uint IpAddr;
        public int IpPrefix;
        // MAC 検索: 同じアドレスなら書き方を問わず一致
        public bool MacMode;
        public ulong Mac;

        /// <summary>
        /// An empty pattern returns null with error left null. Only a pattern that fails to compile
        /// returns null with a message.
        /// </summary>
        public static Finder Make(string pattern, bool matchCase, bool word, bool regex, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(pattern)) return null;
            uint a; int p; ulong mac;
            // MAC is tried before IPv4, and only with regex off. Both modes ignore the match-case
            // and whole-word options.
            if (!regex && MacInfo.Parse(pattern, out mac))
                return new Finder { MacMode = true, Mac = mac, Rx = new Regex(Regex.Escape(pattern.Trim()), RegexOptions.CultureInvariant) };
            if (!regex && IpInfo.ParseNet(pattern, out a, out p))
                return new Finder { IpMode = true, IpAddr = a, IpPrefix = p, Rx = new Regex(Regex.Escape(pattern.Trim()), RegexOptions.CultureInvariant) };
            string p2 = regex ? pattern : Regex.Escape(pattern);
            // Lookarounds are used instead of \b, so a pattern that starts or ends with
            // punctuation still works. They only demand that no word character touches the match.
            if (word) p2 = @"(?<![\w])(?:" + p2 + @")(?![\w])";
            RegexOptions o = RegexOptions.CultureInvariant | (matchCase ? 0 : RegexOptions.IgnoreCase);
            // The two-second timeout bounds each match attempt. In() and ReplaceAll catch the
            // timeout and treat that line as having no further hits.
            try { return new Finder { Rx = new Regex(p2, o, TimeSpan.FromSeconds(2)), IsRegex = regex }; }
            catch (ArgumentException ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Hits are yielded left to right in each mode. Next, Prev and At rely on that order to
        /// stop early.
        /// </summary>
        public IEnumerable<FindHit> In(string line)
        {
            if (MacMode)
            {
                foreach (MacInfo.Tok k in MacInfo.Find(line))
                    if (k.Value == Mac) yield return new FindHit { Index = k.Start, Length = k.Length };
                yield break;
            }
            if (IpMode)
            {
                foreach (IpInfo.Net n in IpInfo.Nets(line))
                {
                    // A bare address with no prefix counts as a /32 host.
                    int tp = n.Prefix < 0 ? 32 : n.Prefix;
                    if (tp == 0 && IpPrefix > 0) continue;   // /0 は何にでも重なるが、誤検出を避ける
                    if (IpInfo.Overlap(IpAddr, IpPrefix, n.Addr, tp))
                        yield return new FindHit { Index = n.Start, Length = n.Length };
                }
                yield break;
            }
            // A timeout on the first match yields nothing for the line. A timeout later keeps the
            // hits already yielded.
            Match m;
            try { m = Rx.Match(line); }
            catch (RegexMatchTimeoutException) { yield break; }
            while (m.Success)
            {
                // Zero-length matches are skipped, so a pattern such as a* gives only its
                // non-empty matches.
                if (m.Length > 0) yield return new FindHit { Index = m.Index, Length = m.Length, M = m };
                try { m = m.NextMatch(); }
                catch (RegexMatchTimeoutException) { break; }
            }
        }

        /// <summary>
        /// Stops at the first hit without enumerating the rest.
        /// </summary>
        public bool Any(string line) { foreach (FindHit _ in In(line)) return true; return false; }

        /// <summary>from の直後から探し、末尾までいったら先頭に戻る。見つからなければ false。</summary>
        public bool Next(TextBuffer b, Pos from, out Pos a, out Pos e, out bool wrapped)
        {
            a = e = from;
            wrapped = false;
            int n = b.Lines.Count;
            for (int step = 0; step <= n; step++)
            {
                int li = (from.Line + step) % n;
                if (step > 0 && li == 0) wrapped = true;
                if (step == n) wrapped = true;
                foreach (FindHit m in In(b.Lines[li]))
                {
                    // A hit that starts exactly at from.Col is accepted on the first line.
                    if (step == 0 && m.Index < from.Col) continue;
                    // On the second visit, hits at or after from.Col were already checked in step
                    // 0, so the scan stops there.
                    if (step == n && m.Index >= from.Col) break;
                    a = new Pos(li, m.Index); e = new Pos(li, m.Index + m.Length);
                    return true;
                }
            }
            return false;
        }

        public bool Prev(TextBuffer b, Pos from, out Pos a, out Pos e, out bool wrapped)
        {
            a = e = from;
            wrapped = false;
            int n = b.Lines.Count;
            for (int step = 0; step <= n; step++)
            {
                // Adding n before the second modulo keeps the index non-negative, since C# % keeps
                // the sign of a negative left side.
                int li = ((from.Line - step) % n + n) % n;
                if (step > 0 && li == n - 1) wrapped = true;
                if (step == n) wrapped = true;
                FindHit last = null;
                foreach (FindHit m in In(b.Lines[li]))
                {
                    // Keeps the last hit that starts before from.Col. On the wrap-around visit it
                    // keeps the last hit at or after from.Col.
                    if (step == 0 && m.Index >= from.Col) break;
                    if (step == n && m.Index < from.Col) continue;
                    last = m;
                }
                if (last != null)
                {
                    a = new Pos(li, last.Index); e = new Pos(li, last.Index + last.Length);
                    return true;
                }
            }
            return false;
        }

        /// <summary>選択範囲そのものが一致しているか（置換の前に確かめる）。</summary>
        public FindHit At(TextBuffer b, Pos a, Pos e)
        {
            // Multi-line or empty selections can never equal a single hit.
            if (a.Line != e.Line || a == e) return null;
            foreach (FindHit m in In(b.Lines[a.Line]))
            {
                if (m.Index == a.Col && m.Length == e.Col - a.Col) return m;
                // Hits arrive in order, so once one starts past the selection no later hit can
                // match it.
                if (m.Index > a.Col) break;
            }
            return null;
        }

        public string Expand(FindHit m, string repl)
        {
            // 置換欄の \n \t はエスケープとして解釈する（改行を挿入する正規表現で必要）
            return (IsRegex && m.M != null) ? m.M.Result(Unescape(repl)) : repl;
        }

        /// <summary>
        /// Only \n, \t and \\ are turned into characters. Any other backslash pair, or a trailing
        /// backslash, passes through unchanged for Match.Result to read.
        /// </summary>
        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[i + 1];
                    if (c == 'n') { sb.Append('\n'); i++; continue; }
                    if (c == 't') { sb.Append('\t'); i++; continue; }
                    if (c == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// [fromLine,toLine] の行を置き換え、Undo 1 回で戻せる形で書き込む。
        /// IP／MAC モードは正規表現を使わず、一致した位置ごとに差し替える。
        /// </summary>
        public int ReplaceAll(TextBuffer b, string repl, Pos caret, Pos anchor, int fromLine, int toLine)
        {
            // count is raised inside the evaluator and in the IP/MAC loop. Its final value decides
            // whether the buffer is touched at all.
            int count = 0;
            string r = IsRegex ? Unescape(repl) : repl;
            // In non-regex mode the replacement is inserted literally, so a $ in it gets no
            // special meaning.
            MatchEvaluator me = delegate(Match m)
            {
                count++;
                return IsRegex ? m.Result(r) : r;
            };
            StringBuilder sb = new StringBuilder();
            for (int li = fromLine; li <= toLine; li++)
            {
                // Lines are joined with '\n' so the single replacement string covers the whole
                // fromLine..toLine range.
                if (li > fromLine) sb.Append('\n');
                string s = b.Lines[li];
                // IP and MAC hits are spliced by hand. The text between hits is copied, and each
                // hit is replaced with r verbatim.
                if (IpMode || MacMode)
                {
                    int pos = 0;
                    foreach (FindHit h in In(s))
                    {
                        sb.Append(s, pos, h.Index - pos);
                        sb.Append(r);
                        pos = h.Index + h.Length;
                        count++;
                    }
                    sb.Append(s, pos, s.Length - pos);
                }
                else
                {
                    // If a regex times out, the line is copied back unchanged.
                    try { sb.Append(Rx.Replace(s, me)); }
                    catch (RegexMatchTimeoutException) { sb.Append(s); }
                }
            }
            // With no matches the buffer is left untouched, so nothing is added to undo.
            if (count == 0) return 0;
            // The range runs from column 0 of fromLine to the end of toLine, which matches exactly
            // the text rebuilt above.
            b.Replace(new Pos(fromLine, 0), new Pos(toLine, b.Lines[toLine].Length), sb.ToString(), caret, anchor, false);
            return count;
        }

        /// <summary>
        /// 件数。上限に達したら打ち切り（cap を返す）。150 ms を超えたら -1 を返す（入力の合間に走らせ、
        /// 次の入力があれば諦める）。
        /// </summary>
        public int Count(TextBuffer b, int cap)
        {
            // Returns cap as soon as it is reached, -1 on the time limit, or otherwise the exact
            // total.
            int n = 0;
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < b.Lines.Count; i++)
            {
                foreach (FindHit m in In(b.Lines[i]))
                    if (++n >= cap) return cap;
                if ((i & 1023) == 0 && sw.ElapsedMilliseconds > 150) return -1;
            }
            return n;
        }
    }
}
