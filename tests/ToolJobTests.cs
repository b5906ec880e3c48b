/*
 * Tests tool commands end to end through key presses on an opened form. They cover table sorting
 * and column deletion, the timeline and log-time parsing, pairing of link down and up events,
 * markers, address and MAC tools, cleaning captured output, view keys, settings and themes, dialog
 * layout, keyword colouring, the shortcut panel and closing. Table mode and log cleaning are each
 * checked to undo with a single Ctrl+Z.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Ixvavex.Tests
{
    /// <summary>J13–J25: table, timeline, link flaps, markers, address tools, log cleaning, view, settings, keys, close.</summary>
    public class ToolJobTests
    {
        /// <summary>
        /// Calls the dialog's non-public ProcessCmdKey through reflection with an empty Message, so
        /// a key reaches the dialog's shortcut handling without a real window message; the bool
        /// result is discarded.
        /// </summary>
        static void DialogKey(Form d, Keys k)
        {
            var m = new Message();
            d.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { m, k });
        }

        [Fact]
        public void TableModeSortsAColumnAndAppliesAsOneEdit()
        {
            string csv = "host,ip,vlan\nprinter,192.168.10.40,10\npc-101,192.168.10.23,10\nphone-7,192.168.20.7,20";
            using (var f = H.Open(csv + "\n\nend"))
            {
                // The caret sits inside the table, on row 2, and the blank line and "end" below it
                // must stay untouched.
                f.Ed.MoveTo(new Pos(2, 0), false);
                H.Answer(f, d => { DialogKey(d, Keys.S); DialogKey(d, Keys.Return); });
                f.Press(Keys.Control | Keys.T);
                // The header stays on top, and the data rows are ordered by the first column: "pc"
                // before "ph" before "pr".
                Assert.Equal(new[] { "host,ip,vlan", "pc-101,192.168.10.23,10", "phone-7,192.168.20.7,20", "printer,192.168.10.40,10", "", "end" }, f.Lines);
                // One Ctrl+Z restores the whole original text, so the sort went in as a single
                // edit.
                f.Type(Keys.Control | Keys.Z);
                Assert.Equal(csv + "\n\nend", string.Join("\n", f.Lines));
            }
        }

        [Fact]
        public void AnAlignedTableLosesADeletedColumn()
        {
            var m = TableModel.Parse(new List<string> {
                "Port      Name               Status       Vlan",
                "Gi1/0/1   uplink to rtr1     connected    trunk",
                "Gi1/0/2   pc-101             notconnect   10" });
            // "uplink to rtr1" contains spaces, yet there are four columns, so column breaks
            // follow the alignment and not every space.
            Assert.Equal(4, m.Cols);
            Assert.Equal(1, m.Head);
            Assert.True(m.DeleteCol(1));
            // After "Name" is deleted, "Status" starts at column 10, where "Name" was, and the
            // remaining padding is kept.
            Assert.Equal("Port      Status       Vlan\nGi1/0/1   connected    trunk\nGi1/0/2   notconnect   10", m.ToText());

            var boxed = TableModel.Parse(new List<string> { "+---------+------+", "| Port    | Vlan |", "+---------+------+", "| Gi1/0/1 | 10   |", "+---------+------+" });
            // Head is 1 for a plain header line and 3 for the boxed layout, where the header row
            // sits between two border lines.
            Assert.Equal(3, boxed.Head);
        }

        [Fact]
        public void TimelineCountsEveryStampedLine()
        {
            // Three stamp styles appear: ISO with an offset, separate date= and time= fields, and
            // month-day without a year. The unstamped line is not counted.
            using (var f = H.Open("2026-07-03T10:00:05+09:00 sw1 %LINK-3-UPDOWN: Interface Gi1/0/2, changed state to down\n" +
                                  "date=2026-07-03 time=10:01:00 devname=fw1 level=warning\nno time here\n" +
                                  "Jul  3 10:20:00 fw1 kernel: eth1: Link is Down"))
            {
                f.Press(Keys.Control | Keys.L);
                var t = f.Find<TimelinePanel>();
                Assert.True(t.Visible);
                Assert.True(t.HasTimes);
                Assert.Equal(3, t.Stamped);
            }
            long ticks; TimeSpan off;
            // The year and zero offset passed in yield to the stamp's own +09:00. The ticks come
            // back normalised, so 10:00:05 at +09:00 becomes 01:00:05, and off returns nine hours.
            Assert.True(LogTime.Parse("2026-07-03T10:00:05+09:00 sw1", 2026, TimeSpan.Zero, out ticks, out off));
            Assert.Equal(new DateTime(2026, 7, 3, 1, 0, 5), new DateTime(ticks));
            Assert.Equal(TimeSpan.FromHours(9), off);
        }

        [Fact]
        public void LinkFlapsPairEachDownWithTheNextUpOfThatPort()
        {
            string log = string.Join("\n", new[] {
                "2026-07-03T10:00:05+09:00 sw1 %LINK-3-UPDOWN: Interface GigabitEthernet1/0/2, changed state to down",
                "2026-07-03T10:00:05+09:00 sw1 %LINEPROTO-5-UPDOWN: Line protocol on Interface GigabitEthernet1/0/2, changed state to down",
                "2026-07-03T10:00:35+09:00 sw1 %LINK-3-UPDOWN: Interface GigabitEthernet1/0/2, changed state to up",
                "2026-07-03T10:00:36+09:00 sw1 %LINEPROTO-5-UPDOWN: Line protocol on Interface GigabitEthernet1/0/2, changed state to up",
                "2026-07-03T10:03:10+09:00 sw1 %LINK-3-UPDOWN: Interface Gi1/0/3, changed state to down",
                "2026-07-03T10:05:40+09:00 sw1 %LINK-3-UPDOWN: Interface GigabitEthernet1/0/3, changed state to up",
                "2026-07-03T10:07:00+09:00 sw1 %LINK-3-UPDOWN: Interface GigabitEthernet1/0/2, changed state to down",
                "Jul  3 10:20:00 fw1 kernel: eth1: Link is Down",
                "Jul  3 10:20:09 fw1 kernel: eth1: Link is Up 1000 Mbps Full Duplex" });
            using (var f = H.Open(log))
            {
                f.Press(Keys.Control | Keys.K);
                var refs = f.Find<ResultPanel>();
                var rows = (List<ResultRow>)H.Field(refs, "rows");
                Assert.Equal(new[] { "Down 0", "Up 2", "Down 4", "Up 5", "Down 6", "Down 7", "Up 8" }, rows.Select(r => r.Kind + " " + r.Line));
                Assert.Equal("Gi1/0/3", rows[3].Context);
                // From character 9 onward the text gives the duration: 10:03:10 to 10:05:40 is
                // 2m30s.
                Assert.Equal("up  down for 2m30s", rows[3].Text.Substring(9));
                Assert.EndsWith("not recovered (no up until end of file)", rows[4].Text);
                // Four downs, three of them paired, across three ports: Gi1/0/2, Gi1/0/3 and eth1.
                Assert.StartsWith("Link up/down  4 downs (3 recovered, 1 not recovered)  3 ports    ", (string)H.Field(refs, "title"));
                f.Press(Keys.Control | Keys.K);
                Assert.False(refs.Visible);
            }
        }

        [Fact]
        public void MarkersCountStepAndToggleOff()
        {
            using (var f = H.Open("interface Gi1/0/1\n shutdown\n no shutdown\ninterface Gi1/0/2\n shutdown"))
            {
                var bar = f.Find<MarkerBar>();
                f.Ed.MoveTo(new Pos(1, 3), false);
                f.Press(Keys.Control | Keys.M);
                Assert.True(bar.Visible);
                Assert.Equal(3, bar.Items[0].Count);
                f.Press(Keys.F8);
                Assert.Equal(new Pos(2, 4), f.Ed.SelStart);
                Assert.Equal("shutdown", f.Ed.SelText);
                f.Press(Keys.Control | Keys.M);
                Assert.False(bar.Visible);
            }
        }

        [Fact]
        public void AltMRewritesAMacAndAltIOffersTheNetworkForms()
        {
            using (var f = H.Open(" description pc-101 0050.56a1.2b3c\n ip address 192.168.10.1 255.255.255.0"))
            {
                // Column 22 is inside the dotted MAC, and "&R" rewrites it in place as
                // hyphen-separated upper-case pairs.
                f.Ed.MoveTo(new Pos(0, 22), false);
                f.Press(Keys.Alt | Keys.M);
                H.Choose("&R");
                Assert.Equal(" description pc-101 00-50-56-A1-2B-3C", f.Lines[0]);

                f.Ed.MoveTo(new Pos(1, 14), false);
                f.Press(Keys.Alt | Keys.I);
                string[] items = H.Menu().Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
                Assert.Contains("&1\u3000CIDR\u3000192.168.10.0/24", items);
                Assert.Contains("&2\u3000Network address\u3000192.168.10.0", items);
                Assert.Contains("&3\u3000Mask\u3000255.255.255.0", items);
                Assert.Contains("&4\u3000Wildcard\u30000.0.0.255", items);
                H.Menu().Close();
            }
        }

        [Fact]
        public void AddressDetailsGiveTheRangeAndTheMacNotations()
        {
            L.Init("en");
            string line = " ip address 10.99.0.2 255.255.255.0";
            Assert.Equal("10.99.0.0/24\u300010.99.0.1-10.99.0.254 (254)  BC 10.99.0.255", IpInfo.At(line, 13).Summary);
            Assert.Null(IpInfo.At(line, 3));
            // The summary gives three notations and then the kind; a first byte of 00 has the
            // group bit clear, hence Unicast.
            Assert.Equal("00:50:56:a1:2b:3c\u30000050.56a1.2b3c\u300000-50-56-A1-2B-3C\u3000Unicast", MacInfo.At("mac 0050.56a1.2b3c", 18).Summary);
        }

        [Fact]
        public void CleanLogRemovesPagerPromptsControlCharactersAndTrailingBlanks()
        {
            // The capture holds an escape sequence after trailing padding, a pager prompt erased
            // by backspaces and spaces before a real row, a highlighted pager prompt, and a
            // percentage pager prompt.
            string capture = "sw1#show int status\nPort      Status   \u001b[7m\n" +
                             " --More-- \b\b\b\b\b\b\b\b\b\b          \b\b\b\b\b\b\b\b\b\bGi1/0/4   disabled   \n" +
                             "\u001b[7m--More--\u001b[m\n--More--(96%)--\nsw1#";
            using (var f = H.Open(capture))
            {
                H.Answer(f, d => H.Click(d, "Yes"));
                f.Press(Keys.Control | Keys.Shift | Keys.L);
                // The pager lines vanish, the row after the backspaces survives and trailing
                // blanks are trimmed.
                Assert.Equal(new[] { "sw1#show int status", "Port      Status", "Gi1/0/4   disabled", "sw1#" }, f.Lines);
                f.Type(Keys.Control | Keys.Z);
                Assert.Equal(capture, string.Join("\n", f.Lines));
            }
        }

        [Fact]
        public void ViewKeysWrapAndZoom()
        {
            using (var f = H.Open("hostname sw1"))
            {
                f.Press(Keys.Control | Keys.W);
                Assert.True(f.Ed.Wrap);
                // The font grows by one point, from 11 to 12, and Ctrl+0 returns it to 11.
                f.Press(Keys.Control | Keys.Oemplus);
                Assert.Equal(12f, f.Ed.EditFont.SizeInPoints);
                f.Press(Keys.Control | Keys.D0);
                Assert.Equal(11f, f.Ed.EditFont.SizeInPoints);
            }
        }

        [Fact]
        public void SettingsApplyAndSaveOnOkAndRevertOnCancel()
        {
            using (var f = H.Open("hostname sw1"))
            {
                // Choosing item 2 and OK gives a tab size of 8, which is written to the ini file
                // as Tab=8.
                H.Answer(f, d => { ((ComboBox)H.Field(d, "tabBox")).SelectedIndex = 2; H.Click(d, "OK"); });
                f.Press(Keys.Control | Keys.Oemcomma);
                Assert.Equal(8, f.Ed.TabSize);
                Assert.Contains("Tab=8", File.ReadAllText(Cfg.IniPath));

                int preview = 0;
                // Choosing item 0 changes the tab size to 2 while the dialog is still open, and
                // Cancel puts 8 back.
                H.Answer(f, d => { ((ComboBox)H.Field(d, "tabBox")).SelectedIndex = 0; preview = f.Ed.TabSize; H.Click(d, "Cancel"); });
                f.Press(Keys.Control | Keys.Oemcomma);
                Assert.Equal(2, preview);
                Assert.Equal(8, f.Ed.TabSize);
            }
            string p = H.TestPath("red.nushtheme");
            File.WriteAllText(p, "[Theme]\nBase=Light\n[Colors]\nAccent=FF0000\n");
            // The theme file sets Accent on a Light base; mode 3 plus ApplyTheme make Accent pure
            // red and IsLight true.
            Cfg.SetTheme(3, Ini.Load(p), "red");
            Cfg.ApplyTheme();
            Assert.Equal(3, Cfg.ThemeMode);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), Theme.Accent.ToArgb());
            Assert.True(Theme.IsLight);
        }

        class AnchoredDialog : IxvavexDialog
        {
            /// <summary>
            /// In a 300×200 client area this leaves margins of 20 on the right and 12 at the bottom
            /// before the dialog is shown.
            /// </summary>
            public readonly Button Ok = new Button { Bounds = new Rectangle(200, 160, 80, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            public AnchoredDialog() { ClientSize = new Size(300, 200); Controls.Add(Ok); }
        }

        [Fact]
        public void DialogsKeepEdgeAnchoredButtonsInPlaceUnderTheHeader()
        {
            using (var d = new AnchoredDialog())
            {
                d.Show();
                // After Show, the margins measure 13 and 21.
                Assert.Equal(13, d.ClientSize.Height - d.Ok.Bottom);
                Assert.Equal(21, d.ClientSize.Width - d.Ok.Right);
            }
        }

        [Fact]
        public void KeywordRulesParseWithErrorsAndColourWholeWords()
        {
            L.Init("en");
            var errors = new List<string>();
            // Each line is a colour and then a word. "pink" is rejected with a 1-based line
            // number, which leaves one rule.
            List<KeyRule> rules = Keywords.Parse("red down\npink foo", errors);
            Assert.Single(rules);
            Assert.Equal(new[] { "Line 2: Unknown color \"pink\"" }, errors);
            string s = "shutdown; link down";
            int[] hue = new int[s.Length];
            Keywords.Paint(rules, s, 0, s.Length, hue);
            // hue stays -1 where no rule matched. The "down" inside "shutdown" at 4 is not a whole
            // word, while "down" at 15 to 18 is painted 0.
            Assert.Equal(new[] { -1, 0, 0, 0, 0 }, new[] { hue[4], hue[15], hue[16], hue[17], hue[18] });
        }

        [Fact]
        public void KeyListPanelTogglesAndF1ShowsTheShortcuts()
        {
            using (var f = H.Open("hostname sw1"))
            {
                var keys = f.Find<KeyPanel>();
                f.Press(Keys.Control | Keys.OemPeriod);
                Assert.True(keys.Visible);
                f.Press(Keys.Control | Keys.OemPeriod);
                Assert.False(keys.Visible);
                string title = null;
                H.Answer(f, d => { title = d.Text; d.Close(); });
                f.Press(Keys.F1);
                Assert.Equal("Vega 0.17.1  Keyboard shortcuts", title);
            }
        }

        [Fact]
        public void ClosingSavesTheWindowAndViewUnlessCancelled()
        {
            using (var f = H.Open("hostname sw1"))
            {
                // An unsaved "x" makes Close ask first, and Cancel keeps the form open and
                // visible.
                f.Chars("x");
                H.Answer(f, d => H.Click(d, "Cancel"));
                f.Close();
                Assert.False(f.IsDisposed);
                Assert.True(f.Visible);
                // Undo returns to the loaded text, so this Close needs no answer and disposes the
                // form.
                f.Ed.Undo();
                f.Close();
                Assert.True(f.IsDisposed);
            }
            // Closing writes the Window, Edit and View sections to the ini file.
            string ini = File.ReadAllText(Cfg.IniPath);
            Assert.Contains("[Window]", ini);
            Assert.Contains("[Edit]", ini);
            Assert.Contains("[View]", ini);
        }
    }
}
