/*
 * Finds dotted-quad IPv4 addresses in one line of text and derives subnet facts from them. A regex
 * tokenizer yields raw addresses, each with an optional /nn. Nets then joins an address with a
 * mask that follows it into one network. ParseNet, CopyChoices and At all go through Nets, so they
 * agree on where an address starts and ends. Addresses are held as a uint in host order, with the
 * first octet in the top byte, and Mask, S and Kind all work on that form. At hands a hit to
 * Build, which fills in the rows and the one-line summary of an IpHit.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixvavex
{
    /// <summary>
    /// Turns an IPv4 address (or a range such as
    /// <c>192.168.1.10/24</c>) into the other forms a writer usually needs:
    /// the network address, the broadcast address, the mask, the wildcard
    /// mask, and how many hosts fit in the range.
    ///
    /// Deliberately narrow: it handles well-formed dotted-quad IPv4 only.
    /// It will not try to guess whether a three-number string is a version.
    /// </summary>
    internal static class IpInfo
    {
        /// <summary>
        /// One regex match that passed the octet and prefix checks; Start and End are character
        /// offsets into the line.
        /// </summary>
        private class Tok
        {
            public int Start;
            public int End;         // exclusive, INCLUDING a trailing /24
            public uint Addr;       // host bit order
            public int Prefix = -1; // -1 = no /nn
        }

        // 999.1.2.3 and 10.0.0.0.0 are not addresses; \b would still let the
        // first through on its tail.
        private static readonly Regex Rx =
            new Regex(
                @"(?<![\w.])([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})(?:/([0-9]{1,2}))?(?!\w|\.\d|/\d)",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the accepted addresses of a line in left-to-right order. A match with an octet
        /// over 255, an octet with a leading zero, or a prefix over 32 is dropped silently.
        /// </summary>
        private static List<Tok> Tokens(string line)
        {
            var r = new List<Tok>();
            // No dot, no address; very long lines are skipped.
            if (line.Length > 4000 || line.IndexOf('.') < 0) return r;
            foreach (Match m in Rx.Matches(line))
            {
                uint a = 0;
                bool ok = true;
                for (int g = 1; g <= 4; g++)
                {
                    int v = int.Parse(m.Groups[g].Value);
                    // 010 is 10 here but 8 (octal) to some other parsers —
                    // reject it rather than guess.
                    if (v > 255 || (m.Groups[g].Length > 1 && m.Groups[g].Value[0] == '0'))
                        ok = false;
                    a = (a << 8) | (uint)(v & 255);
                }
                if (!ok) continue;
                var t = new Tok { Start = m.Index, End = m.Index + m.Length, Addr = a };
                // Group 5 is the optional /nn; End already covers it because it is part of the
                // match.
                if (m.Groups[5].Success)
                {
                    int p = int.Parse(m.Groups[5].Value);
                    if (p > 32) continue; // 192.168.1.0/40 is not a thing
                    t.Prefix = p;
                }
                r.Add(t);
            }
            return r;
        }

        private static int MaskBits(uint m)
        {
            // A netmask is N ones followed by 32-N zeros, so ~m + 1 has at
            // most one bit set (it wraps to 0 for /0).
            uint inv = ~m;
            if ((inv & (inv + 1)) != 0) return -1;
            int n = 0;
            // Shifting left until m is zero counts the top bit on each round; for a contiguous
            // mask that is its number of ones.
            for (; m != 0; m <<= 1) n += (int)(m >> 31);
            return n;
        }

        /// <summary>
        /// Formats a host-order address back to dotted quad; 0xC0A8010A gives 192.168.1.10.
        /// </summary>
        public static string S(uint a)
        {
            return (a >> 24) + "." + ((a >> 16) & 255) + "." + ((a >> 8) & 255) + "." + (a & 255);
        }

        /// <summary>
        /// p == 0 is special-cased because C# keeps only the low five bits of a uint shift count,
        /// so a shift by 32 would leave all ones instead of zero. Expects p in 0..32; Mask(24) is
        /// 0xFFFFFF00.
        /// </summary>
        public static uint Mask(int p) { return p == 0 ? 0u : 0xFFFFFFFFu << (32 - p); }

        /// <summary>
        /// Checks run in order and the first hit wins, so the exact values 0 and all-ones are named
        /// before the range tests; anything that matches none is reported as public.
        /// </summary>
        private static string Kind(uint a)
        {
            uint o1 = a >> 24, o2 = (a >> 16) & 255;
            if (a == 0) return L.T("未指定（0.0.0.0）", "Unspecified (0.0.0.0)");
            if (a == 0xFFFFFFFFu) return L.T("ブロードキャスト", "Broadcast");
            if (o1 == 10) return L.T("プライベート（10.0.0.0/8）", "Private (10.0.0.0/8)");
            if (o1 == 172 && o2 >= 16 && o2 <= 31) return L.T("プライベート（172.16.0.0/12）", "Private (172.16.0.0/12)");
            if (o1 == 192 && o2 == 168) return L.T("プライベート（192.168.0.0/16）", "Private (192.168.0.0/16)");
            if (o1 == 100 && o2 >= 64 && o2 <= 127) return L.T("共有アドレス（100.64.0.0/10、CGNAT）", "Shared address (100.64.0.0/10, CGNAT)");
            if (o1 == 127) return L.T("ループバック（127.0.0.0/8）", "Loopback (127.0.0.0/8)");
            if (o1 == 169 && o2 == 254) return L.T("リンクローカル（169.254.0.0/16）", "Link-local (169.254.0.0/16)");
            if (o1 >= 224 && o1 <= 239) return L.T("マルチキャスト（224.0.0.0/4）", "Multicast (224.0.0.0/4)");
            if (o1 >= 240) return L.T("予約済み（240.0.0.0/4）", "Reserved (240.0.0.0/4)");
            return L.T("グローバル", "Public");
        }

        /// <summary>
        /// A tokenised address/prefix pair. Both editors want the same two
        /// rules: a trailing /nn belongs to the address, and an address
        /// followed by a mask ("192.168.1.10 255.255.255.0") is a network,
        /// whether the mask is the netmask or the wildcard mask. ACLs are
        /// written with the latter, and a one-token-at-a-time matcher would
        /// split that into an address, a prefix of 255, and a bare 0.
        /// </summary>
        public class Net
        {
            public int Start;
            public int Length;
            /// <summary>
            /// -1 when the address stood alone, with neither a /nn nor a mask after it.
            /// </summary>
            public int Prefix;
            public uint Addr;
            /// <summary>The pair was address+wildcard-mask.</summary>
            public bool Wild;
        }

        /// <summary>
        /// Walks the tokens once. A token without /nn may take the next token as its mask; the loop
        /// then skips that token so it is not reported again.
        /// </summary>
        public static List<Net> Nets(string line)
        {
            var toks = Tokens(line);
            var r = new List<Net>(toks.Count);
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                int end = t.End;
                int prefix = t.Prefix;
                bool wild = false;
                // A pair is formed only when neither side has its own /nn and only whitespace lies
                // between them; the Start check makes sure that gap is not empty.
                if (prefix < 0 && i + 1 < toks.Count
                    && toks[i + 1].Prefix < 0
                    && line.Substring(t.End, toks[i + 1].Start - t.End).Trim().Length == 0
                    && toks[i + 1].Start > t.End)
                {
                    uint m = toks[i + 1].Addr;
                    int netmaskBits = MaskBits(m);        // 255.255.255.0
                    int wildBits = MaskBits(~m);          // 0.0.0.255
                    // A zero mask after a non-zero address is the wildcard
                    // form of a single host. Otherwise prefer the netmask, so
                    // deny 10.0.0.0 255.0.0.0 still means 10.0.0.0/8, and
                    // fall back to reading it as a wildcard mask.
                    if (m == 0 && t.Addr != 0)
                    {
                        prefix = 32;       // host 10.1.1.1 0.0.0.0
                        wild = true;
                    }
                    else if (netmaskBits >= 0)
                        prefix = netmaskBits;
                    else if (wildBits >= 0)
                    {
                        prefix = wildBits;
                        wild = true;
                    }
                    // A next token that is neither kind of mask, such as a second plain address,
                    // leaves prefix at -1, and both tokens stay separate.
                    if (prefix >= 0)
                    {
                        end = toks[i + 1].End;
                        i++;           // the pair is one object
                    }
                }
                // When a pair was formed, Length spans the mask too, so hit tests cover both
                // halves.
                r.Add(new Net { Start = t.Start, Length = end - t.Start,
                                Prefix = prefix, Addr = t.Addr, Wild = wild });
            }
            return r;
        }

        /// <summary>
        /// Accepts only a string that is, after trimming, exactly one address, network or
        /// address-mask pair. A bare address comes back as /32. On false, addr is 0 and prefix is
        /// -1.
        /// </summary>
        public static bool ParseNet(string s, out uint addr, out int prefix)
        {
            addr = 0; prefix = -1;
            s = s.Trim();
            // Parsed through the same tokenizer as the editor, so the display
            // bar and the popup cannot disagree about what a word means.
            var nets = Nets(s);
            if (nets.Count != 1 || nets[0].Start != 0 || nets[0].Length != s.Length)
                return false;
            addr = nets[0].Addr;
            prefix = nets[0].Prefix < 0 ? 32 : nets[0].Prefix;
            return true;
        }

        /// <summary>Do the two networks share any addresses?</summary>
        public static bool Overlap(uint a, int ap, uint b, int bp)
        {
            int p = Math.Min(ap, bp);
            uint m = Mask(p);
            return (a & m) == (b & m);
        }

        /// <summary>
        /// The things worth putting on the clipboard when the caret is on an
        /// address. Nothing under it → null.
        /// </summary>
        public static List<string[]> CopyChoices(string line, int col)
        {
            // Each entry is a label and the text to copy. The first network whose span holds col
            // wins, and col equal to the end still counts, so a caret just after the address finds
            // it.
            foreach (var t in Nets(line))
            {
                if (col < t.Start || col > t.Start + t.Length) continue;
                var c = new List<string[]>();
                if (t.Prefix < 0)
                {
                    c.Add(new[] { L.T("アドレス", "Address"), S(t.Addr) });
                    c.Add(new[] { "/32", S(t.Addr) + "/32" });
                    return c;
                }
                uint m = Mask(t.Prefix), net = t.Addr & m;
                c.Add(new[] { "CIDR", S(net) + "/" + t.Prefix });
                c.Add(new[] { L.T("ネットワークアドレス", "Network address"), S(net) });
                c.Add(new[] { L.T("マスク", "Mask"), S(m) });
                c.Add(new[] { L.T("ワイルドカード", "Wildcard"), S(~m) });
                c.Add(new[] { L.T("ネットワーク＋マスク", "Network + mask"), S(net) + " " + S(m) });
                c.Add(new[] { L.T("ネットワーク＋ワイルドカード", "Network + wildcard"), S(net) + " " + S(~m) });
                if (t.Addr != net)
                    // Only when it differs from the network address.
                    c.Add(new[] { L.T("このアドレス", "This address"), S(t.Addr) });
                return c;
            }
            return null;
        }

        public static IpHit At(string line, int col)
        {
            // Uses the same hit rule as CopyChoices; returns null when col is on no address.
            foreach (var t in Nets(line))
            {
                // 255.255.255.0 sits to the right of its own address.
                if (col < t.Start || col > t.Start + t.Length) continue;
                return Build(t.Addr, t.Prefix, t.Wild, t.Start, t.Length);
            }
            return null;
        }

        /// <summary>
        /// p of -1 means a lone address, so only the address and its kind are shown.
        /// </summary>
        private static IpHit Build(uint addr, int p, bool wild, int start, int len)
        {
            var hit = new IpHit { Start = start, Length = len };
            var rows = new List<string[]>();
            string kind = Kind(addr);

            if (p < 0)
            {
                rows.Add(new[] { L.T("アドレス", "Address"), S(addr) });
                rows.Add(new[] { L.T("種別", "Type"), kind });
                hit.Summary = S(addr) + "　" + kind;
                hit.Rows = rows.ToArray();
                return hit;
            }

            uint mask = Mask(p), net = addr & mask;
            uint wildcard = ~mask, broadcast = net | wildcard;
            string cidr = S(net) + "/" + p;

            rows.Add(new[] { L.T("ネットワーク", "Network"), cidr });
            rows.Add(new[] { L.T("マスク", "Mask"), S(mask) + L.T("　（ワイルドカード ", "  (wildcard ") + S(wildcard) + L.T("）", ")") });

            // /31 counts both addresses as usable and /32 the single host. Otherwise the first and
            // last addresses are dropped, so /24 gives .1 to .254 and 254 hosts. The count is
            // taken as long, so /0 yields 4294967294.
            string range;
            if (p == 0 && addr == 0) range = L.T("すべてのアドレス（デフォルトルート）", "All addresses (default route)");
            else if (p == 32) range = S(addr) + L.T("（この 1 台）", " (single host)");
            else if (p == 31) range = S(net) + L.T(" 〜 ", " - ") + S(broadcast) + L.T("（2 台。対向接続用）", " (2, point-to-point)");
            else range = S(net + 1) + L.T(" 〜 ", " - ") + S(broadcast - 1) + L.F("（{0:N0} 台）", " ({0:N0} hosts)", (long)broadcast - net - 1);
            rows.Add(new[] { L.T("ホストの範囲", "Host range"), range });

            // /31 and /32 have no separate broadcast address, so that row is omitted.
            if (p < 31)
                rows.Add(new[] { L.T("ブロードキャスト", "Broadcast"), S(broadcast) });

            if (p < 31 && p > 0 && !wild)
            {
                if (addr == net) rows.Add(new[] { L.T("このアドレス", "This address"), L.T("ネットワークアドレスそのもの", "The network address itself") });
                else if (addr == broadcast) rows.Add(new[] { L.T("このアドレス", "This address"), L.T("ブロードキャストアドレスそのもの", "The broadcast address itself") });
                else rows.Add(new[] { L.T("このアドレス", "This address"), L.F("{0}（範囲の {1:N0} 番目）", "{0} (host #{1:N0})", S(addr), (long)addr - net) });
            }

            if (p != 0 || addr != 0)
                rows.Add(new[] { L.T("種別", "Type"), kind });

            hit.Rows = rows.ToArray();
            // /31, /32 and the default route reuse the range text. Other prefixes show the first
            // to last host, the count and the broadcast address.
            hit.Summary = cidr + "　" + (p >= 31 || (p == 0 && addr == 0)
                ? range
                : S(net + 1) + L.T("〜", "-") + S(broadcast - 1) + L.F("（{0:N0} 台）　BC ", " ({0:N0})  BC ", (long)broadcast - net - 1) + S(broadcast));
            return hit;
        }
    }
}
