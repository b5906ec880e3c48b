/*
 * Finds interface up/down messages in log lines and pairs each Down with the next Up on the same
 * port into an outage. Match tries a list of vendor phrasings, and the first one that fits wins.
 * Key normalises the port name so different spellings pair up. Run scans every line, drops
 * protocol events for ports that also have link events, pairs the rest, then numbers the outages
 * per port. Dur formats an outage length for display.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixvavex
{
    /// <summary>
    /// 切り替え検出。インターフェースの Down/Up を
    /// Down→Up の組にまとめ、ポート別の回数を付けて行き来できる目次を作る。
    /// </summary>
    internal sealed class LinkEvent
    {
        /// <summary>
        /// Col and Len mark the port name inside the line. Line is filled in later by Run.
        /// </summary>
        public int Line, Col, Len;
        public string Port, Key;   // Key は比較用に寄せた名前
        public bool Up;
        public bool Proto;         // 回線ではなくプロトコルの状態
    }

    internal sealed class Flap
    {
        public string Port;
        public LinkEvent Down;
        public LinkEvent UpEv;     // 戻らなかった切り替えは null
        public int Nth, Total;     // このポートで何回目／全何回
        /// <summary>
        /// The line and time values stay -1 until set. UpLine and UpTime stay -1 for an outage that
        /// never came back up.
        /// </summary>
        public int DownLine = -1, UpLine = -1;
        public long DownTime = -1, UpTime = -1;
    }

    internal sealed class FlapResult
    {
        public int Ports;          // 対象のポート数
        public int Events;         // 数えたイベント数
        public int UpOnly;         // 先立つ Down のない Up
        public List<Flap> Flaps = new List<Flap>();
        public LogScan Scan;
    }

    internal static class Flaps
    {
        private const RegexOptions O = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
        // p が名前、s が状態。具体的な文を先に並べる。
        private const int ProtoPat = 1;
        /// <summary>
        /// Only the first pattern that matches is used, so a more specific message must come before
        /// a general one that would also catch it.
        /// </summary>
        private static readonly Regex[] Pats = new Regex[]
        {
            new Regex(@"Link status for interface (?<p>\S+?),? is (?<s>up|down)\b", O),
            new Regex(@"Line protocol on Interface (?<p>[\w/.:-]+), changed state to (?<s>up|down)\b", O),
            new Regex(@"\bInterface (?<p>[\w/.:-]+), changed state to (?:administratively )?(?<s>up|down)\b", O),
            new Regex(@"SNMP_TRAP_LINK_(?<s>UP|DOWN)\b.*?\bifName (?<p>[\w/.:-]+)", O),
            new Regex(@"\b(?<p>LAN\d+(?::\s*PORT\d+)?)\s*:?\s+link (?<s>up|down)\b", O),
            new Regex(@"\binterface=""?(?<p>[\w/.:-]+)""?[^\r\n]*?\bstatus=""?(?<s>up|down)\b", O),
            new Regex(@"\bInterface ""?(?<p>[\w/.:-]+?)""?,? (?:is|was turned|went|goes|link) (?<s>up|down)\b", O),
            new Regex(@"(?<![\w:./-])(?<p>[A-Za-z][\w/.-]*):? (?:NIC )?Link is (?<s>up|down)\b", O),
        };

        /// <summary>インターフェース名を切り替え検出向けに寄せる（表示名はそのまま使う）。</summary>
        public static string Key(string p)
        {
            // The letter prefix is matched to an alias entry when it begins with alias[0] and is
            // itself a prefix of alias[1]. For an entry {"gi","gigabitethernet"}, both Gi0/1 and
            // GigabitEthernet0/1 become gigabitethernet0/1.
            string k = p.ToLowerInvariant().Replace(" ", "");
            Match m = Regex.Match(k, @"^([a-z-]+)(\d.*)$");
            if (!m.Success) return k;
            string w = m.Groups[1].Value;
            foreach (string[] alias in Refs.Ifaces)
                if (w.StartsWith(alias[0]) && alias[1].StartsWith(w))
                    return alias[1] + m.Groups[2].Value;
            return k;
        }

        public static LinkEvent Match(string s)
        {
            // Empty lines, lines over 4000 characters and lines containing neither up nor down are
            // rejected before any regex runs.
            if (s.Length == 0 || s.Length > 4000) return null;
            if (s.IndexOf("up", StringComparison.OrdinalIgnoreCase) < 0 && s.IndexOf("down", StringComparison.OrdinalIgnoreCase) < 0) return null;
            for (int i = 0; i < Pats.Length; i++)
            {
                Match m = Pats[i].Match(s);
                if (!m.Success) continue;
                Group g = m.Groups["p"];
                // Surrounding quotes, commas and dots are stripped. If nothing is left, the next
                // pattern gets a try.
                string p = g.Value.Trim('"', ',', '.');
                if (p.Length == 0) continue;
                return new LinkEvent
                {
                    Col = g.Index + g.Value.IndexOf(p, StringComparison.Ordinal), Len = p.Length, Port = p, Key = Key(p),
                    Up = m.Groups["s"].Value.Equals("up", StringComparison.OrdinalIgnoreCase),
                    Proto = (i == ProtoPat)
                };
            }
            return null;
        }

        public static FlapResult Run(IList<string> lines)
        {
            // The scan's per-line Time array supplies the timestamps for each outage's Down and
            // Up.
            FlapResult r = new FlapResult { Scan = LogScan.Run(lines) };
            List<LinkEvent> evs = new List<LinkEvent>();
            HashSet<string> linkKeys = new HashSet<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                LinkEvent e = Match(lines[i]);
                if (e == null) continue;
                e.Line = i;
                evs.Add(e);
                // First pass: collect events and note which ports have link-level events, so the
                // second pass can drop their protocol events.
                if (!e.Proto) linkKeys.Add(e.Key);
            }
            Dictionary<string, Flap> open = new Dictionary<string, Flap>();
            HashSet<string> ports = new HashSet<string>();
            foreach (LinkEvent e in evs)
            {
                // Without this, a port reporting both link and protocol changes would count each
                // outage twice.
                if (e.Proto && linkKeys.Contains(e.Key)) continue;  // 同じポートの回線イベントがある
                r.Events++;
                ports.Add(e.Key);
                Flap f;
                if (!e.Up)
                {
                    // A repeated Down while an outage is open is ignored, but it still counts in
                    // Events.
                    if (open.ContainsKey(e.Key)) continue;  // Down の重複は束ねる
                    f = new Flap { Port = e.Port, Down = e, DownLine = e.Line, DownTime = r.Scan.Time[e.Line] };
                    open[e.Key] = f;
                    r.Flaps.Add(f);
                }
                else if (open.TryGetValue(e.Key, out f))
                {
                    // Closing the outage removes it from open, so the next Down on this port
                    // starts a new one.
                    f.UpEv = e; f.UpLine = e.Line; f.UpTime = r.Scan.Time[e.Line];
                    open.Remove(e.Key);
                }
                else
                    r.UpOnly++;
            }
            // Ports counts every key that had a kept event, including keys with only Up events.
            r.Ports = ports.Count;
            Dictionary<string, int> nth = new Dictionary<string, int>();
            foreach (Flap f in r.Flaps)
            {
                // Flaps are in the order of their Down lines, so Nth runs 1, 2, 3 per port in log
                // order.
                int n; nth.TryGetValue(f.Down.Key, out n);
                f.Nth = n + 1; nth[f.Down.Key] = n + 1;
            }
            // A second pass is needed because a port's total is known only after the first pass.
            // Two outages on one port get Nth 1 and 2, and both have Total 2.
            foreach (Flap f in r.Flaps) f.Total = nth[f.Down.Key];
            return r;
        }

        /// <summary>下がっていた時間を短く書く。</summary>
        public static string Dur(long ticks)
        {
            // A negative value, such as a missing time, gives an empty string.
            if (ticks < 0) return "";
            long s = ticks / TimeSpan.TicksPerSecond;
            // A positive value under one second gets its own text, so it is never shown as zero.
            // For 3725 seconds the hours branch gets 1 and 02.
            if (s < 60) return s == 0 && ticks > 0 ? L.T("1秒未満", "<1s") : L.F("{0}秒", "{0}s", s);
            if (s < 3600) return L.F("{0}分{1:00}秒", "{0}m{1:00}s", s / 60, s % 60);
            if (s < 86400) return L.F("{0}時間{1:00}分", "{0}h{1:00}m", s / 3600, s % 3600 / 60);
            return L.F("{0}日{1}時間", "{0}d{1}h", s / 86400, s % 86400 / 3600);
        }
    }
}
