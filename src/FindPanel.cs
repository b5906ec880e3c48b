/*
 * Implements the search bar docked under the log. The Find row always shows, and ReplaceMode adds
 * a second Replace row. The bar does no searching itself. Buttons and keys are turned into the
 * Changed, Find(direction), Replace, ReplaceAll and CloseAsked events for the owner to handle. The
 * owner writes the result text back through SetInfo. Relayout places every child control by hand
 * and sets the bar's own height. OnPaint draws the row labels and the info text instead of using
 * label controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixvavex
{
    /// <summary>
    /// Firefox 式検索バー。1 行目に検索と一致件数、置換モードで 2 行目に置換欄と置換ボタン。
    /// </summary>
    internal sealed class FindPanel : BufferedPanel
    {
        public readonly TextBox FindBox;
        public readonly TextBox ReplBox;
        /// <summary>
        /// Public so the owner can read the option states. Only clicks on Case, Word and Rx raise
        /// Changed; SelOnly does not.
        /// </summary>
        public readonly FlatBtn Case, Word, Rx, SelOnly;
        private readonly FlatBtn prev, next, repl, all, close;
        private readonly ToolTip tips = new ToolTip();
        private readonly Font font;
        private bool replaceMode;

        private const int Pad = 8;
        /// <summary>
        /// info and infoColor come from SetInfo. infoW and infoX are worked out in Relayout, and
        /// OnPaint uses all four to draw the result text.
        /// </summary>
        private string info = "";
        private Color infoColor;
        private int infoW, infoX;

        public FindPanel(Font f)
        {
            font = f;
            Font = f;
            BackColor = Theme.BgLog;
            Dock = DockStyle.Bottom;
            Visible = false;

            // Box and Btn both read the font field, so font must be assigned above before any
            // control is built here.
            FindBox = Box(); ReplBox = Box();
            Case = Tog("Aa", L.T("大文字と小文字を区別する（Alt+C）", "Match case (Alt+C)"));
            Word = Tog(L.T("単語", "Word"), L.T("単語単位で探す（Alt+W）", "Whole word (Alt+W)"));
            Rx = Tog(".*", L.T("正規表現（Alt+E）", "Regular expression (Alt+E)"));
            prev = Btn("↑", L.T("前を検索（Shift+F3／Shift+Enter）", "Previous (Shift+F3 / Shift+Enter)"));
            next = Btn("↓", L.T("次を検索（F3／Enter）", "Next (F3 / Enter)"));
            close = Btn("×", L.T("閉じる（Esc）", "Close (Esc)"));
            repl = Btn(L.T("置換", "Replace"), L.T("今の一致を置き換えて次へ（置換欄で Enter）", "Replace this match and go to next (Enter in the Replace box)"));
            all = Btn(L.T("すべて置換", "Replace all"), L.T("すべて置き換える（Ctrl+Enter）。Ctrl+Z で元に戻せます", "Replace all (Ctrl+Enter). Ctrl+Z undoes it"));
            SelOnly = Tog(L.T("選択行のみ", "Selected lines"), L.T("オンのとき、「すべて置換」は選んでいる行の中だけ", "When on, Replace all only affects the selected lines"));

            prev.Click += (s, e) => Fire(-1);
            next.Click += (s, e) => Fire(1);
            close.Click += (s, e) => { if (CloseAsked != null) CloseAsked(); };
            repl.Click += (s, e) => { if (Replace != null) Replace(); };
            all.Click += (s, e) => { if (ReplaceAll != null) ReplaceAll(); };

            // One handler serves text edits and the three option toggles, so the owner can rerun
            // the search on any change. Edits in ReplBox do not raise it.
            EventHandler changed = (s, e) => { if (Changed != null) Changed(); };
            FindBox.TextChanged += changed;
            Case.Click += changed; Word.Click += changed; Rx.Click += changed;

            // Ctrl+Enter is tested before plain Enter because the plain Enter test would also
            // catch it. SuppressKeyPress keeps the key from reaching the single-line TextBox.
            FindBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && e.Control && replaceMode)
                { e.SuppressKeyPress = true; if (ReplaceAll != null) ReplaceAll(); return; }
                if (e.KeyCode == Keys.Return)
                { e.SuppressKeyPress = true; Fire(e.Shift ? -1 : 1); return; }
                // Down only moves focus when the replace row is visible. Up in ReplBox does the
                // reverse.
                if (e.KeyCode == Keys.Down && replaceMode)
                { e.SuppressKeyPress = true; ReplBox.Focus(); return; }
            };
            ReplBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && e.Control)
                { e.SuppressKeyPress = true; if (ReplaceAll != null) ReplaceAll(); return; }
                if (e.KeyCode == Keys.Return)
                { e.SuppressKeyPress = true; if (Replace != null) Replace(); return; }
                if (e.KeyCode == Keys.Up)
                { e.SuppressKeyPress = true; FindBox.Focus(); return; }
            };

            // Relayout runs last, once every control exists and carries its final font and theme.
            Controls.AddRange(new Control[] { FindBox, ReplBox, Case, Word, Rx, prev, next, close, repl, all, SelOnly });
            Native.ThemeTree(this);
            Relayout();
        }

        public event Action Changed;
        public event Action<int> Find;
        public event Action Replace, ReplaceAll, CloseAsked;

        /// <summary>
        /// Direction is +1 for next and -1 for previous. Nothing happens if no one has subscribed.
        /// </summary>
        private void Fire(int d) { if (Find != null) Find(d); }

        private TextBox Box()
        {
            return new TextBox
            {
                Font = font,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Bg,
                ForeColor = Theme.Text
            };
        }

        private FlatBtn Btn(string t, string tip)
        {
            FlatBtn b = new FlatBtn(t, font);
            tips.SetToolTip(b, tip);
            return b;
        }

        private FlatBtn Tog(string t, string tip)
        {
            FlatBtn b = Btn(t, tip);
            b.Toggle = true;
            return b;
        }

        /// <summary>
        /// Setting this relayouts at once, which changes Height and shows or hides the second row.
        /// </summary>
        public bool ReplaceMode
        {
            get { return replaceMode; }
            set { replaceMode = value; Relayout(); }
        }

        /// <summary>
        /// Restyles only FlatBtn children. Invalidate(true) repaints the children as well as the
        /// bar.
        /// </summary>
        public void Retheme()
        {
            BackColor = Theme.BgLog;
            foreach (TextBox t in new[] { FindBox, ReplBox })
            { t.BackColor = Theme.Bg; t.ForeColor = Theme.Text; }
            foreach (Control c in Controls)
            {
                FlatBtn b = c as FlatBtn;
                if (b != null) b.Restyle();
            }
            Invalidate(true);
        }

        /// <summary>
        /// A null text is stored as empty, and OnPaint then draws nothing.
        /// </summary>
        public void SetInfo(string text, Color c)
        {
            info = text ?? ""; infoColor = c;
            Invalidate();
        }

        private void Relayout()
        {
            // Resize can fire while the constructor is still setting Font and Dock, before the
            // controls exist. SelOnly is assigned last, so while it is null the layout waits.
            if (SelOnly == null) return;
            int row = Math.Max(FindBox.Height, prev.Height);
            int step = row + 8;
            // The +1 leaves room for the divider drawn on the top pixel. With row 24, step is 32,
            // giving a height of 41 for one row and 73 for two.
            Height = Pad + step * (replaceMode ? 2 : 1) + 1;

            int W = Width;
            // Both rows share one label column, wide enough for the longer of the two label texts
            // plus 16.
            int labelW = Math.Max(Ui.TW(LabelFind, font), Ui.TW(LabelRepl, font)) + 16;
            // The info area is reserved at the width of the wider of the two sample texts, so the
            // buttons do not shift as the count changes.
            infoW = Math.Max(Ui.TW(L.T("99999 件以上", "99999+ matches"), font), Ui.TW(L.T("見つかりません", "No matches"), font)) + 8;
            // 検索欄は残りを埋めるが、最大は 0 が 60 個分まで——
            // 短い検索語でバーだけが伸びていくのを防ぐ。
            int fixedR = Case.Width + Word.Width + Rx.Width + 8 + 8 + prev.Width + next.Width + 4 + infoW + close.Width + Pad;
            // The width never drops below 120, even when the bar is too narrow for everything
            // else.
            int findW = Math.Max(120, Math.Min(W - labelW - fixedR - Pad, Ui.TW("0", font) * 60));

            int y = Pad + 1;
            int x = labelW;
            // Giving every button the row height lines them up with the text boxes.
            foreach (Control c in new Control[] { Case, Word, Rx, prev, next, close, repl, all, SelOnly })
                c.Height = row;

            // The text box keeps its natural height and is centred vertically in the row.
            FindBox.SetBounds(x, y + (row - FindBox.Height) / 2, findW, FindBox.Height);
            x += findW + 8;
            // optX is remembered so that the Replace buttons on the second row start under Case.
            int optX = x;
            Case.Location = new Point(x, y); x += Case.Width + 4;
            Word.Location = new Point(x, y); x += Word.Width + 4;
            Rx.Location = new Point(x, y); x += Rx.Width + 8;
            prev.Location = new Point(x, y); x += prev.Width + 4;
            next.Location = new Point(x, y); x += next.Width + 8;
            // The result text starts after the arrows and runs up to the close button, which
            // OnPaint uses as its right edge.
            infoX = x;
            close.Location = new Point(W - close.Width - Pad, y);

            bool rm = replaceMode;
            // The replace-only controls are hidden rather than removed, so switching modes needs
            // only this layout pass.
            SelOnly.Visible = all.Visible = repl.Visible = ReplBox.Visible = rm;
            if (rm)
            {
                y += step;
                ReplBox.SetBounds(labelW, y + (row - ReplBox.Height) / 2, findW, ReplBox.Height);
                x = optX;
                repl.Location = new Point(x, y); x += repl.Width + 4;
                all.Location = new Point(x, y); x += all.Width + 8;
                SelOnly.Location = new Point(x, y);
            }
            Invalidate();
        }

        private string LabelFind { get { return L.T("検索", "Find"); } }
        private string LabelRepl { get { return L.T("置換", "Replace"); } }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        /// <summary>
        /// The labels are drawn at the vertical position of prev and repl, so they follow whatever
        /// Relayout decided.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.BgLog);
            using (var pen = new Pen(Theme.Divider)) g.DrawLine(pen, 0, 0, Width, 0);

            TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(g, LabelFind, font, new Rectangle(Pad, prev.Top, 200, prev.Height), Theme.Dim, fl);
            if (replaceMode)
                TextRenderer.DrawText(g, LabelRepl, font, new Rectangle(Pad, repl.Top, 200, repl.Height), Theme.Dim, fl);
            // The width is clamped at zero for a very narrow bar. EndEllipsis cuts long text
            // before the close button.
            if (info.Length > 0)
                TextRenderer.DrawText(g, info, font, new Rectangle(infoX, prev.Top, Math.Max(0, close.Left - infoX - 4), prev.Height), infoColor, fl | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// An empty seed keeps the previous query. SelectAll lets the next keystroke replace it.
        /// </summary>
        public void FocusFind(string seed)
        {
            if (!string.IsNullOrEmpty(seed)) FindBox.Text = seed;
            FindBox.Focus();
            FindBox.SelectAll();
        }
    }
}
