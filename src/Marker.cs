/*
 * Markers pair a term with a case-insensitive, culture-invariant regex that matches it only as a
 * whole token. Each marker can count its matches over a set of lines and takes a tint from a fixed
 * palette. MarkerBar paints the current Items list as chips sized to their text and count, and
 * records each chip's rectangle during paint. It uses those rectangles to turn clicks into Jump
 * (next or previous) and Remove events. Hit-testing therefore relies on the last paint, and chips
 * that don't fit before the clear button are neither drawn nor clickable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ixvavex
{
    // A highlighted term with its colour, its hit count and the pattern that finds it.
    class Marker
    {
        public string Text;
        /// <summary>
        /// Hue wraps this index with modulo, so 7 picks the same tint as 1.
        /// </summary>
        public int Color;       // index into Hues
        /// <summary>
        /// Nothing here updates this; the bar only displays it, and paints zero in the error
        /// colour.
        /// </summary>
        public int Count;
        public Regex Rx;

        public const int Max = 6;
        public static readonly Color[] Hues =
        {
            System.Drawing.Color.FromArgb(0xE5, 0xC0, 0x7B), System.Drawing.Color.FromArgb(0x98, 0xC3, 0x79),
            System.Drawing.Color.FromArgb(0x61, 0xAF, 0xEF), System.Drawing.Color.FromArgb(0xE0, 0x6C, 0x9F),
            System.Drawing.Color.FromArgb(0xD1, 0x8A, 0x4F), System.Drawing.Color.FromArgb(0xB0, 0x7C, 0xE8),
        };
        public Color Hue { get { return Hues[Color % Hues.Length]; } }
        /// <summary>
        /// Chip fill: the hue mixed into the supplied background at 0.36 through FlatBtn.Mix, while
        /// MarkerBar's resting border uses 0.6 of the same mix.
        /// </summary>
        public Color Bg(Color back) { return FlatBtn.Mix(back, Hue, 0.36); }

        public static Marker Make(string text, int color)
        {
            var m = new Marker { Text = text, Color = color };
            // The regex is built once here, so changing Text later leaves Rx matching the old term
            // until Make is called again.
            m.Rx = new Regex(WordPattern(text), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return m;
        }
        // "CS3" must not light up inside "CS30", but "100%" (ends in a symbol) must still match.
        public static string WordPattern(string text)
        {
            // Escaping makes every character literal, so a term like "a.b" matches only a dot and
            // not any character.
            string e = Regex.Escape(text);
            // A leading guard is added only when the term starts with a word character: no word
            // character right before it, and no word character followed by one of / . : - either,
            // so "CS3" is rejected in "x.CS3".
            if (IsW(text[0])) e = @"(?<!\w|\w[/.:-])" + e;
            // The trailing guard mirrors this: "CS3" fails in "CS30" and in "CS3.1" but matches in
            // "CS3." at line end or "CS3, ok"; "100%" ends in a symbol, so it gets no trailing
            // guard.
            if (IsW(text[text.Length - 1])) e = e + @"(?!\w|[/.:-]\w)";
            return e;
        }
        /// <summary>
        /// Decides which ends need a guard: letters, digits or underscore.
        /// </summary>
        static bool IsW(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

        public IEnumerable<Match> In(string line)
        {
            // Empty lines and lines over 20000 characters yield nothing, so they add nothing to
            // CountIn either.
            if (line.Length == 0 || line.Length > 20000) yield break;
            // Matches don't overlap, because NextMatch resumes after the previous match: "%%" in
            // "%%%" is found once.
            for (var m = Rx.Match(line); m.Success; m = m.NextMatch()) yield return m;
        }
        // Counts every match on every line: "abc" on "abcabc" is 2.
        public int CountIn(IList<string> lines)
        {
            // The 20000-character cutoff in In applies here too, so very long lines never add to
            // the count.
            int n = 0;
            foreach (string line in lines)
                foreach (Match m in In(line)) n++;
            return n;
        }
    }

    // The strip under the log: every marker with its live hit count, plus a button that
    // clears all of them.
    class MarkerBar : Control
    {
        private readonly Font font;
        /// <summary>
        /// Rebuilt on every paint, in Items order, and holds only the chips actually drawn; HotAt
        /// searches it for clicks and hover.
        /// </summary>
        private readonly List<KeyValuePair<Rectangle, Marker>> hot = new List<KeyValuePair<Rectangle, Marker>>();
        private Rectangle clearRect;
        /// <summary>
        /// -1 means nothing is hovered, an index means a chip in hot, and 999 means the clear
        /// button; OnPaint highlights only the matching one.
        /// </summary>
        private int hover = -1;
        /// <summary>
        /// The bar never notices edits to this list by itself, so callers must Invalidate for
        /// chips, counts and hit areas to update.
        /// </summary>
        public List<Marker> Items = new List<Marker>();

        public event Action<Marker, int> Jump;      // dir: 1 next, -1 previous
        public event Action<Marker> Remove;         // null = everything

        public MarkerBar(Font f)
        {
            font = f;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // Not selectable, so clicking the bar does not move focus away from the control that
            // holds it.
            SetStyle(ControlStyles.Selectable, false);
            Dock = DockStyle.Bottom;
            Height = f.Height + 10;
            Visible = false;
        }

        /// <summary>
        /// An index into hot matches the Items index, because drawing stops at the first chip that
        /// doesn't fit.
        /// </summary>
        int HotAt(Point p) { for (int i = 0; i < hot.Count; i++) if (hot[i].Key.Contains(p)) return i; return -1; }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The clear button is tested first and reacts only to the left button; Remove(null)
            // asks for every marker to go.
            if (clearRect.Contains(e.Location)) { if (e.Button == MouseButtons.Left && Remove != null) Remove(null); return; }
            int i = HotAt(e.Location);
            if (i < 0) return;
            Marker m = hot[i].Value;
            if (e.Button == MouseButtons.Right) { if (Remove != null) Remove(m); return; }
            // Shift reverses the jump direction; middle clicks do nothing.
            if (e.Button == MouseButtons.Left && Jump != null) Jump(m, (ModifierKeys & Keys.Shift) != 0 ? -1 : 1);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Repaints only when the hovered target changes, not on every move.
            int h = clearRect.Contains(e.Location) ? 999 : HotAt(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover != -1) { hover = -1; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.BgLog);
            var fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsClipping;
            using (var pen = new Pen(Theme.Divider)) g.DrawLine(pen, 0, 0, Width, 0);
            hot.Clear();

            string lbl = L.T("マーカー", "Markers");
            int x = 10, lw = Ui.TW(lbl, font);
            TextRenderer.DrawText(g, lbl, font, new Rectangle(x, 0, lw + 4, Height), Theme.Dim, fl);
            x += lw + 12;

            string clr = L.T("すべて消す", "Clear all");
            int clrW = Ui.TW(clr, font) + 16;
            // The clear button is placed before the chips so the loop knows where to stop:
            // right-aligned with a 6 px margin, its width the label plus 16.
            clearRect = new Rectangle(Width - clrW - 6, 3, clrW, Height - 6);

            for (int i = 0; i < Items.Count; i++)
            {
                Marker m = Items[i];
                string num = m.Count.ToString();
                // The text part is capped at 220 px and ellipsized. Chip width is 10 + text + 8 +
                // count + 10, so text 60 and count 8 give 96.
                int txW = Math.Min(Ui.TW(m.Text, font), 220), nW = Ui.TW(num, font);
                var r = new Rectangle(x, 3, 10 + txW + 8 + nW + 10, Height - 6);
                // A chip that would come within 8 px of the clear button ends the loop, so later
                // markers get no chip and can't be clicked.
                if (r.Right > clearRect.Left - 8) break;
                using (var b = new SolidBrush(m.Bg(Theme.BgLog))) g.FillRectangle(b, r);
                using (var pen = new Pen(hover == i ? m.Hue : FlatBtn.Mix(Theme.BgLog, m.Hue, 0.6))) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                TextRenderer.DrawText(g, m.Text, font, new Rectangle(r.X + 10, 0, txW + 4, Height), Theme.HeaderAct, fl);
                TextRenderer.DrawText(g, num, font, new Rectangle(r.X + 10 + txW + 8, 0, nW + 4, Height), m.Count == 0 ? Theme.Err : Theme.Text, fl);
                hot.Add(new KeyValuePair<Rectangle, Marker>(r, m));
                x = r.Right + 6;
            }

            string hint = L.T("クリックで次へ（Shift で前へ）・右クリックで消す・F8 で次のマーカーへ", "Click: next (Shift: prev) / right-click: remove / F8: next marker");
            // The hint fills the gap left after the chips and is drawn only when more than 80 px
            // remain.
            int hintW = clearRect.Left - x - 12;
            if (hintW > 80) TextRenderer.DrawText(g, hint, font, new Rectangle(x + 6, 0, hintW, Height), Theme.Faint, fl);

            if (hover == 999) using (var b = new SolidBrush(FlatBtn.Mix(Theme.BgLog, Theme.Text, 0.08))) g.FillRectangle(b, clearRect);
            using (var pen = new Pen(Theme.Border)) g.DrawRectangle(pen, clearRect.X, clearRect.Y, clearRect.Width - 1, clearRect.Height - 1);
            TextRenderer.DrawText(g, clr, font, clearRect, Theme.Dim, fl | TextFormatFlags.HorizontalCenter);
        }
    }
}
