/*
 * Main window of a network-config and log editor: it builds the editor and its side panels, reads
 * and writes window, font, edit, find and view settings through Cfg.Own, and turns keys, menus and
 * bottom-bar clicks into commands. Every buffer change restarts a 250 ms timer, and its tick
 * rebuilds whichever of the outline, reference or flap list, timeline and marker counts is in use,
 * so the rebuilds run once typing pauses. Status text lives in message and msgColor. The next
 * editor StateChanged clears it, unless Say has just set keepMsg. doc holds the path, encoding,
 * BOM and line-ending choices, and metaDirty plus the buffer's dirty flag make up Dirty, which
 * guards open, new and close through ConfirmDiscard. The refs panel is shared by F12 lookups and
 * link flaps, and flapMode says which one it shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ixvavex
{
	/// <summary>
	/// The form owns one editor and every panel for its whole lifetime; opening, creating or
	/// reloading a document swaps the buffer text and doc rather than rebuilding controls.
	/// </summary>
	internal class MainForm : Form
	{
		/// <summary>
		/// The only editor instance; its Buf raises Changed for text edits while the control itself
		/// raises StateChanged for caret, selection and view changes.
		/// </summary>
		private readonly EditorControl    ed = new EditorControl();
		private readonly FindPanel        find;
		private readonly OutlinePanel     outline;
		/// <summary>
		/// Shared by the F12 reference list and the link up/down list; flapMode tells which content
		/// it holds, and the timer tick reruns the matching search.
		/// </summary>
		private readonly ResultPanel      refs;
		private readonly KeyPanel         keys;
		private readonly TimelinePanel    timeline;
		/// <summary>
		/// Last parsed F12 query, kept so RunRefs can rerun it after edits; set to null when the
		/// list closes or flap mode takes over the panel.
		/// </summary>
		private RefQuery                  refQuery;
		/// <summary>
		/// True while refs shows link flaps instead of references; HideRefs and the empty-result
		/// path of RunFlaps reset it.
		/// </summary>
		private bool                      flapMode;
		/// <summary>
		/// The same list instance is handed to the marker strip as Items and to the editor as
		/// Markers, so changes here reach both after a repaint; ToggleMarker keeps it to at most 6
		/// entries with distinct colour indexes.
		/// </summary>
		private readonly List<Marker>     markers = new List<Marker>();
		private MarkerBar                 mbar;
		/// <summary>
		/// Every buffer change calls Stop then Start, so the tick fires 250 ms after the last edit,
		/// and the tick stops the timer so each pause gives one refresh.
		/// </summary>
		private readonly Timer            refreshTimer = new Timer { Interval = 250 }; // 入力が止まってから作り直す

		/// <summary>
		/// Never null: it is replaced by a fresh DocFile for new or missing files and by the loaded
		/// one on a successful open.
		/// </summary>
		private DocFile doc = new DocFile();
		/// <summary>
		/// Kept apart from the buffer's dirty flag and cleared only on open, new document and
		/// successful save, so an encoding or line-ending change alone still prompts before
		/// discarding.
		/// </summary>
		private bool metaDirty;       // 文字コード・改行コードだけを変えた（文面は変わっていない）

		/// <summary>
		/// Bottom status bar; PaintBar draws all of it and rebuilds barHot on each paint.
		/// </summary>
		private readonly BufferedPanel bar = new BufferedPanel();
		// バーの上でクリックできる場所と、そのときの動き
		private readonly List<KeyValuePair<Rectangle, Action<Point>>> barHot = new List<KeyValuePair<Rectangle, Action<Point>>>();

		/// <summary>
		/// uiFont serves the bar, panels and menus; editFont is the current editor font, and
		/// ApplyEditFont disposes and replaces it.
		/// </summary>
		private Font   uiFont, editFont;
		/// <summary>
		/// Editor font size in points, kept between 6 and 48 by the constructor and ZoomBy.
		/// </summary>
		private float  editSize;
		private string editFontName;
		/// <summary>
		/// Extra line spacing handed to ed.SetFont, clamped to 0..20 when read from settings.
		/// </summary>
		private int    lineSpace;
		/// <summary>
		/// Raw keyword text as edited in settings; ed.KeyRules is always the parse of this text.
		/// </summary>
		private string keywordText = "";

		/// <summary>
		/// Current compiled search, rebuilt by Refind on every change of find text or options; it
		/// may be null, and every user of it checks for that.
		/// </summary>
		private Finder finder;

		// バーの下の行に出すメッセージ。null ならファイルの場所
		private string message;
		/// <summary>
		/// Colour for message; it is only meaningful while message is not null.
		/// </summary>
		private Color  msgColor;
		/// <summary>
		/// The BeginInvoke posted in Say clears it again, so it only protects against StateChanged
		/// events raised during the same message-loop turn as the Say call.
		/// </summary>
		private bool   keepMsg;     // 出した直後の StateChanged では消さない

		/// <summary>
		/// Set only while the find bar is open, so FindNext recounts once on the next search
		/// instead of counting on every keystroke.
		/// </summary>
		private bool countDirty;    // 編集したので件数を取り直す

		// 装置のプロンプトの行（「router#show ...」など）
		internal static readonly Regex Prompt = new Regex(@"^\S+[#>]\s*($|sh(ow)?\b)", RegexOptions.IgnoreCase);

		// ------------------------------------------------------------ 見た目

		public MainForm(string file)
		{
			// Every numeric setting read below is clamped or validated, so out-of-range or
			// unparsable values fall back to usable ones.
			Ini cfg = Cfg.Own;
			Text = "Vega";
			Icon = AppIcon();
			BackColor = Theme.Border;
			Padding = new Padding(1);
			KeyPreview = true; // キーはフォームで受けて、Ctrl+F などを横取りする
			AllowDrop = true;

			// 前回の位置・大きさ（画面からはみ出していたら出し直す）
			StartPosition = FormStartPosition.Manual;
			// The primary screen's working area supplies the default position and size when no
			// window settings exist.
			Rectangle wa = Screen.PrimaryScreen.WorkingArea;
			int off = 0;
			// Each extra running process with this program's name shifts the window by 28 pixels,
			// cycling after 8, so new windows do not sit exactly on top of each other; with three
			// running, (3 - 1) % 8 * 28 = 56. Any failure leaves the offset at 0.
			try { off = (Process.GetProcessesByName("Vega").Length - 1) % 8 * 28; } catch { }
			Bounds = new Rectangle(
				cfg.GetInt("Window", "X", wa.X + 120) + off,
				cfg.GetInt("Window", "Y", wa.Y + 80) + off,
				cfg.GetInt("Window", "W", Math.Min(1100, wa.Width - 200)),
				cfg.GetInt("Window", "H", Math.Min(760, wa.Height - 140)));
			// If no screen's working area overlaps the saved rectangle, for example after a
			// monitor is removed, only the location is reset and the saved size is kept.
			bool onScreen = false;
			foreach (Screen scr in Screen.AllScreens)
				if (scr.WorkingArea.IntersectsWith(Bounds)) onScreen = true;
			if (!onScreen) Location = new Point(wa.X + 120, wa.Y + 80);
			// The maximized state is applied after Bounds, so restoring the window returns to the
			// saved normal size.
			if (cfg.GetInt("Window", "Max", 0) == 1) WindowState = FormWindowState.Maximized;

			// Candidates run from the configured name to language-dependent defaults; the size is
			// stored in tenths of a point, so 100 gives 10pt, clamped to 7..24.
			uiFont   = PickFont(new string[] { cfg.Get("Font", "UiName", ""), L.En ? "Segoe UI" : "Yu Gothic UI", "Meiryo UI", "Segoe UI" },
			                    Math.Max(7f, Math.Min(24f, cfg.GetInt("Font", "UiSize10", 100) / 10f)), false);
			editFontName = cfg.Get("Font", "Name", "") ?? "";
			// Also stored in tenths: the default 110 gives 11pt, clamped to 6..48 to match ZoomBy.
			editSize     = Math.Max(6f, Math.Min(48f, cfg.GetInt("Font", "Size10", 110) / 10f));
			lineSpace    = Math.Max(0, Math.Min(20, cfg.GetInt("Font", "LineSpacing", 4)));
			ed.TabSize   = ClampTab(cfg.GetInt("Edit", "Tab", 4));
			ed.ShowLineNo = cfg.GetInt("Edit", "LineNo", 1) == 1;
			float lns;
			// Parsed with the invariant culture to match how SaveSettings writes it; an unparsable
			// value or one outside 0..72 leaves the editor's own default in place.
			if (float.TryParse(cfg.Get("Edit", "LineNoSize", "0"), System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out lns) && lns >= 0 && lns <= 72)
				ed.LineNoSize = lns;
			ed.Wrap      = cfg.GetInt("Edit", "Wrap", 0) == 1;
			keywordText  = Keywords.Load(cfg);
			// The parsed rules must follow keywordText; ApplyVals keeps the two in step later.
			ed.KeyRules  = Keywords.Parse(keywordText, null);
			ed.Dock      = DockStyle.Fill;
			// Must run after editFontName, editSize and lineSpace are set, because ApplyEditFont
			// builds the font from those fields.
			ApplyEditFont();

			find = new FindPanel(uiFont);
			find.Case.On    = cfg.GetInt("Find", "Case", 0) == 1;
			find.Word.On    = cfg.GetInt("Find", "Word", 0) == 1;
			find.Rx.On      = cfg.GetInt("Find", "Regex", 0) == 1;
			// Any change of text or options rebuilds the finder and jumps to the first match at or
			// after the selection start; the Find event supplies the direction (+1 or -1).
			find.Changed    += delegate { Refind(true); };
			find.Find       += delegate(int d) { FindNext(d, false); };
			find.Replace    += ReplaceOne;
			find.ReplaceAll += ReplaceAll;
			find.CloseAsked += HideFind;
			// 検索欄にフォーカスがあるあいだはハイライトの色を切り替える
			EventHandler tf = (s, ev) => { ed.FindFocus = true; ed.Invalidate(); };
			EventHandler bf = (s, ev) => { ed.FindFocus = false; ed.Invalidate(); };
			// The find and replace boxes share the same handlers, so moving between them keeps the
			// find-focus highlight on.
			find.FindBox.Enter += tf; find.ReplBox.Enter += tf;
			find.FindBox.Leave += bf; find.ReplBox.Leave += bf;

			bar.Dock      = DockStyle.Bottom;
			bar.BackColor = Theme.BgLog;
			// Height follows the UI font plus 10 pixels so the single line of bar text stays
			// vertically centred at any font size.
			bar.Height    = uiFont.Height + 10;
			bar.Paint     += PaintBar;
			// A right click opens the bar menu anywhere; a left click runs the first hot rectangle
			// that contains the point, passing that rectangle's left edge so the menu opens
			// aligned with the item that was clicked.
			bar.MouseDown += delegate(object s, MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Right) { BarMenu(e.Location); return; }
				if (e.Button != MouseButtons.Left) return;
				foreach (var hit in barHot) if (hit.Key.Contains(e.Location)) { hit.Value(new Point(hit.Key.Left, 0)); break; }
			};
			// Shows the hand cursor over any clickable item; barHot is rebuilt on each paint, so
			// the test always uses the current layout.
			bar.MouseMove += delegate(object s, MouseEventArgs e)
			{
				bool on = false;
				foreach (var hit in barHot) if (hit.Key.Contains(e.Location)) on = true;
				bar.Cursor = on ? Cursors.Hand : Cursors.Default;
			};

			outline = new OutlinePanel(uiFont);
			outline.Jump += delegate(int line) { ed.GotoLine(line); };
			outline.Done += delegate { ed.Focus(); };
			// Only the panels that are open are rebuilt; the refs list reruns flaps or references
			// according to flapMode, and passes false so focus stays in the editor. refs and
			// timeline are assigned further down, which is fine because ticks come only after
			// construction.
			refreshTimer.Tick += delegate
			{
				refreshTimer.Stop();
				if (outline.Visible) RefreshOutline();
				if (refs.Visible) { if (flapMode) RunFlaps(false); else RunRefs(false); }
				if (timeline.Visible) RefreshTimeline();
				if (markers.Count > 0) RecountMarkers();
			};

			refs = new ResultPanel(uiFont);
			// With go false (just selecting a row) FindFocus is set so the editor shows the
			// selection with the find highlight while focus stays in the list; with go true the
			// editor takes focus.
			refs.Pick      += delegate(ResultRow row, bool go) { ed.FindFocus = !go; ed.Reveal(new Pos(row.Line, row.Col), new Pos(row.Line, row.Col + row.Len)); if (go) ed.Focus(); };
			refs.CloseAsked += HideRefs;
			// On leaving the list, the highlight mode falls back to whether the find panel holds
			// focus.
			refs.Leave     += delegate { ed.FindFocus = find.ContainsFocus; ed.Invalidate(); };

			keys = new KeyPanel(uiFont);
			// KeyPanel.Full is static and is written to settings as soon as it changes, not only
			// at close.
			KeyPanel.Full = cfg.GetInt("Hint", "Full", 0) == 1;
			keys.FullChanged += delegate { Cfg.Own.Set("Hint", "Full", KeyPanel.Full ? "1" : "0"); };
			keys.CloseAsked  += delegate { keys.Visible = false; ed.Focus(); };
			timeline = new TimelinePanel(uiFont);
			timeline.Jump     += delegate(int l) { ed.GotoLine(l); ed.Focus(); };
			timeline.CloseAsked += delegate { timeline.Visible = false; ed.Focus(); };
			mbar = new MarkerBar(uiFont) { Items = markers };
			mbar.Jump   += delegate(Marker mk, int d) { MarkJump(mk, d); };
			// A null marker means clear all; either way the strip, counts and editor are refreshed
			// through MarkersChanged.
			mbar.Remove += delegate(Marker mk)
			{
				if (mk == null) markers.Clear(); else markers.Remove(mk);
				MarkersChanged(); ed.Focus();
			};
			ed.Markers = markers;
			Controls.Add(ed);
			Controls.Add(outline);
			Controls.Add(keys);
			Controls.Add(timeline);
			Controls.Add(refs);
			Controls.Add(mbar);
			Controls.Add(find);
			Controls.Add(bar);

			// Any caret or view change drops a status message unless Say has just set keepMsg,
			// then syncs the title, bar, outline selection and timeline caret.
			ed.StateChanged += delegate
			{
				if (message != null && !keepMsg) message = null;
				keepMsg = false;
				UpdateTitle();
				bar.Invalidate();
				if (outline.Visible) outline.SetCurrent(CurrentTopHeader());
				if (timeline.Visible) timeline.SetCaretLine(ed.Caret.Line);
			};
			// The refresh timer is restarted only when some panel or marker depends on the text,
			// so plain editing costs nothing extra.
			ed.Buf.Changed += delegate
			{
				UpdateTitle();
				if (finder != null && find.Visible) countDirty = true; // 件数は次に探すときに数え直す
				if (outline.Visible || refs.Visible || timeline.Visible || markers.Count > 0) { refreshTimer.Stop(); refreshTimer.Start(); }
			};
			ed.Zoom    += ZoomBy;
			ed.TipFont  = uiFont;
			// Hover tips try an IP address at the position first and fall back to a MAC address.
			ed.TipProvider = p => IpInfo.At(ed.Buf.Lines[p.Line], p.Col) ?? MacInfo.At(ed.Buf.Lines[p.Line], p.Col);
			// The context menu opens on button release, at the clicked point, so EditMenu can
			// offer copy forms for an address under the pointer.
			ed.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) EditMenu(e.Location).Show(ed, e.Location); };

			// Only file drops are accepted, and as Copy so the source files stay untouched.
			DragEventHandler dragOver = delegate(object s, DragEventArgs e)
			{
				if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
			};
			// Only the first dropped file is opened; BeginInvoke defers activation, the save
			// prompt and loading until the drop event has returned.
			DragEventHandler drop = delegate(object s, DragEventArgs e)
			{
				string[] fs = e.Data.GetData(DataFormats.FileDrop) as string[];
				if (fs != null && fs.Length > 0)
					BeginInvoke(new Action(delegate { Activate(); if (ConfirmDiscard()) Open(fs[0], null); ed.Focus(); }));
			};
			// Both the form and the editor take drops because the fill-docked editor covers most
			// of the form.
			ed.AllowDrop = true;
			DragDrop += drop; DragEnter += dragOver;
			ed.DragDrop += drop; ed.DragEnter += dragOver;

			Native.ThemeTree(this);

			// A command-line path is made absolute; if GetFullPath throws, the string is used as
			// given.
			if (!string.IsNullOrEmpty(file))
			{
				try { file = Path.GetFullPath(file); } catch { }
				Open(file, null);
			}
			// The outline is restored after the file is opened so its first build already sees the
			// loaded text.
			if (cfg.GetInt("View", "Outline", 0) == 1) { outline.Visible = true; RefreshOutline(); }
			if (cfg.GetInt("View", "Keys", 0) == 1) keys.Visible = true;
			else UpdateTitle();

			// The carried-over-settings notice appears only if nothing else, such as an open
			// message, is already in the bar.
			Shown += delegate
			{
				ed.Focus();
				if (Cfg.MigratedFrom != null && message == null)
					Say(L.T("IxvavexEdit の設定を引き継ぎました：", "Carried over settings from IxvavexEdit: ") + Cfg.MigratedFrom, Theme.Info);
			};
		}

		// 埋め込んだアイコン。なければ実行ファイルのアイコンをとる
		private static Icon AppIcon()
		{
			// Looks for the embedded icon first, then the executable's associated icon, and
			// returns null if both fail.
			try
			{
				using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("Vega.ico"))
					if (s != null) return new Icon(s);
			}
			catch { }
			try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; }
		}

		/// <summary>
		/// Accepts only 2, 4 or 8; any other value, such as 3 or 0, becomes 4.
		/// </summary>
		private static int ClampTab(int t) { return t == 2 || t == 4 || t == 8 ? t : 4; }

		// 表示に使うフォントを選ぶ：候補はあるかを確かめながら1つに絞る。だめなら共通のサンセリフ／等幅
		private static Font PickFont(string[] names, float size, bool mono)
		{
			// The first non-empty candidate whose FontFamily can be built wins; FontFamily throws
			// for a name that is not installed, and that is caught to try the next. The probe
			// family is disposed at once.
			foreach (string fn in names)
			{
				if (string.IsNullOrEmpty(fn)) continue;
				try { using (var f = new FontFamily(fn)) { } return new Font(fn, size); }
				catch { }
			}
			// Used only when every candidate fails: a generic monospace family for the editor, a
			// generic sans-serif for the UI.
			return new Font(mono ? FontFamily.GenericMonospace : FontFamily.GenericSansSerif, size);
		}

		private void ApplyEditFont()
		{
			// The configured name goes first, followed by fixed-width fallbacks; mono true makes
			// the last resort monospace.
			Font f = PickFont(new string[] { editFontName, "BIZ UDGothic", "BIZ UDゴシック", "MS Gothic", "ＭＳ ゴシック", "Consolas" },
			                  editSize, true);
			ed.SetFont(f, lineSpace);
			// The old font is disposed only after the editor holds the new one, so the editor
			// never paints with a disposed font.
			if (editFont != null) editFont.Dispose();
			editFont = f;
		}

		// 文字の大きさを変える（0 なら 11pt に戻す）
		private void ZoomBy(int d)
		{
			// d of 0 resets to 11pt; otherwise the size steps by d and stays within 6..48. At 48,
			// +1 gives 48 again, the equality test returns, and no message is shown.
			float v = d == 0 ? 11f : Math.Max(6f, Math.Min(48f, editSize + d));
			if (Math.Abs(v - editSize) < 0.01f) return;
			editSize = v;
			ApplyEditFont();
			Say(L.F("文字の大きさ：{0} pt", "Font size: {0} pt", editSize), Theme.Info);
		}

		// -------------------------------------------------------- ファイル

		private bool Dirty { get { return ed.Buf.Dirty || metaDirty; } }

		private string DocName { get { return doc.Path != null ? Path.GetFileName(doc.Path) : L.T("無題", "Untitled"); } }

		private void UpdateTitle()
		{
			// A leading dot marks unsaved changes; the bar is repainted only when the title text
			// actually changes.
			string t = (Dirty ? "● " : "") + DocName + " - Vega";
			if (Text != t) { Text = t; bar.Invalidate(); }
		}

		/// <summary>
		/// keepMsg stops the StateChanged that the current command may raise from wiping the
		/// message; before the handle exists nothing is posted and keepMsg stays false.
		/// </summary>
		private void Say(string msg, Color c)
		{
			message  = msg;
			msgColor = c;
			bar.Invalidate();
			if (IsHandleCreated) { keepMsg = true; BeginInvoke(new Action(delegate { keepMsg = false; })); }
		}

		/// <summary>
		/// Items are laid out from the right edge leftwards: each one moves x left by its width,
		/// draws, registers a hit area padded by 8 pixels on each side, then leaves a 22 pixel gap.
		/// Whatever width remains goes to the message, address summary or path.
		/// </summary>
		private void PaintBar(object s, PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.Clear(Theme.BgLog);
			using (Pen top = new Pen(Theme.Divider)) g.DrawLine(top, 0, 0, bar.Width, 0);
			var fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

			// 右から：文字コード・改行コード・タブ幅（クリックで切り替える）
			barHot.Clear();
			int x = bar.Width - 10;
			Action<string, Color, Action<Point>> item = delegate(string text, Color col, Action<Point> act)
			{
				int w = Ui.TW(text, uiFont);
				x -= w;
				Rectangle r = new Rectangle(x - 8, 0, w + 16, bar.Height);
				TextRenderer.DrawText(g, text, uiFont, new Rectangle(x, 0, w + 4, bar.Height), col, fl);
				if (act != null) barHot.Add(new KeyValuePair<Rectangle, Action<Point>>(r, act));
				x -= 22;
			};
			// Call order sets the order from the right: tab width, wrap, line ending, encoding,
			// caret position, line count.
			item("TAB " + ed.TabSize, Theme.Dim, TabMenu);
			item(ed.Wrap ? L.T("折り返し", "Wrap") : L.T("折り返しなし", "No wrap"), Theme.Faint, delegate { ToggleWrap(); });
			item(doc.EolLabel, Theme.Dim, EolMenu);
			item(doc.EncLabel, Theme.Dim, EncMenu);

			// 行・桁、選択の長さ
			string pos = L.F("{0} 行\u3000{1} 桁", "Ln {0}, Col {1}", ed.Caret.Line + 1, ed.CaretCell + 1);
			if (ed.HasSel)
			{
				var a = ed.SelStart; var b = ed.SelEnd;
				pos += a.Line == b.Line ? L.F("\u3000（{0} 文字を選択）", "  ({0} selected)", b.Col - a.Col)
				                        : L.F("\u3000（{0} 行を選択）", "  ({0} lines selected)", b.Line - a.Line + (b.Col > 0 ? 1 : 0));
			}
			item(pos, Theme.Dim, delegate { GotoLine(); });
			item(L.F("全 {0} 行", "{0} lines", ed.Buf.Lines.Count), Theme.Faint, null);

			// 残りの幅：メッセージ、MAC／IP アドレスの上ならその中身、なければファイルの場所
			IpHit hit = null;
			// The address lookup runs only with no message and no selection, and any exception
			// from it is swallowed so painting goes on.
			if (message == null && !ed.HasSel)
			{
				try { hit = IpInfo.At(ed.Buf.Lines[ed.Caret.Line], ed.Caret.Col) ?? MacInfo.At(ed.Buf.Lines[ed.Caret.Line], ed.Caret.Col); }
				catch { }
			}
			string info      = message ?? (hit != null ? hit.Summary : (doc.Path ?? L.T("無題（まだ保存していません）", "Untitled (not saved yet)")));
			Color  infoColor = message != null ? msgColor : (hit != null ? Theme.Accent : (Dirty ? Theme.HeaderAct : Theme.Header));
			// Messages and address summaries are cut at the end, while a file path uses
			// PathEllipsis so its middle is shortened and the file name stays visible.
			TextRenderer.DrawText(g, info, uiFont, new Rectangle(10, 0, Math.Max(0, x - 4), bar.Height), infoColor, fl | (message != null || hit != null ? TextFormatFlags.EndEllipsis : TextFormatFlags.PathEllipsis));
		}

		private ContextMenuStrip NewMenu() { return Menus.New(uiFont); }

		/// <summary>
		/// The top half reloads the saved file in the chosen code page after the discard prompt and
		/// is disabled for untitled documents; the bottom half changes only the save encoding and
		/// BOM and sets metaDirty, leaving the text as it is.
		/// </summary>
		private void EncMenu(Point at)
		{
			var m = NewMenu();
			Menus.Head(m, L.T("この文字コードで読み直す", "Reopen with encoding"));
			foreach (int cp in DocFile.CodePages)
			{
				Menus.Add(m, DocFile.EncName(cp), delegate
				{
					if (doc.Path != null && File.Exists(doc.Path) && ConfirmDiscard()) Open(doc.Path, DocFile.Get(cp));
				}).Enabled = doc.Path != null;
			}
			Menus.Sep(m);
			Menus.Head(m, L.T("保存するときの文字コード", "Save with encoding"));
			// An item is checked only when both the code page and the BOM flag match the document,
			// so UTF-8 and UTF-8 with BOM are told apart.
			Action<string, int, bool> one = delegate(string name, int cp, bool bom)
			{
				Menus.Add(m, name, delegate { doc.Enc = DocFile.Get(cp); doc.Bom = bom; metaDirty = true; UpdateTitle(); bar.Invalidate(); },
				          doc.Enc.CodePage == cp && doc.Bom == bom);
			};
			one("UTF-8", 65001, false);
			one("UTF-8 BOM", 65001, true);
			one("Shift_JIS", 932, false);
			one("EUC-JP", 51932, false);
			one("JIS", 50220, false);
			// The UTF-16 entries always save with a BOM.
			one("UTF-16LE", 1200, true);
			one("UTF-16BE", 1201, true);
			m.Show(bar, new Point(at.X, 0), ToolStripDropDownDirection.AboveRight);
		}

		private void EolMenu(Point at)
		{
			var m = NewMenu();
			Menus.Head(m, L.T("保存するときの改行コード", "Line endings when saving"));
			foreach (var e in new string[][] { new string[]{"CRLF（Windows）", "\r\n"}, new string[]{"LF（Unix / macOS）", "\n"}, new string[]{"CR", "\r"} })
			{
				string v = e[1];
				// Picking the current line ending does nothing, so the document is not marked
				// dirty without a real change.
				Menus.Add(m, e[0], delegate { if (doc.Eol != v) { doc.Eol = v; metaDirty = true; UpdateTitle(); bar.Invalidate(); } }, doc.Eol == v);
			}
			m.Show(bar, new Point(at.X, 0), ToolStripDropDownDirection.AboveRight);
		}

		/// <summary>
		/// Besides tab width, this menu holds the line-number and wrap toggles, settings and about,
		/// all opened from the TAB item.
		/// </summary>
		private void TabMenu(Point at)
		{
			var m = NewMenu();
			Menus.Head(m, L.T("タブの幅", "Tab width"));
			foreach (int v in new int[] { 2, 4, 8 })
			{
				Menus.Add(m, v.ToString(), delegate { ed.TabSize = v; ed.Invalidate(); bar.Invalidate(); }, ed.TabSize == v);
			}
			Menus.Sep(m);
			Menus.Add(m, L.T("行番号を表示", "Show line numbers"), delegate { ed.ShowLineNo = !ed.ShowLineNo; ed.Invalidate(); }, ed.ShowLineNo);
			Menus.Add(m, L.T("右端で折り返す", "Wrap at the right edge"), ToggleWrap, ed.Wrap, "Ctrl+W");
			Menus.Sep(m);
			Menus.Add(m, L.T("設定", "Settings"), ShowSettings, false, "Ctrl+,");
			Menus.Add(m, L.T("Vega について", "About Vega"), ShowAbout, false);
			m.Show(bar, new Point(at.X, 0), ToolStripDropDownDirection.AboveRight);
		}

		// ------------------------------------------------------- どこで使われているか（F12）

		private void ShowRefs()
		{
			// Refs.Parse decides from the caret text what kind of name or number to look up; null
			// means there is nothing to search for.
			var q = Refs.Parse(ed.Buf.Lines, ed.Caret.Line, ed.Caret.Col);
			if (q == null) { Say(L.T("ここには、調べられる名前や番号がありません（ACL 名・VLAN 番号・ポート名などの上で F12）", "Nothing to look up here (press F12 on an ACL name, VLAN number, port name, etc.)"), Theme.Info); return; }
			refQuery = q;
			flapMode = false;
			// Switching to references clears flapMode, so the timer tick reruns this query and not
			// the flap scan.
			RunRefs(true);
		}

		/// <summary>
		/// Called with focus true from F12 and false from the edit timer. The predicate tells
		/// Refs.Run whether a line starts a block (BlockEnd of 0 or more), and results are capped
		/// at 5000 hits.
		/// </summary>
		private void RunRefs(bool focus)
		{
			if (refQuery == null) return;
			List<RefHit> hits = Refs.Run(refQuery, ed.Buf.Lines, ln => ed.BlockEnd(ln) >= 0, 5000);
			var rows = new List<ResultRow>(hits.Count);
			int defs = 0, prev = -1;
			foreach (RefHit h in hits)
			{
				// Hits arrive in line order, so comparing with the previous line merges repeats;
				// defs counts rows, not raw hits.
				if (h.Line == prev) continue;            // 同じ行で続けて見つかったものは 1 行にまとめる
				prev = h.Line;
				if (h.Def) defs++;
				// The context column shows the trimmed text of the enclosing parent line, or
				// nothing when the hit is at top level.
				int cur = ed.ParentOf(h.Line);
				rows.Add(new ResultRow { Line = h.Line, Col = h.Col, Len = h.Len, Def = h.Def,
				                         Context = cur >= 0 ? ed.Buf.Lines[cur].Trim() : "",
				                         Text = ed.Buf.Lines[h.Line].Trim() });
			}
			// The use count is rows minus definitions: 12 rows with 2 definitions give 2 def, 10
			// use. The cap note tests raw hits, since merging can leave fewer rows than 5000.
			string head = refQuery.Title +
				L.F("\u3000\u3000定義 {0}\u3000使用 {1}", "    {0} def, {1} use", defs, rows.Count - defs) +
				(hits.Count >= 5000 ? L.T("（多いので 5000 件まで）", " (first 5000)") : "") +
				L.T("\u3000\u3000↑↓ で選ぶ・Enter で移動・F4 で次へ・Esc で閉じる", "    Up/Down select, Enter go, F4 next, Esc close");
			refs.SetRows(head, rows, ed.Caret.Line);
			refs.Visible = true;
			if (focus)
			{
				// With no rows the panel still opens, empty, and the not-found message goes to the
				// bar; focus is moved to the list only when there is something to pick.
				if (rows.Count > 0) refs.Focus();
				else Say(L.T("見つかりません：", "Not found: ") + refQuery.Title, Theme.Err);
			}
		}

		/// <summary>
		/// Closing the list resets both modes, so the timer no longer reruns either search.
		/// </summary>
		private void HideRefs()
		{
			refs.Visible = false;
			refQuery = null;
			flapMode = false;
			ed.FindFocus = false;
			ed.Focus();
		}

		// コピーして、何をコピーしたかをバーにも出す
		private void CopyValue(string label, string v)
		{
			// The full value goes to the clipboard; the bar copy shows newlines as separators and
			// is cut at 80 characters with an ellipsis.
			EditorControl.SetClip(v);
			string one = v.Replace("\n", " ／ ");
			if (one.Length > 80) one = one.Substring(0, 80) + "…";
			Say(L.F("コピーしました（{0}）：{1}", "Copied ({0}): {1}", label, one), Theme.Ok);
		}

		// メニューの行の頭にキーを付ける（そのキーで選べる）
		private static ToolStripMenuItem KeyItem(ContextMenuStrip m, string key, string label, string value, Action act)
		{
			// The leading & makes key the menu mnemonic; ampersands in the label and value are
			// doubled so they show literally. The value gets a separating space only when the
			// label is not empty.
			string t = "&" + key + "\u3000" + label.Replace("&", "&&");
			if (value != null) t += (label.Length > 0 ? "\u3000" : "") + value.Replace("&", "&&");
			var it = new ToolStripMenuItem(t) { ForeColor = Theme.Text };
			it.Click += delegate { act(); };
			m.Items.Add(it);
			return it;
		}

		// 選んだ範囲にある MAC／IP。一部だけ選んだ行も入れる
		private List<MacInfo.Tok> SelMacs()
		{
			var list = new List<MacInfo.Tok>();
			Pos a = ed.SelStart, b = ed.SelEnd;
			for (int ln = a.Line; ln <= b.Line; ln++)
				foreach (MacInfo.Tok t in MacInfo.Find(ed.Buf.Lines[ln]))
					if ((ln > a.Line || t.Start + t.Length > a.Col) && (ln < b.Line || t.Start < b.Col)) list.Add(t);
			return list;
		}

		/// <summary>
		/// Uses the same overlap rule as SelMacs, applied to IP networks.
		/// </summary>
		private List<IpInfo.Net> SelIps()
		{
			var list = new List<IpInfo.Net>();
			Pos a = ed.SelStart, b = ed.SelEnd;
			for (int ln = a.Line; ln <= b.Line; ln++)
				foreach (IpInfo.Net t in IpInfo.Nets(ed.Buf.Lines[ln]))
					if ((ln > a.Line || t.Start + t.Length > a.Col) && (ln < b.Line || t.Start < b.Col)) list.Add(t);
			return list;
		}

		// メニューはキャレットの下に出す（見えていなければ編集欄の中ほど）
		private void ShowAt(ContextMenuStrip m)
		{
			// If the caret's point is above or below the editor's client area, the menu opens a
			// third of the way across and down the editor instead.
			Point at = ed.CaretBelow;
			if (at.Y < 0 || at.Y > ed.ClientSize.Height) at = new Point(ed.ClientSize.Width / 3, ed.ClientSize.Height / 3);
			m.Show(ed, at);
		}

		// --- MAC アドレス：別の書き方でコピー／本文を書き換える
		private void MacMenu()
		{
			// With a selection, keys 1 to 3 pick a style and copy every selected MAC in that
			// style, one per line; without one, the caret's MAC offers its copy choices, each
			// copying c[1].
			var m = NewMenu();
			if (ed.HasSel)
			{
				// 範囲に MAC があれば、選んだ範囲の分をその書き方で 1 行に 1 つずつ
				List<MacInfo.Tok> list = SelMacs();
				if (list.Count == 0) { Say(L.T("選んだ範囲に MAC アドレスがありません", "No MAC address in the selection"), Theme.Info); return; }
				Menus.Head(m, L.F("選んだ範囲の MAC {0} 個を、1 行に 1 つでコピー", "Copy the {0} MAC address(es) in the selection, one per line", list.Count));
				for (int i = 0; i < 3; i++)
				{
					int sty = i;
					KeyItem(m, (i + 1).ToString(), MacInfo.StyleNames[i], null, delegate
						{ CopyValue(MacInfo.StyleNames[sty] + L.F("・{0} 個", " x{0}", list.Count), string.Join("\n", list.ConvertAll(t2 => MacInfo.Format(t2.Value, sty)).ToArray())); });
				}
			}
			else
			{
				var choices = MacInfo.CopyChoices(ed.Buf.Lines[ed.Caret.Line], ed.Caret.Col);
				if (choices == null) { Say(L.T("カーソルの位置に MAC アドレスがありません（範囲を選べば、その中の MAC をまとめてコピーできます）", "No MAC address at the caret (select a range to copy all MACs in it)"), Theme.Info); return; }
				Menus.Head(m, L.T("別の書き方でコピー（本文はそのまま）", "Copy in another format (text unchanged)"));
				for (int i = 0; i < choices.Count; i++)
				{
					string[] c = choices[i];
					KeyItem(m, (i + 1).ToString(), "", c[1], delegate { CopyValue("MAC", c[1]); });
				}
			}
			Menus.Sep(m);
			// R rewrites the text through MacConvert, covering the selection or the caret's MAC.
			KeyItem(m, "R", ed.HasSel ? L.T("本文の MAC をまとめて次の書き方に書き換える", "Rewrite the MACs in the text to the next format") :
					L.T("本文をこの MAC の次の書き方に書き換える", "Rewrite this MAC in the text to the next format"), null, MacConvert);
			ShowAt(m);
		}

		// --- IP アドレス：別の形でコピー（本文は書き換えない）
		private void IpMenu()
		{
			// With a selection, keys 1 to 4 copy every selected IP in one form built by IpForm,
			// whose k matches the position in names; without one, the choices come from
			// IpInfo.CopyChoices at the caret.
			var m = NewMenu();
			if (ed.HasSel)
			{
				List<IpInfo.Net> list = SelIps();
				if (list.Count == 0) { Say(L.T("選んだ範囲に IP アドレスがありません", "No IP address in the selection"), Theme.Info); return; }
				Menus.Head(m, L.F("選んだ範囲の IP {0} 個を、1 行に 1 つでコピー", "Copy the {0} IP address(es) in the selection, one per line", list.Count));
				string[] names = new string[] { L.T("アドレス（書いてあるとおり）", "Address (as written)"), "CIDR", L.T("ネットワーク＋マスク", "Network + mask"), L.T("ネットワーク＋ワイルドカード", "Network + wildcard") };
				for (int i = 0; i < names.Length; i++)
				{
					int k = i; string nm = names[i];
					KeyItem(m, (i + 1).ToString(), nm, null, delegate
						{ CopyValue(nm + L.F("・{0} 個", " x{0}", list.Count), string.Join("\n", list.ConvertAll(t2 => IpForm(t2, k)).ToArray())); });
				}
			}
			else
			{
				var choices = IpInfo.CopyChoices(ed.Buf.Lines[ed.Caret.Line], ed.Caret.Col);
				if (choices == null) { Say(L.T("カーソルの位置に IP アドレスがありません（範囲を選べば、その中の IP をまとめてコピーできます）", "No IP address at the caret (select a range to copy all IPs in it)"), Theme.Info); return; }
				Menus.Head(m, L.T("コピー（本文はそのまま）", "Copy (text unchanged)"));
				for (int i = 0; i < choices.Count; i++)
				{
					string[] c = choices[i];
					KeyItem(m, (i + 1).ToString(), c[0], c[1], delegate { CopyValue(c[0], c[1]); });
				}
			}
			ShowAt(m);
		}

		public static string IpForm(IpInfo.Net t, int k)
		{
			int p = t.Prefix < 0 ? 32 : t.Prefix;
			uint mask = IpInfo.Mask(p), net = t.Addr & mask;
			switch (k) { case 1: return IpInfo.S(net) + "/" + p; case 2: return IpInfo.S(net) + " " + IpInfo.S(mask);
			             case 3: return IpInfo.S(net) + " " + IpInfo.S(~mask); default: return IpInfo.S(t.Addr); }
		}

		// カーソルのある行から順に：次の書き方へ（選んだ範囲には、その範囲の MAC をすべて）
		private void MacConvert()
		{
			// Runs in two passes. The first finds the first MAC that touches the caret or overlaps
			// the selection and sets the target style to that token's style + 1 mod 3, so repeated
			// use cycles through the three styles. The second rebuilds each line through Rewrite.
			bool sel = ed.HasSel;
			Pos a0 = ed.SelStart, b0 = ed.SelEnd;
			int l1 = a0.Line, l2 = (sel && b0.Col == 0 && b0.Line > a0.Line) ? b0.Line - 1 : b0.Line;
			List<string> lines = ed.Buf.Lines;
			int from = -1;
			for (int ln = l1; ln <= l2 && from < 0; ln++)
				foreach (MacInfo.Tok t in MacInfo.Find(lines[ln]))
				{
					int a = sel ? (ln == a0.Line ? a0.Col : 0) : ed.Caret.Col;
					int b = sel ? (ln == b0.Line ? b0.Col : int.MaxValue) : ed.Caret.Col;
					// Without a selection, the caret counts as on a token anywhere from its start
					// to one past its end, so a caret just after a MAC still finds it.
					if (sel ? (t.Start + t.Length > a && t.Start < b) : (b >= t.Start && b <= t.Start + t.Length)) { from = (t.Style + 1) % 3; break; }
				}
			if (from < 0)
			{
				Say(sel ? L.T("選んだ範囲に MAC アドレスがありません", "No MAC address in the selection") :
				          L.T("カーソルの位置に MAC アドレスがありません（選んだ範囲の MAC をまとめて変えることもできます）", "No MAC address at the caret (you can also select a range)"), Theme.Info);
				return;
			}
			var sb = new StringBuilder();
			int count = 0, outCol = -1, caRel = -1, caOff = 0;
			for (int ln = l1; ln <= l2; ln++)
			{
				if (ln > l1) sb.Append('\n');
				int a = sel ? (ln == a0.Line ? a0.Col : 0) : ed.Caret.Col;
				int b = sel ? (ln == b0.Line ? b0.Col : int.MaxValue) : ed.Caret.Col + 1;
				if (!sel)
				{
					foreach (MacInfo.Tok t in MacInfo.Find(lines[ln]))
						if (ed.Caret.Col >= t.Start && ed.Caret.Col <= t.Start + t.Length) { a = t.Start; b = t.Start + 1; caRel = t.Start; caOff = MacInfo.Format(t.Value, from).Length; break; }
				}
				// Rewrite adds the number of tokens it rewrote to count, through ref.
				sb.Append(MacInfo.Rewrite(lines[ln], a, b, from, ref count, ref outCol));
			}
			// Nothing rewritten means no edit and no message.
			if (count == 0) return;
			// The whole range is replaced with one ReplaceLines call, in the same way as the table
			// edit.
			ed.ReplaceLines(l1, l2, sb.ToString());
			if (!sel && caRel >= 0) ed.Reveal(new Pos(l1, caRel), new Pos(l1, caRel + caOff));
			Say(L.F("MAC アドレス {0} 個を「{1}」の書き方にしました（Alt+M → R でさらに次の書き方、Ctrl+Z で戻す）", "Changed {0} MAC address(es) to {1} (Alt+M, R: next format; Ctrl+Z: undo)", count, MacInfo.StyleNames[from]), Theme.Ok);
		}

		// --- ログを掃除する（--More--・制御文字・行末の空白）
		private void CleanLog()
		{
			// The whole document is cleaned unless the selection spans several lines; a
			// single-line selection still cleans everything. A selection ending at column 0 leaves
			// that line out.
			int l1 = 0, l2 = ed.Buf.Lines.Count - 1;
			if (ed.HasSel)
			{
				if (ed.SelStart.Line != ed.SelEnd.Line)
				{ l1 = ed.SelStart.Line; l2 = ed.SelEnd.Col == 0 ? ed.SelEnd.Line - 1 : ed.SelEnd.Line; }
			}
			var st = new CleanStats();
			// LogClean.Run returns null when nothing would change, and otherwise fills st with the
			// counts shown in the confirmation.
			string result = LogClean.Run(ed.Buf.Lines, l1, l2, st);
			if (result == null) { Say(L.T("取り除くものはありません（--More--・制御文字・行末の空白）", "Nothing to clean (--More--, control characters, trailing spaces)"), Theme.Info); return; }
			string msg = L.F("{0}次のものを取り除きます。\n\n・--More-- などのページ送り：{1} 行（それだけの行 {2} 行は行ごと消します）\n・制御文字（色の指定・バックスペースなど）：{3} 行\n・行末の空白：{4} 行\n\n変わる行は全部で {5} 行です。Ctrl+Z で元に戻せます。",
				"{0}This removes:\n\n- Paging prompts such as --More--: {1} lines ({2} lines that only had it are deleted)\n- Control characters (colors, backspaces, ...): {3} lines\n- Trailing spaces: {4} lines\n\n{5} lines change in total. Ctrl+Z undoes it.",
				l1 == 0 && l2 == ed.Buf.Lines.Count - 1 ? "" : L.F("選んだ {0} 行から、", "From the {0} selected lines: ", l2 - l1 + 1), st.More, st.Removed, st.Ctrl, st.Trail, st.Lines);
			if (!Dlg.Confirm(this, L.T("ログの掃除", "Clean up log"), msg)) return;
			ed.ReplaceLines(l1, l2, result);
			// The caret goes to the start of the cleaned range, because line counts inside it may
			// have shrunk.
			ed.MoveTo(new Pos(l1, 0), false);
			Say(L.F("{0} 行を掃除しました（Ctrl+Z で戻せます）", "Cleaned {0} lines (Ctrl+Z to undo)", st.Lines), Theme.Ok);
		}

		// 色つきにする言葉：選んだ言葉（なければカーソルの下の言葉、数字を含むものも）。もう一度で消す
		private static bool TokCh(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == '/' || c == ':'; }

		/// <summary>
		/// A selection must stay on one line to become a marker. Without a selection, a caret past
		/// the end of the line or on a non-word character looks at the character before it, so a
		/// caret just after a word still picks that word.
		/// </summary>
		private void ToggleMarker()
		{
			string text = null;
			if (ed.HasSel)
			{
				if (ed.SelStart.Line == ed.SelEnd.Line) text = ed.SelText;
			}
			else
			{
				string line = ed.Buf.Lines[ed.Caret.Line];
				int c = ed.Caret.Col;
				if (c >= line.Length || !TokCh(line[c])) c--;
				if (c >= 0 && c < line.Length && TokCh(line[c]))
				{
					int s = c, e = c + 1;
					while (s > 0 && TokCh(line[s - 1])) s--;
					while (e < line.Length && TokCh(line[e])) e++;
					while (e > s && ".:-/".IndexOf(line[e - 1]) >= 0) e--; // 文の終わりの「.」「:」は言葉に含めない
					if (e > s) text = line.Substring(s, e - s);
				}
			}
			if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
			{
				Say(L.T("マーカーにする言葉を選ぶか、言葉の上にカーソルを置いて Ctrl+M", "Select text or put the caret on a word, then Ctrl+M"), Theme.Info); return;
			}
			// Matching an existing marker is case-insensitive, so the same word in other case
			// removes the marker instead of adding a second one.
			Marker ex = markers.Find(m => string.Equals(m.Text, text, StringComparison.OrdinalIgnoreCase));
			if (ex != null) { markers.Remove(ex); MarkersChanged(); Say(L.F("マーカー「{0}」を消しました", "Removed marker \"{0}\"", text), Theme.Info); return; }
			// The limit is checked after the removal case, so a marker can still be toggled off
			// when all 6 are used.
			if (markers.Count >= Marker.Max) { Say(L.F("マーカーは {0} 個までです（下の帯で右クリックすると消せます）", "Up to {0} markers (right-click one in the strip to remove it)", Marker.Max), Theme.Err); return; }
			// The lowest free colour index is taken; with at most 6 markers it stays in 0..5.
			int color = 0;
			while (markers.Exists(m => m.Color == color)) color++; // まだ使っていない色
			Marker mk = Marker.Make(text, color);
			markers.Add(mk);
			MarkersChanged();
			Say(L.F("マーカー「{0}」：{1} 件", "Marker \"{0}\": {1}", text, mk.Count), mk.Count > 0 ? Theme.Ok : Theme.Err);
		}

		private void RecountMarkers()
		{
			// Every marker is recounted over the whole buffer; the timer calls this after edits.
			foreach (Marker mk in markers) mk.Count = mk.CountIn(ed.Buf.Lines);
			mbar.Invalidate();
		}

		private void MarkersChanged()
		{
			RecountMarkers();
			// The strip is shown only while at least one marker exists.
			mbar.Visible = markers.Count > 0;
			ed.Invalidate();
		}

		// マーカーだけの検索ジャンプ（F8）：全マーカーの一致をまとめて、F3 と同じ作法で周回する（dir: +1 / -1）
		private void MarkJump(Marker mk, int dir)
		{
			if (markers.Count == 0) { Say(L.T("マーカーがありません（Ctrl+M で付けます）", "No markers (Ctrl+M adds one)"), Theme.Info); return; }
			List<Marker> use = mk != null ? new List<Marker>{mk} : markers;
			var lines = ed.Buf.Lines;
			int n = lines.Count;
			Pos start = dir > 0 ? ed.SelEnd : ed.SelStart;
			for (int k = 0; k <= n; k++)
			{
				// The double modulo keeps the backward line index non-negative: start 1, k 3, n 10
				// gives (-2 % 10 + 10) % 10 = 8.
				int ln = dir > 0 ? (start.Line + k) % n : ((start.Line - k) % n + n) % n;
				int col = -1, len = 0;
				foreach (Marker m in use)
					foreach (Match mt in m.In(lines[ln]))
					{
						// On the start line, a forward search skips matches that begin before
						// SelEnd and a backward search skips those at or after SelStart, so the
						// current match is never found again.
						if (k == 0) { if (dir > 0 ? mt.Index < start.Col : mt.Index >= start.Col) continue; }
						// Forward keeps the leftmost match on the line and backward the rightmost,
						// across all markers in use.
						if (col >= 0) { if (!(dir > 0 ? mt.Index < col : mt.Index > col)) continue; }
						col = mt.Index; len = mt.Length;
					}
				if (col >= 0)
				{
					ed.Reveal(new Pos(ln, col), new Pos(ln, col + len));
					ed.Focus();
					return;
				}
			}
			Say(L.T("一致がありません", "No matches"), Theme.Err);
		}

		// リンクの上げ下げ（Ctrl+K）：down と、その次の up をポートごとに組にして、止まっていた時間を出す
		private void ToggleFlaps()
		{
			if (refs.Visible && flapMode) { HideRefs(); }
			else { refQuery = null; flapMode = true; RunFlaps(true); }
		}

		/// <summary>
		/// With no flaps, a user request shows a message and hides the panel; a timer refresh
		/// leaves the panel open with an empty list and a none header.
		/// </summary>
		private void RunFlaps(bool focus)
		{
			FlapResult r = Flaps.Run(ed.Buf.Lines);
			if (r.Flaps.Count == 0)
			{
				if (focus) { Say(r.UpOnly > 0 ? L.F("down がありません（up だけ {0} 件。起動時など）", "No link-down events ({0} up only, e.g. at boot)", r.UpOnly) : L.T("リンクの up / down の行が見つかりません", "No link up / down lines found"), Theme.Info); flapMode = false; refs.Visible = false; }
				else refs.SetRows(L.T("リンクの上げ下げ：見つかりません", "Link up/down: none"), new List<ResultRow>(), -1);
				return;
			}
			// Dates are added to the time format only when the stamped lines span a day or more.
			// Stored times are offsets, and Scan.Show's ticks are added before formatting.
			long span = r.Scan.Stamped > 0 ? r.Scan.Max - r.Scan.Min : 0;
			string fmt = span >= TimeSpan.FromDays(1).Ticks ? "MM/dd HH:mm:ss" : "HH:mm:ss";
			Func<long, string> stamp = t => new DateTime(t + r.Scan.Show.Ticks, DateTimeKind.Unspecified).ToString(fmt);
			var rows = new List<ResultRow>(r.Flaps.Count * 2);
			int open = 0;
			// Each flap gives a Down row and, when UpLine is 0 or more, an Up row; open counts the
			// flaps with no up. A time below 0 means the line had no timestamp, so it and the down
			// duration are left out.
			foreach (Flap f in r.Flaps)
			{
				bool rec = f.UpLine >= 0;
				if (!rec) open++;
				// The nth/total label appears only for ports that went down more than once, for
				// example 2/3.
				string pre = f.Port + (f.Total > 1 ? L.F("\u3000{0}/{1} 回目", "  {0}/{1}", f.Nth, f.Total) : "");
				rows.Add(new ResultRow { Line = f.DownLine, Col = f.Down.Col, Len = f.Down.Len, Kind = L.T("発生", "Down"), KindColor = Theme.Err, Context = pre,
				                         Text = (f.DownTime >= 0 ? stamp(f.DownTime) + "\u3000" : "") + "down" + (rec ? "" : L.T("\u3000未復旧（ファイルの最後まで up なし）", "  not recovered (no up until end of file)")) });
				if (rec) rows.Add(new ResultRow { Line = f.UpLine, Col = f.UpEv.Col, Len = f.UpEv.Len, Kind = L.T("復旧", "Up"), KindColor = Theme.Ok, Context = pre,
				                                  Text = (f.UpTime >= 0 ? stamp(f.UpTime) + "\u3000" : "") + "up" + (f.DownTime >= 0 && f.UpTime >= 0 ? L.F("\u3000停止 {0}", "  down for {0}", Flaps.Dur(f.UpTime - f.DownTime)) : "") });
			}
			string head = L.F("リンクの上げ下げ\u3000発生 {0} 回（復旧 {1}・未復旧 {2}）\u3000ポート {3}", "Link up/down  {0} downs ({1} recovered, {2} not recovered)  {3} ports", r.Flaps.Count, r.Flaps.Count - open, open, r.Ports) +
				(r.UpOnly > 0 ? L.F("\u3000up だけ {0}（起動時など）", "  {0} up only (e.g. boot)", r.UpOnly) : "") + L.T("\u3000\u3000↑↓ で選ぶ・Enter で移動・F4 で次へ・Esc で閉じる", "    Up/Down select, Enter go, F4 next, Esc close");
			refs.SetRows(head, rows, ed.Caret.Line);
			refs.Visible = true;
			if (focus) refs.Focus();
		}

		private Func<string, bool> FindMatch()
		{
			// The finder is copied into a local, so a later Refind does not change a predicate
			// already handed to the timeline. No predicate is given while the bar is closed, and
			// an exception from Any counts as no match.
			Finder f = finder;
			return (f != null && find.Visible) ? delegate(string s) { try { return f.Any(s); } catch { return false; } } : null;
		}

		private void RefreshTimeline()
		{
			// Rescans the whole buffer for timestamps and gives the timeline the lines, the scan
			// and the current find predicate.
			LogScan s = LogScan.Run(ed.Buf.Lines);
			timeline.SetData(ed.Buf.Lines, s, FindMatch());
			timeline.SetCaretLine(ed.Caret.Line);
		}

		private void ToggleTimeline()
		{
			if (timeline.Visible) { timeline.Visible = false; return; }
			timeline.Visible = true;
			// Shows the wait cursor during the scan; finally restores it even if the scan throws.
			Cursor = Cursors.WaitCursor;
			try { RefreshTimeline(); }
			finally { Cursor = Cursors.Default; }
			if (!timeline.HasTimes) Say(L.T("時刻の入った行が見つかりません", "No timestamped lines found"), Theme.Info);
		}

		// 表モードを開く（表にするのは「選んだ行」そのもの。選んでいなければプロンプトの行か空行で区切ったまとまり）
		private void ShowTable()
		{
			List<string> lines = ed.Buf.Lines;
			int l1, l2;
			if (ed.HasSel)
			{
				l1 = ed.SelStart.Line; l2 = ed.SelEnd.Line;
				if (ed.SelEnd.Col == 0 && l2 > l1) l2--; // 次の行の頭で選んでいたら、その行までは含めない
			}
			else
			{
				// 選んでいなければ、まとまり全体を取る：上下ともプロンプトの行か空行の手前まで
				l1 = l2 = ed.Caret.Line;
				if (lines[l1].Trim().Length == 0)
				{ Say(L.T("表にしたい行を選ぶか、表の中にカーソルを置いて Ctrl+T", "Select the lines, or put the caret inside the table, then press Ctrl+T"), Theme.Info); return; }
				while (l1 > 0 && lines[l1 - 1].Trim().Length > 0 && !Prompt.IsMatch(lines[l1 - 1])) l1--;
				while (l2 < lines.Count - 1 && lines[l2 + 1].Trim().Length > 0 && !Prompt.IsMatch(lines[l2 + 1])) l2++;
			}
			while (l1 < l2 && lines[l1].Trim().Length == 0) l1++;
			while (l2 > l1 && lines[l2].Trim().Length == 0) l2--;
			if (l2 - l1 + 1 < 2)
			{ Say(L.T("表にするには 2 行以上が必要です（行を選んでから Ctrl+T）", "Table mode needs at least 2 lines (select them, then Ctrl+T)"), Theme.Info); return; }
			if (l2 - l1 + 1 > 200000)
			{ Say(L.T("行が多すぎます（20 万行まで）", "Too many lines (up to 200,000)"), Theme.Err); return; }

			TableModel model = TableModel.Parse(lines.GetRange(l1, l2 - l1 + 1), null);
			// The range is selected before the dialog opens, so the user sees what is being
			// edited; the dialog edits model in place.
			ed.Reveal(new Pos(l1, 0), new Pos(l2, lines[l2].Length)); // 表にした範囲を選んでおく

			bool applied = false;
			using (TableForm tf = new TableForm(model, editFont, Bounds))
			{
				// The text is changed only when the dialog returns OK and reports that changes
				// were applied.
				if (tf.ShowDialog(this) == DialogResult.OK && tf.Applied) applied = true;
			}
			ed.Focus();
			if (!applied) return;
			ed.ReplaceLines(l1, l2, model.ToText()); // 一括の編集になるので「元に戻す」は 1 回で戻る
			Say(L.F("表の変更を反映しました（{0} 行。Ctrl+Z で元に戻せます）", "Applied the table changes ({0} lines; Ctrl+Z to undo)", l2 - l1 + 1), Theme.Ok);
		}

		// 全体を見通す：目次は、見出しを数えるだけでその場で作る
		private List<int> topHeaders = new List<int>();

		/// <summary>
		/// Header lines are taken from the editor and shown trimmed; ed.IsFolded is passed as a
		/// delegate so the panel can ask the current fold state when it draws.
		/// </summary>
		private void RefreshOutline()
		{
			topHeaders = ed.TopHeaders();
			var items = new List<KeyValuePair<int, string>>(topHeaders.Count);
			foreach (int ln in topHeaders) items.Add(new KeyValuePair<int, string>(ln, ed.Buf.Lines[ln].Trim()));
			outline.SetItems(items, ed.IsFolded);
			outline.SetCurrent(CurrentTopHeader());
		}

		// 目次でいま選ぶ行：カーソルがあるまとまりの見出し（入っていなければ -1）
		private int CurrentTopHeader()
		{
			int c = ed.Caret.Line;
			int lo = 0, hi = topHeaders.Count - 1, idx = -1;
			while (lo <= hi)
			{
				int mid = (lo + hi) / 2;
				if (topHeaders[mid] <= c) { idx = mid; lo = mid + 1; } else hi = mid - 1;
			}
			if (idx < 0) return -1;
			int h = topHeaders[idx];
			return ed.BlockEnd(h) >= c ? h : -1;
		}

		// 目次を開いて絞り込み欄へ。開いていて絞り込み欄にいるとき（見出しがないときも）は閉じてエディタに戻る
		private void ToggleOutline()
		{
			// A second Ctrl+B closes the outline only from the filter box, or when there are no
			// headings; otherwise it opens or refocuses the filter with its text selected.
			if (outline.Visible && (outline.Filter.Focused || topHeaders.Count == 0))
			{ outline.Visible = false; ed.Focus(); return; }
			if (!outline.Visible) { outline.Visible = true; RefreshOutline(); }
			outline.Filter.Focus();
			outline.Filter.SelectAll();
			if (topHeaders.Count == 0) Say(L.T("この文書には見出し（字下げされた中身を持つ行）がありません", "This document has no headings (lines with indented content)"), Theme.Info);
		}

		private void Fold(bool fold)
		{
			if (!ed.FoldAtCaret(fold))
				Say(fold ? L.T("ここには、たためるまとまりがありません", "Nothing to fold here") :
				           L.T("ここは、たたまれていません", "Nothing folded here"), Theme.Info);
			// The outline is repainted so its folded markers follow the editor.
			if (outline.Visible) outline.Invalidate();
		}

		private void FoldAll(bool fold)
		{
			ed.FoldAll(fold);
			Say(fold ? L.T("すべてたたみました（Alt+Shift+→ ですべて開く）", "Folded all (Alt+Shift+Right unfolds all)") :
			           L.T("すべて開きました", "Unfolded all"), Theme.Info);
			if (outline.Visible) outline.Invalidate();
		}

		private void ToggleWrap()
		{
			// Only the view changes; the wrap setting is written to settings later by
			// SaveSettings.
			ed.Wrap = !ed.Wrap;
			Say(ed.Wrap ? L.T("折り返し：あり（Ctrl+W で切り替え）", "Wrap: on (Ctrl+W to toggle)") :
			              L.T("折り返し：なし（Ctrl+W で切り替え）", "Wrap: off (Ctrl+W to toggle)"), Theme.Info);
			bar.Invalidate();
		}

		// 下のバーを右クリックしたときのメニュー
		private void BarMenu(Point at)
		{
			// Mirrors the main commands with their shortcut labels, for mouse users on the status
			// bar.
			var m = NewMenu();
			Menus.Add(m, L.T("目次", "Outline"), ToggleOutline, outline.Visible, "Ctrl+B");
			Menus.Add(m, L.T("ログの時間軸", "Log timeline"), ToggleTimeline, timeline.Visible, "Ctrl+L");
			Menus.Add(m, L.T("リンクの上げ下げ", "Link up / down"), ToggleFlaps, refs.Visible && flapMode, "Ctrl+K");
			Menus.Add(m, L.T("マーカーを付ける／外す", "Toggle marker"), ToggleMarker, false, "Ctrl+M");
			Menus.Add(m, L.T("MAC アドレスを別の書き方でコピー／書き換え", "Copy / rewrite MAC address format"), MacMenu, false, "Alt+M");
			Menus.Add(m, L.T("IP アドレスを別の形でコピー", "Copy IP address in another form"), IpMenu, false, "Alt+I");
			Menus.Add(m, L.T("ログの掃除（--More--・制御文字・行末の空白）", "Clean up log (--More--, control chars, trailing spaces)"), CleanLog, false, "Ctrl+Shift+L");
			Menus.Add(m, L.T("マーカーをすべて消す", "Clear markers"), delegate { markers.Clear(); MarkersChanged(); }, false, "Ctrl+Shift+M").Enabled = markers.Count > 0;
			Menus.Add(m, L.T("キー操作の一覧（出しっぱなし）", "Key list (stays open)"), delegate { keys.Visible = !keys.Visible; }, keys.Visible, "Ctrl+.");
			Menus.Add(m, L.T("設定", "Settings"), ShowSettings, false, "Ctrl+,");
			Menus.Add(m, L.T("Vega について", "About Vega"), ShowAbout, false);
			Menus.Add(m, L.T("キー操作の一覧", "Keyboard shortcuts"), Help, false, "F1");
			m.Show(bar, new Point(at.X, 0), ToolStripDropDownDirection.AboveRight);
		}

		private SetVals CurVals()
		{
			// A snapshot of everything the settings dialog can change, including theme and
			// language from Cfg, so a cancel can restore it.
			return new SetVals { FontName = editFontName, Size = editSize, LineSpace = lineSpace, Tab = ed.TabSize,
				LineNo = ed.ShowLineNo, Wrap = ed.Wrap,
				ThemeMode = Cfg.ThemeMode, ThemeName = Cfg.ThemeName, Lang = Cfg.Lang, Keywords = keywordText,
				LineNoSize = ed.LineNoSize
			};
		}

		// 設定画面の試し表示からも呼ぶ（フォント・タブ・行番号・折り返し・キーワード）
		private void ApplyVals(SetVals v)
		{
			if (v.FontName != editFontName || Math.Abs(v.Size - editSize) > 0.01f || v.LineSpace != lineSpace)
			{
				editFontName = v.FontName;
				editSize = v.Size;
				lineSpace = v.LineSpace;
				ApplyEditFont();
			}
			ed.TabSize = ClampTab(v.Tab);
			ed.ShowLineNo = v.LineNo;
			ed.Wrap = v.Wrap;
			if (v.LineNoSize != ed.LineNoSize) ed.LineNoSize = v.LineNoSize;
			if (v.Keywords != keywordText)
			{
				keywordText = v.Keywords ?? "";
				ed.KeyRules = Keywords.Parse(keywordText, null);
			}
			ed.Invalidate();
			bar.Invalidate();
		}

		private void ShowAbout()
		{
			using (AboutForm f = new AboutForm()) f.ShowDialog(this);
		}

		// -------------------------------------------------------- 設定画面

		private void ShowSettings()
		{
			// The before snapshot is restored through ApplyVals on cancel, which undoes any live
			// preview. The wait cursor covers only building the dialog.
			SetVals before = CurVals();
			SetVals got = null;
			this.Cursor = Cursors.WaitCursor;
			try
			{
				using (SettingsForm f = new SettingsForm(before, ApplyVals))
				{
					this.Cursor = Cursors.Default;
					if (f.ShowDialog(this) == DialogResult.OK) got = f.Result;
				}
			}
			finally { this.Cursor = Cursors.Default; }
			if (got == null)
			{
				ApplyVals(before); // やめたら、プレビューしていた色・大きさを戻す
				ed.Focus();
				return;
			}
			ApplyVals(got);
			bool langChanged = got.Lang != Cfg.Lang;
			Cfg.Lang = got.Lang;
			// The theme is reapplied when the mode changes, or when mode 3 comes with a theme
			// file; a language change is saved but applies from the next start.
			if (got.ThemeMode != Cfg.ThemeMode || got.ThemeMode == 3 && got.ThemeFile != null)
			{
				Cfg.SetTheme(got.ThemeMode, got.ThemeFile, got.ThemeName);
				Cfg.ApplyTheme();
				ApplyTheme();
			}
			SaveSettings();
			ed.Focus();
			Say(langChanged ? L.T("設定を保存しました（表示言語は次に起動したときから変わります）", "Settings saved (the display language changes from the next start)") : L.T("設定を保存しました", "Settings saved"), Theme.Ok);
		}

		/// <summary>
		/// Panels get Retheme or a repaint so they pick up the new Theme colours.
		/// </summary>
		private void ApplyTheme()
		{
			BackColor = Theme.Border;
			bar.BackColor = Theme.BgLog;
			find.Retheme();
			outline.Retheme();
			refs.Invalidate();
			keys.Invalidate();
			timeline.Invalidate();
			mbar.Invalidate();
			Native.ThemeAll();
			Invalidate(true);
		}

		/// <summary>
		/// Writes the current view and edit state: the size goes in tenths, rounded, so 10.5pt is
		/// stored as 105, and LineNoSize uses the invariant culture to match how the constructor
		/// parses it. Called after the settings dialog and on close.
		/// </summary>
		private void SaveSettings()
		{
			Ini cfg = Cfg.Own;
			cfg.Set("Font", "Name", editFontName);
			cfg.Set("Font", "Size10", ((int)Math.Round(editSize * 10f)).ToString());
			cfg.Set("Font", "LineSpacing", lineSpace.ToString());
			cfg.Set("Edit", "Tab", ed.TabSize.ToString());
			cfg.Set("Edit", "LineNo", ed.ShowLineNo ? "1" : "0");
			cfg.Set("Edit", "LineNoSize", ed.LineNoSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
			cfg.Set("Edit", "Wrap", ed.Wrap ? "1" : "0");
			Keywords.Save(cfg, keywordText);
			cfg.Set("View", "Outline", outline.Visible ? "1" : "0");
			cfg.Set("View", "Keys", keys.Visible ? "1" : "0");
			cfg.Set("Find", "Case", find.Case.On ? "1" : "0");
			cfg.Set("Find", "Word", find.Word.On ? "1" : "0");
			cfg.Set("Find", "Regex", find.Rx.On ? "1" : "0");
			Cfg.Save();
		}

		// 編集メニュー（右クリック位置の言葉に合わせてコピーの候補を足す）
		private ContextMenuStrip EditMenu() { return EditMenu(null); }
		/// <summary>
		/// Given a point from a right click, an IP under it is preferred over a MAC, and each form
		/// becomes a Copy item; MAC items are labelled just MAC, without a kind. Without a point,
		/// the menu has only the standard commands.
		/// </summary>
		private ContextMenuStrip EditMenu(Point? at)
		{
			var m = NewMenu();
			if (at != null)
			{
				// IP／MAC アドレスの上で右クリックしたら、そのまま別の形でコピーできるようにする（本文は変えない）
				Pos p = ed.PosAtPoint((Point)at);
				string line = ed.Buf.Lines[p.Line];
				var choices = IpInfo.CopyChoices(line, p.Col);
				bool mac = false;
				if (choices == null) { choices = MacInfo.CopyChoices(line, p.Col); mac = choices != null; }
				if (choices != null)
				{
					foreach (string[] c in choices)
					{
						Menus.Add(m, L.T("コピー：", "Copy: ") + c[1] + (mac ? "" : "\u3000（" + c[0] + "）"), delegate { CopyValue(mac ? "MAC" : c[0], c[1]); });
					}
					Menus.Sep(m);
				}
			}
			// Undo, redo, cut and copy are disabled when they have nothing to act on.
			Menus.Add(m, L.T("元に戻す", "Undo"), ed.Undo, false, "Ctrl+Z").Enabled = ed.Buf.CanUndo;
			Menus.Add(m, L.T("やり直し", "Redo"), ed.Redo, false, "Ctrl+Y").Enabled = ed.Buf.CanRedo;
			Menus.Sep(m);
			Menus.Add(m, L.T("切り取り", "Cut"), ed.Cut, false, "Ctrl+X").Enabled = ed.HasSel;
			Menus.Add(m, L.T("コピー", "Copy"), ed.Copy, false, "Ctrl+C").Enabled = ed.HasSel;
			Menus.Add(m, L.T("貼り付け", "Paste"), ed.Paste, false, "Ctrl+V");
			Menus.Add(m, L.T("すべて選択", "Select all"), ed.SelectAll, false, "Ctrl+A");
			Menus.Sep(m);
			Menus.Add(m, L.T("検索", "Find"), delegate { ShowFind(false); }, false, "Ctrl+F");
			Menus.Add(m, L.T("置換", "Replace"), delegate { ShowFind(true); }, false, "Ctrl+R");
			Menus.Add(m, L.T("行番号へ移動", "Go to line"), GotoLine, false, "Ctrl+G");
			Menus.Sep(m);
			Menus.Add(m, L.T("どこで使われているか", "Find references"), ShowRefs, false, "F12");
			Menus.Add(m, L.T("表モード", "Table mode"), ShowTable, false, "Ctrl+T");
			Menus.Add(m, L.T("ログの時間軸", "Log timeline"), ToggleTimeline, timeline.Visible, "Ctrl+L");
			Menus.Add(m, L.T("目次", "Outline"), ToggleOutline, outline.Visible, "Ctrl+B");
			Menus.Add(m, L.T("ここをたたむ", "Fold here"), delegate { Fold(true); }, false, "Alt+←");
			Menus.Add(m, L.T("ここを開く", "Unfold here"), delegate { Fold(false); }, false, "Alt+→");
			Menus.Add(m, L.T("すべてたたむ", "Fold all"), delegate { FoldAll(true); }, false, "Alt+Shift+←");
			Menus.Add(m, L.T("すべて開く", "Unfold all"), delegate { FoldAll(false); }, false, "Alt+Shift+→").Enabled = ed.HasFolds;
			Menus.Sep(m);
			Menus.Add(m, L.T("設定", "Settings"), ShowSettings, false, "Ctrl+,");
			Menus.Add(m, L.T("Vega について", "About Vega"), ShowAbout, false);
			Menus.Add(m, L.T("キー操作の一覧（出しっぱなし）", "Key list (stays open)"), delegate { keys.Visible = !keys.Visible; }, keys.Visible, "Ctrl+.");
			Menus.Add(m, L.T("キー操作の一覧", "Keyboard shortcuts"), Help, false, "F1");
			return m;
		}

		// -------------------------------------------------------- ファイル

		private void Open(string path, Encoding force)
		{
			find.SelOnly.On = false; // 「選択行のみ」は選んでいた場所の話。別の文書には持ち込まない
			if (!File.Exists(path))
			{
				doc = new DocFile { Path = path };
				metaDirty = false;
				ed.Buf.SetAll("");
				ed.MoveTo(new Pos(0, 0), false);
				Say(L.T("新しいファイルです（保存すると作られます）", "New file (created when you save)"), Theme.Info);
				UpdateTitle();
				return;
			}
			try
			{
				DocFile d;
				bool bin;
				string text = DocFile.Load(path, force, out d, out bin);
				if (bin)
				{
					Dlg.Info(this, "Vega", L.T("文字のファイルではないようなので、開きません。\n", "This doesn't look like a text file, so it was not opened.\n") + path);
					UpdateTitle();
					return;
				}
				doc = d;
				metaDirty = false;
				ed.Buf.SetAll(text);
				ed.MoveTo(new Pos(0, 0), false);
				if (d.MixedEol)
					Say(L.F("改行コードが混ざっています。保存すると {0} にそろえます", "Mixed line endings. Saving will normalize them to {0}", d.EolLabel), Theme.Busy);
				else message = null;
				Refind(false);
			}
			catch (Exception ex) { Dlg.Info(this, "Vega", L.T("開けません：", "Can't open: ") + path + "\n" + ex.Message); }
			UpdateTitle();
			bar.Invalidate();
		}

		// 保存していない変更があれば聞く。「やめる」を選んだら false（閉じる・開き直しをやめる）
		private bool ConfirmDiscard()
		{
			// Choice 0 saves and returns whatever Save returns, so cancelling the save dialog also
			// aborts; choice 1 discards, and cancel or closing the dialog returns false.
			if (!Dirty) return true;
			int r = Dlg.Choose(this, "Vega", L.F("「{0}」への変更を保存しますか？", "Save changes to \"{0}\"?", DocName),
				new string[] { L.T("保存する", "Save"), L.T("保存しない", "Don't save"), L.T("キャンセル", "Cancel") });
			if (r == 0) return Save(false);
			return r == 1;
		}

		// 名前を付けて保存（asNew）か、いま開いている場所に上書き／書いた中身で新しく作る
		private bool Save(bool asNew)
		{
			string path = doc.Path;
			if (asNew || path == null)
			{
				using (SaveFileDialog d = new SaveFileDialog())
				{
					d.Filter = L.T("テキスト (*.txt)|*.txt|すべてのファイル (*.*)|*.*", "Text (*.txt)|*.txt|All files (*.*)|*.*");
					// Untitled documents default to the *.txt filter; existing files default to
					// all files so their own extension stays visible.
					d.FilterIndex = path == null ? 1 : 2;
					d.OverwritePrompt = true;
					if (path != null)
					{
						try { d.InitialDirectory = Path.GetDirectoryName(path); d.FileName = Path.GetFileName(path); }
						catch { }
					}
					if (d.ShowDialog(this) != DialogResult.OK) { ed.Focus(); return false; }
					path = d.FileName;
				}
			}
			else if (doc.ChangedOutside())
			{
				if (!Dlg.Confirm(this, L.T("保存", "Save"),
					L.T("開いたあとに、ほかのアプリでこのファイルが変更されています。\n上書きすると、その変更は消えます。上書きしますか？", "This file was changed by another app after you opened it.\nOverwriting will discard those changes. Overwrite?"))) return false;
			}

			// The text is joined with the document's chosen line ending, which is how mixed
			// endings get normalised on save.
			string all = ed.Buf.GetAll(doc.Eol);
			if (!doc.CanEncode(all))
			{
				int r = Dlg.Choose(this, L.T("保存", "Save"),
					L.F("{0} では表せない文字が入っています。", "The text contains characters that {0} can't represent.", doc.EncLabel),
					new string[] { L.T("UTF-8 で保存", "Save as UTF-8"), L.F("{0} のまま保存（表せない文字は ? になる）", "Keep {0} (unsupported characters become ?)", doc.EncLabel), L.T("キャンセル", "Cancel") });
				if (r == 2) return false;
				if (r == 0) { doc.Enc = DocFile.Get(65001); doc.Bom = false; }
			}
			try { doc.Save(path, all); }
			catch (Exception ex) { Dlg.Info(this, L.T("保存", "Save"), L.T("保存できません：", "Can't save: ") + path + "\n" + ex.Message); return false; }

			// Clearing both dirty flags here makes the title lose its unsaved mark.
			ed.Buf.MarkSaved();
			metaDirty = false;
			UpdateTitle();
			Say(L.T("保存しました", "Saved"), Theme.Ok);
			return true;
		}

		private void OpenDialog()
		{
			// The save prompt runs before the file dialog; cancelling it leaves the current
			// document untouched.
			if (!ConfirmDiscard()) return;
			using (OpenFileDialog d = new OpenFileDialog())
			{
				d.Filter = L.T("すべてのファイル (*.*)|*.*", "All files (*.*)|*.*");
				if (doc.Path != null) { try { d.InitialDirectory = Path.GetDirectoryName(doc.Path); } catch { } }
				if (d.ShowDialog(this) == DialogResult.OK) Open(d.FileName, null);
			}
			ed.Focus();
		}

		private void NewDoc()
		{
			if (!ConfirmDiscard()) return;
			// Resets to an untitled DocFile, so the next save asks for a path.
			doc = new DocFile();
			metaDirty = false;
			ed.Buf.SetAll("");
			ed.MoveTo(new Pos(0, 0), false);
			message = null;
			UpdateTitle();
			bar.Invalidate();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Closing is cancelled if the user cancels the save prompt.
			if (!ConfirmDiscard()) { e.Cancel = true; return; }
			Ini cfg = Cfg.Own;
			// Bounds are saved only in the normal state, so a maximized or minimized window does
			// not overwrite the restore size; the maximized flag is always saved.
			if (WindowState == FormWindowState.Normal)
			{
				cfg.Set("Window", "X", Left.ToString());
				cfg.Set("Window", "Y", Top.ToString());
				cfg.Set("Window", "W", Width.ToString());
				cfg.Set("Window", "H", Height.ToString());
			}
			cfg.Set("Window", "Max", WindowState == FormWindowState.Maximized ? "1" : "0");
			SaveSettings();
			base.OnFormClosing(e);
		}

		// ---------------------------------------------------------- 検索

		private void ShowFind(bool replace)
		{
			// A single-line selection seeds the find box and is escaped in regex mode, so it
			// matches literally.
			string sel = null;
			if (ed.HasSel && ed.SelStart.Line == ed.SelEnd.Line) sel = ed.SelText;
			bool was = find.Visible;
			find.ReplaceMode = replace;
			find.Visible = true;
			if (sel != null && find.Rx.On) sel = Regex.Escape(sel);
			find.FocusFind(sel);
			// Refind runs when the bar was closed or no seed was given; the highlights only appear
			// through Refind.
			if (!was || sel == null) Refind(false);
		}

		private void HideFind()
		{
			find.Visible = false;
			// Closing the bar removes highlights from the editor and the match predicate from the
			// timeline, while finder stays for F3.
			ed.Hits = null;
			ed.FindFocus = false;
			ed.Invalidate();
			ed.Focus();
			if (timeline.Visible) timeline.SetMatch(null);
		}

		// 検索語が変わった（一致を塗り直す。jump なら最初の一致へ動く）
		private void Refind(bool jump)
		{
			string err;
			finder = Finder.Make(find.FindBox.Text,
				find.Case.On, find.Word.On, find.Rx.On, out err);
			ed.Hits = find.Visible ? finder : null;
			if (timeline.Visible) timeline.SetMatch(FindMatch());
			if (err != null)
			{
				find.SetInfo(L.T("正規表現が正しくありません", "Invalid regular expression"), Theme.Err);
				ed.Invalidate();
				return;
			}
			if (finder == null)
			{
				find.SetInfo("", Theme.Dim);
				ed.Invalidate();
				return;
			}
			Pos a, b; bool w;
			if (jump && find.Visible && finder.Next(ed.Buf, ed.SelStart, out a, out b, out w))
				ed.Reveal(a, b);
			ShowCount();
			ed.Invalidate();
		}

		// 一致の件数を検索バーに出す（99999 件で数えるのをやめる）
		private void ShowCount()
		{
			countDirty = false;
			if (finder == null) return;
			int c = finder.Count(ed.Buf, 99999);
			if (c < 0) find.SetInfo("", Theme.Dim);
			else if (c == 0) find.SetInfo(finder.IpMode ? L.T("IP範囲 0 件", "IP range: none") : finder.MacMode ? L.T("MAC 0 件", "MAC: none") : L.T("見つかりません", "No matches"), Theme.Err);
			else find.SetInfo((finder.IpMode ? L.T("IP範囲 ", "IP range ") : finder.MacMode ? L.T("MAC ", "MAC ") : "") + (c >= 99999 ? L.T("99999 件以上", "99999+ matches") : L.F("{0} 件", c == 1 ? "{0} match" : "{0} matches", c)), finder.IpMode || finder.MacMode ? Theme.Accent : Theme.Dim);
		}

		/// <summary>
		/// Forward searches start at SelEnd and backward at SelStart, so repeated presses step past
		/// the current match. With no finder, an open bar holding text does nothing, and otherwise
		/// the bar is opened.
		/// </summary>
		private void FindNext(int dir, bool fromEditor)
		{
			if (finder == null)
			{
				if (!find.Visible || find.FindBox.Text.Length == 0) { ShowFind(false); return; }
				return;
			}
			if (!find.Visible) ed.Hits = null; // 検索バーが閉じていればハイライトは出さない
			Pos a, b; bool wrapped;
			bool ok = dir > 0
				? finder.Next(ed.Buf, ed.SelEnd, out a, out b, out wrapped)
				: finder.Prev(ed.Buf, ed.SelStart, out a, out b, out wrapped);
			if (!ok) { Say(L.T("見つかりません：", "Not found: ") + find.FindBox.Text, Theme.Err); return; }
			ed.Reveal(a, b);
			if (wrapped)
				Say(dir > 0 ? L.T("末尾まで探したので、先頭に戻って探しました", "Reached the end; continued from the top") : L.T("先頭まで探したので、末尾に戻って探しました", "Reached the top; continued from the end"), Theme.Busy);
			// A recount deferred by edits happens here, once, instead of on every keystroke.
			if (countDirty) ShowCount();
		}

		private void ReplaceOne()
		{
			if (finder == null) return;
			// 置換：今の選択が一致している間はそれを置き換えて次へ
			FindHit at = finder.At(ed.Buf, ed.SelStart, ed.SelEnd);
			if (at != null)
			{
				string rep;
				// Errors from Expand are shown in the bar and nothing is replaced.
				try { rep = finder.Expand(at, find.ReplBox.Text); }
				catch (Exception ex) { Say(ex.Message, Theme.Err); return; }
				ed.InsertText(rep, false);
			}
			Pos a, b; bool w;
			// The next search starts after the inserted text, so the replacement itself is not
			// matched again.
			if (finder.Next(ed.Buf, ed.SelEnd, out a, out b, out w)) ed.Reveal(a, b);
			else Say(at != null ? L.T("置き換えました。これで最後です", "Replaced. That was the last one") : L.T("見つかりません：", "Not found: ") + find.FindBox.Text, at != null ? Theme.Ok : Theme.Err);
			ShowCount();
		}

		// すべて置換（「選択行のみ」なら選んだ行の中だけ。終わったらその行を選び直す）
		private void ReplaceAll()
		{
			if (finder == null) return;
			// With Selected lines on, the range is the selected lines, with an end at column 0
			// leaving its line out; otherwise it is the whole buffer.
			int l1 = 0, l2 = ed.Buf.Lines.Count - 1;
			if (find.SelOnly.On)
			{
				if (!ed.HasSel) { Say(L.T("「選択行のみ」がオンですが、何も選んでいません", "\"Selected lines\" is on, but nothing is selected"), Theme.Err); return; }
				l1 = ed.SelStart.Line; l2 = ed.SelEnd.Line;
				if (ed.SelEnd.Col == 0 && l2 > l1) l2--; // 次の行の頭で選んでいたら、その行までは含めない
			}
			int n;
			try { n = finder.ReplaceAll(ed.Buf, find.ReplBox.Text, ed.Caret, ed.Anchor, l1, l2); }
			catch (Exception ex) { Say(ex.Message, Theme.Err); return; }
			if (n == 0) { Say(L.T("見つかりません：", "Not found: ") + find.FindBox.Text, Theme.Err); return; }
			// The line range is reselected, with l2 clamped because replacements may leave the
			// buffer with fewer lines.
			if (find.SelOnly.On) ed.Reveal(new Pos(l1, 0), new Pos(Math.Min(l2, ed.Buf.Lines.Count - 1), int.MaxValue));
			else ed.MoveTo(ed.Caret, false);
			Say(L.F("{0} 件を置き換えました（Ctrl+Z で元に戻せます）", "Replaced {0} (Ctrl+Z to undo)", n), Theme.Ok);
			ShowCount();
			// When no matches remain, ShowCount has just shown No matches in the error colour;
			// this clears that, since a finished replace-all is not a failure.
			if (finder.Count(ed.Buf, 1) == 0) find.SetInfo("", Theme.Dim);
		}

		// -------------------------------------------------------- 行へ移動（Ctrl+G）

		private void GotoLine()
		{
			// A null result means the dialog was cancelled; text that is not a whole number is
			// ignored.
			string got = Dlg.Input(this, L.T("行番号へ移動", "Go to line"), L.F("行番号（1〜{0}）", "Line number (1-{0})", ed.Buf.Lines.Count), (ed.Caret.Line + 1).ToString());
			ed.Focus();
			int n;
			if (got == null || !int.TryParse(got.Trim(), out n)) return;
			n = Math.Max(1, Math.Min(ed.Buf.Lines.Count, n));
			ed.Reveal(new Pos(n - 1, 0), new Pos(n - 1, 0));
		}

		private void Help()
		{
			// The shortcut table is built in the current language each time it is shown; rows with
			// an empty second cell act as section headings.
			Dlg.Table(this, "Vega " + Cfg.Version + L.T("\u3000キー操作", "  Keyboard shortcuts"), new string[][]
			{
				new string[] { L.T("探す・置き換える", "Find / Replace"), "" },
				new string[] { "Ctrl+F", L.T("検索", "Find") },
				new string[] { "Ctrl+R / Ctrl+H", L.T("置換", "Replace") },
				new string[] { "F3 / Shift+F3", L.T("次を検索／前を検索", "Find next / previous") },
				new string[] { "Enter / Shift+Enter", L.T("（検索欄で）次／前", "(in the Find box) next / previous") },
				new string[] { "Ctrl+Enter", L.T("（検索・置換欄で）すべて置換", "(in the Find / Replace box) replace all") },
				new string[] { "Alt+C / Alt+W / Alt+E", L.T("大文字小文字の区別／単語単位／正規表現", "Match case / whole word / regex") },
				new string[] { "Esc", L.T("検索のバーを閉じる", "Close the find bar") },
				new string[] { "Ctrl+G / Ctrl+J", L.T("行番号へ移動", "Go to line") },
				new string[] { L.T("Config の見出し（interface など）", "Config headings (interface, etc.)"), "" },
				new string[] { "Ctrl+B", L.T("目次を出す／閉じる（文字を入れて絞り込み、↑↓ と Enter で移動）", "Outline on / off (type to filter, Up/Down and Enter to jump)") },
				new string[] { "Alt+← / Alt+→", L.T("カーソルのあるまとまりをたたむ／開く（行番号の横の ▾ ▸ をクリックでも）", "Fold / unfold the block at the caret (or click the marker beside the line number)") },
				new string[] { "Alt+Shift+← / →", L.T("すべてたたむ／すべて開く", "Fold all / unfold all") },
				new string[] { "Alt+↑ / Alt+↓", L.T("前／次の見出しへ", "Previous / next heading") },
				new string[] { "F12", L.T("カーソル位置の名前・番号が、どこで定義され、どこで使われているかを一覧に（ACL 名・VLAN・lag・ポート名）", "List where the name / number at the caret is defined and used (ACL names, VLANs, lag, ports)") },
				new string[] { "F4 / Shift+F4", L.T("一覧の次／前へ", "Next / previous in the list") },
				new string[] { "Ctrl+T", L.T("表モード（そろった行・CSV を表として、並べ替え・列の削除・列の中の置換）", "Table mode (sort, delete columns, replace within a column for aligned text / CSV)") },
				new string[] { "Ctrl+L", L.T("ログの時間軸（時間ごとの行数のグラフ。クリックでその時刻へ、ドラッグで拡大、右クリックで全体）", "Log timeline (lines per time; click to jump, drag to zoom, right-click to zoom out)") },
				new string[] { "Ctrl+K", L.T("リンクの上げ下げ（ポートごとに down と次の up を組にして、止まっていた時間を一覧に）", "Link up / down (pairs each port's down with the next up and lists how long it was down)") },
				new string[] { "Ctrl+M", L.T("選んだ言葉（またはカーソルの言葉）に色を付ける／外す。6 色まで同時に。下の帯に件数", "Mark the selected word (or the word at the caret) in a color / unmark. Up to 6 at once; counts in the strip") },
				new string[] { "F8 / Shift+F8", L.T("マーカーの次／前の一致へ", "Next / previous marker match") },
				new string[] { "Ctrl+Shift+M", L.T("マーカーをすべて消す", "Clear all markers") },
				new string[] { "Alt+M", L.T("MAC アドレスを別の書き方でコピー（1〜3。本文はそのまま）／R で本文を書き換え。範囲を選んでいれば、その中の MAC を 1 行に 1 つで", "Copy a MAC in another format (1-3, text unchanged) / R rewrites the text. With a selection: all MACs, one per line") },
				new string[] { "Alt+I", L.T("IP アドレスを別の形でコピー（CIDR・ネットワークアドレス・マスク・ワイルドカードなど）。範囲を選んでいれば、その中の IP を 1 行に 1 つで", "Copy an IP in another form (CIDR, network, mask, wildcard...). With a selection: all IPs, one per line") },
				new string[] { "Ctrl+Shift+L", L.T("ログの掃除（--More--・制御文字・行末の空白を取り除く。確認してから）", "Clean up log (removes --More--, control chars, trailing spaces after confirming)") },
				new string[] { L.T("ファイル", "File"), "" },
				new string[] { "Ctrl+S / Ctrl+Shift+S", L.T("保存／名前を付けて保存", "Save / Save as") },
				new string[] { "Ctrl+O / Ctrl+N", L.T("開く／新しい文書", "Open / New") },
				new string[] { L.T("編集", "Edit"), "" },
				new string[] { "Ctrl+Z / Ctrl+Y", L.T("元に戻す／やり直し", "Undo / Redo") },
				new string[] { "Ctrl+X / C / V / A", L.T("切り取り／コピー／貼り付け／すべて選択", "Cut / Copy / Paste / Select all") },
				new string[] { "Tab / Shift+Tab", L.T("選んだ行の字下げ／字下げを戻す", "Indent / unindent selected lines") },
				new string[] { "Ctrl+← →", L.T("単語ごとに移動（Shift で選択）", "Move by word (Shift selects)") },
				new string[] { "Ctrl+Home / End", L.T("先頭／末尾へ", "Top / bottom") },
				new string[] { L.T("IP アドレスにマウスを乗せる", "Hover an IP address"), L.T("ネットワーク・ホストの範囲・ブロードキャストを表示（カーソルを置くと下のバーにも）", "Show network / host range / broadcast (also in the bottom bar at the caret)") },
				new string[] { L.T("画面", "View"), "" },
				new string[] { "Ctrl+W", L.T("右端で折り返す／折り返さない", "Wrap at the right edge on / off") },
				new string[] { L.T("Ctrl+ホイール / Ctrl+＋ −", "Ctrl+Wheel / Ctrl+Plus Minus"), L.T("文字の大きさ（Ctrl+0 で戻す）", "Font size (Ctrl+0 resets)") },
				new string[] { L.T("下のバーをクリック", "Click the bottom bar"), L.T("文字コード・改行コード・タブ幅の変更", "Change encoding / line endings / tab width") },
				new string[] { L.T("Ctrl+, ／右クリック／下のバーを右クリック", "Ctrl+, / right-click / right-click the bottom bar"), L.T("設定", "Settings") },
				new string[] { "Ctrl+.", L.T("キー操作の一覧を右に出しっぱなしにする／閉じる", "Keep the key list open on the right / close it") },
				new string[] { "F1", L.T("この一覧", "This list") },
			});
			ed.Focus();
		}

		// -------------------------------------------------------- キー操作

		protected override bool ProcessCmdKey(ref Message msg, Keys k)
		{
			// Returning true consumes the key; break passes it on to the further checks and then
			// to the base class.
			switch (k)
			{
				case Keys.Control | Keys.F:
					ShowFind(false); return true;
				case Keys.Control | Keys.H:
				case Keys.Control | Keys.R:
					ShowFind(true); return true;
				case Keys.F3:
					FindNext(1, true); return true;
				case Keys.Shift | Keys.F3:
					FindNext(-1, true); return true;
				case Keys.Control | Keys.S:
					Save(false); return true;
				case Keys.Control | Keys.Shift | Keys.S:
					Save(true); return true;
				case Keys.Control | Keys.O:
					OpenDialog(); return true;
				case Keys.Control | Keys.N:
					NewDoc(); return true;
				case Keys.Control | Keys.G:
				case Keys.Control | Keys.J:
					GotoLine(); return true;
				case Keys.F1:
					Help(); return true;
				case Keys.Control | Keys.W:
					ToggleWrap(); return true;
				case Keys.Control | Keys.B:
					ToggleOutline(); return true;
				case Keys.F12:
					ShowRefs(); return true;
				case Keys.Control | Keys.T:
					ShowTable(); return true;
				case Keys.Control | Keys.L:
					ToggleTimeline(); return true;
				case Keys.Control | Keys.K:
					ToggleFlaps(); return true;
				case Keys.Control | Keys.M:
					ToggleMarker(); return true;
				case Keys.Control | Keys.Shift | Keys.M:
					if (markers.Count > 0) { markers.Clear(); MarkersChanged(); Say(L.T("マーカーをすべて消しました", "Cleared all markers"), Theme.Info); }
					return true;
				case Keys.F8:
					MarkJump(null, 1); return true;
				case Keys.Alt | Keys.M:
					if (ed.Focused) { MacMenu(); return true; }
					break;
				case Keys.Alt | Keys.I:
					if (ed.Focused) { IpMenu(); return true; }
					break;
				case Keys.Control | Keys.Shift | Keys.L:
					CleanLog(); return true;
				case Keys.Shift | Keys.F8:
					MarkJump(null, -1); return true;
				case Keys.Control | Keys.OemPeriod:
					keys.Visible = !keys.Visible; return true;
				case Keys.F4:
					// F4 steps the result list only while it is visible.
					if (refs.Visible) { refs.Step(1, true); return true; }
					break;
				case Keys.Shift | Keys.F4:
					if (refs.Visible) { refs.Step(-1, true); return true; }
					break;
				case Keys.Control | Keys.Oemcomma:
					ShowSettings(); return true;
				case Keys.Control | Keys.Oemplus:
				case Keys.Control | Keys.Add:
					ZoomBy(1); return true;
				case Keys.Control | Keys.OemMinus:
				case Keys.Control | Keys.Subtract:
					ZoomBy(-1); return true;
				case Keys.Control | Keys.D0:
				case Keys.Control | Keys.NumPad0:
					ZoomBy(0); return true;
				case Keys.Escape:
					// Escape first leaves the outline filter, then closes the result list, then
					// the find bar, one per press.
					if (outline.Visible && outline.Filter.Focused) { ed.Focus(); return true; }
					if (refs.Visible)  { HideRefs();  return true; }
					if (find.Visible)  { HideFind();  return true; }
					break;
			}
			// Fold and heading navigation keys work only in the editor, so Alt with arrows keeps
			// its normal meaning in the panels.
			if (ed.Focused)
				switch (k)       // Alt+矢印／Alt+Shift+矢印：たたむ・開く、見出しへ移動
				{
					case Keys.Alt            | Keys.Left:  Fold(true);  return true;
					case Keys.Alt            | Keys.Right: Fold(false); return true;
					case Keys.Alt | Keys.Shift | Keys.Left:  FoldAll(true);  return true;
					case Keys.Alt | Keys.Shift | Keys.Right: FoldAll(false); return true;
					case Keys.Alt            | Keys.Up:    ed.JumpHeader(-1); return true;
					case Keys.Alt            | Keys.Down:  ed.JumpHeader(1);  return true;
				}
			// The find option toggles apply only while the bar is visible; Alt+W here is separate
			// from Ctrl+W for wrap.
			if (find.Visible)
			{
				if (k == (Keys.Alt | Keys.C)) { find.Case.Press(); return true; }
				if (k == (Keys.Alt | Keys.W)) { find.Word.Press(); return true; }
				if (k == (Keys.Alt | Keys.E)) { find.Rx.Press();   return true; }
			}
			// Any key not handled above goes through normal Windows Forms processing.
			return base.ProcessCmdKey(ref msg, k);
		}
	}
}
