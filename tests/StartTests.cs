/*
 * Tests how documents start and round-trip. The form opens either a file or a new path, which
 * shows as one empty line with the file name in the title. DocFile.Load reports the encoding, BOM,
 * line end and a binary flag, and Save reproduces the original bytes exactly. Binary input is
 * refused with null, and TextBuffer groups typing and batches into undo steps.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Ixvavex.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsOnAFileOrOnANewPath()
        {
            using (var f = H.Open("hostname sw1\n!\nend", "sw.cfg"))
            {
                Assert.Equal(new[] { "hostname sw1", "!", "end" }, f.Lines);
                Assert.Equal("sw.cfg - Vega", f.Text);
            }
            using (var f = new TestForm(H.TestPath("new.cfg")))
            {
                Assert.Equal(new[] { "" }, f.Lines);
                Assert.Equal("new.cfg - Vega", f.Text);
            }
        }

        [Theory]
        [InlineData(932, false, "\r\n")]
        [InlineData(51932, false, "\n")]
        [InlineData(65001, true, "\r\n")]
        [InlineData(1200, true, "\n")]
        public void LoadAndSaveKeepEncodingBomAndLineEnds(int cp, bool bom, string eol)
        {
            string text = "スイッチの設定メモ" + eol + "ポート Gi1/0/2 を止める予定" + eol + "end";
            // Code page 65001 is built with UTF8Encoding so that the bom flag decides whether a
            // preamble exists; the other pages come from Encoding.GetEncoding.
            Encoding enc = cp == 65001 ? new UTF8Encoding(bom) : Encoding.GetEncoding(cp);
            // The preamble is prepended only when bom is set, so in the cases without it Load must
            // recognise the encoding from the content alone.
            byte[] bytes = (bom ? enc.GetPreamble() : new byte[0]).Concat(enc.GetBytes(text)).ToArray();
            string p = H.TestPath("enc.txt");
            File.WriteAllBytes(p, bytes);

            DocFile d; bool bin;
            Assert.Equal(text, DocFile.Load(p, null, out d, out bin));
            Assert.False(bin);
            Assert.Equal(cp, d.Enc.CodePage);
            Assert.Equal(bom, d.Bom);
            Assert.Equal(eol, d.Eol);
            d.Save(p, text);
            // Saving the loaded text again must reproduce the original bytes, preamble and line
            // ends included.
            Assert.Equal(bytes, File.ReadAllBytes(p));
        }

        [Fact]
        public void BinaryFilesAreRefused()
        {
            string p = H.TestPath("x.bin");
            File.WriteAllBytes(p, new byte[] { 0x4D, 0x5A, 0x90, 0x00, 0x03, 0x00, 0x41, 0x42 });
            DocFile d; bool bin;
            Assert.Null(DocFile.Load(p, null, out d, out bin));
            Assert.True(bin);
        }

        [Fact]
        public void TypingUndoesByWordAndABatchAsOneStep()
        {
            var b = new TextBuffer();
            Pos p = new Pos(0, 0), c, a;
            // Each character goes in as its own Replace with the trailing true, which returns the
            // new caret. Undo later removes " cd" and then "ab", so the typing is grouped by word.
            foreach (char ch in "ab cd") p = b.Replace(p, p, ch.ToString(), p, p, true);
            // This makes "ab cd" the saved state that Dirty is measured against.
            b.MarkSaved();
            b.Begin(p, p);
            b.Replace(new Pos(0, 0), new Pos(0, 0), "[", p, p);
            // The second insert uses column 6 because "[" has already shifted "ab cd" one column
            // to the right.
            b.Replace(new Pos(0, 6), new Pos(0, 6), "]", p, p);
            b.Commit(new Pos(0, 7));
            Assert.Equal("[ab cd]", b.Lines[0]);
            Assert.True(b.Dirty);

            Assert.True(b.Undo(out c, out a));
            Assert.Equal("ab cd", b.Lines[0]);
            // Undoing the Begin/Commit batch returns to the saved text, so Dirty clears.
            Assert.False(b.Dirty);
            Assert.True(b.Undo(out c, out a));
            Assert.Equal("ab", b.Lines[0]);
            Assert.True(b.Undo(out c, out a));
            Assert.Equal("", b.Lines[0]);
            Assert.False(b.Undo(out c, out a));
            Assert.True(b.Redo(out c));
            Assert.Equal("ab", b.Lines[0]);
            // Redo reports the caret as it was after the redone "ab", at column 2.
            Assert.Equal(new Pos(0, 2), c);
        }
    }
}
