/*
 * Builds and runs modal IxvavexDialog forms out of themed labels, text boxes, a checkbox and buttons,
 * each sized from the font and the text it shows. Btn and Lbl give the shared button and label
 * styles. Choose is the general button picker, and Confirm and Info are built on it. Input and
 * Input2 return typed text or null, and Table only displays rows. Each public method makes its
 * form in a using block, places controls from top to bottom, blocks in ShowDialog, then reads
 * results from the controls before the form is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex {
    /// <summary>共通スタイルの小ダイアログ群。幅はテキストに合わせて自動で広げる。</summary>
    static class Dlg {
        static Button Btn(string text, DialogResult r) {
            Button b = new Button {
                Text = text, DialogResult = r, Size = new Size(80, 28),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg, ForeColor = Theme.Text
            };
            b.FlatAppearance.BorderColor = Theme.Border;
            return Ui.Fit(b, 80);
        }
        /// <summary>
        /// UseMnemonic is off so an ampersand in the caller's text shows as written instead of
        /// underlining the next letter.
        /// </summary>
        static Label Lbl(string text, int x, int y, int w, int h) {
            return new Label {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                ForeColor = Theme.Text, BackColor = Theme.Bg, UseMnemonic = false
            };
        }

        /// <summary>押したボタンの番号を返す（Esc は最後のボタン、Enter は最初のボタン）。</summary>
        public static int Choose(IWin32Window owner, string title, string msg, params string[] buttons) {
            using (IxvavexDialog f = new IxvavexDialog { Text = title }) {
                // The message area is at least 44 pixels tall. The extra 76 is 16 above the label,
                // 16 between label and buttons, 28 of button and 16 below.
                int mh = Math.Max(44, Ui.WrapH(msg, f.Font, 428));
                f.ClientSize = new Size(460, mh + 76);
                f.Controls.Add(Lbl(msg, 16, 16, 428, mh));
                Button[] bs = new Button[buttons.Length];
                // Starts at the last index so that Esc or closing the window frame reports the
                // last button, and a click overwrites it. With Yes, No, Cancel, pressing Esc
                // returns 2.
                int picked = bs.Length - 1;
                for (int i = 0; i < bs.Length; i++) {
                    // A for-loop variable is shared by every iteration, so capturing i directly
                    // would make every button report bs.Length.
                    int idx = i;
                    bs[i] = Btn(buttons[i], DialogResult.None);
                    // Buttons use DialogResult.None so the form cannot close before picked is set.
                    // The handler records the index first, then sets OK and closes.
                    bs[i].Click += (s, e) => { picked = idx; f.DialogResult = DialogResult.OK; f.Close(); };
                    bs[i].Top = mh + 32;
                    f.Controls.Add(bs[i]);
                }
                Ui.FlowRight(444, 8, bs);
                // bs[0] is read unconditionally, so at least one button name is required. Enter
                // picks the first button and Esc the last; with one button, as in Info, they are
                // the same.
                f.AcceptButton = bs[0];
                f.CancelButton = bs[bs.Length - 1];
                f.ShowDialog(owner);
                return picked;
            }
        }
        /// <summary>
        /// True only for the first button; No, Esc and closing the window all give false.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string msg) {
            return Choose(owner, title, msg, L.T("はい", "Yes"), L.T("いいえ", "No")) == 0;
        }
        public static void Info(IWin32Window owner, string title, string msg) {
            Choose(owner, title, msg, "OK");
        }
        /// <summary>
        /// Returns the edited text on OK, even if it is empty, and null on Cancel or Esc, so
        /// callers can tell an empty answer from a cancelled one.
        /// </summary>
        public static string Input(IWin32Window owner, string title, string prompt, string initial) {
            using (IxvavexDialog f = new IxvavexDialog { Text = title }) {
                int mh = Math.Max(20, Ui.WrapH(prompt, f.Font, 388));
                f.ClientSize = new Size(420, mh + 110);
                TextBox tb = new TextBox {
                    Text = initial ?? "", Location = new Point(16, 20 + mh), Size = new Size(388, 24),
                    BackColor = Theme.BgLog, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle
                };
                Button ok = Btn("OK", DialogResult.OK), cancel = Btn(L.T("キャンセル", "Cancel"), DialogResult.Cancel);
                ok.Top = cancel.Top = mh + 66;
                Ui.FlowRight(404, 8, ok, cancel);
                f.Controls.Add(Lbl(prompt, 16, 14, 388, mh));
                f.Controls.Add(tb);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Focus and select-all run once the form is visible, so typing straight away
                // replaces the initial text.
                f.Shown += (s, e) => { tb.Focus(); tb.SelectAll(); };
                return f.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
            }
        }

        /// <summary>2 つの入力欄。OK で (a, b)、キャンセルで null。</summary>
        public static string[] Input2(IWin32Window owner, string title, string label1, string init1,
                                      string label2, string init2) {
            // Passing null for check means no checkbox is created, so the local flag is never read
            // back.
            bool a = false;
            return Input2(owner, title, label1, init1, label2, init2, null, ref a);
        }
        public static string[] Input2(IWin32Window owner, string title, string label1, string init1,
                                      string label2, string init2, string check, ref bool chk) {
            using (IxvavexDialog f = new IxvavexDialog { Text = title }) {
                // lh is one label row: the font height plus 6 pixels.
                int lh = f.Font.Height + 6;
                // Provisional size only; it is replaced once the button row position is known.
                f.ClientSize = new Size(460, lh * 2 + 120);
                TextBox t1 = new TextBox {
                    Text = init1 ?? "", Location = new Point(16, 14 + lh), Size = new Size(428, 24),
                    BackColor = Theme.BgLog, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle
                };
                TextBox t2 = new TextBox {
                    Text = init2 ?? "", Location = new Point(16, t1.Bottom + 12 + lh), Size = new Size(428, 24),
                    BackColor = Theme.BgLog, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle
                };
                Button ok = Btn("OK", DialogResult.OK), cancel = Btn(L.T("キャンセル", "Cancel"), DialogResult.Cancel);
                int btnTop = t2.Bottom + 16;
                CheckBox box = null;
                if (check != null) {
                    box = new CheckBox {
                        Text = check, Checked = chk, AutoSize = true,
                        Location = new Point(16, t2.Bottom + 12), ForeColor = Theme.Text, BackColor = Theme.Bg,
                        FlatStyle = FlatStyle.Flat, UseMnemonic = false, TabStop = false
                    };
                    f.Controls.Add(box);
                    // When a checkbox is shown, the buttons move below it.
                    btnTop = box.Bottom + 12;
                    // KeyPreview lets the form see Alt+E before the focused text box does, and
                    // marking the key handled keeps it out of the text. TabStop is off so Tab
                    // cycles only through the fields and buttons.
                    f.KeyPreview = true;
                    f.KeyDown += (s, e) => {
                        if (e.KeyData == (Keys.E | Keys.Alt)) {
                            box.Checked = !box.Checked;
                            e.Handled = e.SuppressKeyPress = true;
                        }
                    };
                }
                ok.Top = cancel.Top = btnTop;
                Ui.FlowRight(444, 8, ok, cancel);
                f.Controls.Add(Lbl(label1, 16, 12, 428, lh));
                f.Controls.Add(t1);
                f.Controls.Add(Lbl(label2, 16, t1.Bottom + 10, 428, lh));
                f.Controls.Add(t2);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                // Final height is the button bottom plus 14, so it fits with or without the
                // checkbox row.
                f.ClientSize = new Size(460, ok.Bottom + 14);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.Shown += (s, e) => { t1.Focus(); t1.SelectAll(); };
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                // chk is written only on OK and only when a checkbox was shown; otherwise the
                // caller's value is kept.
                if (box != null) chk = box.Checked;
                return new[] { t1.Text, t2.Text };
            }
        }

        /// <summary>
        /// Every row needs at least two entries: index 0 is the key and index 1 the value. A row
        /// with an empty value is drawn as a heading in the accent colour.
        /// </summary>
        public static void Table(IWin32Window owner, string title, string[][] rows) {
            using (IxvavexDialog f = new IxvavexDialog { Text = title }) {
                int c0 = 0, c1 = 0;
                int lh = f.Font.Height + 6;
                foreach (string[] r in rows) {
                    c0 = Math.Max(c0, Ui.TW(r[0], f.Font));
                    c1 = Math.Max(c1, Ui.TW(r[1], f.Font));
                }
                // Width is a 16 margin, the key column, a 24 gap, the value column plus 8, and a
                // 16 margin. Keys 100 wide and values 200 wide give 364. Height is one lh per row
                // plus 14 above and 14 below.
                f.ClientSize = new Size(c0 + c1 + 64, rows.Length * lh + 28);
                for (int i = 0; i < rows.Length; i++) {
                    Label k = Lbl(rows[i][0], 16, 14 + i * lh, c0 + 8, lh);
                    k.ForeColor = rows[i][1].Length == 0 ? Theme.Accent : Theme.HeaderAct;
                    Label v = Lbl(rows[i][1], 16 + c0 + 24, 14 + i * lh, c1 + 8, lh);
                    v.ForeColor = Theme.Dim;
                    f.Controls.Add(k);
                    f.Controls.Add(v);
                }
                // The form has no buttons and no CancelButton, so Esc, Enter and F1 close it here.
                f.KeyDown += (s, e) => {
                    if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return || e.KeyCode == Keys.F1)
                        f.Close();
                };
                f.ShowDialog(owner);
            }
        }
    }
}
