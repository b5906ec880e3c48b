/*
 * Finds where the name or number at the caret is defined and used in a config: a port in any
 * spelling of its name, a lag, a VLAN number or an ACL name. Parse turns the caret's token into a
 * RefQuery, and Run scans every line for the same thing. A hit is a definition when its line
 * starts a block, which the caller's predicate tells. Ifaces lists the port-name abbreviations
 * that Flaps.Key folds into one key, so both features spell a port the same way.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixvavex
{
    /// <summary>What F12 looks for. Title is shown in the list header and in the not-found message.</summary>
    internal sealed class RefQuery
    {
        public enum Kinds { Port, Lag, Vlan, Acl }
        public Kinds Kind;
        /// <summary>
        /// The port key from Flaps.Key, the ACL name, or the lag or VLAN number.
        /// </summary>
        public string Key;
        public string Title;
    }

    /// <summary>One occurrence; Def is true where it defines the name.</summary>
    internal sealed class RefHit
    {
        public int Line, Col, Len;
        public bool Def;
    }

    internal static class Refs
    {
        private const RegexOptions O = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

        /// <summary>
        /// {the shortest accepted abbreviation, the full lower-case name}. Flaps.Key takes the
        /// first entry whose abbreviation begins the written word and whose name begins with it,
        /// so Gi1/0/2, gi 1/0/2 and GigabitEthernet1/0/2 share one key.
        /// </summary>
        public static readonly string[][] Ifaces =
        {
            new[] { "fa", "fastethernet" },
            new[] { "fo", "fortygigabitethernet" },
            new[] { "gi", "gigabitethernet" },
            new[] { "te", "tengigabitethernet" },
            new[] { "hu", "hundredgige" },
            new[] { "eth", "ethernet" },
            new[] { "po", "port-channel" },
            new[] { "vl", "vlan" },
            new[] { "lo", "loopback" },
            new[] { "tu", "tunnel" },
            new[] { "mgmt", "mgmt" },
        };

        // 名前、空白 1 つまで、数字を / . : でつないだもの（Gi1/0/2・gi 1/0/2・Vlan10）
        private static readonly Regex PortRx = new Regex(@"(?<![\w/.:-])(?<w>[a-z][a-z-]*)(?<sp> ?)(?<n>\d+(?:[/.:]\d+)*)(?![\w/-]|[.:]\d)", O);
        // vlan の後ろの番号の並び（vlan 10・allowed vlan 10,20-30・vlan add 10）
        private static readonly Regex VlanRx = new Regex(@"(?<![\w-])vlan\s+(?:(?:add|remove|except)\s+)?(?<list>\d+(?:-\d+)?(?:,\d+(?:-\d+)?)*)(?![\w-])", O);
        private static readonly Regex NumRx = new Regex(@"(?<a>\d+)(?:-(?<b>\d+))?");
        // channel-group N・lag N・interface lag N
        private static readonly Regex LagRx = new Regex(@"(?<![\w-])(?:channel-group|lag)\s+(?<n>\d+)(?![\w-])", O);
        // ACL を名指しする言葉の次の語
        private static readonly Regex AclRx = new Regex(@"(?<![\w-])(?:access-list|access-group|access-class|traffic-filter|match\s+ip\s+address)\s+(?:(?:extended|standard)\s+)?(?<name>\S+)", O);

        /// <summary>
        /// The first match of rx whose group g holds col; a caret right after the text counts.
        /// </summary>
        private static Match At(Regex rx, string s, int col, string g)
        {
            foreach (Match m in rx.Matches(s))
            {
                Group k = m.Groups[g];
                if (col >= k.Index && col <= k.Index + k.Length) return m;
            }
            return null;
        }

        /// <summary>
        /// True when the written word is one of Ifaces, so the key is that name plus the number.
        /// </summary>
        private static bool IsPort(Match m, out string key)
        {
            key = Flaps.Key(m.Value);
            foreach (string[] a in Ifaces)
                if (key == a[1] + m.Groups["n"].Value) return true;
            return false;
        }

        private static RefQuery Vlan(int n) { return new RefQuery { Kind = RefQuery.Kinds.Vlan, Key = n.ToString(), Title = "VLAN " + n }; }
        private static RefQuery Lag(int n) { return new RefQuery { Kind = RefQuery.Kinds.Lag, Key = n.ToString(), Title = "Port-channel " + n }; }

        /// <summary>
        /// Reads the token at the caret: an ACL name, a number in a vlan list, the number of a
        /// channel-group or lag, or a port name (Port-channel and Vlan ports become the lag and
        /// the VLAN). Null when the caret is on nothing of these.
        /// </summary>
        public static RefQuery Parse(List<string> lines, int line, int col)
        {
            string s = lines[line];
            Match g = At(AclRx, s, col, "name");
            if (g != null) return new RefQuery { Kind = RefQuery.Kinds.Acl, Key = g.Groups["name"].Value, Title = "ACL " + g.Groups["name"].Value };
            int n;
            foreach (Match v in VlanRx.Matches(s))
                foreach (Match d in Regex.Matches(v.Groups["list"].Value, @"\d+"))
                {
                    int a = v.Groups["list"].Index + d.Index;
                    if (col >= a && col <= a + d.Length && int.TryParse(d.Value, out n)) return Vlan(n);
                }
            g = At(LagRx, s, col, "n");
            if (g != null && int.TryParse(g.Groups["n"].Value, out n)) return Lag(n);
            g = At(PortRx, s, col, "0");
            string key;
            if (g == null || !IsPort(g, out key)) return null;
            if (int.TryParse(g.Groups["n"].Value, out n))
            {
                if (key.StartsWith("vlan")) return Vlan(n);
                if (key.StartsWith("port-channel")) return Lag(n);
            }
            return new RefQuery { Kind = RefQuery.Kinds.Port, Key = key, Title = g.Value };
        }

        /// <summary>
        /// Every occurrence in line order, at most cap. Ports match by key, a lag also by its
        /// channel-group and lag numbers, a VLAN wherever a vlan list holds it (ranges too) or
        /// Vlan N is written, and an ACL where its name follows an ACL word.
        /// </summary>
        public static List<RefHit> Run(RefQuery q, List<string> lines, Func<int, bool> startsBlock, int cap)
        {
            var hits = new List<RefHit>();
            int num;
            int.TryParse(q.Key, out num);
            for (int i = 0; i < lines.Count && hits.Count < cap; i++)
            {
                string s = lines[i];
                var row = new List<RefHit>();
                Action<int, int> add = delegate(int col, int len) { row.Add(new RefHit { Line = i, Col = col, Len = len }); };
                if (q.Kind == RefQuery.Kinds.Acl)
                {
                    foreach (Match m in AclRx.Matches(s))
                        if (m.Groups["name"].Value == q.Key) add(m.Groups["name"].Index, m.Groups["name"].Length);
                }
                else
                {
                    if (q.Kind == RefQuery.Kinds.Vlan)
                        foreach (Match v in VlanRx.Matches(s))
                            foreach (Match d in NumRx.Matches(v.Groups["list"].Value))
                            {
                                int a, b;
                                int.TryParse(d.Groups["a"].Value, out a);
                                if (!d.Groups["b"].Success || !int.TryParse(d.Groups["b"].Value, out b)) b = a;
                                if (a <= num && num <= b) add(v.Groups["list"].Index + d.Index, d.Length);
                            }
                    if (q.Kind == RefQuery.Kinds.Lag)
                        foreach (Match m in LagRx.Matches(s))
                        {
                            int a;
                            if (int.TryParse(m.Groups["n"].Value, out a) && a == num) add(m.Index, m.Length);
                        }
                    // Vlan10 is the VLAN's own port; "vlan 10" with a space is the list above.
                    string want = q.Kind == RefQuery.Kinds.Port ? q.Key : (q.Kind == RefQuery.Kinds.Lag ? "port-channel" : "vlan") + num;
                    foreach (Match m in PortRx.Matches(s))
                    {
                        string key;
                        if (IsPort(m, out key) && key == want && (q.Kind != RefQuery.Kinds.Vlan || m.Groups["sp"].Length == 0)) add(m.Index, m.Length);
                    }
                }
                if (row.Count == 0) continue;
                row.Sort((x, y) => x.Col.CompareTo(y.Col));
                bool def = startsBlock(i);
                foreach (RefHit h in row)
                {
                    if (hits.Count >= cap) break;
                    h.Def = def;
                    hits.Add(h);
                }
            }
            return hits;
        }
    }
}
