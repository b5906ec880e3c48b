/*
 * Edits a copy of the current settings in a dialog laid out top to bottom with a running y. After
 * construction, every control change copies all control states into that copy and hands it to the
 * preview callback, so the caller can apply it live while the dialog is open; Result returns the
 * same copy. The loading flag keeps Changed quiet while the constructor fills controls and while
 * ImportTheme rewrites the theme list. Theme list positions and stored theme modes differ, so two
 * tables translate between them, and the font list is built by measuring installed fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex
{
    /// <summary>設定。出ているあいだも画面が動く</summary>
    class SettingsForm : IxvavexDialog
    {
        /// <summary>
        /// Edited in place; the same object goes to every preview call and is returned by Result.
        /// </summary>
        readonly SetVals v;
        readonly Action<SetVals> preview;
        readonly List<String> fontNames = new List<String>();
        /// <summary>
        /// Fonts judged monospaced; the font box draws all others dimmed.
        /// </summary>
        readonly HashSet<String> mono = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        readonly ComboBox fontBox, tabBox, themeBox, langBox, lineNoSizeBox;
        readonly NumericUpDown sizeNum, spaceNum;
        readonly CheckBox lineNoBox, wrapBox;
        Label kwRow;            // [強調する言葉] の行（個数を出す）
        /// <summary>
        /// Stays true until the constructor has wired every handler.
        /// </summary>
        bool loading = true;
        /// <summary>
        /// Top of the next row; Head, Row and the direct adds move it down.
        /// </summary>
        int y = 16;
        /// <summary>
        /// W is the client width, R the right edge that controls align to, CW the wide combo width.
        /// </summary>
        const int W = 520, R = 500, CW = 230;

        public SettingsForm(SetVals cur, Action<SetVals> preview)
        {
            // Working on a clone means the caller's cur is never written by this form.
            v = cur.Clone();
            this.preview = preview;
            Text = "Vega" + L.T("\u3000設定", "  Settings");
            int rh = Font.Height + 20;

            Head(L.T("文字", "Text"));
            // LoadFonts fills fontBox and sets its selection, so it runs after the box exists.
            fontBox = Combo(CW, false); LoadFonts(); Row(L.T("書体（等幅の書体を上に並べています）", "Font (monospaced fonts are listed first)"), fontBox, rh);
            sizeNum = Num((decimal)v.Size, 6, 48); sizeNum.DecimalPlaces = 1; Row(L.T("文字の大きさ（pt）", "Font size (pt)"), sizeNum, rh);
            spaceNum = Num(v.LineSpace, 0, 20); Row(L.T("行間（ピクセル）", "Line spacing (pixels)"), spaceNum, rh);
            lineNoSizeBox = Combo(CW, false);
            lineNoSizeBox.Items.Add(L.T("自動（本文の 85%）", "Auto (85% of text)"));
            foreach (float s in LineNoSizes) lineNoSizeBox.Items.Add(s.ToString("0.#") + " pt");
            // Only an exact match in LineNoSizes selects a size, e.g. 9.5 is position 5 so item 6;
            // zero, negative or unlisted values fall back to Auto.
            int li = Array.IndexOf(LineNoSizes, v.LineNoSize);
            lineNoSizeBox.SelectedIndex = v.LineNoSize <= 0 ? 0 : (li >= 0 ? li + 1 : 0);
            Row(L.T("行番号の文字の大きさ", "Line number size"), lineNoSizeBox, rh);

            y += 8; Head(L.T("編集画面", "Editor"));
            tabBox = Combo(90, true); tabBox.Items.AddRange(new object[] { "2", "4", "8" });
            // 2 and 8 map to their own items; any other width shows as 4.
            tabBox.SelectedIndex = v.Tab == 2 ? 0 : v.Tab == 8 ? 2 : 1; Row(L.T("タブの幅", "Tab width"), tabBox, rh);
            lineNoBox = new CheckBox { Text = L.T("行番号を表示する", "Show line numbers"), Checked = v.LineNo, AutoSize = true, Location = new Point(24, y + 4), ForeColor = Theme.Text, BackColor = Theme.Bg };
            Controls.Add(lineNoBox); y += rh;
            wrapBox = new CheckBox
            {
                Text = L.T("右端で折り返す（Ctrl+W でも切り替えられます）", "Wrap at the right edge (Ctrl+W also toggles it)"),
                Checked = v.Wrap, AutoSize = true, Location = new Point(24, y + 4),
                ForeColor = Theme.Text, BackColor = Theme.Bg
            };
            Controls.Add(wrapBox); y += rh;
            Button kwBtn = Btn(L.T("編集…", "Edit..."), DialogResult.None);
            // kwLabel must be set before KwText is called since KwText starts with it; the
            // returned label is kept so the count can be refreshed.
            kwLabel = L.T("強調する言葉", "Highlighted words"); kwRow = Row(KwText(), kwBtn, rh + 4);
            kwBtn.Click += delegate { EditKeywords(); };

            y += 8; Head(L.T("見た目", "Appearance"));
            themeBox = Combo(CW, false); themeBox.Items.AddRange(new object[] { L.T("Vega（標準）", "Vega (default)"), L.T("Ixvavex に合わせる", "Follow Ixvavex"), L.T("ダーク", "Dark"), L.T("ライト", "Light") });
            // A fifth item exists only while the mode is 3, the imported theme.
            if (v.ThemeMode == 3) themeBox.Items.Add(L.T("テーマ：", "Theme: ") + v.ThemeName);
            // Mode is clamped to 0..4, translated by ModeToIndex and clamped to the item count,
            // e.g. mode 4 shows item 0 and mode 3 item 4.
            themeBox.SelectedIndex = Math.Max(0, Math.Min(themeBox.Items.Count - 1, ModeToIndex[Math.Max(0, Math.Min(4, v.ThemeMode))]));
            Row(L.T("配色（OK を押すと変わります）", "Colors (applied when you press OK)"), themeBox, rh);
            Button impBtn = Btn(L.T("テーマを読み込む…", "Load a theme..."), DialogResult.None);
            impBtn.Click += delegate { ImportTheme(); };
            Row(L.T("Ixvavex のテーマ ファイル（.nushtheme）を使う", "Use a Ixvavex theme file (.nushtheme)"), impBtn, rh + 4);
            langBox = Combo(CW, false); langBox.Items.AddRange(new object[] { L.T("自動", "Auto"), "日本語", "English" });
            langBox.SelectedIndex = v.Lang == "ja" ? 1 : v.Lang == "en" ? 2 : 0; Row(L.T("表示言語（次に起動したときから）", "Display language (from the next start)"), langBox, rh);

            string tip = (Cfg.IxvavexIniPath != null ? L.T("Ixvavex の設定：", "Ixvavex settings: ") + Cfg.IxvavexIniPath : L.T("Ixvavex.ini が見つからないので、「Ixvavex に合わせる」はダークになります", "Ixvavex.ini was not found, so \"Follow Ixvavex\" means Dark"))
                        + "\n" + L.T("この設定の保存先：", "Saved to: ") + Cfg.IniPath;
            // Label height comes from Ui.WrapH for the label width, so long paths push the buttons
            // down.
            int tipH = Ui.WrapH(tip, Font, R - 24);
            Controls.Add(new Label { Text = tip, Location = new Point(24, y + 6), Size = new Size(R - 24, tipH), ForeColor = Theme.Faint, BackColor = Theme.Bg, UseMnemonic = false });
            y += tipH + 20;
            Button okb = Btn("OK", DialogResult.OK), cb = Btn(L.T("キャンセル", "Cancel"), DialogResult.Cancel);
            okb.Top = cb.Top = y; Ui.FlowRight(R, 8, okb, cb); Controls.Add(okb); Controls.Add(cb);
            // Client height follows the final y so the dialog fits everything above the buttons.
            AcceptButton = okb; CancelButton = cb; ClientSize = new Size(W, y + okb.Height + 16);

            // Handlers are attached only after all initial values are set, and loading is cleared
            // last.
            EventHandler changed = delegate { Changed(); };
            fontBox.SelectedIndexChanged += changed; tabBox.SelectedIndexChanged += changed;
            themeBox.SelectedIndexChanged += changed; langBox.SelectedIndexChanged += changed;
            lineNoSizeBox.SelectedIndexChanged += changed;
            sizeNum.ValueChanged += changed; spaceNum.ValueChanged += changed;
            lineNoBox.CheckedChanged += changed; wrapBox.CheckedChanged += changed;
            loading = false;
        }
        public SetVals Result { get { return v; } }

        String kwLabel;
        /// <summary>
        /// The count is the number of entries Keywords.Parse returns for the current text.
        /// </summary>
        string KwText() { return kwLabel + L.F("（文字色を変える・いま {0} 個）", " (text color, {0} now)", Keywords.Parse(v.Keywords, null).Count); }
        void EditKeywords()
        {
            // The editor uses the chosen font at 10 pt, or BIZ UDゴシック when no font is chosen.
            using (KeywordForm f = new KeywordForm(v.Keywords, new Font(String.IsNullOrEmpty(v.FontName) ? "BIZ UDゴシック" : v.FontName, 10f)))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                v.Keywords = f.Result;
                if (kwRow != null) kwRow.Text = KwText();
                // Keyword changes are previewed at once; Changed never touches Keywords.
                if (preview != null) preview(v);
            }
        }
        /// <summary>
        /// Rewrites every field from the controls, not just the one that changed; ThemeFile,
        /// ThemeName and Keywords are left as they are.
        /// </summary>
        void Changed()
        {
            if (loading) return;
            // Position 0 is the default entry and is stored as an empty name; fontNames lines up
            // with the box items because its slot 0 holds an empty placeholder.
            v.FontName = fontBox.SelectedIndex <= 0 ? "" : fontNames[fontBox.SelectedIndex];
            v.Size = (float)sizeNum.Value; v.LineSpace = (int)spaceNum.Value;
            v.Tab = tabBox.SelectedIndex == 0 ? 2 : tabBox.SelectedIndex == 2 ? 8 : 4;
            v.LineNo = lineNoBox.Checked; v.Wrap = wrapBox.Checked;
            // Inverse of ModeToIndex, e.g. item 0 stores mode 4 and item 4 stores mode 3.
            v.ThemeMode = IndexToMode[Math.Max(0, Math.Min(4, themeBox.SelectedIndex))];
            // Sizes are offset by one because item 0 is Auto.
            v.LineNoSize = lineNoSizeBox.SelectedIndex <= 0 ? 0f : LineNoSizes[lineNoSizeBox.SelectedIndex - 1];
            v.Lang = langBox.SelectedIndex == 1 ? "ja" : (langBox.SelectedIndex == 2 ? "en" : "auto");
            if (preview != null) preview(v);
        }

        /// <summary>Ixvavex のテーマファイルを読み込む</summary>
        void ImportTheme()
        {
            using (OpenFileDialog o = new OpenFileDialog())
            {
                o.Filter = L.T("Ixvavex テーマ (*.nushtheme)|*.nushtheme;*.nagiontheme;*.nakedtheme|すべてのファイル (*.*)|*.*", "Ixvavex theme (*.nushtheme)|*.nushtheme;*.nagiontheme;*.nakedtheme|All files (*.*)|*.*");
                // Opens in the folder of Ixvavex.ini when it is known; any failure keeps the
                // default folder.
                try { if (Cfg.IxvavexIniPath != null) o.InitialDirectory = System.IO.Path.GetDirectoryName(Cfg.IxvavexIniPath); } catch { }
                if (o.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Ini t = Ini.Load(o.FileName);
                    // A file without a Colors section, or one Ini.Load cannot read, ends in the
                    // message below and leaves the settings unchanged.
                    if (!t.Data.ContainsKey("Colors")) throw new Exception(L.T("テーマの色（[Colors]）がありません", "No theme colors ([Colors]) found"));
                    string nm = (t.Get("Theme", "Name", "") ?? "").Trim();
                    // Without a Name under Theme, the file name minus its extension is used.
                    if (nm.Length == 0) nm = System.IO.Path.GetFileNameWithoutExtension(o.FileName);
                    v.ThemeFile = t; v.ThemeName = nm;
                    string item = L.T("テーマ：", "Theme: ") + nm;
                    // Guards the item rewrite and selection so Changed runs once, explicitly,
                    // after ThemeFile and ThemeName are set.
                    loading = true;
                    // Item 4 is replaced when an earlier import or a mode-3 start already added
                    // it.
                    if (themeBox.Items.Count > 4) themeBox.Items[4] = item; else themeBox.Items.Add(item);
                    themeBox.SelectedIndex = 4;
                    loading = false;
                    Changed();
                }
                catch (Exception ex) { Dlg.Info(this, Text, L.T("読み込めません：", "Can't load: ") + ex.Message); }
            }
        }

        /// <summary>インストール済みの書体を列挙する・等幅に見える書体を上に並べる</summary>
        void LoadFonts()
        {
            List<String> mo = new List<String>(), pr = new List<String>();
            try
            {
                Size inf = new Size(int.MaxValue, int.MaxValue);
                using (System.Drawing.Text.InstalledFontCollection col = new System.Drawing.Text.InstalledFontCollection())
                    foreach (FontFamily ff in col.Families)
                        try
                        {
                            // Font with a family and no style uses Regular, so families lacking it
                            // are skipped; any other failure skips just that family.
                            if (!ff.IsStyleAvailable(FontStyle.Regular)) continue;
                            using (Font t = new Font(ff, 10f))
                            {
                                // Counts a font as monospaced when eight i and eight W measure the
                                // same width at 10 pt.
                                bool m = TextRenderer.MeasureText("iiiiiiii", t, inf, TextFormatFlags.NoPadding).Width
                                      == TextRenderer.MeasureText("WWWWWWWW", t, inf, TextFormatFlags.NoPadding).Width;
                                (m ? mo : pr).Add(ff.Name);
                            }
                        }
                        catch { }
            }
            catch { }
            mo.Sort(StringComparer.CurrentCultureIgnoreCase); pr.Sort(StringComparer.CurrentCultureIgnoreCase);
            foreach (string s in mo) mono.Add(s);
            // Slot 0 stays empty to match the default entry; monospaced fonts come first, each
            // group sorted ignoring case.
            fontNames.Add(""); fontNames.AddRange(mo); fontNames.AddRange(pr);

            int cur = 0;
            if (v.FontName.Length > 0)
            {
                cur = fontNames.FindIndex(delegate(string n) { return String.Equals(n, v.FontName, StringComparison.OrdinalIgnoreCase); });
                // A saved font not installed is inserted right after the default, marked
                // monospaced so it is not dimmed, and selected.
                if (cur < 0) { fontNames.Insert(1, v.FontName); mono.Add(v.FontName); cur = 1; }
            }
            fontBox.Items.Add(L.T("既定（BIZ UDゴシック）", "Default (BIZ UDGothic)"));
            for (int i = 1; i < fontNames.Count; i++) fontBox.Items.Add(fontNames[i]);
            fontBox.SelectedIndex = cur;
        }

        readonly static int[] IndexToMode = { 4, 0, 1, 2, 3 };
        readonly static int[] ModeToIndex = { 1, 2, 3, 4, 0 };
        readonly static float[] LineNoSizes = { 7f, 7.5f, 8f, 8.5f, 9f, 9.5f, 10f, 10.5f, 11f, 12f, 13f, 14f, 16f, 18f };

        /// <summary>
        /// Section title with a one-pixel divider under it.
        /// </summary>
        void Head(string text)
        {
            Controls.Add(new Label { Text = text, Location = new Point(16, y), AutoSize = true, ForeColor = Theme.Dim, BackColor = Theme.Bg, UseMnemonic = false });
            Controls.Add(new Label { Location = new Point(16, y + Font.Height + 6), Size = new Size(R - 16, 1), BackColor = Theme.Divider });
            y += Font.Height + 16;
        }
        /// <summary>
        /// Label on the left at 24, control right-aligned to R on the same row; the label is
        /// narrowed by the control width plus 36 and cut with an ellipsis.
        /// </summary>
        Label Row(string label, Control c, int rh)
        {
            Label l = new Label { Text = label, Location = new Point(24, y + 4), Size = new Size(R - c.Width - 36, Font.Height + 4), ForeColor = Theme.Text, BackColor = Theme.Bg, UseMnemonic = false, AutoEllipsis = true };
            Controls.Add(l); c.Location = new Point(R - c.Width, y); Controls.Add(c);
            y += rh;
            return l;
        }
        ComboBox Combo(int w, bool center)
        {
            ComboBox cb = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = w, BackColor = Theme.PopupBg, ForeColor = Theme.Text,
                FlatStyle = FlatStyle.Flat, DrawMode = DrawMode.OwnerDrawFixed, MaxDropDownItems = 18, Font = Font
            };
            cb.ItemHeight = Font.Height + 4;
            cb.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                if (e.Index < 0) return;
                // Highlight applies in the open list only, not in the closed box's edit area.
                bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
                using (SolidBrush b = new SolidBrush(sel ? Theme.CursorAct : Theme.PopupBg)) e.Graphics.FillRectangle(b, e.Bounds);
                string t = cb.Items[e.Index].ToString();
                // Only the font box dims non-monospaced names; the bounds check keeps its index
                // inside fontNames.
                bool dim = cb == fontBox && e.Index > 0 && e.Index < fontNames.Count && !mono.Contains(fontNames[e.Index]);
                Rectangle r = center ? e.Bounds : new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, t, cb.Font, r, sel ? Theme.CursorText : (dim ? Theme.Dim : Theme.Text),
                    (center ? TextFormatFlags.HorizontalCenter : 0) | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            return cb;
        }
        NumericUpDown Num(decimal val, int min, int max)
        {
            return new NumericUpDown
            {
                Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, val)), Width = 90, Font = Font,
                BackColor = Theme.PopupBg, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center
            };
        }
        Button Btn(string text, DialogResult r)
        {
            Button b = new Button { Text = text, DialogResult = r, Size = new Size(88, 28), FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text };
            b.FlatAppearance.BorderColor = Theme.Border;
            // Starts at 88 by 28 before Ui.Fit adjusts it with 88.
            return Ui.Fit(b, 88);
        }
    }

    /// <summary>設定画面の値</summary>
    class SetVals
    {
        /// <summary>
        /// Empty means the default font.
        /// </summary>
        public string FontName = "";            // 空 = 既定 BIZ UDゴシック
        public float Size = 11f;
        public int LineSpace = 4, Tab = 4;      // Tab = 文字数
        public bool LineNo = true, Wrap;
        /// <summary>
        /// Values 0 to 4 match the ModeToIndex table; 3 is an imported theme.
        /// </summary>
        public int ThemeMode = 4;               // 4 = Vega（標準）
        public Ini ThemeFile;                   // 取り込んだテーマ
        public string ThemeName = "";
        public float LineNoSize = 0f;           // 行番号の文字の大きさ・0 = 自動（本文の 85%）
        public string Lang = "auto";            // 自動 / ja / en
        public string Keywords = "";            // 自分で強調する言葉

        /// <summary>
        /// Shallow copy: the ThemeFile Ini object is shared with the original.
        /// </summary>
        public SetVals Clone() { return (SetVals)MemberwiseClone(); }
    }
}
