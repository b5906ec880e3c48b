/*
 * Tests the heading outline: Ctrl+B lists heading lines in file order, the filter narrows them
 * regardless of case, and Down and Return in the filter move the caret. In a captured session, the
 * lines Prompts.Find marks become the top-level headers for block ends and folding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Ixvavex.Tests
{
    public class OutlineTests
    {
        /// <summary>
        /// Keeps only the string of each int/string pair in the "shown" list, in list order.
        /// </summary>
        static string[] Shown(OutlinePanel o)
        {
            return ((List<KeyValuePair<int, string>>)H.Field(o, "shown")).Select(it => it.Value).ToArray();
        }

        [Fact]
        public void CtrlBListsTheHeadingsFiltersThemAndJumps()
        {
            using (var f = H.Open(H.Config))
            {
                f.Press(Keys.Control | Keys.B);
                var o = f.Find<OutlinePanel>();
                Assert.True(o.Visible);
                Assert.Equal(new[] { "vlan 10", "vlan 20", "interface GigabitEthernet1/0/1", "interface GigabitEthernet1/0/2",
                                     "interface Port-channel1", "interface Vlan10", "interface Vlan99", "ip access-list extended USER-IN",
                                     "line vty 0 4" }, Shown(o));
                o.Filter.Text = "VLAN";
                Assert.Equal(new[] { "vlan 10", "vlan 20", "interface Vlan10", "interface Vlan99" }, Shown(o));
                H.Key(o.Filter, Keys.Down);
                Assert.Equal(5, f.Ed.Caret.Line);
                H.Key(o.Filter, Keys.Down);
                H.Key(o.Filter, Keys.Return);
                Assert.Equal(f.Ed.Buf.Lines.IndexOf("interface Vlan10"), f.Ed.Caret.Line);
            }
        }

        [Fact]
        public void PromptLinesOfACaptureAreTheHeadings()
        {
            var capture = new List<string> { "sw-core1#show interfaces status", "Port  Status", "Gi1/0/1  connected", "",
                                             "rtr1>sh ip route", "  10.0.0.0/8 is subnetted", "sw-core1#" };
            bool[] p = Prompts.Find(capture);
            // Entry 6 is a bare prompt with nothing after it, and it is still marked.
            Assert.Equal(new[] { true, false, false, false, true, false, true }, p);
            // Text with no prompt line at all gives null, not an all-false array.
            Assert.Null(Prompts.Find(H.Config.Split('\n').ToList()));

            var ed = new EditorControl();
            ed.Buf.SetAll(string.Join("\n", capture));
            Assert.Equal(new List<int> { 0, 4 }, ed.TopHeaders());
            Assert.Equal(2, ed.BlockEnd(0));
            ed.MoveTo(new Pos(1, 0), false);
            Assert.True(ed.FoldAtCaret(true));
            Assert.True(ed.IsFolded(0));
        }
    }
}
