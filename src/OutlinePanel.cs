/*
 * Lists the document's headings in a panel docked at the left, under a filter box, and paints the
 * list by hand. SetItems replaces the headings, and the filter keeps those whose text holds what
 * is typed. sel indexes the shown list: Up/Down in the box and SetCurrent move it, and scroll
 * keeps it in view. A click or Enter raises Jump with the heading's line and then Done; Up/Down
 * raise only Jump, so focus stays in the box. Esc is left to the owner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex
{
    /// <summary>目次。見出しを並べ、絞り込み欄に打った文字を含むものだけを出す</summary>
    internal class OutlinePanel : Control
    {
        public readonly TextBox Filter;
        public event Action<int> Jump;
        public event Action Done;

        private readonly Font font;
        private List<KeyValuePair<int, string>> items = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// The items whose text holds the filter, in order; sel and scroll index this list.
        /// </summary>
        private readonly List<KeyValuePair<int, string>> shown = new List<KeyValuePair<int, string>>();
        private Func<int, bool> isFolded;
        private int sel = -1, scroll, rowH;
        private const int Pad = 6;

        public OutlinePanel(Font f)
        {
            font = f;
            // Made first, because setting Width below already lays the list out under it.
            Filter = new TextBox { Font = f, BorderStyle = BorderStyle.FixedSingle, Location = new Point(Pad, Pad),
                                   Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Font = f;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so a click on the list leaves focus where it was.
            SetStyle(ControlStyles.Selectable, false);
            Dock = DockStyle.Left;
            Visible = false;
            rowH = f.Height + 6;
            Width = f.Height * 16;
            Filter.Width = Width - Pad * 2 - 1;
            Controls.Add(Filter);
            Retheme();
            Filter.TextChanged += delegate { Refilter(); };
            Filter.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    e.SuppressKeyPress = true;
                    if (shown.Count == 0) return;
                    sel = Math.Max(0, Math.Min(shown.Count - 1, sel + (e.KeyCode == Keys.Down ? 1 : -1)));
                    ShowSel();
                    if (Jump != null) Jump(shown[sel].Key);
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Pick(sel);
                }
            };
        }

        /// <summary>
        /// items are the heading lines and their trimmed text; isFolded is asked at each paint.
        /// </summary>
        public void SetItems(List<KeyValuePair<int, string>> list, Func<int, bool> folded)
        {
            items = list;
            isFolded = folded;
            Refilter();
        }

        /// <summary>
        /// Highlights the item of that heading line, none for -1, without raising any event.
        /// </summary>
        public void SetCurrent(int line)
        {
            int i = shown.FindIndex(it => it.Key == line);
            if (i == sel) return;
            sel = i;
            ShowSel();
        }

        public void Retheme()
        {
            Filter.BackColor = Theme.Bg;
            Filter.ForeColor = Theme.Text;
            Invalidate();
        }

        /// <summary>
        /// Keeps the selected heading when it still shows, else selects the first one.
        /// </summary>
        private void Refilter()
        {
            int line = sel >= 0 && sel < shown.Count ? shown[sel].Key : -1;
            string f = Filter.Text.Trim();
            shown.Clear();
            foreach (var it in items)
                if (it.Value.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) shown.Add(it);
            sel = shown.FindIndex(it => it.Key == line);
            if (sel < 0 && f.Length > 0 && shown.Count > 0) sel = 0;
            ShowSel();
        }

        private void Pick(int i)
        {
            if (i >= 0 && i < shown.Count && Jump != null) Jump(shown[i].Key);
            if (Done != null) Done();
        }

        private int ListTop { get { return Filter.Bottom + Pad; } }
        private int RowsVis { get { return Math.Max(1, (Height - ListTop) / rowH); } }

        private void ShowSel()
        {
            if (sel >= 0 && sel < scroll) scroll = sel;
            else if (sel >= scroll + RowsVis) scroll = sel - RowsVis + 1;
            scroll = Math.Max(0, Math.Min(scroll, shown.Count - RowsVis));
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); ShowSel(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || e.Y < ListTop) return;
            int i = scroll + (e.Y - ListTop) / rowH;
            if (i < shown.Count) { sel = i; Invalidate(); Pick(i); }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            scroll = Math.Max(0, Math.Min(scroll - Math.Sign(e.Delta) * 3, shown.Count - RowsVis));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.BgLog);
            var fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            int top = ListTop, markW = Ui.TW("▾", font) + 4;
            if (shown.Count == 0)
                TextRenderer.DrawText(g, items.Count == 0 ? L.T("見出しがありません", "No headings") : L.T("一致する見出しがありません", "No matching headings"),
                    font, new Rectangle(Pad + 4, top, Width - Pad * 2, rowH), Theme.Faint, fl);
            for (int i = scroll, y = top; i < shown.Count && y < Height; i++, y += rowH)
            {
                var r = new Rectangle(0, y, Width - 1, rowH);
                if (i == sel) using (var b = new SolidBrush(Theme.CursorAct)) g.FillRectangle(b, r);
                bool folded = isFolded != null && isFolded(shown[i].Key);
                TextRenderer.DrawText(g, folded ? "▸" : "▾", font, new Rectangle(Pad, y, markW, rowH), folded ? Theme.Accent : Theme.Faint, fl);
                TextRenderer.DrawText(g, shown[i].Value, font, new Rectangle(Pad + markW, y, Width - Pad * 2 - markW, rowH),
                    i == sel ? Theme.CursorText : Theme.Text, fl);
            }
            using (var p = new Pen(Theme.Divider)) g.DrawLine(p, Width - 1, 0, Width - 1, Height);
        }
    }
}
