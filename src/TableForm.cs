/*
 * Shows a table model in a dialog and lets the user edit it with key commands before applying or
 * cancelling. TableForm owns the TableModel and an undo stack of model snapshots, and handles
 * every command key itself. After each change it calls UpdateInfo, which calls grid.Rebuild to
 * rebuild the grid's row list and column widths. TableGrid is an owner-drawn control that paints
 * only the visible rows and columns, and tracks the selected column, current row, first visible
 * row and horizontal pixel offset. The sort arrow state lives on the grid but only the form sets
 * it, and header clicks reach the form through the TitleClick event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Ixvavex
{
    /// <summary>Spreadsheet-style editor for a small table.</summary>

    class TableForm : IxvavexDialog
    {
        /// <summary>
        /// Shared with the grid, so every edit made here is seen by the grid on its next Rebuild.
        /// </summary>
        private readonly TableModel m;
        private readonly TableGrid grid;
        private readonly Label info, keys, status;
        /// <summary>
        /// Each entry is an m.Snapshot taken before a change. An action that turns out to change
        /// nothing pops its entry again, so undo never holds an empty step.
        /// </summary>
        private readonly Stack<object> undo = new Stack<object>();
        /// <summary>
        /// Static, so the regular-expression choice carries over to later instances of this dialog
        /// in the same process.
        /// </summary>
        static bool UseRegex;
        /// <summary>
        /// Set only by Apply, and true only when the model reports edits.
        /// </summary>
        public bool Applied;

        public TableForm(TableModel model, Font editFont, Rectangle ownerBounds)
        {
            m = model;
            Text = "Vega" + L.T("　表モード", "  Table mode");
            // Example: a 1000x600 owner gives a 900x510 client area, and smaller owners are raised
            // to at least 640x420.
            int w = Math.Max(640, ownerBounds.Width * 9 / 10);
            int h = Math.Max(420, ownerBounds.Height * 85 / 100);
            ClientSize = new Size(w, h);

            info = new Label { Location = new Point(14, 10), Size = new Size(w - 28, Font.Height + 4), ForeColor = Theme.HeaderAct, BackColor = Theme.Bg, UseMnemonic = false };
            string keyText = L.T("← → 列を選ぶ" + "　" + "S・見出しのクリック 並べ替え（押すたびに 小さい順→大きい順→元の順）" + "　" + "O 元の順" + "　" + "Del 列を消す" + "　" + "Ctrl+← → 列を動かす" + "　" + "R 列の中で置換" + "　" + "Ctrl+C 列をコピー" + "　" + "Ctrl+Z 戻す" + "　" + "H 見出し行" + "　" + "M 区切り方" + "　" + "Enter 反映" + "　" + "Esc やめる", "Left/Right column" + "  " + "S or click title: sort (asc, desc, original)" + "  " + "O original order" + "  " + "Del delete column" + "  " + "Ctrl+Left/Right move column" + "  " + "R replace in column" + "  " + "Ctrl+C copy column" + "  " + "Ctrl+Z undo" + "  " + "H header row" + "  " + "M split mode" + "  " + "Enter apply" + "  Esc cancel");
            // Ui.WrapH gives this label its height for the key text at width w - 28, and the grid
            // starts 8 pixels below it.
            keys = new Label { Text = keyText, Location = new Point(14, 14 + Font.Height), Size = new Size(w - 28, Ui.WrapH(keyText, Font, w - 28)), ForeColor = Theme.Dim, BackColor = Theme.Bg, UseMnemonic = false };

            int top = keys.Bottom + 8;
            var ok = new Button { Text = L.T("反映する（Enter）", "Apply (Enter)"), Size = new Size(150, 30), FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text };
            var cancel = new Button { Text = L.T("やめる（Esc）", "Cancel (Esc)"), Size = new Size(130, 30), FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text };
            foreach (var b in new[] { ok, cancel }) { b.FlatAppearance.BorderColor = Theme.Border; Ui.Fit(b, b.Width); b.TabStop = false; }
            ok.Top = cancel.Top = h - 42;
            Ui.FlowRight(w - 14, 8, ok, cancel);
            ok.Click += (s, e) => Apply();
            cancel.Click += (s, e) => Cancel();
            // The status label is created after FlowRight has placed the buttons, because its
            // width stops 24 pixels before the Apply button.
            status = new Label { Location = new Point(14, h - 36), Size = new Size(ok.Left - 24, Font.Height + 6), ForeColor = Theme.Dim, BackColor = Theme.Bg, UseMnemonic = false, AutoEllipsis = true };

            // The grid fills the space between the key help and the button row, leaving 52 pixels
            // at the bottom.
            grid = new TableGrid(m, editFont, Font)
            {
                Location = new Point(14, top),
                Size = new Size(w - 28, h - top - 52)
            };
            // A header click first selects that column and then runs the same three-step sort
            // cycle as the S key.
            grid.TitleClick += c => { grid.SelCol = c; SortCol(); };
            Controls.AddRange(new Control[] { info, keys, grid, status, ok, cancel });
            UpdateInfo();
            // Focus goes to the grid once the dialog is shown, so the plain arrow keys move within
            // it.
            Shown += (s, e) => grid.Focus();
        }

        void UpdateInfo()
        {
            // Counts rows that are neither separators nor blank, while the grid still shows blank
            // rows because it filters out only separators.
            int rows = m.Data.Count(r => !r.Sep && !r.Blank);
            info.Text = TableModel.KindName(m.Kind) + L.F("　{0} 行 × {1} 列", "  {0} rows x {1} columns", rows, m.Cols)
                + (m.Head > 0 ? L.F("　（見出し {0} 行）", "  ({0} header rows)", m.Head) : L.T("　（見出しなし）", "  (no header)"));
            grid.Rebuild();
        }

        void Say(string s, Color c) { status.Text = s; status.ForeColor = c; }
        /// <summary>
        /// Always called before the model changes, so popping the entry restores the state as it
        /// was before that action.
        /// </summary>
        void Push() { undo.Push(m.Snapshot()); }

        /// <summary>
        /// Repeated presses on one column cycle through ascending, descending and original order.
        /// Trace for column 2 starting from SortCol -1: desc is false, so it sorts ascending. The
        /// next press sees SortCol 2 with SortDesc false, so it sorts descending. The third press
        /// sees SortDesc true and calls OriginalOrder. Moving to another column restarts the cycle
        /// at ascending.
        /// </summary>
        void SortCol()
        {
            int c = grid.SelCol;
            if (grid.SortCol == c && grid.SortDesc) { OriginalOrder(); return; }  // 3rd click → original order
            bool desc = grid.SortCol == c && !grid.SortDesc;
            Push();
            m.Sort(c, desc);
            grid.SortCol = c;
            grid.SortDesc = desc;
            Say(L.F("「{0}」で並べ替えました（{1}）", "Sorted by \"{0}\" ({1})", m.Title(c), desc ? L.T("大きい順", "descending") : L.T("小さい順", "ascending")), Theme.Ok);
            UpdateInfo();
        }

        void OriginalOrder()
        {
            // The arrow is cleared even when the rows are already in the original order.
            grid.SortCol = -1;
            // No snapshot is pushed when nothing would change.
            if (m.IsOriginalOrder) { Say(L.T("すでに元の順です", "Already in the original order"), Theme.Info); UpdateInfo(); return; }
            Push();
            m.OriginalOrder();
            Say(L.T("元の順に戻しました（ほかの変更はそのまま）", "Back to the original order (other changes kept)"), Theme.Ok);
            UpdateInfo();
        }

        /// <summary>
        /// Runs before the grid's OnKeyDown, so keys matched here never reach the grid. Letters
        /// match only without modifiers, and plain arrows fall through to the grid.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            int c = grid.SelCol;
            switch (key)
            {
                case Keys.Escape: Cancel(); return true;
                case Keys.Return: Apply(); return true;
                case Keys.S: SortCol(); return true;
                case Keys.O: OriginalOrder(); return true;
                case Keys.Delete:
                    {
                        // The title is read before the column is removed.
                        string title = m.Title(c);
                        Push();
                        if (!m.DeleteCol(c)) { undo.Pop(); Say(L.T("最後の 1 列は消せません", "Can't delete the last column"), Theme.Err); return true; }
                        // Keeps the arrow on the column it belonged to. If the sorted column
                        // itself is deleted, the arrow is cleared. If it lies to the right, its
                        // index shifts left, so sorted column 3 becomes 2 after deleting column 1.
                        if (grid.SortCol == c) grid.SortCol = -1;
                        else if (grid.SortCol > c) grid.SortCol--;
                        // The selection stays at the same index, or moves to the new last column
                        // when the last one was deleted.
                        grid.SelCol = Math.Min(c, m.Cols - 1);
                        Say(L.F("列「{0}」を消しました（Ctrl+Z で戻せます）", "Deleted column \"{0}\" (Ctrl+Z to undo)", title), Theme.Ok);
                        UpdateInfo();
                        return true;
                    }
                case Keys.Control | Keys.Left:
                case Keys.Control | Keys.Right:
                    {
                        int d = key == (Keys.Control | Keys.Left) ? -1 : 1;
                        Push();
                        // When MoveCol reports no move, the snapshot is dropped and nothing else
                        // changes.
                        if (!m.MoveCol(c, d)) { undo.Pop(); return true; }
                        // The arrow follows the swapped columns. Example: with c = 1, d = 1 and
                        // the arrow on column 2, the arrow moves to column 1.
                        if (grid.SortCol == c) grid.SortCol = c + d;
                        else if (grid.SortCol == c + d) grid.SortCol = c;
                        grid.SelCol = c + d;
                        UpdateInfo();
                        return true;
                    }
                case Keys.R:
                case Keys.Control | Keys.H:
                case Keys.Control | Keys.R:
                    ReplaceCol();
                    return true;
                case Keys.Control | Keys.C:
                    {
                        var vals = m.Column(c);
                        // Values are joined with CRLF. Nothing is set for an empty column, and a
                        // clipboard that can't be written is reported instead of the copy.
                        try { if (vals.Count > 0) Clipboard.SetText(string.Join("\r\n", vals)); }
                        catch { Say(L.T("クリップボードに書き込めませんでした", "Couldn't write to the clipboard"), Theme.Err); return true; }
                        Say(L.F("列「{0}」の {1} 行をコピーしました", "Copied {1} rows of column \"{0}\"", m.Title(c), vals.Count), Theme.Ok);
                        return true;
                    }
                case Keys.Control | Keys.Z:
                    if (undo.Count == 0) { Say(L.T("これ以上は戻せません", "Nothing more to undo"), Theme.Info); return true; }
                    // A snapshot can have a different column count, so the selection is clamped.
                    // The arrow is cleared because the restored order is not tracked.
                    m.Restore(undo.Pop());
                    grid.SortCol = -1;
                    grid.SelCol = Math.Min(grid.SelCol, m.Cols - 1);
                    Say(L.T("1 つ戻しました", "Undid one step"), Theme.Info);
                    UpdateInfo();
                    return true;
                case Keys.H:
                    Push();
                    m.ToggleHead();
                    // Changing the header rows changes which rows a sort moves, so the arrow is
                    // cleared.
                    grid.SortCol = -1;
                    Say(m.Head > 0 ? L.T("先頭の行を見出しにしました（並べ替えで動きません）", "The top rows are now headers (sorting won't move them)") : L.T("見出しなしにしました（全部の行を並べ替えます）", "No header: all rows are sorted"), Theme.Info);
                    UpdateInfo();
                    return true;
                case Keys.M:
                    // Reparse drops all edits, so the user is asked first only when there are
                    // edits to lose.
                    if (m.Edits > 0 && !Dlg.Confirm(this, Text, L.T("区切り方を変えると、ここまでの変更は消えます。続けますか？", "Changing the split mode discards your changes so far. Continue?"))) return true;
                    var kinds = new[] { TableModel.Kinds.Aligned, TableModel.Kinds.Spaces, TableModel.Kinds.Csv, TableModel.Kinds.Tsv };
                    // The kinds cycle Aligned, Spaces, Csv, Tsv and back to Aligned. A kind not in
                    // the list gives IndexOf -1, so it goes to Aligned.
                    m.Reparse(kinds[(Array.IndexOf(kinds, m.Kind) + 1) % kinds.Length]);
                    m.Edits = 0;
                    // Old snapshots belong to the previous parse, so they are discarded with the
                    // edit count.
                    undo.Clear();
                    grid.SortCol = -1;
                    grid.SelCol = 0;
                    Say(L.F("区切り方：{0}", "Split mode: {0}", TableModel.KindName(m.Kind)), Theme.Info);
                    UpdateInfo();
                    return true;
            }
            return base.ProcessCmdKey(ref msg, key);
        }

        void ReplaceCol()
        {
            int c = grid.SelCol;
            // The checkbox state is passed by ref through a local copy, and it is stored back only
            // when the user goes on with a non-empty search text.
            bool re = UseRegex;
            var ins = Dlg.Input2(this, L.F("列「{0}」の中で置換", "Replace in column \"{0}\"", m.Title(c)),
                                L.T("探す文字", "Find"), "", L.T("置き換える文字（正規表現では $1 が使えます）", "Replace with ($1 works with regular expressions)"), "",
                                L.T("正規表現（Alt+E）", "Regular expression (Alt+E)"), ref re);
            grid.Focus();
            // A null result or empty search text leaves the model and the undo stack untouched.
            if (ins == null || ins[0].Length == 0) return;
            UseRegex = re;
            Push();
            string err;
            int n = m.Replace(c, ins[0], ins[1], re, out err);
            // A negative count means an invalid pattern described by err, and zero means no match.
            // In both cases the snapshot is popped.
            if (n <= 0) { undo.Pop(); Say(n < 0 ? L.T("正規表現が正しくありません：", "Invalid regular expression: ") + err : L.T("見つかりません：", "Not found: ") + ins[0], Theme.Err); return; }
            Say(L.F("{0} 件を置き換えました（Ctrl+Z で戻せます）", "Replaced {0} (Ctrl+Z to undo)", n), Theme.Ok);
            UpdateInfo();
        }

        /// <summary>
        /// The dialog result is OK either way, and Applied tells the caller whether anything
        /// changed.
        /// </summary>
        void Apply() { Applied = m.Edits > 0; DialogResult = DialogResult.OK; Close(); }
        void Cancel()
        {
            // Confirms only while there are edits and undo steps. After undoing every step, or
            // after a split-mode change clears the stack, the dialog closes without asking.
            if (m.Edits > 0 && undo.Count > 0 && !Dlg.Confirm(this, Text, L.T("変更を反映せずに閉じますか？", "Close without applying your changes?"))) return;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>One row of the table: its cells, raw text and original position.</summary>

    class TRow
    {
        /// <summary>
        /// Sep rows are left out of the grid and the row count, while Blank rows are left out of
        /// the count only.
        /// </summary>
        public bool Sep, Blank;
        public int Order;
        public string[] Cells = new string[0];
        public string Raw = "";

        public TRow Clone()
        {
            // Copies the cell array, so a snapshot never shares an array with a row that is edited
            // later.
            return new TRow { Cells = (string[])Cells.Clone(), Raw = Raw, Sep = Sep, Blank = Blank, Order = Order };
        }

        /// <summary>
        /// Cells joined with single spaces.
        /// </summary>
        public string Joined { get { return string.Join(" ", Cells); } }
    }

    /// <summary>Grid control: rows by columns (owner-drawn; virtual, so big tables stay cheap).</summary>

    class TableGrid : Control
    {
        private readonly TableModel m;
        private readonly Font font, uiFont;
        /// <summary>
        /// Pixel width of each column, set by Rebuild.
        /// </summary>
        private int[] colPx = new int[0];
        /// <summary>
        /// Non-separator rows of m.Data in the model's current order. Indexes in cur and top refer
        /// to this list.
        /// </summary>
        private List<TRow> view = new List<TRow>();
        /// <summary>
        /// top is the first visible row index into view, xoff the horizontal scroll in pixels, and
        /// cur the highlighted row.
        /// </summary>
        private int top, xoff, cur;
        public int SelCol;
        public int SortCol = -1;
        public bool SortDesc;
        private int rowH, headH, cellW;

        public TableGrid(TableModel model, Font f, Font ui)
        {
            m = model;
            font = f;
            uiFont = ui;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            // Measuring ten digits and dividing by ten gives a character unit with less rounding
            // than measuring one, and it is never below 1.
            cellW = Math.Max(1, TextRenderer.MeasureText("0000000000", f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width / 10);
            rowH = f.Height + 6;
            headH = ui.Height + 12;
            Rebuild();
        }

        /// <summary>Rebuild the visible rows and column widths (after edits).</summary>
        public void Rebuild()
        {
            view = m.Data.Where(r => !r.Sep).ToList();
            colPx = new int[m.Cols];
            for (int c = 0; c < m.Cols; c++)
            {
                // The column title sets the starting width, plus 3 units.
                int w = TableModel.DW(m.Title(c)) + 3;
                int n = 0;
                foreach (var r in view)
                {
                    if (c < r.Cells.Length) w = Math.Max(w, TableModel.DW(r.Cells[c]));
                    // Only the first 5000 rows are measured, so Rebuild stays cheap on big
                    // tables.
                    if (++n > 5000) break;
                }
                // The width is clamped to 4..48 units, plus 18 pixels of padding. Example: with
                // cellW 8, a widest cell of 10 units gives 98 px, and a 100-unit cell is capped at
                // 402 px.
                colPx[c] = Math.Min(48, Math.Max(4, w)) * cellW + 18;
            }
            SelCol = Math.Max(0, Math.Min(SelCol, m.Cols - 1));
            // With an empty view, Min gives -1 and Max raises it to 0.
            cur = Math.Max(0, Math.Min(cur, view.Count - 1));
            EnsureCol();
            Clamp();
            Invalidate();
        }

        /// <summary>
        /// Counts only whole rows below the header, and is never below 1.
        /// </summary>
        int Rows { get { return Math.Max(1, (Height - headH) / rowH); } }
        /// <summary>
        /// Keeps the last page full. With 100 rows and 20 visible, top never exceeds 80.
        /// </summary>
        void Clamp() { top = Math.Max(0, Math.Min(top, Math.Max(0, view.Count - Rows))); }

        /// <summary>
        /// Sums the widths of all columns before c.
        /// </summary>
        int ColX(int c) { int x = 0; for (int i = 0; i < c; i++) x += colPx[i]; return x; }

        /// <summary>
        /// Scrolls horizontally just enough to show the selected column with an 8-pixel margin, and
        /// aligns its left edge when it lies to the left of the view.
        /// </summary>
        void EnsureCol()
        {
            if (colPx.Length == 0) return;
            int x = ColX(SelCol), w = colPx[SelCol];
            if (x < xoff) xoff = x;
            else if (x + w > xoff + Width - 8) xoff = Math.Max(0, x + w - Width + 8);
        }

        protected override bool IsInputKey(Keys k)
        {
            // These keys are marked as input, so they reach OnKeyDown instead of moving focus.
            switch (k & Keys.KeyCode) { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End: return true; }
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Control combinations are left to the dialog's ProcessCmdKey.
            if (e.Control) return; // handled by the dialog
            switch (e.KeyCode)
            {
                case Keys.Left: SelCol = Math.Max(0, SelCol - 1); break;
                case Keys.Right: SelCol = Math.Min(m.Cols - 1, SelCol + 1); break;
                case Keys.Up: cur--; break;
                case Keys.Down: cur++; break;
                // Paging moves one row less than a full page, so one row stays in view.
                case Keys.PageUp: cur -= Rows - 1; break;
                case Keys.PageDown: cur += Rows - 1; break;
                case Keys.Home: cur = 0; break;
                case Keys.End: cur = view.Count - 1; break;
                default: return;
            }
            cur = Math.Max(0, Math.Min(cur, view.Count - 1));
            // After clamping, top scrolls just enough to keep the current row visible.
            if (cur < top) top = cur;
            else if (cur >= top + Rows) top = cur - Rows + 1;
            e.Handled = true;
            EnsureCol();
            Clamp();
            Invalidate();
        }

        public event Action<int> TitleClick;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            int x = e.X + xoff, col = 0, acc = 0;
            while (col < colPx.Length && x >= acc + colPx[col]) acc += colPx[col++];
            if (col >= colPx.Length) return;
            // A header click does not set SelCol here. It only raises TitleClick with the column
            // index.
            if (e.Y < headH) { if (TitleClick != null) TitleClick(col); return; }
            SelCol = col;
            cur = Math.Max(0, Math.Min(view.Count - 1, top + (e.Y - headH) / rowH));
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta counts. Shift scrolls 8 character units sideways, and
            // otherwise the view scrolls 3 rows.
            if ((ModifierKeys & Keys.Shift) != 0) xoff = Math.Max(0, xoff - Math.Sign(e.Delta) * cellW * 8);
            else top -= Math.Sign(e.Delta) * 3;
            Clamp();
            Invalidate();
        }

        /// <summary>
        /// Repaints so the focus-dependent tint and border colours update.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.ViewerBg);
            var fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            // header
            using (var hb = new SolidBrush(Theme.BgLog)) g.FillRectangle(hb, 0, 0, Width, headH);
            // Tints the whole selected column, more strongly while the grid has focus.
            if (colPx.Length > 0) using (var sb = new SolidBrush(FlatBtn.Mix(Theme.ViewerBg, Theme.Accent, Focused ? 0.14 : 0.08))) g.FillRectangle(sb, ColX(SelCol) - xoff, 0, colPx[SelCol], Height);
            int x = -xoff;
            for (int c = 0; c < colPx.Length; c++)
            {
                // Only columns that overlap the visible area are drawn.
                if (x + colPx[c] > 0 && x < Width)
                {
                    string t = m.Title(c) + (SortCol == c ? (SortDesc ? " ▼" : " ▲") : "");
                    TextRenderer.DrawText(g, t, uiFont, new Rectangle(x + 8, 0, colPx[c] - 12, headH), c == SelCol ? Theme.Accent : Theme.Header, fl);
                    using (var p = new Pen(Theme.Divider)) g.DrawLine(p, x + colPx[c] - 1, 0, x + colPx[c] - 1, Height);
                }
                x += colPx[c];
            }
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, 0, headH - 1, Width, headH - 1);
            // rows
            for (int i = 0; i <= Rows; i++)
            {
                int idx = top + i;
                if (idx >= view.Count) break;
                int y = headH + i * rowH;
                if (idx == cur) using (var sb = new SolidBrush(FlatBtn.Mix(Theme.ViewerBg, Theme.ViewerText, 0.07))) g.FillRectangle(sb, 0, y, Width, rowH);
                var r = view[idx];
                x = -xoff;
                // Rows with fewer cells than columns leave the remaining columns empty.
                for (int c = 0; c < colPx.Length && c < r.Cells.Length; c++)
                {
                    if (x + colPx[c] > 0 && x < Width)
                        TextRenderer.DrawText(g, r.Cells[c], font, new Rectangle(x + 8, y, colPx[c] - 12, rowH), c == SelCol ? Theme.HeaderAct : Theme.ViewerText, fl);
                    x += colPx[c];
                }
            }
            if (view.Count > Rows)
            {
                int barH = Height - headH;
                // Example: barH 400, 20 visible rows and 200 rows give a 40 px thumb, and top 90
                // puts it at headH + 360 * 90 / 180 = headH + 180.
                int h = Math.Max(20, barH * Rows / view.Count);
                int ty = headH + (barH - h) * top / Math.Max(1, view.Count - Rows);
                using (var sb = new SolidBrush(Theme.Scroll)) g.FillRectangle(sb, Width - 4, ty, 3, h);
            }
            using (var p = new Pen(Focused ? Theme.Accent : Theme.Border)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
