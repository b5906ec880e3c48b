/*
 * Tests the reference finder. Refs.Parse reads the token at a line and column into a RefQuery with
 * a kind and a title, or returns null where nothing is referable. Refs.Run then scans the lines
 * for hits and flags definitions through a caller-supplied block-start predicate. The F12 test
 * drives the same path through the editor and its results panel, and F4 steps from the caret's row
 * to the next one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Ixvavex.Tests
{
    public class RefsTests
    {
        static readonly List<string> Lines = H.Config.Split('\n').ToList();

        /// <summary>
        /// Takes the first line containing line and sets the column just past the first occurrence
        /// of after in it, so the query sits inside the token being asked about.
        /// </summary>
        static RefQuery At(string line, string after)
        {
            int ln = Lines.FindIndex(s => s.Contains(line));
            return Refs.Parse(Lines, ln, Lines[ln].IndexOf(after) + after.Length);
        }

        /// <summary>The hit texts, "def" marking a definition; an unindented line followed by an indented one starts a block.</summary>
        static string[] Run(RefQuery q, List<string> lines)
        {
            return Refs.Run(q, lines, ln => !lines[ln].StartsWith(" ") && ln + 1 < lines.Count && lines[ln + 1].StartsWith(" "), 100)
                       .Select(h => (h.Def ? "def " : "") + lines[h.Line].Substring(h.Col, h.Len)).ToArray();
        }

        [Fact]
        public void F12OnAVlanNumberListsItsDefinitionsAndUses()
        {
            using (var f = H.Open(H.Config))
            {
                f.CaretAfter("switchport access vlan 10");
                f.Press(Keys.F12);
                var refs = f.Find<ResultPanel>();
                Assert.True(refs.Visible);
                var rows = (List<ResultRow>)H.Field(refs, "rows");
                Assert.Equal(new[] { "vlan 10", "switchport trunk allowed vlan 10,20,99", "switchport access vlan 10",
                                     "switchport trunk allowed vlan 10,20,99", "interface Vlan10" }, rows.Select(r => r.Text));
                // Exactly two of the five rows are definitions, and the access line under the
                // caret keeps its file-order place instead of coming first.
                Assert.Equal(2, rows.Count(r => r.Def));
                f.Press(Keys.F4);
                // The caret was on row 2, the access line, so F4 lands on row 3, the second trunk
                // line; LastIndexOf is used because that text occurs twice.
                Assert.Equal(Lines.LastIndexOf(" switchport trunk allowed vlan 10,20,99"), f.Ed.Caret.Line);
            }
        }

        [Fact]
        public void PortsMatchEverySpellingOfTheirName()
        {
            var log = new List<string> { "interface GigabitEthernet1/0/3", " description printer", "Interface Gi1/0/3, changed state to down",
                                         "port gi 1/0/3 and Gi1/0/30", "Gi1/0/3.100 up" };
            RefQuery q = Refs.Parse(log, 2, log[2].IndexOf("Gi") + 2);
            Assert.Equal(RefQuery.Kinds.Port, q.Kind);
            Assert.Equal("Gi1/0/3", q.Title);
            Assert.Equal(new[] { "def GigabitEthernet1/0/3", "Gi1/0/3", "gi 1/0/3" }, Run(q, log));
        }

        [Fact]
        public void LagsVlansAndAclsAreReadFromTheirContext()
        {
            RefQuery lag = At("channel-group 1", "channel-group 1");
            Assert.Equal("Port-channel 1", lag.Title);
            Assert.Equal(new[] { "channel-group 1", "def Port-channel1" }, Run(lag, Lines));
            // The title is the same whether the query comes from the member's channel-group line
            // or from the interface heading.
            Assert.Equal("Port-channel 1", At("interface Port-channel1", "Port-").Title);

            Assert.Equal("VLAN 99", At("interface Vlan99", "Vlan9").Title);
            var ranges = new List<string> { "vlan 25", " name X", "interface Gi1/0/1", " switchport trunk allowed vlan 10,20-30", " switchport access vlan 2", "interface Vlan25", " no shutdown" };
            // Column 6 of "vlan 25" falls inside "25", so the query is VLAN 25. "20-30" is a hit
            // because 25 lies within the range, "10" is not, and "access vlan 2" is not a hit
            // although 2 is a prefix of 25. The block heads "25" and "Vlan25" are the definitions.
            Assert.Equal(new[] { "def 25", "20-30", "def Vlan25" }, Run(Refs.Parse(ranges, 0, 6), ranges));

            RefQuery acl = At("ip access-group USER-IN", "USER");
            Assert.Equal("ACL USER-IN", acl.Title);
            Assert.Equal(new[] { "USER-IN", "USER-IN", "def USER-IN" }, Run(acl, Lines));
            // The column falls inside "10", giving two hits and no definition.
            Assert.Equal(new[] { "10", "10" }, Run(At("access-list 10", "access-list 1"), Lines));

            // A description and a hostname give no query at all.
            Assert.Null(At("description pc-101", "descr"));
            Assert.Null(At("hostname sw-core1", "sw-core1"));
        }
    }
}
