/*
 * Drives the main form through opening, new, saving, the status bar's menus, typing, find, replace
 * and go to line. Keys go through TestForm's ProcessCmdKey, while drops and clicks call the
 * protected Control handlers by reflection. A modal dialog is answered by a timer that H.Answer
 * starts before the key or drop that opens it. Each test opens its own form on a file written to
 * the test folder and disposes it at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Ixvavex.Tests
{
    /// <summary>J2–J9: open, new, save, the status bar's menus, editing, find, replace, go to line.</summary>
    public class EditJobTests
    {
        /// <summary>
        /// Raises OnDragDrop directly with a file-drop data object holding one path, as if that
        /// file had been dragged onto the form; DoEvents then runs the messages the drop queued.
        /// </summary>
        static void Drop(Form f, string path)
        {
            var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { e });
            Application.DoEvents();
        }

        /// <summary>
        /// item indexes the form's barHot list of clickable rectangles; Refresh forces a paint of
        /// the bar before that list is read, and the left click lands in the middle of the chosen
        /// rectangle.
        /// </summary>
        static void Bar(TestForm f, int item)
        {
            var bar = (Control)H.Field(f, "bar");
            bar.Refresh();
            var hot = (List<KeyValuePair<Rectangle, Action<Point>>>)H.Field(f, "barHot");
            Rectangle r = hot[item].Key;
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
        }

        [Fact]
        public void OpenDetectsTheEncodingRefusesBinaryAndReportsMixedLineEnds()
        {
            // Code page 51932 is EUC-JP; the label check below expects it to be recognised from
            // the bytes alone.
            using (var f = H.Open(Encoding.GetEncoding(51932).GetBytes("機器の設定メモ\nポートを止める"), "memo.txt"))
            {
                Assert.Equal("機器の設定メモ", f.Lines[0]);
                Assert.Equal("EUC-JP", ((DocFile)H.Field(f, "doc")).EncLabel);

                string bin = H.TestPath("x.bin");
                // This file holds a zero byte and is expected to be refused; the dialog's first
                // label is captured before OK is clicked.
                File.WriteAllBytes(bin, new byte[] { 0x41, 0x00, 0x42 });
                string said = null;
                H.Answer(f, d => { said = d.Controls.OfType<Label>().First().Text; H.Click(d, "OK"); });
                Drop(f, bin);
                Assert.StartsWith("This doesn't look like a text file", said);
                // The refused drop leaves the open document and the title as they were.
                Assert.Equal("機器の設定メモ", f.Lines[0]);
                Assert.Equal("memo.txt - Vega", f.Text);

                string mixed = H.TestPath("mixed.txt");
                // CRLF, CRLF, LF and no final end: the lines split on either end, and the message
                // names the mix.
                File.WriteAllText(mixed, "a\r\nb\r\nc\nd");
                Drop(f, mixed);
                Assert.Equal(new[] { "a", "b", "c", "d" }, f.Lines);
                Assert.Equal("Mixed line endings. Saving will normalize them to CRLF", H.Field(f, "message"));
            }
        }

        [Fact]
        public void NewGivesAnEmptyUntitledDocument()
        {
            using (var f = H.Open("hostname sw1"))
            {
                f.Press(Keys.Control | Keys.N);
                Assert.Equal(new[] { "" }, f.Lines);
                Assert.Equal("Untitled - Vega", f.Text);
            }
        }

        [Fact]
        public void SaveKeepsTheEncodingAndAsksBeforeOverwritingAnOutsideChange()
        {
            // Code page 932 is Shift-JIS; the save must write the text back in it, CRLF ends
            // included.
            Encoding sjis = Encoding.GetEncoding(932);
            using (var f = H.Open(sjis.GetBytes("設定\r\nend\r\n"), "sjis.txt"))
            {
                string p = ((DocFile)H.Field(f, "doc")).Path;
                f.Chars("新");
                // ● in the title marks unsaved changes and goes away after the save.
                Assert.Equal("● sjis.txt - Vega", f.Text);
                f.Press(Keys.Control | Keys.S);
                Assert.Equal(sjis.GetBytes("新設定\r\nend\r\n"), File.ReadAllBytes(p));
                Assert.Equal("sjis.txt - Vega", f.Text);

                // After the file changes outside, the next save asks first; answering No leaves it
                // as the other program wrote it.
                File.WriteAllText(p, "changed by another program");
                f.Chars("x");
                H.Answer(f, d => H.Click(d, "No"));
                f.Press(Keys.Control | Keys.S);
                Assert.Equal("changed by another program", File.ReadAllText(p));
            }
        }

        [Fact]
        public void TheBarMenusChooseTheSavedEncodingAndLineEnds()
        {
            using (var f = H.Open("a\r\nb", "bar.txt"))
            {
                string p = ((DocFile)H.Field(f, "doc")).Path;
                // Item 3 opens the encoding menu and item 2 the line-end menu; Choose clicks the
                // last item holding the given text.
                Bar(f, 3);
                H.Choose("UTF-16LE");
                Bar(f, 2);
                H.Choose("LF（Unix");
                Assert.Equal("● bar.txt - Vega", f.Text);
                f.Press(Keys.Control | Keys.S);
                // The FF FE mark comes first, then two bytes per character, low byte first; the
                // CRLF became a single LF.
                Assert.Equal(new byte[] { 0xFF, 0xFE, (byte)'a', 0, (byte)'\n', 0, (byte)'b', 0 }, File.ReadAllBytes(p));
            }
        }

        [Fact]
        public void TypingUndoesAsAWordAndTabIndentsTheSelectedLines()
        {
            using (var f = H.Open("one\ntwo\nthree\nfour"))
            {
                f.Ed.MoveTo(new Pos(3, 4), false);
                f.Chars(" five");
                Assert.Equal("four five", f.Lines[3]);
                // One Ctrl+Z takes back all of " five".
                f.Type(Keys.Control | Keys.Z);
                Assert.Equal("four", f.Lines[3]);

                f.Ed.MoveTo(new Pos(0, 1), false);
                f.Ed.MoveTo(new Pos(2, 2), true);
                f.Type(Keys.Tab);
                Assert.Equal(new[] { "\tone", "\ttwo", "\tthree", "four" }, f.Lines);
                f.Type(Keys.Shift | Keys.Tab);
                Assert.Equal(new[] { "one", "two", "three", "four" }, f.Lines);
            }
        }

        [Fact]
        public void FindMatchesAddressesInsideANetworkAMacInAnyNotationAndReportsBadRegex()
        {
            using (var f = H.Open(H.Config + "remark \uff11\uff10.\uff19\uff19.\uff10.\uff19\n"))
            {
                f.Press(Keys.Control | Keys.F);
                var find = f.Find<FindPanel>();
                find.FindBox.Text = "10.99.0.0/24";
                Assert.Equal("10.99.0.2 255.255.255.0", f.Ed.SelText);
                Assert.Equal("IP range 2 matches", H.Field(find, "info"));
                f.Press(Keys.F3);
                Assert.Equal("10.99.0.0 0.0.0.255", f.Ed.SelText);

                // A MAC with colons finds the dotted form written in the config.
                find.FindBox.Text = "00:50:56:a1:2b:3c";
                f.Ed.MoveTo(new Pos(0, 0), false);
                f.Press(Keys.F3);
                Assert.Equal("0050.56a1.2b3c", f.Ed.SelText);

                f.Press(Keys.Alt | Keys.E);
                // After Alt+E, the unclosed parenthesis is reported as an invalid regular
                // expression.
                find.FindBox.Text = "vlan (";
                Assert.Equal("Invalid regular expression", H.Field(find, "info"));
            }
        }

        [Fact]
        public void ReplaceAllInSelectedLinesWithARegexIsOneUndoStep()
        {
            using (var f = H.Open("vlan 10\nvlan 20\nvlan 30\nvlan 40"))
            {
                f.Press(Keys.Control | Keys.R);
                var find = f.Find<FindPanel>();
                find.Rx.Press();
                find.SelOnly.Press();
                find.FindBox.Text = @"vlan (\d+)";
                find.ReplBox.Text = "VLAN-$1";
                f.Ed.MoveTo(new Pos(1, 0), false);
                f.Ed.MoveTo(new Pos(3, 0), true);
                // Ctrl+Enter in the find box replaces all; a single Undo then restores both lines.
                H.Key(find.FindBox, Keys.Control | Keys.Return);
                Assert.Equal(new[] { "vlan 10", "VLAN-20", "VLAN-30", "vlan 40" }, f.Lines);
                f.Ed.Undo();
                Assert.Equal(new[] { "vlan 10", "vlan 20", "vlan 30", "vlan 40" }, f.Lines);
            }
        }

        [Fact]
        public void GoToLineMovesOnlyForANumber()
        {
            using (var f = H.Open("a\nb\nc\nd"))
            {
                // The reply is set up before each key, because the dialog blocks that key's call
                // until it closes.
                Action<string> answer = s => H.Answer(f, d => { d.Controls.OfType<TextBox>().First().Text = s; H.Click(d, "OK"); });
                answer("3");
                f.Press(Keys.Control | Keys.G);
                Assert.Equal(new Pos(2, 0), f.Ed.Caret);
                // Text that is not a number leaves the caret where it was; Ctrl+J opens the same
                // dialog.
                answer("abc");
                f.Press(Keys.Control | Keys.J);
                Assert.Equal(new Pos(2, 0), f.Ed.Caret);
            }
        }
    }
}
