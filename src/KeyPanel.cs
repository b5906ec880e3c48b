/*
 * Shows keyboard shortcut lists in a panel docked at the right and painted entirely by hand.
 * OnPaint draws the chosen list under a fixed header, measures the list's total height into
 * contentH, and lays out the tab and close rectangles. The mouse handlers hit-test those same
 * rectangles, so nothing is clickable before the first paint. Scrolling is a pixel offset clamped
 * through MaxScroll, which stays open-ended while contentH is -1. Clicks reach the owner only
 * through CloseAsked and FullChanged; the panel never changes its own Visible after construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex
{
    /// <summary>
    /// A side panel listing the keyboard shortcuts, as a short basic list or
    /// the full one, switched by two tabs in its header and closed by its ×.
    /// </summary>
    internal class KeyPanel : Control
    {
        /// <summary>Which list is shown; static, so every panel shows the
        /// same one.</summary>
        public static bool Full;

        /// <summary>The × was clicked.</summary>
        public event Action CloseAsked;

        /// <summary>The user switched between the basic and the full list.</summary>
        public event Action FullChanged;

        /// <summary>
        /// Supplied by the caller and not disposed here, unlike bold.
        /// </summary>
        private readonly Font font;
        /// <summary>
        /// Created in the constructor from font and disposed in Dispose.
        /// </summary>
        private readonly Font bold;
        /// <summary>
        /// Pixels the lists are moved up by; 0 shows the top.
        /// </summary>
        private int scroll;
        /// <summary>
        /// Height of one list row, and the step unit for the wheel.
        /// </summary>
        private int rowH;
        /// <summary>
        /// Rebuilt on every paint; empty before the first one, so Contains is false for every
        /// point.
        /// </summary>
        private Rectangle tabBasic, tabFull, closeRect;
        /// <summary>
        /// Kept so the panel repaints only when the hover state flips.
        /// </summary>
        private bool hoverClose;

        /// <summary>
        /// Starts hidden, with a width of 17 font heights and rows 5 px taller than the font.
        /// </summary>
        public KeyPanel(Font f)
        {
            font = f;
            bold = new Font(f, FontStyle.Bold);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking the panel leaves keyboard focus where it was.
            SetStyle(ControlStyles.Selectable, false);
            Dock = DockStyle.Right;
            Visible = false;
            rowH = f.Height + 5;
            Width = f.Height * 17;
        }


        // Grouped by task. Basic is the short list; All is the full one.
        private static string[][] Basic
        {
            // Each group is a heading followed by "key|description" entries. A fresh array is
            // built on every get, so the L.T texts are evaluated again at each paint.
            get
            {
                return new[] {
                    new[] { L.T("探す・置き換える", "Find & replace"),
                            "Ctrl+F|" + L.T("検索", "Find"),
                            "Ctrl+R|" + L.T("置換", "Replace"),
                            "F3 / Shift+F3|" + L.T("次・前を検索", "Next / previous"),
                            "Ctrl+G|" + L.T("行番号へ移動", "Go to line") },
                    new[] { L.T("Config・ログ", "Config & logs"),
                            "Ctrl+B|" + L.T("目次", "Outline"),
                            "Alt+← →|" + L.T("たたむ・開く", "Fold / unfold"),
                            "F12|" + L.T("どこで使われているか", "Find references"),
                            "Ctrl+T|" + L.T("表モード", "Table mode"),
                            "Ctrl+L|" + L.T("ログの時間軸", "Log timeline"),
                            "Ctrl+K|" + L.T("リンクの上げ下げ", "Link up / down"),
                            "Ctrl+M|" + L.T("色違いマーカー", "Color marker") },
                    new[] { L.T("ファイル", "File"),
                            "Ctrl+S|" + L.T("保存", "Save"),
                            "Ctrl+O|" + L.T("開く", "Open") },
                    new[] { L.T("画面", "View"),
                            "Ctrl+W|" + L.T("折り返し", "Wrap"),
                            "Ctrl+,|" + L.T("設定", "Settings"),
                            "Ctrl+.|" + L.T("この一覧", "This list") },
                };
            }
        }

        private static string[][] All
        {
            // Same layout as Basic. Some entries have the '|' inside the translated string,
            // because both halves are translated.
            get
            {
                return new[] {
                    new[] { L.T("探す・置き換える", "Find & replace"),
                            "Ctrl+F|" + L.T("検索", "Find"),
                            "Ctrl+R / Ctrl+H|" + L.T("置換", "Replace"),
                            "F3 / Shift+F3|" + L.T("次・前を検索", "Next / previous"),
                            "Enter / Shift+Enter|" + L.T("（検索欄）次・前", "(find box) next / prev"),
                            "Ctrl+Enter|" + L.T("すべて置換", "Replace all"),
                            "Alt+C / W / E|" + L.T("大小区別・単語・正規表現", "Case / word / regex"),
                            "Esc|" + L.T("検索バーを閉じる", "Close find bar"),
                            "Ctrl+G / Ctrl+J|" + L.T("行番号へ移動", "Go to line"),
                            L.T("IP で検索|含む範囲も一致", "Search an IP|Matches containing ranges") },
                    new[] { L.T("Config", "Config"),
                            "Ctrl+B|" + L.T("目次（文字で絞り込み）", "Outline (type to filter)"),
                            "Alt+← / →|" + L.T("たたむ・開く", "Fold / unfold"),
                            "Alt+Shift+← / →|" + L.T("すべてたたむ・開く", "Fold / unfold all"),
                            "Alt+↑ / ↓|" + L.T("前・次の見出し", "Prev / next heading"),
                            "F12|" + L.T("どこで使われているか", "Find references"),
                            "F4 / Shift+F4|" + L.T("一覧の次・前", "Next / prev result"),
                            "Ctrl+T|" + L.T("表モード", "Table mode"),
                            L.T("IP にマウス|範囲を表示", "Hover IP|Show range") },
                    new[] { L.T("ログ", "Logs"),
                            "Ctrl+L|" + L.T("時間軸（件数グラフ）", "Timeline (count graph)"),
                            L.T("グラフをクリック|その時刻へ", "Click graph|Go to that time"),
                            L.T("グラフをドラッグ|その範囲を拡大", "Drag graph|Zoom into range"),
                            L.T("グラフを右クリック|全体に戻す","Right-click graph|Zoom out"),
                            "Ctrl+K|" + L.T("リンクの上げ下げ", "Link up / down"),
                            "Ctrl+M|" + L.T("色違いマーカー（付ける・外す）", "Color marker (toggle)"),
                            "F8 / Shift+F8|" + L.T("マーカーの次・前", "Next / prev marker"),
                            "Ctrl+Shift+M|" + L.T("マーカーをすべて消す", "Clear markers"),
                            "Alt+M|" + L.T("MAC を別の書き方でコピー", "Copy MAC format"),
                            "Alt+I|" + L.T("IP を別の形でコピー", "Copy IP form"),
                            "Ctrl+Shift+L|" + L.T("ログの掃除", "Clean up log"),
                            L.T("MAC にマウス|3 つの書き方", "Hover MAC|3 formats") },
                    new[] { L.T("編集", "Edit"),
                            "Ctrl+Z / Ctrl+Y|" + L.T("元に戻す・やり直し", "Undo / redo"),
                            "Ctrl+X / C / V|" + L.T("切り取り・コピー・貼り付け", "Cut / copy / paste"),
                            "Ctrl+A|" + L.T("すべて選択", "Select all"),
                            "Tab / Shift+Tab|" + L.T("字下げ・戻す", "Indent / unindent"),
                            "Ctrl+← →|" + L.T("単語ごとに移動", "Move by word"),
                            "Ctrl+Home / End|" + L.T("先頭・末尾へ", "Top / bottom") },
                    new[] { L.T("ファイル", "File"),
                            "Ctrl+S|" + L.T("保存", "Save"),
                            "Ctrl+Shift+S|" + L.T("名前を付けて保存", "Save as"),
                            "Ctrl+O|" + L.T("開く", "Open"),
                            "Ctrl+N|" + L.T("新しい文書", "New") },
                    new[] { L.T("画面", "View"),
                            "Ctrl+W|" + L.T("折り返し", "Wrap"),
                            L.T("Ctrl+ホイール|文字の大きさ", "Ctrl+Wheel|Font size"),
                            "Ctrl+0|" + L.T("大きさを戻す", "Reset size"),
                            "Ctrl+,|" + L.T("設定", "Settings"),
                            "Ctrl+.|" + L.T("この一覧", "This list"),
                            "F1|" + L.T("キー操作の一覧（別画面）", "Key list (dialog)") },
                };
            }
        }

        /// <summary>
        /// The × is checked first and ends handling. A tab click that changes the list resets
        /// scroll and sets contentH to -1, so MaxScroll stops clamping until the new list has been
        /// measured.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (closeRect.Contains(e.Location)) { if (CloseAsked != null) CloseAsked(); return; }
            bool before = Full;
            if (tabBasic.Contains(e.Location)) Full = false;
            else if (tabFull.Contains(e.Location)) Full = true;
            if (before != Full)
            {
                scroll = 0; contentH = -1; Invalidate();
                // Raised after Full is updated, so handlers read the new value.
                if (FullChanged != null) FullChanged();
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Repaints only when the pointer crosses the edge of the ×.
            bool h = closeRect.Contains(e.Location);
            if (h != hoverClose) { hoverClose = h; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover because no further move event arrives once the pointer has left.
            if (hoverClose) { hoverClose = false; Invalidate(); }
        }



        // Height of the lists, measured in OnPaint; -1 until then.
        private int contentH = -1;
        private int MaxScroll
        {
            // Unlimited until the first paint has measured the content.
            get
            {
                // Must equal the header height used in OnPaint. With contentH 600, Height 400 and
                // top 30, the limit is 600 - 370 = 230.
                int top = font.Height + 14;
                return contentH < 0 ? int.MaxValue : Math.Max(0, contentH - (Height - top));
            }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta is used. Each notch moves three rows, and a positive Delta
            // moves toward the top of the list.
            int v = Math.Max(0, Math.Min(MaxScroll,
                scroll - Math.Sign(e.Delta) * rowH * 3));
            if (v != scroll) { scroll = v; Invalidate(); }
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Pulls scroll back inside the new limit when the panel grows. This is skipped before
            // measuring, since the limit is then int.MaxValue.
            if (contentH >= 0) scroll = Math.Max(0, Math.Min(MaxScroll, scroll));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.BgLog);
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                      | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                      | TextFormatFlags.PreserveGraphicsClipping;

            int top = font.Height + 14, pad = 12;
            // The clip keeps scrolled rows out of the header strip.
            g.SetClip(new Rectangle(1, top + 1, Width - 1, Height - top - 1));
            var cols = Full ? All : Basic;

            // The widest key, capped at half the panel.
            int keyW = 0;
            // Measured across every group, so the description column lines up through the whole
            // list.
            foreach (var table in cols)
                for (int r = 1; r < table.Length; r++)
                    keyW = Math.Max(keyW, Ui.TW(table[r].Split('|')[0], font));
            keyW = Math.Min(keyW, Width / 2 - 10);

            // The first heading starts 8 px below the header, shifted up by the scroll offset.
            int y = top + 8 - scroll;
            foreach (var table in cols)
            {
                TextRenderer.DrawText(g, table[0], bold,
                    new Rectangle(pad, y, Width - pad - 8, rowH), Theme.Accent, flags);
                y += rowH;
                for (int r = 1; r < table.Length; r++)
                {
                    // An entry without '|' draws an empty description.
                    var p = table[r].Split('|');
                    TextRenderer.DrawText(g, p[0], font,
                        new Rectangle(pad + 4, y, keyW + 4, rowH),
                        Theme.HeaderAct, flags);
                    TextRenderer.DrawText(g, p.Length > 1 ? p[1] : "", font,
                        new Rectangle(pad + keyW + 16, y, Width - keyW - pad - 22, rowH),
                        Theme.Dim, flags);
                    y += rowH;
                }
                // Half a row of space separates groups.
                y += rowH / 2;
            }
            // Adding scroll back gives a height independent of the offset: every row, every gap
            // and the 8 px top margin.
            int want = y + scroll - top;
            if (want != contentH)
            {
                contentH = want;
                // The wheel may have set the frame before the height was
                // known; never leave it past the end of the content.
                int ms = MaxScroll;
                // Clamping here invalidates again, so a second paint draws at the corrected
                // offset.
                if (scroll > ms) { scroll = ms; Invalidate(); }
            }
            g.ResetClip();

            // The header is drawn after the clip is reset, because the clip excluded it.
            using (var bg = new SolidBrush(Theme.BgLog)) g.FillRectangle(bg, 0, 0, Width, top);

            // Tabs at the left of the header, the close button at its right.
            string tBasic = L.T("基本", "Basic"), tAll = L.T("すべて", "All");
            int w1 = Ui.TW(tBasic, font) + 16, w2 = Ui.TW(tAll, font) + 16;
            // The hit rectangles follow the measured text widths, so they move with the language
            // and the font size.
            tabBasic = new Rectangle(pad, 6, w1, top - 10);
            tabFull = new Rectangle(pad + w1 + 4, 6, w2, top - 10);
            // Item3 marks the active tab, which gets a tinted fill, an accent border and brighter
            // text.
            foreach (var tab in new[] { Tuple.Create(tabBasic, tBasic, !Full), Tuple.Create(tabFull, tAll, Full) })
            {
                if (tab.Item3) using (var b = new SolidBrush(FlatBtn.Mix(Theme.BgLog, Theme.Accent, 0.28))) g.FillRectangle(b, tab.Item1);
                using (var p = new Pen(tab.Item3 ? Theme.Accent : Theme.Border))
                    g.DrawRectangle(p, tab.Item1.X, tab.Item1.Y, tab.Item1.Width - 1, tab.Item1.Height - 1);
                TextRenderer.DrawText(g, tab.Item2, font, tab.Item1,
                    tab.Item3 ? Theme.HeaderAct : Theme.Dim,
                    flags | TextFormatFlags.HorizontalCenter);
            }

            // A square at the right edge of the header, inset so it sits inside the strip.
            closeRect = new Rectangle(Width - top + 2, 4, top - 8, top - 8);
            if (hoverClose) using (var b = new SolidBrush(Theme.Err)) g.FillRectangle(b, closeRect);
            TextRenderer.DrawText(g, "×", font, closeRect,
                hoverClose ? Color.White : Theme.Dim,
                flags | TextFormatFlags.HorizontalCenter);
            using (var p = new Pen(Theme.Divider))
            {
                // A left border against the editor and a line under the header.
                g.DrawLine(p, 0, 0, 0, Height);
                g.DrawLine(p, 0, top, Width, top);
            }
        }

        /// <summary>
        /// Only bold is disposed; font belongs to the caller.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) bold.Dispose(); base.Dispose(disposing); }
    }
}
