/*
 * Shows result rows in a bottom panel with a title bar and a close button, tracks one selected row
 * and one hovered row, and scrolls so the selection stays visible. SetRows replaces the list and
 * resizes the panel. Step, keys and clicks move the selection and raise Pick with the row and a
 * flag: true commits (Enter, click, Step with go), false only moves. The close button only raises
 * CloseAsked. All state sits in fields that OnPaint reads, so each change ends with Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex
{
    /// <summary>一覧の 1 行。Kind が null なら「定義／使用」を出す</summary>
    class ResultRow
    {
        public int Line, Col, Len;
        public bool Def;
        public string Context, Text, Kind;
        public Color KindColor;
    }

    /// <summary>検索結果の一覧</summary>
    class ResultPanel : Control
    {
        /// <summary>
        /// Caps the panel height in SetRows; longer lists scroll.
        /// </summary>
        const int MaxRows = 9;                  // これ以上は下にスクロール
        readonly Font font;                     // 行の文字

        List<ResultRow> rows = new List<ResultRow>();
        string title = "";
        /// <summary>
        /// -1 means nothing is selected; SetRows picks row 0 whenever the list is not empty.
        /// </summary>
        int sel = -1;                           // 選んでいる行（キー操作・移動先）
        int hover = -1;                         // マウスが乗っている行
        bool hoverClose;                        // 閉じるボタンの上にいる
        /// <summary>
        /// Index of the first drawn row, kept within 0..Count-RowsVis.
        /// </summary>
        int scroll;                             // 先頭の行番号
        int rowH, headH;                        // 行の高さ・見出しの高さ

        /// <summary>
        /// Row and header heights come from the font, e.g. font height 15 gives rowH 21, headH 25
        /// and a starting height of 25+84=109; the panel stays hidden until shown by its owner.
        /// </summary>
        public ResultPanel(Font f)
        {
            font = f;
            Font = f;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Dock = DockStyle.Bottom;
            Visible = false;
            rowH = f.Height + 6;
            headH = f.Height + 10;
            Height = headH + rowH * 4;
        }
        /// <summary>行の上で操作したとき</summary>
        public event Action<ResultRow, bool> Pick;
        /// <summary>閉じるボタン</summary>
        public event Action CloseAsked;
        public bool HasRows { get { return rows.Count > 0; } }
        public int Count { get { return rows.Count; } }

        /// <summary>
        /// Square at the right end of the header, used both for hit tests and for painting.
        /// </summary>
        Rectangle CloseRect { get { return new Rectangle(Width - headH - 2, 1, headH, headH - 1); } }

        /// <summary>
        /// The list is stored as given, not copied; keepLine preselects the row whose Line matches,
        /// otherwise the first row.
        /// </summary>
        public void SetRows(string t, List<ResultRow> list, int keepLine)
        {
            title = t;
            rows = list;
            // Height is set before ShowSel because RowsVis reads it; between 2 and MaxRows rows,
            // e.g. 20 rows with rowH 21, headH 25 give 25+189+2=216.
            Height = headH + rowH * Math.Max(2, Math.Min(MaxRows, rows.Count)) + 2;
            sel = rows.FindIndex(delegate(ResultRow r) { return r.Line == keepLine; });
            if (sel < 0 && rows.Count > 0) sel = 0;
            scroll = 0;
            ShowSel();
            Invalidate();
        }
        /// <summary>
        /// Scrolls by the least amount that brings sel into view, then clamps; with sel -1 the
        /// result is 0.
        /// </summary>
        void ShowSel()
        {
            if (sel < scroll) scroll = Math.Max(0, sel);
            else if (sel >= scroll + RowsVis) scroll = sel - RowsVis + 1;
            scroll = Math.Max(0, Math.Min(scroll, Math.Max(0, rows.Count - RowsVis)));
        }
        /// <summary>
        /// Whole rows that fit under the header, at least 1; e.g. (216-25)/21 = 9.
        /// </summary>
        int RowsVis { get { return Math.Max(1, (Height - headH) / Math.Max(1, rowH)); } }

        /// <summary>前後の行へ移る（最後まで行くと先頭に戻る）</summary>
        public void Step(int d, bool go)
        {
            if (rows.Count == 0) return;
            // Wraps around: with no selection, forward lands on row 0 and backward on the last
            // row; adding Count keeps a step of -1 from row 0 non-negative, e.g. 5 rows, sel 0, d
            // -1 gives 4.
            sel = (((sel < 0) ? (d > 0 ? -1 : 0) : sel) + d + rows.Count) % rows.Count;
            ShowSel();
            Invalidate();
            // Raised even when a one-row list leaves the selection unchanged.
            if (Pick != null) Pick(rows[sel], go);
        }

        /// <summary>
        /// Claims navigation keys and Enter so they reach OnKeyDown instead of being used as dialog
        /// keys by the form.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            switch (k & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End:
                case Keys.Prior: case Keys.Next: case Keys.Return: return true;
            }
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (rows.Count == 0) return;
            int before = sel;
            switch (e.KeyCode)
            {
                case Keys.Up: sel--; break;
                case Keys.Down: sel++; break;
                // Page moves keep one row of the previous view on screen.
                case Keys.Prior: sel -= RowsVis - 1; break;
                case Keys.Next: sel += RowsVis - 1; break;
                case Keys.Home: sel = 0; break;
                case Keys.End: sel = rows.Count - 1; break;
                // Commits the current row without moving it.
                case Keys.Return:
                    if (sel >= 0 && Pick != null) Pick(rows[sel], true);
                    e.Handled = true;
                    return;
                default: return;   // Esc・文字・記号は親へ渡す
            }
            // Unlike Step this clamps rather than wraps, so Up on row 0 stays at 0 and raises
            // nothing.
            sel = Math.Max(0, Math.Min(rows.Count - 1, sel));
            e.Handled = true;
            if (sel != before)
            {
                ShowSel();
                Invalidate();
                if (Pick != null) Pick(rows[sel], false);
            }
        }

        /// <summary>
        /// Converts a point to a row index including scroll; header or empty space below the last
        /// row give -1.
        /// </summary>
        int RowAt(Point p)
        {
            if (p.Y < headH) return -1;
            int r = scroll + (p.Y - headH) / rowH;
            return r < rows.Count ? r : -1;
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // The close box lies inside the header, so this test must come before the row lookup,
            // which would give -1 there.
            if (CloseRect.Contains(e.Location)) { if (CloseAsked != null) CloseAsked(); return; }
            int r = RowAt(e.Location);
            // Click selects and commits; the clicked row is already visible, so no scrolling is
            // needed.
            if (r >= 0) { sel = r; Invalidate(); if (Pick != null) Pick(rows[r], true); }
            else Focus();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int nh = RowAt(e.Location);
            bool nc = CloseRect.Contains(e.Location);
            // Repaints only when the hovered row or close state actually changes, not on every
            // move.
            if (nh != hover || nc != hoverClose) { hover = nh; hoverClose = nc; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != -1 || hoverClose) { hover = -1; hoverClose = false; Invalidate(); }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Moves three rows per event in the wheel's direction whatever the delta size; the
            // selection is not changed.
            scroll -= Math.Sign(e.Delta) * 3;
            scroll = Math.Max(0, Math.Min(scroll, Math.Max(0, rows.Count - RowsVis)));
            Invalidate();
        }
        /// <summary>
        /// The selected row's colors depend on Focused, so focus changes repaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.BgLog);
            TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            using (Pen pen = new Pen(Theme.Divider))
            {
                g.DrawLine(pen, 0, 0, Width, 0);
                g.DrawLine(pen, 0, headH, Width, headH);
            }
            TextRenderer.DrawText(g, title, font, new Rectangle(10, 1, Width - headH - 20, headH), Theme.HeaderAct, f);
            Rectangle cr = CloseRect;
            if (hoverClose) using (SolidBrush b = new SolidBrush(Theme.Err)) g.FillRectangle(b, cr);
            TextRenderer.DrawText(g, "×", font, cr, hoverClose ? Color.White : Theme.Dim, f | TextFormatFlags.HorizontalCenter);

            if (rows.Count == 0) return;
            string defS = L.T("定義", "def"), useS = L.T("使用", "use");
            int maxLine = 0;
            for (int z = 0; z < rows.Count; z++) maxLine = Math.Max(maxLine, rows[z].Line);
            int w1 = Ui.TW((maxLine + 1).ToString() + "0", font), w2 = Math.Max(Ui.TW(defS, font), Ui.TW(useS, font)) + 6;
            for (int z = 0; z < rows.Count; z++) if (rows[z].Kind != null) w2 = Math.Max(w2, Ui.TW(rows[z].Kind, font) + 6);

            // One extra row is drawn so a partly visible last row still shows; the loop stops when
            // a row starts below the panel.
            int visI = Math.Min(RowsVis + 1, rows.Count - scroll);
            for (int j = 0; j < visI; j++)
            {
                int r = scroll + j;
                if (r >= rows.Count) break;
                ResultRow it = rows[r];
                Rectangle rc = new Rectangle(0, headH + 1 + j * rowH, Width, rowH);
                if (rc.Y >= Height) break;
                bool isSel = (r == sel);
                if (isSel) using (SolidBrush b = new SolidBrush(Focused ? Theme.CursorAct : Theme.CursorIna)) g.FillRectangle(b, rc);
                else if (r == hover) using (SolidBrush b = new SolidBrush(FlatBtn.Mix(Theme.BgLog, Theme.Text, 0.06))) g.FillRectangle(b, rc);
                // Selected-text colors apply only while the panel has focus.
                bool on = isSel && Focused;
                int x = 10;
                TextRenderer.DrawText(g, (it.Line + 1).ToString(), font, new Rectangle(x, rc.Y, w1, rowH), on ? Theme.CursorDim : Theme.Dim, f | TextFormatFlags.Right);
                x += w1 + 12;
                // A custom Kind with its own color replaces the def/use label.
                if (it.Kind != null)
                    TextRenderer.DrawText(g, it.Kind, font, new Rectangle(x, rc.Y, w2, rowH), it.KindColor, f);
                else
                    TextRenderer.DrawText(g, it.Def ? defS : useS, font, new Rectangle(x, rc.Y, w2, rowH),
                        it.Def ? Theme.Accent : (on ? Theme.CursorDim : Theme.Faint), f);
                x += w2 + 8;
                if (!string.IsNullOrEmpty(it.Context))
                {
                    string c = it.Context + "  ›";
                    // Context gets its own width or half the remaining width, at least 40; e.g.
                    // Width 600 and x 150 allow at most 225.
                    int cw = Math.Min(Ui.TW(c, font), Math.Max(40, (Width - x) / 2));
                    TextRenderer.DrawText(g, c, font, new Rectangle(x, rc.Y, cw, rowH), on ? Theme.CursorDim : Theme.Dim, f);
                    x += cw + 6;
                }
                TextRenderer.DrawText(g, it.Text, font, new Rectangle(x, rc.Y, Math.Max(0, Width - x - 12), rowH), on ? Theme.CursorText : Theme.Text, f);
            }
            // Thumb height is proportional with a minimum of 16; e.g. track 191, 9 visible of 30
            // rows gives 57, and at the last scroll 21 its top is 25+134=159, ending at 216.
            if (rows.Count > RowsVis)
            {
                int track = Height - headH;
                int th = Math.Max(16, track * RowsVis / rows.Count);
                int ty = headH + (track - th) * scroll / Math.Max(1, rows.Count - RowsVis);
                using (SolidBrush b = new SolidBrush(Theme.Scroll))
                    g.FillRectangle(b, Width - 4, ty, 3, th);
            }
        }
    }
}
