/*
 * Edits and displays a TextBuffer as a grid of monospace cells. CharCells and W give each
 * character a width of one or two half-width cells. When wrapping or folding is on, a display-row
 * table (lineRow) maps buffer lines to screen rows. Folding uses an outline built from indentation
 * or prompt lines (EnsureOutline fills blockEnd and indentOf), and SetFolds keeps the topmost
 * visible line in place while folds change. Key and mouse handlers move Caret and Anchor, then
 * call AfterMove or AfterEdit, which reveal the caret line, scroll it into view, restart the blink
 * and move the IME window. Cached layout and outline are rebuilt lazily when the version counters
 * bumped by buffer events no longer match.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Ixvavex {

 /// <summary>ビューア（エディタ）。行折り返し／見出し折り畳み対応。</summary>
 class EditorControl : Control {
  // --- GDI ---
  static readonly bool Gdi = Type.GetType("Mono.Runtime") == null;
  /// <summary>
  /// These native calls are reached only on paths guarded by Gdi, or through a handle that was
  /// created on such a path.
  /// </summary>
  [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
  [DllImport("gdi32.dll")] static extern IntPtr GetStockObject(int i);
  [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
  [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
  [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
  [DllImport("gdi32.dll")] static extern uint SetTextColor(IntPtr hdc, int color);
  [DllImport("gdi32.dll")] static extern int SetBkMode(IntPtr hdc, int mode);
  /// <summary>
  /// ExtTextOutW takes one advance per character in dx, so each glyph is placed on the cell grid
  /// whatever advance the font itself would use.
  /// </summary>
  [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
  static extern bool ExtTextOutW(IntPtr hdc, int x, int y, uint options, ref RECT rc,
    [In] char[] s, int n, [In] int[] dx);
  [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
  static extern bool GetTextExtentPoint32W(IntPtr hdc, string s, int n, out SIZE size);
  [DllImport("user32.dll")] static extern bool CreateCaret(IntPtr hwnd, IntPtr bmp, int w, int h);
  [DllImport("user32.dll")] static extern bool SetCaretPos(int x, int y);
  [DllImport("user32.dll")] static extern bool DestroyCaret();
  [DllImport("imm32.dll")] static extern IntPtr ImmGetContext(IntPtr hwnd);
  [DllImport("imm32.dll")] static extern bool ImmReleaseContext(IntPtr hwnd, IntPtr himc);
  /// <summary>
  /// Mirrors the Win32 LOGFONT layout so Font.ToLogFont can fill it and ImmSetCompositionFontW can
  /// read it; field order and the 32-character face name must stay as they are.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  class LOGFONT {
   public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
   public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet, lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
   [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)] public string lfFaceName;
  }
  /// <summary>
  /// The native POINT and RECT members are flattened into seven ints; only dwStyle, x and y are
  /// ever set.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct COMPOSITIONFORM { public int dwStyle, x, y, l, t, r, b; }
  [DllImport("imm32.dll")] static extern bool ImmSetCompositionWindow(IntPtr himc, ref COMPOSITIONFORM cf);
  [DllImport("imm32.dll", CharSet=CharSet.Unicode)] static extern bool ImmSetCompositionFontW(IntPtr himc, [In] LOGFONT lf);
  [StructLayout(LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
  [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }

  public readonly TextBuffer Buf = new TextBuffer();
  /// <summary>
  /// The selection is the range between Caret and Anchor in either order; equal positions mean no
  /// selection.
  /// </summary>
  public Pos Caret, Anchor;
  public Finder Hits;                               // 検索結果（null なら非表示）
  public List<Marker> Markers;                      // 識別色つき文字列
  public List<KeyRule> KeyRules;                    // キーワード定義
  public bool FindFocus;                            // 検索文字列欄にフォーカスがあるか
  public int TabSize = 4;
  public bool ShowLineNo = true;
  /// <summary>
  /// One colour index per drawn character, filled by Keywords.Paint; a negative entry means the
  /// default text colour. It grows on demand in OnPaint.
  /// </summary>
  int[] hueBuf = new int[256];
  char[] segCh = new char[256]; int[] segDx = new int[256];  // 彩色の区間ごと出力用（毎行の alloc を避ける）
  public Func<Pos, IpHit> TipProvider;              // ホバーで出すツールチップの判定
  public Font TipFont;                              // ツールチップ文字（null=コントロールのフォント）
  /// <summary>
  /// tipLine of -1 means no tooltip is showing; otherwise tipC0 (inclusive) to tipC1 (exclusive) is
  /// the column range of the word under it.
  /// </summary>
  string[][] tipRows;                                // 表示中のツールチップ（行=対の左右文字列）
  int tipLine = -1, tipC0, tipC1;
  Point hoverPt;
  /// <summary>
  /// Restarted on each mouse move; its tick stops itself and calls ShowTip, so a tooltip appears
  /// once the pointer has rested for the interval.
  /// </summary>
  readonly Timer hoverTimer = new Timer { Interval = 350 };

  Font font;                                        // 表示フォント（モノスペース）
  float lineNoSize = 0;                             // 行番号専用の文字サイズ（0=本文から自動）
  /// <summary>
  /// Holds the cell column remembered by MoveV, so repeated up/down moves across short lines return
  /// to the original column; any other move resets it to -1.
  /// </summary>
  int wantX = -1;                                   // 上下移動の縦番地固定用
  /// <summary>
  /// Fallback metrics; SetFont and MakeNumFont replace them with measured values.
  /// </summary>
  int cellW = 8, rowH = 16, glyphH = 16, lineSpace = 3, numW = 7, numH = 12; // px
  float dpi = 96f;
  Font numFont;                                     // 行番号の極小フォント
  IntPtr hNumFont = IntPtr.Zero;                    // 行番号用 HFONT
  int numAsc, txtAsc;                               // アセント（行番号と本文のベースラインを揃える）
  /// <summary>
  /// top counts display rows, which differ from buffer lines whenever UseLayout is true; hs counts
  /// cells and stays 0 while wrapping.
  /// </summary>
  int top, hs;                                      // 先頭表示行（表示行）／水平オフセット（マス）
  readonly Timer blink = new Timer { Interval = 530 };
  bool blinkOn = true, selecting;
  bool sbDrag, sbHover; int sbGrab;                 // スクロールバーつまみのドラッグ
  /// <summary>
  /// Starts far in the past so the first single click can never count as the third click of a
  /// triple click.
  /// </summary>
  int lastDblTick = -0x40000000; Point lastDblPt; // ダブルクリック連続検出（MouseDown で自前に数える）
  int dragMode;                                     // 0=字単位 1=語単位 2=行単位
  Pos dragA, dragB;                                 // 語／行ドラッグの起点（遷移前選択）
  readonly Timer dragTimer = new Timer { Interval = 40 };

  IntPtr hFont = IntPtr.Zero, measDC = IntPtr.Zero;
  /// <summary>
  /// Width cache indexed by UTF-16 code unit: 0 means not measured yet. SetFont clears it because
  /// widths depend on the font.
  /// </summary>
  readonly byte[] cells = new byte[0x10000];        // 1=半角 2=全角
  bool wrap = false;
  /// <summary>
  /// Lines hidden by a fold get the same start row as the next line, so lineRow[i + 1] ==
  /// lineRow[i] marks a line that occupies no rows.
  /// </summary>
  int[] lineRow = new int[0];                       // lineRow[i] = 行 i の開始表示行（全行数+終端）
  /// <summary>
  /// layoutVer equals bufVer while the layout is current, and -1 forces a rebuild; layoutKey folds
  /// in the settings that change row counts. foldVer is bumped on every fold change.
  /// </summary>
  int totalRows = 0, layoutKey = -1, bufVer = 0, layoutVer = -1, foldVer = 0;
  /// <summary>
  /// Holds header line numbers. Each must be a line whose blockEnd lies beyond it; OnEdited drops
  /// entries that stop qualifying.
  /// </summary>
  readonly SortedSet<int> folds = new SortedSet<int>(); // 折りたたみ中の見出し行番号
  int outlineVer = -1;
  int[] blockEnd = new int[0];                      // 見出しなら末尾行、それ以外は -1
  int[] indentOf = new int[0];                      // 空行以外のインデント
  bool[] cmdLine;                                   // コマンド（プロンプト行）
  const int CmdDepth = -10;                         // コマンドは常に最上位の見出し（折り畳みの頭になる）
  const int OutlineMaxLines = 400000;               // 見出し計算の上限
  /// <summary>
  /// Breaks returns this same list every time, so a caller must finish with one result before
  /// calling Breaks again.
  /// </summary>
  readonly List<int> brk = new List<int>();         // 行内折り返し位置（断片の開始字位置）
  char[] chBuf = new char[256]; int[] dxBuf = new int[256]; // 行描画用（毎行のalloc回避）
  /// <summary>
  /// Filled once per paint with the line, start column, end column and last-fragment flag of each
  /// visible row; backgrounds, text and fold marks all read it.
  /// </summary>
  int[] vLn = new int[0], vC0 = new int[0], vC1 = new int[0]; bool[] vLast = new bool[0]; // 可視断片

  public EditorControl() {
   SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
   TabStop = true; Cursor = Cursors.IBeam; ImeMode = ImeMode.NoControl; AllowDrop = false;
   blink.Tick += (s, e) => { blinkOn = !blinkOn; InvalidateCaret(); };
   dragTimer.Tick += (s, e) => DragScroll();
   hoverTimer.Tick += (s, e) => { hoverTimer.Stop(); ShowTip(); };
   // Any buffer change bumps bufVer, so the next Layout or EnsureOutline call rebuilds instead of
   // returning its cache.
   Buf.Changed += () => { bufVer++; Invalidate(); };
   Buf.Edited += OnEdited;
   // Fold positions and scroll offsets would point into the old text after a reset, so all of them
   // are cleared and the layout and outline are forced to rebuild.
   Buf.Reset += () => { folds.Clear(); foldVer++; layoutVer = -1; lineRow = new int[0]; outlineVer = -1; top = 0; hs = 0; };
  }
  public event Action StateChanged;
  public event Action<int> Zoom;                    // Ctrl+ホイール → +1/-1
  /// <summary>
  /// A value of 0 means the size is derived from the body font in MakeNumFont.
  /// </summary>
  public float LineNoSize { get { return lineNoSize; } set { lineNoSize = value; if (font != null) { MakeNumFont(); Scrolled(); Invalidate(); } } }
  public float LineNoActualSize { get { return numFont != null ? numFont.SizeInPoints : 0; } }
  public Font EditFont { get { return font; } }
  /// <summary>
  /// The old HFONT is deselected from measDC (a stock object is selected in its place) before it is
  /// deleted. Cell width and glyph height come from measuring "0"; for example 8×16 px with spacing
  /// 3 gives rowH 19.
  /// </summary>
  public void SetFont(Font f, int spacing) {
   lineSpace = spacing;
   if (hFont != IntPtr.Zero) {
    if (measDC != IntPtr.Zero) SelectObject(measDC, GetStockObject(13));
    DeleteObject(hFont); hFont = IntPtr.Zero;
   }
   font = f; Array.Clear(cells, 0, cells.Length);
   if (Gdi) {
    try {
     hFont = f.ToHfont();
     if (measDC == IntPtr.Zero) measDC = CreateCompatibleDC(IntPtr.Zero);
     SelectObject(measDC, hFont);
     SIZE sz; GetTextExtentPoint32W(measDC, "0", 1, out sz);
     cellW = Math.Max(1, sz.cx); glyphH = Math.Max(1, sz.cy);
    } catch { cellW = Math.Max(1, (int)Math.Round(f.Size * 0.7)); glyphH = f.Height; }
   } else {
    // Without GDI, ten zeros are measured and divided by ten to get the average cell width.
    Size p = TextRenderer.MeasureText("0000000000", f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    cellW = Math.Max(1, p.Width / 10); glyphH = Math.Max(1, p.Height);
   }
   // rowH never drops below 4 px, so the divisions by rowH elsewhere stay safe.
   rowH = Math.Max(4, glyphH + lineSpace);
   MakeNumFont();
   Scrolled(); UpdateIme(); Invalidate();
  }
  /// <summary>
  /// Pixel ascent is points × dpi / 72 × cellAscent / emHeight: for example 12 pt at 96 dpi is 16
  /// px, and a ratio of 0.9 gives round(14.4) = 14. If the family metrics throw, an 0.8 ratio is
  /// used instead.
  /// </summary>
  static int Ascent(Font f, float dpi) {
   try { FontFamily ff = f.FontFamily;
    return (int)Math.Round(f.SizeInPoints * dpi / 72f * ff.GetCellAscent(f.Style) / ff.GetEmHeight(f.Style)); }
   catch { return (int)(f.SizeInPoints * dpi / 72f * 0.8f); }
  }
  /// <summary>
  /// Recreates the line-number font and its HFONT, measures one digit's width and height, then
  /// stores both fonts' ascents so baselines can be aligned when painting.
  /// </summary>
  void MakeNumFont() {
   try { using (Graphics g = CreateGraphics()) dpi = g.DpiY; } catch { dpi = 96f; }
   if (hNumFont != IntPtr.Zero) { DeleteObject(hNumFont); hNumFont = IntPtr.Zero; }
   if (numFont != null) numFont.Dispose();
   // By default the size is 85% of the body size rounded to half points, with a minimum of 7: 12
   // pt gives 10.2, then round(20.4) / 2 = 10 pt.
   float ns = lineNoSize > 0 ? lineNoSize : Math.Max(7f, (float)Math.Round(font.SizeInPoints * 0.85f * 2) / 2);
   try { numFont = new Font(font.FontFamily, ns, FontStyle.Regular, GraphicsUnit.Point); }
   catch { numFont = new Font(font.FontFamily, ns); }
   if (Gdi && measDC != IntPtr.Zero) {
    try {
     hNumFont = numFont.ToHfont(); SelectObject(measDC, hNumFont);
     SIZE z; GetTextExtentPoint32W(measDC, "0", 1, out z);
     numW = Math.Max(1, z.cx); numH = Math.Max(1, z.cy);
     // The body font is selected back into measDC because CharCells measures body characters
     // through that DC.
     SelectObject(measDC, hFont);
    } catch { numW = cellW; numH = glyphH; }
   } else {
    Size p = TextRenderer.MeasureText("0000000000", numFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    numW = Math.Max(1, p.Width / 10); numH = Math.Max(1, p.Height);
   }
   numAsc = Ascent(numFont, dpi); txtAsc = Ascent(font, dpi);
  }

  // ---------- 半角幅判定（列＝半角マス）-----
  int CharCells(char c) {
   if (c < 128) return 1;
   byte k = cells[c]; if (k != 0) return k;
   int px;
   try {
    if (Gdi && measDC != IntPtr.Zero) { SIZE sz; GetTextExtentPoint32W(measDC, c.ToString(), 1, out sz); px = sz.cx; }
    else px = TextRenderer.MeasureText(c.ToString(), font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
   } catch { px = cellW * 2; }
   k = px * 10 <= cellW * 14 ? (byte)1 : (byte)2;  // cellW*1.4 以下なら半角
   cells[c] = k; return k;
  }

  // ---------- 幅と列 ---------
  int W(string s, int i, int x) {
   char c = s[i];
   if (c == '\t') return TabSize - (x % TabSize);
   // サロゲート対は上位で全角、下位は幅 0
   if (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(s[i - 1])) return 0;
   if (char.IsHighSurrogate(c)) return 2;
   return CharCells(c);
  }
  /// <summary>
  /// Cells from the start of the line up to col; col is clamped to the line length.
  /// </summary>
  int CellsTo(string s, int col) { int x = 0; if (col > s.Length) col = s.Length;
   for (int i = 0; i < col; i++) x += W(s, i, x); return x; }
  /// <summary>
  /// Maps a cell offset to a column. With round, a hit in the right half of a character goes to the
  /// next column: a 2-cell character at x 4 returns its own index for cx 4.9 and the next for cx
  /// 5.1. Zero-width low surrogates are skipped, so the result never splits a pair; positions past
  /// the end give Length.
  /// </summary>
  int ColAt(string s, double cx, bool round = true) {
   int x = 0;
   for (int i = 0; i < s.Length; i++) {
    int w = W(s, i, x);
    if (w > 0 && (round ? cx < x + w / 2.0 : cx < x + w)) return i;
    x += w;
   }
   return s.Length;
  }
  /// <summary>高さ固定のパーツの縦寸（DPIに合わせて拡大。96dpi 基準）</summary>
  int Px(int n) { return (int)Math.Round(n * dpi / 96f); }
  /// <summary>
  /// At least two digits; a buffer of 1234 lines reserves four.
  /// </summary>
  int NumDigits { get { return Math.Max(2, Buf.Lines.Count.ToString().Length); } }
  /// <summary>折りたたみコントロールを描くガター内の幅</summary>
  int FoldZone { get { return Math.Max(Px(12), numH * 3 / 4 + Px(4)); } }
  /// <summary>
  /// Zero when line numbers are hidden; the fold arrows and their click zone live in this gutter,
  /// so they disappear too.
  /// </summary>
  int GutterW { get { return ShowLineNo ? Px(8) + NumDigits * numW + Px(6) + FoldZone : 0; } }
  int TextLeft { get { return GutterW + Px(6); } }
  int SbW { get { return Math.Max(12, cellW + 4); } }   // スクロールバー幅
  /// <summary>
  /// Counts whole rows only, and never fewer than one.
  /// </summary>
  int Rows { get { return Math.Max(1, ClientSize.Height / rowH); } }
  int VisCells { get { return Math.Max(1, (ClientSize.Width - TextLeft - SbW) / cellW); } }
  /// <summary>
  /// Allows scrolling a few rows past the last row: TotalRows 100 and Rows 30 give 100 − 30 + 3 =
  /// 73, while Rows 2 allows only one extra row.
  /// </summary>
  int MaxTop { get { return Math.Max(0, TotalRows - Rows + Math.Min(Rows - 1, 3)); } }

  public bool Wrap {
   get { return wrap; }
   set {
    if (wrap == value) return;
    // The buffer line at the top is taken before the row numbering changes, then mapped to its new
    // row once the layout has been discarded.
    int sub, ln = LineAtRow(top, out sub);
    wrap = value; hs = 0; layoutVer = -1; lineRow = new int[0];
    top = RowOf(Math.Min(ln, Buf.Lines.Count - 1));
    HideTip(); EnsureVisible(); Invalidate(); UpdateIme();
   }
  }
  /// <summary>コマンドモード（プロンプト行が見出しになる）。</summary>
  public bool CommandMode { get { EnsureOutline(); return cmdLine != null; } }
  /// <summary>
  /// When false, display rows equal buffer lines and the lineRow table is neither built nor read.
  /// </summary>
  bool UseLayout { get { return wrap || folds.Count > 0; } }

  // ---------- 見出し（インデントで決まる入れ子） ----------
  void EnsureOutline() {
   if (outlineVer == bufVer && blockEnd.Length == Buf.Lines.Count) return;
   outlineVer = bufVer;
   // The arrays are reallocated only when the line count changes; blockEnd is reset to -1 on every
   // rebuild.
   int n = Buf.Lines.Count; if (blockEnd.Length != n) { blockEnd = new int[n]; indentOf = new int[n]; }
   for (int i = 0; i < n; i++) blockEnd[i] = -1;
   // Above the limit every blockEnd stays -1, so no line can be folded.
   if (n > OutlineMaxLines) return;  // 見出しなしのフラットな表示に落とす
   // A null result means no prompt lines, and CommandMode then reports false.
   cmdLine = Prompts.Find(Buf.Lines);
   var st = new Stack<int>(); int lastNe = -1;
   for (int i = 0; i < n; i++) {
    string s = Buf.Lines[i]; int ind = 0, j = 0;
    for (; j < s.Length; j++) { if (s[j] == ' ') ind++; else if (s[j] == '\t') ind += 4; else break; }
    if (j == s.Length) { indentOf[i] = -1; continue; }
    // Giving prompt lines the lowest depth makes each one close every open block and open a block
    // that runs to the last non-blank line before the next prompt.
    if (cmdLine != null && cmdLine[i]) ind = CmdDepth;  // コマンドは最上位の見出し
    indentOf[i] = ind;
    while (st.Count > 0 && indentOf[st.Peek()] >= ind) { int p = st.Pop(); if (lastNe > p) blockEnd[p] = lastNe; }
    st.Push(i); lastNe = i;
   }
   // Headers still open at the end close at the last non-blank line of the buffer; a header with
   // no deeper line after it keeps -1.
   while (st.Count > 0) { int p = st.Pop(); if (lastNe > p) blockEnd[p] = lastNe; }
  }
  /// <summary>行 line を「見出し」として折りたためる行なら末尾行、そうでなければ -1</summary>
  public int BlockEnd(int line) {
   // Returns a value only when the block covers at least one line after the header.
   EnsureOutline();
   return line >= 0 && line < blockEnd.Length && blockEnd[line] > line ? blockEnd[line] : -1;
  }
  public bool IsFolded(int line) { return folds.Contains(line); }
  public bool HasFolds { get { return folds.Count > 0; } }
  /// <summary>行 line を畳む頭。その行自身が見出し、でなければ入れ子で囲む一番近い見出し（なければ -1）。</summary>
  public int HeaderOf(int line) {
   // Searches back at most 20000 lines for the nearest line whose block reaches line; this can be
   // line itself.
   EnsureOutline();
   for (int i = line, k = Math.Max(0, line - 20000); i >= k; i--)
    if (blockEnd[i] >= line && blockEnd[i] > i) return i;
   return -1;
  }
  /// <summary>行 line を囲む一段外側の見出し（なければ -1）。</summary>
  public int ParentOf(int line) {
   // Starts one line above, so line is never its own parent.
   EnsureOutline();
   for (int i = line - 1, k = Math.Max(0, line - 20000); i >= k; i--)
    if (i < blockEnd.Length && blockEnd[i] >= line) return i;
   return -1;
  }
  /// <summary>最上位の見出し（全部折るとき畳むもの）</summary>
  public List<int> TopHeaders() {
   EnsureOutline();
   // The top depth is CmdDepth in command mode and 0 otherwise. This local top hides the scroll
   // field of the same name.
   var r = new List<int>(); int top = cmdLine != null ? CmdDepth : 0;
   for (int i = 0; i < blockEnd.Length; i++) if (blockEnd[i] > i && indentOf[i] == top) r.Add(i);
   return r;
  }
  void SetFolds(Action change) {
   // The buffer line at the top of the view is read through the old layout before the change. When
   // no valid layout exists it becomes -1 and top is left as it is after the change.
   int topLine = top;
   if (UseLayout) {
    if (lineRow.Length > 1 && layoutVer >= 0) { int s; topLine = OldLineAtRow(top, out s); } else topLine = -1;
   }
   change();
   // Discarding lineRow forces Layout to rebuild with the new fold set before the old top line is
   // mapped back to a row.
   foldVer++; layoutVer = -1; lineRow = new int[0];
   if (topLine >= 0) top = UseLayout ? RowOf(topLine) : Math.Min(topLine, Buf.Lines.Count - 1);
   HideTip(); Invalidate();
  }
  bool Hidden(int ln) {
   if (folds.Count == 0) return false;
   Layout();
   // Layout is called first so lineRow reflects the current folds; a folded header itself keeps
   // its rows and is not hidden.
   return UseLayout && ln >= 0 && ln + 1 < lineRow.Length && lineRow[ln + 1] == lineRow[ln];
  }
  /// <summary>カーソル行が畳まれていたら開く（検索やジャンプで現れた行を見えるようにする）</summary>
  void ShowCaretLine() {
   // Every fold whose header lies above the caret and whose block covers it is removed, outer ones
   // included, so the caret line becomes visible.
   if (folds.Count == 0 || !Hidden(Caret.Line)) return;
   int ln = Caret.Line;
   SetFolds(() => {
    EnsureOutline();
    folds.RemoveWhere(h => h < ln && h < blockEnd.Length && blockEnd[h] >= ln);
   });
  }
  public void ToggleFold(int header) {
   if (BlockEnd(header) < 0) return;
   // The block end is read before SetFolds, while the outline is certainly current.
   bool folding = !folds.Contains(header); int end = blockEnd[header];
   SetFolds(() => { if (folding) folds.Add(header); else folds.Remove(header); });
   if (folding) {
    // A caret inside the block being folded would be hidden, so it moves to the header line
    // (column clamped to that line) and the anchor collapses onto it.
    if (Caret.Line > header && Caret.Line <= end) Caret = new Pos(header, Math.Min(Caret.Col, Buf.Lines[header].Length));
    if (Anchor.Line > header && Anchor.Line <= end) Anchor = Caret;
   }
   AfterMove(false);
  }
  /// <summary>カーソルが入っている見出しを畳む／開く</summary>
  public bool FoldAtCaret(bool fold) {
   int h = HeaderOf(Caret.Line);
   if (fold) {
    // If the nearest header is already folded, the search climbs to enclosing headers until it
    // finds one that is not folded.
    while (h >= 0 && folds.Contains(h)) {
     h = h > 0 ? HeaderOf(h - 1) : -1;
    }
    if (h < 0 || BlockEnd(h) < Caret.Line) return false;
    ToggleFold(h); return true;
   }
   // Unfolding applies only when the caret sits on a folded header line itself.
   if (BlockEnd(Caret.Line) >= 0 && folds.Contains(Caret.Line)) { ToggleFold(Caret.Line); return true; }
   return false;
  }
  public void FoldAll(bool fold) {
   SetFolds(() => {
    folds.Clear();
    if (fold) foreach (int h in TopHeaders()) folds.Add(h);
   });
   if (fold) {
    int ln = Caret.Line;
    // After folding everything, the caret and anchor move to the start of the header that now
    // hides the caret line, if there is one.
    foreach (int h in folds) if (h < ln && blockEnd[h] >= ln) { Caret = Anchor = new Pos(h, 0); break; }
   }
   AfterMove(false);
  }
  /// <summary>次／前の見出しへジャンプ</summary>
  public void JumpHeader(int dir) {
   // dir is +1 or -1; headers hidden inside folds are skipped, and nothing happens when no header
   // remains in that direction.
   EnsureOutline();
   for (int i = Caret.Line + dir; i >= 0 && i < blockEnd.Length; i += dir)
    if (blockEnd[i] > i && !Hidden(i)) { GotoLine(i); break; }
  }
  public void GotoLine(int line) {   // 検索結果／識別箇所へのジャンプ
   Anchor = Caret = Buf.Clamp(new Pos(line, 0));
   ShowCaretLine();
   int r, x; Locate(Caret, out r, out x);
   // When the target row is off screen or within the last two rows, it is scrolled to sit min(3,
   // Rows / 4) rows below the top: with 40 rows that leaves 3 rows of context above.
   if (r < top || r >= top + Rows - 2) { top = r - Math.Min(3, Rows / 4); Scrolled(); }
   AfterMove(false);
  }
  // 行数が変わる編集の後、畳まれた見出しの行番号を付け替える（ずれた折り畳みを残さない）
  void OnEdited(int line, int removed, int added) {
   if (folds.Count == 0) return;
   SetFolds(() => {
    var moved = new List<int>();
    foreach (int f in folds) {
     if (f < line) moved.Add(f);
     else if (f > line + removed) moved.Add(f + added - removed);
     else if (f == line && removed == 0 && added == 0) moved.Add(f);
    }
    // The outline is rebuilt at once so that shifted headers can be checked against the new text,
    // and outlineVer is reset again so the next EnsureOutline recomputes too.
    folds.Clear(); outlineVer = -1; EnsureOutline(); outlineVer = -1;
    foreach (int f in moved) if (f < blockEnd.Length && blockEnd[f] > f) folds.Add(f);
   });
  }
  /// <summary>
  /// One cell narrower than the visible width, and never below 8 cells.
  /// </summary>
  int WrapCells { get { return Math.Max(8, VisCells - 1); } }

  // ---------- 表示行レイアウト（折り返し＋見出し折り畳み） ----------
  void Layout() {
   if (!UseLayout) return;
   EnsureOutline();
   int wc = wrap ? WrapCells : 0;
   int n = Buf.Lines.Count;
   int key = wc * 31 + TabSize * 7 + cellW * 100003 + foldVer * 1009;
   if (layoutVer == bufVer && layoutKey == key && lineRow.Length == n + 1) return;
   // 視点の行（旧レイアウト）を畳み／折り返しの変更後に残す
   int oldTopLine = -1, oldTopSub = 0;
   if (lineRow.Length > 1 && layoutVer >= 0) oldTopLine = OldLineAtRow(top, out oldTopSub);
   if (lineRow.Length != n + 1) lineRow = new int[n + 1];
   int r = 0;
   for (int i = 0; i < n; i++) {
    lineRow[i] = r;
    string s = Buf.Lines[i];
    // A line of at most wc/2 characters with no tab always fits, since no character is wider than
    // 2 cells; for example a 40-character line with wc 80 takes one row without measuring.
    r += (!wrap || (s.Length * 2 <= wc && s.IndexOf('\t') < 0)) ? 1 : Breaks(s, wc).Count;
    if (folds.Count > 0 && folds.Contains(i) && blockEnd[i] > i) {   // 見出し行は残し中身だけ隠す
     int last = Math.Min(blockEnd[i], n - 1);
     for (int k = i + 1; k <= last; k++) lineRow[k] = r;
     // Jumping to the block's last line also skips headers nested inside it, whether or not they
     // are folded themselves.
     i = last;
    }
   }
   lineRow[n] = r; totalRows = r; layoutKey = key; layoutVer = bufVer;
   if (oldTopLine >= 0) {
    int ti = Math.Min(oldTopLine, n - 1);
    // The old fragment index is clamped to the line's new fragment count, which can shrink when
    // the width changes.
    top = lineRow[ti] + Math.Min(oldTopSub, lineRow[ti + 1] - lineRow[ti] - 1);
   }
  }
  /// <summary>
  /// Binary search for the last line whose start row is at most row. Hidden lines share the start
  /// row of the next visible line, so the visible line wins. Reads lineRow as stored, without
  /// calling Layout; row is clamped to the last row.
  /// </summary>
  int OldLineAtRow(int row, out int sub) {
   int n = lineRow.Length - 1, lo = 0, hi = n - 1;
   row = Math.Max(0, Math.Min(row, lineRow[n] - 1));
   while (lo < hi) { int m = (lo + hi + 1) / 2; if (lineRow[m] <= row) lo = m; else hi = m - 1; }
   sub = row - lineRow[lo]; return lo;
  }
  /// <summary>折り返し位置（各断片の開始字位置）。幅 wc を超える字の手前で切る</summary>
  List<int> Breaks(string s, int wc) {
   brk.Clear(); brk.Add(0);
   if (!wrap) return brk;  // 折り返しなしなら断片は 1 つ
   int x = 0;
   for (int i = 0; i < s.Length; i++) {
    int w = W(s, i, x);
    if (w > 0 && x > 0 && x + w > wc) {
     // The width is measured again at x 0 because a tab's width depends on where it starts.
     brk.Add(i); x = 0; w = W(s, i, 0);
    }
    x += w;
   }
   return brk;
  }

  // ---------- 座標変換（表示行⇔位置） ----------
  int TotalRows { get { if (!UseLayout) return Buf.Lines.Count; Layout(); return totalRows; } }
  int RowOf(int line) {
   if (!UseLayout) return line;
   Layout(); return lineRow[Math.Max(0, Math.Min(line, Buf.Lines.Count - 1))];
  }
  int LineAtRow(int row, out int sub) {
   if (!UseLayout) { sub = 0; return Math.Max(0, Math.Min(row, Buf.Lines.Count - 1)); }
   Layout();
   return OldLineAtRow(row, out sub);
  }
  /// <summary>
  /// Cells from c0 to col, counting x from 0 at c0, which matches Breaks resetting x at every
  /// fragment start so tabs line up the same way.
  /// </summary>
  int Cells(string s, int c0, int col) { int x = 0; if (col > s.Length) col = s.Length;
   for (int i = c0; i < col; i++) x += W(s, i, x); return x; }
  void Locate(Pos p, out int row, out int x) {  // 論理位置 → 表示行・表示マス（x は横スクロール前の原点）
   string s = Buf.Lines[p.Line];
   if (!UseLayout) { row = p.Line; x = CellsTo(s, p.Col); return; }
   Layout();
   List<int> b = Breaks(s, WrapCells);
   int k = b.Count - 1;  // 行末＝最後の折り返し断片の末尾
   while (k > 0 && b[k] > p.Col) k--;
   row = lineRow[p.Line] + k; x = Cells(s, b[k], p.Col);
  }
  Pos PosAtRow(int row, double cx, bool round) {   // 表示マス cx は横スクロール前の原点
   int sub; int ln = LineAtRow(row, out sub); string s = Buf.Lines[ln];
   if (!UseLayout) return new Pos(ln, ColAt(s, cx, round));
   List<int> b = Breaks(s, WrapCells);
   sub = Math.Min(sub, b.Count - 1);
   int c0 = b[sub], c1 = sub + 1 < b.Count ? b[sub + 1] : s.Length, x = 0;
   for (int i = c0; i < c1; i++) {
    int w = W(s, i, x);
    if (w > 0 && (round ? cx < x + w / 2.0 : cx < x + w)) return new Pos(ln, i);
    x += w;
   }
   // A click past the end of a non-final fragment lands before that fragment's last character,
   // because its end column would map to the next row in Locate.
   return sub + 1 < b.Count ? Left(new Pos(ln, c1)) : new Pos(ln, c1);  // 折り返し端より右は断片の末字にクランプ
  }

  // ---------- 外から ----------
  public bool HasSel { get { return Caret != Anchor; } }
  public Pos SelStart { get { return Caret < Anchor ? Caret : Anchor; } }
  public Pos SelEnd { get { return Caret < Anchor ? Anchor : Caret; } }
  public string SelText { get { return Buf.GetText(SelStart, SelEnd); } }
  public int CaretCell { get { return CellsTo(Buf.Lines[Caret.Line], Caret.Col); } }

  void AfterMove(bool keepWant = false) {
   if (!keepWant) wantX = -1;
   // ShowCaretLine runs before EnsureVisible because unfolding changes the row numbers that
   // EnsureVisible computes.
   ShowCaretLine();
   EnsureVisible(); ResetBlink(); Invalidate(); UpdateIme(); if (StateChanged != null) StateChanged();
  }
  void ResetBlink() { blinkOn = true; if (Focused) { blink.Stop(); blink.Start(); } }
  public void MoveTo(Pos p, bool extend) { Caret = Buf.Clamp(p); if (!extend) Anchor = Caret; AfterMove(); }
  /// <summary>検索・ジャンプ結果を、畳まれていれば開いて見えるようにして選択する</summary>
  public void Reveal(Pos a, Pos b) {
   Anchor = Buf.Clamp(a); Caret = Buf.Clamp(b);
   ShowCaretLine();
   int r, x; Locate(Caret, out r, out x);
   if (r < top || r >= top + Rows) { top = r - Rows / 3; Scrolled(); }
   AfterMove();
  }

  /// <summary>
  /// Scrolls vertically first, then horizontally unless wrapping is on. Past the right edge the
  /// caret ends up min(8, vis/2) cells inside: vis 80, hs 0, caret cell 80 gives hs 9. Past the
  /// left edge the view keeps an 8-cell margin.
  /// </summary>
  void EnsureVisible() {
   int r, x; Locate(Caret, out r, out x);
   if (r < top) top = r; else if (r >= top + Rows) top = r - Rows + 1;
   if (wrap) { hs = 0; Scrolled(); return; }
   int c = CaretCell, vis = VisCells;
   if (c < hs) hs = Math.Max(0, c - 8);
   else if (c >= hs + vis) hs = c - vis + Math.Min(8, vis / 2) + 1;
   // 選択が1行に収まり画面に入るなら、先頭が左に隠れないようにする
   if (HasSel && SelStart.Line == SelEnd.Line) {
    int ss = CellsTo(Buf.Lines[SelStart.Line], SelStart.Col);
    if (ss < hs && c - ss < vis) hs = Math.Max(0, ss - 4);
   }
   Scrolled();
  }
  /// <summary>
  /// Clamps top to 0..MaxTop and hs to at least 0; every change to top goes through here.
  /// </summary>
  void Scrolled() { top = Math.Max(0, Math.Min(top, MaxTop)); if (hs < 0) hs = 0; }
  public void ScrollBy(int lines) {
   int t = top; top += lines; Scrolled();
   if (t != top) { Invalidate(); UpdateIme(); }
  }

  // ---------- カーソル移動 ----------
  static int Kind(char c) {
   if (char.IsWhiteSpace(c)) return 0;
   if (char.IsLetterOrDigit(c) || c == '_' || char.IsSurrogate(c)) return 1;
   return 2; // 記号
  }
  /// <summary>
  /// Steps over a surrogate pair as one unit and moves to the end of the previous line from column
  /// 0; at the buffer start it returns p.
  /// </summary>
  Pos Left(Pos p) {
   if (p.Col > 0) { string l = Buf.Lines[p.Line]; int col = p.Col - 1;
    if (col > 0 && char.IsLowSurrogate(l[col]) && char.IsHighSurrogate(l[col - 1])) col--; return new Pos(p.Line, col); }
   return p.Line > 0 ? new Pos(p.Line - 1, Buf.Lines[p.Line - 1].Length) : p;
  }
  Pos Right(Pos p) {
   string l = Buf.Lines[p.Line];
   if (p.Col < l.Length) { int col = p.Col + 1;
    if (col < l.Length && char.IsLowSurrogate(l[col]) && char.IsHighSurrogate(l[col - 1])) col++; return new Pos(p.Line, col); }
   return p.Line < Buf.Lines.Count - 1 ? new Pos(p.Line + 1, 0) : p;
  }
  /// <summary>行をまたぐ移動では畳まれた行を飛ばして次の可視行へ</summary>
  Pos LeftVis(Pos p) {
   Pos q = Left(p);
   if (q.Line != p.Line) { int ln = q.Line; while (ln > 0 && Hidden(ln)) ln--; if (ln != q.Line) q = new Pos(ln, Buf.Lines[ln].Length); }
   return q;
  }
  /// <summary>
  /// When every following line is hidden, the position does not move.
  /// </summary>
  Pos RightVis(Pos p) {
   Pos q = Right(p);
   if (q.Line != p.Line) {
    int ln = q.Line; while (ln < Buf.Lines.Count - 1 && Hidden(ln)) ln++;
    if (Hidden(ln)) return p; if (ln != q.Line) q = new Pos(ln, 0);
   }
   return q;
  }
  /// <summary>
  /// Skips whitespace to the left, then a run of one kind: from the end of "foo  bar" it stops at
  /// the start of "bar".
  /// </summary>
  Pos WordLeft(Pos p) {
   if (p.Col == 0) return LeftVis(p);
   string s = Buf.Lines[p.Line]; int i = p.Col, k;
   while (i > 0 && Kind(s[i - 1]) == 0) i--;
   if (i > 0) for (k = Kind(s[i - 1]); i > 0 && Kind(s[i - 1]) == k; i--) { }
   return new Pos(p.Line, i);
  }
  /// <summary>
  /// Skips the current run, then any following whitespace, landing on the start of the next word.
  /// </summary>
  Pos WordRight(Pos p) {
   string s = Buf.Lines[p.Line]; int i = p.Col;
   if (i >= s.Length) return RightVis(p);
   int k = Kind(s[i]); if (k != 0) for (; i < s.Length && Kind(s[i]) == k; i++) { }
   for (; i < s.Length && Kind(s[i]) == 0; i++) { }
   return new Pos(p.Line, i);
  }
  /// <summary>
  /// Moves by display rows, so wrapped fragments and folds are handled. The target column is the
  /// remembered cell offset within the fragment.
  /// </summary>
  void MoveV(int d, bool extend) {
   int r, x; Locate(Caret, out r, out x);
   int want = wantX >= 0 ? wantX : x;
   Caret = PosAtRow(Math.Max(0, Math.Min(TotalRows - 1, r + d)), want, true);
   if (!extend) Anchor = Caret;
   wantX = want; AfterMove(true);
  }
  void AfterEdit() { wantX = -1; ShowCaretLine(); EnsureVisible(); ResetBlink(); Invalidate(); UpdateIme(); if (StateChanged != null) StateChanged(); }

  public void InsertText(string text, bool typing = false) {
   // The typing flag is forwarded only for a plain insert with no selection.
   text = TextBuffer.Normalize(text);
   Pos np = Buf.Replace(SelStart, SelEnd, text, Caret, Anchor, typing && !HasSel);
   Caret = Anchor = np; AfterEdit();
  }
  void DeleteRange(Pos a, Pos b) { Pos np = Buf.Replace(a, b, "", Caret, Anchor, false); Caret = Anchor = np; AfterEdit(); }
  /// <summary>行単位の置換（整え直し）。置換後の範囲を選択する</summary>
  public void ReplaceLines(int l0, int l1, string text) {
   Pos a = new Pos(l0, 0);
   Pos np = Buf.Replace(a, new Pos(l1, Buf.Lines[l1].Length), TextBuffer.Normalize(text), Caret, Anchor, false);
   Anchor = a; Caret = np; AfterEdit();
  }
  public void Undo() { Pos p, at; if (Buf.Undo(out p, out at)) { Caret = Buf.Clamp(p); Anchor = Buf.Clamp(at); AfterEdit(); } }
  public void Redo() { Pos at; if (Buf.Redo(out at)) { Caret = Anchor = Buf.Clamp(at); AfterEdit(); } }

  public void Copy() { if (HasSel) SetClip(SelText); }
  public void Cut() { if (HasSel) { SetClip(SelText); InsertText("", false); } }
  public void Paste() {
   string t = null;
   try { if (Clipboard.ContainsText()) t = Clipboard.GetText(); } catch { }
   if (!string.IsNullOrEmpty(t)) InsertText(t, false);
  }
  /// <summary>
  /// Empty text is not copied, line breaks become CRLF, and clipboard failures are ignored, as in
  /// Paste.
  /// </summary>
  public static void SetClip(string s) { if (s.Length == 0) return; try { Clipboard.SetText(s.Replace("\n", "\r\n")); } catch { } }
  public void SelectAll() { Anchor = new Pos(0, 0); Caret = Buf.End; ResetBlink(); Invalidate(); if (StateChanged != null) StateChanged(); }

  /// <summary>
  /// If the selection ends at column 0 of a later line, that line is left out. Indenting adds a tab
  /// to each non-empty line; outdenting removes one leading tab or up to TabSize spaces. Caret and
  /// anchor columns are shifted by hand on the lines that change, and all the replacements run
  /// between Buf.Begin and Buf.Commit.
  /// </summary>
  void Indent(bool back) {
   int sl = SelStart.Line, el = SelEnd.Line;
   if (HasSel && SelEnd.Col == 0 && el > sl) el--;
   Pos nc = Caret, na = Anchor;
   Buf.Begin(Caret, Anchor);
   for (int i = sl; i <= el; i++) {
    string s = Buf.Lines[i]; int d;
    if (!back) { if (s.Length == 0) continue; Buf.Replace(new Pos(i, 0), new Pos(i, 0), "\t", nc, na, false); d = 1; }
    else {
     int k = 0;
     if (s.StartsWith("\t")) k = 1; else while (k < s.Length && k < TabSize && s[k] == ' ') k++;
     if (k == 0) continue;
     Buf.Replace(new Pos(i, 0), new Pos(i, k), "", nc, na, false); d = -k;
    }
    if (nc.Line == i) nc.Col = Math.Max(0, nc.Col + d);
    if (na.Line == i) na.Col = Math.Max(0, na.Col + d);
   }
   Buf.Commit(nc);
   Caret = Buf.Clamp(nc); Anchor = Buf.Clamp(na); AfterEdit();
  }

  // ---------- キー ----------
  protected override bool IsInputKey(Keys k) {
   switch (k & Keys.KeyCode) {
    case Keys.Prior: case Keys.Next: case Keys.End: case Keys.Home: case Keys.Left:
    case Keys.Up: case Keys.Right: case Keys.Down: case Keys.Delete: case Keys.Back:
    case Keys.Tab: case Keys.Return: return true;
   }
   return base.IsInputKey(k);
  }
  protected override void OnKeyDown(KeyEventArgs e) {
   hoverTimer.Stop(); HideTip();
   base.OnKeyDown(e);
   if (e.Handled) return;
   bool sh = e.Shift, ctl = e.Control, alt = e.Alt;
   if (alt) return;   // Alt の組み合わせはここでは扱わない
   bool h = true;
   switch (e.KeyCode) {
    // A plain arrow with a selection collapses it to that end instead of moving.
    case Keys.Left: if (HasSel && !sh && !ctl) MoveTo(SelStart, false); else MoveTo(ctl ? WordLeft(Caret) : LeftVis(Caret), sh); break;
    case Keys.Right: if (HasSel && !sh && !ctl) MoveTo(SelEnd, false); else MoveTo(ctl ? WordRight(Caret) : RightVis(Caret), sh); break;
    case Keys.Up: if (ctl) ScrollBy(-1); else MoveV(-1, sh); break;
    case Keys.Down: if (ctl) ScrollBy(1); else MoveV(1, sh); break;
    // The view is scrolled by the page first and the caret is then moved by the same number of
    // rows, so it keeps its place on screen.
    case Keys.PageUp: { int pg = Math.Max(1, Rows - 1); top -= pg; Scrolled(); MoveV(-pg, sh); break; }
    case Keys.PageDown: { int pg = Math.Max(1, Rows - 1); top += pg; Scrolled(); MoveV(pg, sh); break; }
    // Toggles between the first non-blank column and column 0; a line of only blanks goes to
    // column 0.
    case Keys.Home: if (ctl) MoveTo(new Pos(0, 0), sh); else {
      string s = Buf.Lines[Caret.Line]; int ws = 0;
      while (ws < s.Length && (s[ws] == ' ' || s[ws] == '\t')) ws++;
      MoveTo(new Pos(Caret.Line, (Caret.Col == ws || ws == s.Length) ? 0 : ws), sh); }
     break;
    case Keys.End: MoveTo(ctl ? Buf.End : new Pos(Caret.Line, Buf.Lines[Caret.Line].Length), sh); break;
    case Keys.Back: if (HasSel) InsertText("", false);
     else { Pos t = ctl && Caret.Col > 0 ? WordLeft(Caret) : Left(Caret); if (t != Caret) DeleteRange(t, Caret); }
     break;
    case Keys.Delete: if (sh && HasSel) Cut(); else if (HasSel) InsertText("", false);
     else { Pos t = ctl && Caret.Col < Buf.Lines[Caret.Line].Length ? WordRight(Caret) : Right(Caret); if (t != Caret) DeleteRange(Caret, t); }
     break;
    case Keys.Return: {
      // The new line copies the leading spaces, tabs and ideographic spaces before the selection
      // start as its indentation.
      string s = Buf.Lines[SelStart.Line]; int i = 0;
      while (i < s.Length && i < SelStart.Col && (s[i] == ' ' || s[i] == '\t' || s[i] == '　')) i++;
      InsertText("\n" + s.Substring(0, i), false); break; }
    // Ctrl+Tab is left unhandled; Shift+Tab or a selection spanning lines indents the block
    // instead of inserting a tab.
    case Keys.Tab: if (ctl) h = false; else { if (sh || (HasSel && SelStart.Line != SelEnd.Line)) Indent(sh); else InsertText("\t", false); } break;
    case Keys.Insert: if (ctl) Copy(); else if (sh) Paste(); else h = false; break;
    case Keys.A: if (ctl && !sh) SelectAll(); else h = false; break;
    case Keys.C: if (ctl && !sh) Copy(); else h = false; break;
    case Keys.X: if (ctl && !sh) Cut(); else h = false; break;
    case Keys.V: if (ctl && !sh) Paste(); else h = false; break;
    case Keys.Z: if (ctl && sh) Redo(); else if (ctl) Undo(); else h = false; break;
    case Keys.Y: if (ctl && !sh) Redo(); else h = false; break;
    default: h = false; break;
   }
   // SuppressKeyPress keeps the same keystroke from also arriving as a character in OnKeyPress.
   if (h) { e.Handled = true; e.SuppressKeyPress = true; }
  }
  protected override void OnKeyPress(KeyPressEventArgs e) {
   base.OnKeyPress(e);
   // Control characters and DEL are ignored, and so is Ctrl without Alt; Ctrl+Alt together still
   // inserts.
   if (e.Handled || e.KeyChar < 32 || e.KeyChar == 127) return;
   if ((ModifierKeys & (Keys.Control | Keys.Alt)) == Keys.Control) return;
   InsertText(e.KeyChar.ToString(), true);
   e.Handled = true;
  }

  // ---------- マウス・ホイール ----------
  Pos PosAt(Point pt, bool round = true) {
   // Fractional cells are kept so ColAt can round to the nearest boundary; points left of the text
   // area clamp to cell 0.
   int row = Math.Max(0, Math.Min(TotalRows - 1, top + (int)Math.Floor(pt.Y / (double)rowH)));
   double cx = hs + (pt.X - TextLeft) / (double)cellW;
   return PosAtRow(row, Math.Max(0, cx), round);
  }
  // 位置 p の字と同じ種類（空白／語／記号）が続く範囲
  void WordAt(Pos p, out Pos a, out Pos b) {
   string s = Buf.Lines[p.Line];
   // The column is clamped to the last character, and an empty line yields an empty range at p.
   int i = Math.Min(p.Col, Math.Max(0, s.Length - 1));
   if (s.Length == 0) { a = b = p; return; }
   int w = Kind(s[i]), k = i, e = i;
   while (k > 0 && Kind(s[k - 1]) == w) k--;
   while (e < s.Length && Kind(s[e]) == w) e++;
   a = new Pos(p.Line, k); b = new Pos(p.Line, e);
  }
  void LineAt(int ln, out Pos a, out Pos b) {
   // The range includes the line break, except on the last line.
   a = new Pos(ln, 0); b = ln < Buf.Lines.Count - 1 ? new Pos(ln + 1, 0) : new Pos(ln, Buf.Lines[ln].Length);
  }
  /// <summary>表示行 y がその行の最初の折り返し断片か（折り畳みマークを置く行）</summary>
  bool FirstRowAt(int y) {
   int sub;
   LineAtRow(Math.Max(0, Math.Min(TotalRows - 1, top + y / rowH)), out sub);
   return sub == 0;
  }
  Rectangle SbTrack { get { return new Rectangle(ClientSize.Width - SbW, 0, SbW, ClientSize.Height); } }
  /// <summary>縦スクロールバーのつまみの上端／長さ（スクロール不要なら false）</summary>
  bool SbThumb(out int y, out int h) {
   // Thumb length is proportional to the visible share, at least 24 px: height 600, Rows 30,
   // MaxTop 70 give h 180, and top 35 puts it at (600 − 180) × 35 / 70 = 210.
   int all = MaxTop + Rows, he = ClientSize.Height;
   y = 0; h = 0; if (MaxTop <= 0) return false;
   h = Math.Max(24, (int)((long)he * Rows / all));
   y = (int)((long)(he - h) * top / MaxTop);
   return true;
  }
  protected override void OnMouseDown(MouseEventArgs e) {
   hoverTimer.Stop(); HideTip();
   base.OnMouseDown(e);
   if (!Focused) Focus();
   if (e.Button != MouseButtons.Left) return;
   int ty, th;
   if (SbTrack.Contains(e.Location) && SbThumb(out ty, out th)) {   // スクロールバー
    if (e.Y < ty || e.Y >= ty + th) {   // つまみ外はそこへジャンプ→そのままドラッグ
     // A click off the thumb jumps so the thumb is centred on the pointer, and dragging continues
     // from there.
     top = (int)((long)MaxTop * Math.Max(0, e.Y - th / 2) / Math.Max(1, ClientSize.Height - th));
     Scrolled(); SbThumb(out ty, out th);
    }
    sbDrag = true; sbGrab = e.Y - ty; Capture = true; Invalidate();
    return;
   }
   bool sh = (ModifierKeys & Keys.Shift) != 0;
   // A single click soon after a double click, close to it, counts as a triple click, using the
   // tick and point stored on the double click.
   bool dbl = Environment.TickCount - lastDblTick <= SystemInformation.DoubleClickTime
    && Math.Abs(e.X - lastDblPt.X) <= SystemInformation.DoubleClickSize.Width
    && Math.Abs(e.Y - lastDblPt.Y) <= SystemInformation.DoubleClickSize.Height;
   Pos hit = PosAt(e.Location);
   // Clicks in the fold zone toggle the fold, but only on the first fragment row of a header.
   if (ShowLineNo && e.X >= GutterW - FoldZone - 2 && e.X < GutterW + 2 && BlockEnd(hit.Line) >= 0 && FirstRowAt(e.Y)) {  // 折りたたみコントロールのクリック
    ToggleFold(hit.Line); return;
   }
   if (e.X < GutterW || (dbl && e.Clicks == 1)) {   // 行番号域／トリプルクリック＝行単位の選択
    lastDblTick = -0x40000000;
    Pos la, lb; LineAt(hit.Line, out la, out lb);
    if (sh && e.X < GutterW) {   // 行番号域の ⇧クリック＝行単位で伸ばす
     Caret = hit.Line >= Anchor.Line ? lb : la; dragMode = 0;
    } else { Anchor = la; Caret = lb; dragA = la; dragB = lb; dragMode = 2; }
   }
   else if (e.Clicks == 2) {   // ダブルクリック＝語の選択
    lastDblTick = Environment.TickCount; lastDblPt = e.Location;
    Pos wa, wb; WordAt(PosAt(e.Location, false), out wa, out wb);
    Anchor = wa; Caret = wb; dragA = wa; dragB = wb; dragMode = 1;
   }
   else { Caret = hit; if (!sh) Anchor = hit; dragMode = 0; }
   selecting = true; Capture = true; dragTimer.Start(); AfterMove(false);
  }
  protected override void OnMouseMove(MouseEventArgs e) {
   base.OnMouseMove(e);
   if (sbDrag) {
    int ty, th;
    if (!SbThumb(out ty, out th)) return;
    // The thumb's top edge, minus the grab offset, is mapped back linearly onto 0..MaxTop.
    top = (int)Math.Round((double)MaxTop * (e.Y - sbGrab) / Math.Max(1, ClientSize.Height - th));
    Scrolled(); Invalidate(); return;
   }
   bool on = SbTrack.Contains(e.Location);
   if (on != sbHover) { sbHover = on; Invalidate(SbTrack); }   // スクロールバーだけ再描画
   if (!selecting) Cursor = on || e.X < GutterW ? Cursors.Default : Cursors.IBeam;
   if (selecting) DragTo(e.Location);
   // ホバー：カーソルが動いたらツールチップを隠して測り直す
   if (e.Location != hoverPt) {
    hoverPt = e.Location;
    if (tipLine >= 0 && !InTip(e.Location)) HideTip();
    hoverTimer.Stop();
    // The hover timer runs only with no button pressed, over the text area, off the scrollbar and
    // when no tooltip is showing.
    if (TipProvider != null && e.Button == MouseButtons.None && !on && e.X >= GutterW && tipLine < 0) hoverTimer.Start();
   }
  }
  void DragTo(Point pt) {
   Pos p = PosAt(pt);
   if (dragMode == 0) {               // 字単位
    if (p == Caret) return;
    Caret = p;
   } else {                            // 語単位／行単位＝起点の範囲に地続きに足す
    Pos la, lb;
    if (dragMode == 1) WordAt(PosAt(pt, false), out la, out lb);
    else LineAt(p.Line, out la, out lb);
    // 起点の範囲と今の語／行を結んだ範囲になる
    if (la < dragA) { Anchor = dragB; Caret = la; } else { Anchor = dragA; Caret = lb > dragB ? lb : dragB; }
   }
   wantX = -1; ResetBlink(); Invalidate();
   if (StateChanged != null) StateChanged();
  }
  void DragScroll() {   // 枠外へドラッグしたら自動スクロール
   if (!selecting) { dragTimer.Stop(); return; }
   Point pt = PointToClient(Control.MousePosition);
   // Speed grows by one row per 30 px past the edge: a pointer at y −65 scrolls 3 rows per tick.
   int dy = pt.Y < 0 ? -1 - (-pt.Y) / 30 : (pt.Y >= ClientSize.Height ? 1 + (pt.Y - ClientSize.Height) / 30 : 0);
   int dx = pt.X < TextLeft ? -2 : (pt.X >= ClientSize.Width - SbW ? 2 : 0);
   // Nothing happens when there is no vertical movement and the horizontal step would have no
   // effect.
   if (dy == 0 && (dx == 0 || (dx < 0 && hs == 0))) return;
   top += dy; if (!wrap) hs += dx; Scrolled(); DragTo(pt); Invalidate();
  }
  protected override void OnMouseUp(MouseEventArgs e) {
   base.OnMouseUp(e);
   if (sbDrag) { sbDrag = false; Capture = false; Invalidate(); return; }
   // Ending a selection drag releases capture, stops the auto-scroll timer and brings the caret
   // back into view.
   if (selecting) { selecting = false; Capture = false; dragTimer.Stop(); EnsureVisible(); Invalidate(); UpdateIme(); }
  }
  protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverTimer.Stop(); HideTip(); if (sbHover) { sbHover = false; Invalidate(SbTrack); } }

  /// <summary>pt がツールチップの対象の語の上か（その上で動くだけなら隠さない）</summary>
  bool InTip(Point pt) {
   // Keeps the tooltip open while the pointer stays within the tooltip's column range on its line.
   if (tipLine < 0 || tipLine >= Buf.Lines.Count || pt.X < TextLeft) return false;
   Pos p = PosAt(pt, false);
   return p.Line == tipLine && p.Col >= tipC0 && p.Col < tipC1;
  }
  void ShowTip() {
   if (TipProvider == null || selecting || sbDrag || !Visible) return;
   Form f = FindForm();
   // On the GDI path, a tooltip is shown only while this control's form is the active form.
   if (f == null || (Gdi && Form.ActiveForm != f)) return;
   Point pt = PointToClient(Control.MousePosition);
   // (TotalRows − top) × rowH is the bottom edge of the last displayed row; points below it or
   // past the line end show nothing.
   if (!ClientRectangle.Contains(pt) || pt.X < TextLeft || pt.Y >= (TotalRows - top) * rowH) return;
   Pos p = PosAt(pt, false);
   string line = Buf.Lines[p.Line];
   if (p.Col >= line.Length) return;
   IpHit h;
   // Exceptions from the provider are swallowed and treated as no tooltip; the result is only
   // stored here and drawn by PaintTip.
   try { h = TipProvider(p); } catch { h = null; }
   if (h == null) return;
   tipLine = p.Line; tipC0 = h.Start; tipC1 = h.Start + h.Length; tipRows = h.Rows;
   Invalidate();
  }
  public void HideTip() { if (tipLine < 0) return; tipLine = -1; tipRows = null; Invalidate(); }
  protected override void OnMouseWheel(MouseEventArgs e) {
   hoverTimer.Stop(); HideTip();
   base.OnMouseWheel(e);
   Keys m = ModifierKeys;
   if ((m & Keys.Control) != 0) { if (Zoom != null) Zoom(e.Delta > 0 ? 1 : -1); return; }   // Ctrl+ホイールで文字サイズ
   // Three lines per 120-unit notch; smaller deltas still scroll one line, so a delta of 20 gives
   // 1.
   int step = e.Delta * 3 / 120; if (step == 0) step = e.Delta > 0 ? 1 : -1;
   if ((m & Keys.Shift) != 0) {   // ⇧+ホイールで横スクロール（折り返し時はなし）
    // Shift scrolls four cells per step, and only when wrapping is off.
    if (!wrap) { hs = Math.Max(0, hs - step * 4); Invalidate(); UpdateIme(); }
    return;
   }
   ScrollBy(-step);
  }
  protected override void OnGotFocus(EventArgs e) {
   base.OnGotFocus(e);
   // The Win32 caret is created but never shown here; the visible caret is painted in OnPaint, and
   // UpdateIme moves this one with SetCaretPos.
   if (Gdi) { try { CreateCaret(Handle, IntPtr.Zero, 2, rowH); } catch { } }
   ResetBlink(); blink.Start(); UpdateIme(); Invalidate();
  }
  protected override void OnLostFocus(EventArgs e) {
   base.OnLostFocus(e);
   blink.Stop(); blinkOn = false; hoverTimer.Stop(); HideTip();
   if (Gdi) { try { DestroyCaret(); } catch { } }
   Invalidate();
  }
  protected override void OnResize(EventArgs e) { base.OnResize(e); Scrolled(); UpdateIme(); }
  public Point CaretBelow { get { Point c = CaretPx; return new Point(c.X, c.Y + rowH); } }
  public Pos PosAtPoint(Point pt) { return PosAt(pt, false); }
  public int RowHeight { get { return rowH; } }
  Point CaretPx {
   // Caret pixel position relative to the current scroll, from its display row and cell.
   get { int r, x; Locate(Caret, out r, out x); return new Point(TextLeft + (x - hs) * cellW, (r - top) * rowH); }
  }
  /// <summary>
  /// A 4 px strip starting 1 px left of the caret covers the 2 px caret bar.
  /// </summary>
  void InvalidateCaret() { Point p = CaretPx; Invalidate(new Rectangle(p.X - 1, p.Y, 4, rowH)); }

  // ---------- 描画 ----------
  protected override void OnPaint(PaintEventArgs e) {
   Graphics g = e.Graphics;
   int width = ClientSize.Width, H = ClientSize.Height, gW = GutterW, tL = TextLeft, sW = SbW;
   Color bg = Theme.ViewerBg, tx = Theme.ViewerText;
   g.Clear(bg);
   if (font == null) return;
   // One extra row covers a partly visible last row, and two extra cells cover characters cut at
   // the right edge.
   int rows = H / rowH + 1, vis = VisCells + 2;
   var clip = new Rectangle(gW + 1, 0, Math.Max(0, width - sW - gW - 1), H);

   Pos a = SelStart, b = SelEnd; bool hasSel = HasSel;
   // 可視行の断片（一度だけ計算して背景と文字の両方で使う）
   if (vLn.Length < rows) { vLn = new int[rows]; vC0 = new int[rows]; vC1 = new int[rows]; vLast = new bool[rows]; }
   // ln2 and sub start at the line and fragment of the top row; sub then counts the fragments
   // within each line.
   int cnt = 0, tot = TotalRows, sub, ln2 = LineAtRow(top, out sub), wcw = WrapCells;
   while (cnt < rows && top + cnt < tot && ln2 < Buf.Lines.Count) {
    string s = Buf.Lines[ln2];
    List<int> cols = Breaks(s, wcw);
    for (; sub < cols.Count && cnt < rows; sub++, cnt++) {
     vLn[cnt] = ln2; vC0[cnt] = cols[sub];
     vC1[cnt] = sub + 1 < cols.Count ? cols[sub + 1] : s.Length;
     vLast[cnt] = sub == cols.Count - 1;
    }
    ln2++; sub = 0;
    // Lines hidden by folds are skipped, so the next row comes from the next visible line.
    if (folds.Count > 0) while (ln2 < Buf.Lines.Count && Hidden(ln2)) ln2++;
   }
   g.SetClip(clip);
   using (var curRow = new SolidBrush(FlatBtn.Mix(bg, tx, 0.06))) using (var hitBrush = new SolidBrush(Theme.MarkBg)) using (var hitBar = new Pen(Theme.MarkBar))
   using (var selBrush = new SolidBrush(Focused || FindFocus ? Theme.CursorAct : Theme.CursorIna)) {
    for (int k = 0; k < cnt; k++) {
     int ln = vLn[k], c0 = vC0[k], c1 = vC1[k];
     string s = Buf.Lines[ln]; int y = k * rowH;
     if (y + rowH <= e.ClipRectangle.Top || y >= e.ClipRectangle.Bottom) continue;   // 再描画域の外は飛ばす
     // The current-line band is drawn only when there is no selection.
     if (ln == Caret.Line && !hasSel) g.FillRectangle(curRow, clip.X, y, clip.Width, rowH);
     // 識別色つき文字列
     if (Markers != null && Markers.Count > 0 && s.Length > 0)
      foreach (Marker mk in Markers) {
       // Matches are assumed to come in order, so the loop stops at the first one past this
       // fragment.
       foreach (Match m in mk.In(s)) {
        int from = Math.Max(m.Index, c0), to = Math.Min(m.Index + m.Length, c1);
        if (m.Index >= c1) break;                       // 識別は出現順
        if (from >= to) continue;
        int mx0 = tL + (Cells(s, c0, from) - hs) * cellW, mx1 = tL + (Cells(s, c0, to) - hs) * cellW;
        if (mx1 < clip.X) continue;                     // 横に出た識別
        if (mx0 > clip.Right) break;
        using (var mb = new SolidBrush(mk.Bg(bg))) g.FillRectangle(mb, mx0, y, mx1 - mx0, rowH);
       }
      }
     // 検索結果のハイライト（出現順）
     if (Hits != null && s.Length > 0 && s.Length <= 20000)
      foreach (FindHit fh in Hits.In(s)) {   // 長すぎる行は検索しない
       int from = Math.Max(fh.Index, c0), to = Math.Min(fh.Index + fh.Length, c1);
       if (fh.Index >= c1) break;
       if (from >= to) continue;
       int x0 = tL + (Cells(s, c0, from) - hs) * cellW, x1 = tL + (Cells(s, c0, to) - hs) * cellW;
       if (x1 < clip.X) continue;
       if (x0 > clip.Right) break;
       g.FillRectangle(hitBrush, x0, y, x1 - x0, rowH);
       // 塗りだけでは埋もれるので下に線を引く
       g.DrawLine(hitBar, x0, y + rowH - 1, x1 - 1, y + rowH - 1);
      }
     // 選択（可視断片との交わり。行をまたぐ選択は行末に 1 マス足す）
     if (hasSel && ln >= a.Line && ln <= b.Line) {
      // Clips the selection to this fragment. On the last fragment of a line inside a multi-line
      // selection, one extra cell shows the selected line break.
      int from = Math.Max(ln == a.Line ? a.Col : 0, c0), to = Math.Min(ln == b.Line ? b.Col : s.Length, c1);
      bool tail = ln < b.Line && vLast[k];
      if (from < to || (tail && from <= to)) {
       int x0 = tL + (Cells(s, c0, from) - hs) * cellW;
       int x1 = tL + (Cells(s, c0, to) + (tail ? 1 : 0) - hs) * cellW;
       if (x1 > x0) g.FillRectangle(selBrush, x0, y, x1 - x0, rowH);
      }
     }
    }
   }
   g.ResetClip();

   // Centres the glyph in the row; the extra row height is line spacing.
   int ty = (rowH - glyphH) / 2;
   IntPtr dc = IntPtr.Zero, oldF = IntPtr.Zero;
   // Backgrounds are painted before the HDC is taken and overlays after it is released, because
   // Graphics drawing cannot be mixed with a held HDC. The finally block always releases it.
   if (Gdi && hFont != IntPtr.Zero) { dc = g.GetHdc(); oldF = SelectObject(dc, hFont); SetBkMode(dc, 1); }
   try {
    for (int k = 0; k < cnt; k++) {
     int ln = vLn[k], c0 = vC0[k], c1 = vC1[k];
     string s = Buf.Lines[ln]; int y = k * rowH;
     if (y + rowH <= e.ClipRectangle.Top || y >= e.ClipRectangle.Bottom) continue;
     // 行番号（行の先頭断片のみ）。本文とベースラインを揃える
     if (ShowLineNo && c0 == 0) {
      string num = (ln + 1).ToString();
      if (chBuf.Length < num.Length) { chBuf = new char[num.Length * 2]; dxBuf = new int[num.Length * 2]; }
      for (int i = 0; i < num.Length; i++) { chBuf[i] = num[i]; dxBuf[i] = numW; }
      if (dc != IntPtr.Zero && hNumFont != IntPtr.Zero) SelectObject(dc, hNumFont);
      // Right-aligns the number: with NumDigits 4, "12" starts two digit widths further right. The
      // y offset aligns its baseline with the body text.
      Out(g, dc, Px(8) + (NumDigits - num.Length) * numW, y + ty + (txtAsc - numAsc), chBuf, dxBuf, num.Length,
       ln == Caret.Line ? LineNoCurrent : Theme.ViewerLineNo,
       new Rectangle(0, y, gW - FoldZone, rowH), numFont);
      if (dc != IntPtr.Zero && hNumFont != IntPtr.Zero) SelectObject(dc, hFont);
     }
     // hs 以降に掛かる最初の字から vis マスだけ描く
     int x = 0, col = c0;
     // Skips characters that lie wholly left of hs.
     for (; col < c1; col++) { int w = W(s, col, x); if (x + w > hs) break; x += w; }
     // If the first visible unit is a low surrogate, drawing starts at its high surrogate so the
     // pair is never split.
     if (col > c0 && col < c1 && char.IsLowSurrogate(s[col]) && char.IsHighSurrogate(s[col - 1])) { col--; x -= 2; }  // サロゲート対を割らない
     int x0 = x, n = 0;
     // Stops after vis cells; tabs and control characters are drawn as spaces but keep their own
     // advance.
     for (int i = col; i < c1 && x < hs + vis; i++) {
      int w = W(s, i, x);
      if (n >= chBuf.Length) { Array.Resize(ref chBuf, n * 2); Array.Resize(ref dxBuf, n * 2); }
      char c = s[i];
      chBuf[n] = (c == '\t' || c < 32) ? ' ' : c; dxBuf[n] = w * cellW; n++;
      x += w;
     }
     if (n > 0) {
      var rect = new Rectangle(clip.X, y, clip.Width, rowH);
      int px0 = tL + (x0 - hs) * cellW;
      if (KeyRules == null || KeyRules.Count == 0)
       Out(g, dc, px0, y + ty, chBuf, dxBuf, n, tx, rect);
      else {                                                   // キーワード彩色
       if (hueBuf.Length < n) hueBuf = new int[n * 2];
       // hueBuf gets one entry per drawn character, starting at column col; consecutive equal
       // entries are then drawn as one run.
       Keywords.Paint(KeyRules, s, col, n, hueBuf);
       int i = 0, px = px0;
       while (i < n) {
        int hue = hueBuf[i], j = i + 1;
        while (j < n && hueBuf[j] == hue) j++;
        int seg = j - i, sw = 0;
        if (segCh.Length < seg) { segCh = new char[seg * 2]; segDx = new int[seg * 2]; }
        Array.Copy(chBuf, i, segCh, 0, seg); Array.Copy(dxBuf, i, segDx, 0, seg);
        for (int t = 0; t < seg; t++) sw += segDx[t];
        // A negative hue means default text colour.
        Out(g, dc, px, y + ty, segCh, segDx, seg, hue < 0 ? tx : Keywords.Col(hue, bg), rect);
        px += sw; i = j;
       }
      }
     }
    }
   } finally {
    if (dc != IntPtr.Zero) { SelectObject(dc, oldF); g.ReleaseHdc(dc); }
   }

   // 折りたたみコントロール（▶／▼を手で描く・フォント非依存）
   EnsureOutline();
   // Drawn only when the outline arrays match the current line count.
   if (blockEnd.Length == Buf.Lines.Count) {
    Font foldFont = TipFont ?? Font;
    for (int k = 0; k < cnt; k++) {
     int ln = vLn[k];
     if (vC0[k] != 0 || blockEnd[ln] <= ln) continue;   // 行の先頭断片・見出し行だけ
     int y = k * rowH; if (y + rowH <= e.ClipRectangle.Top || y >= e.ClipRectangle.Bottom) continue;
     bool on = folds.Contains(ln);
     if (ShowLineNo) {
      int zone = FoldZone, cx = gW - zone / 2 - 1, cy = y + rowH / 2;
      // The arrow size is at least Px(3) and otherwise fits both the fold zone and the row height.
      int s = Math.Max(Px(3), Math.Min(zone * 2 / 7, rowH * 2 / 7));   // 図形の寸法
      Point[] ar = on
       ? new[] { new Point(cx - s / 2, cy - s), new Point(cx - s / 2, cy + s), new Point(cx + s / 2 + 1, cy) }   // ▶ 畳んでいる印
       : new[] { new Point(cx - s, cy - s / 2), new Point(cx + s, cy - s / 2), new Point(cx, cy + s / 2 + 1) };  // ▼ 開いている印
      var smPrev = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      using (var arrow = new SolidBrush(on ? Theme.Accent : Theme.ViewerLineNo)) g.FillPolygon(arrow, ar);
      g.SmoothingMode = smPrev;
     }
     // 畳んだ行数を、畳んだ行の右に小さく置く
     if (on && vLast[k]) {
      string lst = Buf.Lines[ln];
      string txt = L.F("… {0} 行", "… {0} lines", blockEnd[ln] - ln);
      int x = tL + (Cells(lst, vC0[k], lst.Length) - hs + 1) * cellW;
      int w0 = Ui.TW(txt, foldFont) + 12;
      var pill = new Rectangle(x, y + 1, w0, rowH - 2);
      if (pill.Right > clip.X && pill.X < clip.Right) {
       g.SetClip(clip);
       using (var pb = new SolidBrush(FlatBtn.Mix(bg, Theme.Accent, 0.16))) g.FillRectangle(pb, pill);
       TextRenderer.DrawText(g, txt, foldFont, pill, Theme.ViewerDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
       g.ResetClip();
      }
     }
    }
   }
   // ツールチップの対象の語に下線
   if (tipLine >= 0 && tipLine < Buf.Lines.Count) {
    // When the word ends on a later row, the underline runs to the right edge of the text area.
    int trow, tx0; Locate(new Pos(tipLine, tipC0), out trow, out tx0);
    int rel, tx1; Locate(new Pos(tipLine, tipC1), out rel, out tx1);
    if (trow >= top && trow < top + rows) {
     int uy = (trow - top + 1) * rowH - 2;
     int l = Math.Max(clip.X, tL + (tx0 - hs) * cellW), r = rel == trow ? Math.Min(clip.Right, tL + (tx1 - hs) * cellW) : clip.Right;
     if (r > l) using (var p = new Pen(Theme.Accent)) g.DrawLine(p, l, uy, r - 1, uy);
    }
   }
   if (ShowLineNo) using (var div = new Pen(Theme.Divider)) g.DrawLine(div, gW, 0, gW, H);
   // The caret is a 2 px bar painted only while focused and in the visible blink phase, and only
   // inside the text area.
   if (Focused && blinkOn) {
    var cp = CaretPx;
    if (cp.X >= clip.X && cp.X < clip.Right) using (var cb = new SolidBrush(Theme.Accent)) g.FillRectangle(cb, cp.X, cp.Y, 2, rowH);
   }
   // 縦スクロールバー
   int ty2, th2;
   if (SbThumb(out ty2, out th2)) {
    bool hot = sbHover || sbDrag;
    // The thumb widens from 3 px to as much as 8 px while hovered or dragged.
    int w = hot ? Math.Min(8, sW - 4) : 3;
    using (var tb = new SolidBrush(sbDrag ? Theme.Dim : Theme.Scroll))
     g.FillRectangle(tb, width - w - 2, ty2, w, th2);
   }
   // Painted last so it sits above the text, fold marks and scrollbar.
   PaintTip(g, clip);   // 最前面に描く
  }
  /// <summary>
  /// Lays out two columns sized to the widest left and right strings. The box goes just below the
  /// word's row, moves above it if it would pass the bottom edge, and is clamped to the text area
  /// horizontally.
  /// </summary>
  void PaintTip(Graphics g, Rectangle area) {   // ツールチップ（左右の対の一覧）
   if (tipRows == null || tipLine < 0 || tipLine >= Buf.Lines.Count) return;
   int row, xcells; Locate(new Pos(tipLine, tipC0), out row, out xcells);
   if (row < top || row > top + Rows) return;
   Font f = TipFont ?? Font;
   int rh = f.Height + 4;
   int lw = 0, rw = 0;
   foreach (var r in tipRows) { lw = Math.Max(lw, Ui.TW(r[0], f)); rw = Math.Max(rw, Ui.TW(r[1], f)); }
   int w = 30 + lw + rw + 4, th = 20 + rh * tipRows.Length - 4;   // 左右の間に余白
   int x = TextLeft + (xcells - hs) * cellW;
   x = Math.Max(area.X + 2, Math.Min(x, area.Right - w - 2));
   int y = (row - top + 1) * rowH + 3;
   if (y + th > ClientSize.Height - 2) y = (row - top) * rowH - th - 3;   // 下に入らなければ上に
   if (y < 0) y = 2;
   var box = new Rectangle(x, y, w, th);
   using (var bgb = new SolidBrush(Theme.PopupBg)) g.FillRectangle(bgb, box);
   TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
   for (int i = 0; i < tipRows.Length; i++) {
    int ry = y + 10 - 2 + i * rh;
    TextRenderer.DrawText(g, tipRows[i][0], f, new Rectangle(x + 10, ry, lw + 4, rh), Theme.Dim, fl);
    TextRenderer.DrawText(g, tipRows[i][1], f, new Rectangle(x + 20 + lw, ry, rw + 8, rh), i == 0 ? Theme.HeaderAct : Theme.Text, fl);
   }
   using (var p = new Pen(Theme.Border)) g.DrawRectangle(p, x, y, w - 1, th - 1);
   using (var ab = new SolidBrush(Theme.Accent)) g.FillRectangle(ab, x, y, 2, th);   // 左端の強調線
  }

  public Color LineNoCurrent { get { return Theme.Accent; } }  // 現在行の行番号はアクセント色

  /// <summary>
  /// The GDI path packs the colour as COLORREF 0x00BBGGRR, so red (255, 0, 0) becomes 0x0000FF, and
  /// ExtTextOutW places every glyph using dx. Without an HDC, each non-space character is drawn at
  /// the summed advances within the clip, keeping a surrogate pair together.
  /// </summary>
  void Out(Graphics g, IntPtr hdc, int x, int y, char[] chBuf, int[] dxBuf, int n, Color col, Rectangle clip, Font useFont = null) {
   if (hdc != IntPtr.Zero) {
    SetTextColor(hdc, col.R | (col.G << 8) | (col.B << 16));
    RECT rc = new RECT { left = clip.Left, top = clip.Top, right = clip.Right, bottom = clip.Bottom };
    ExtTextOutW(hdc, x, y, 4 /* ETO_CLIPPED */, ref rc, chBuf, n, dxBuf);  // 字ごとの送り幅は dx で指定
    return;
   }
   Region old = g.Clip;   // GDI が使えないとき：クリップして字ごとに描く
   g.SetClip(clip);
   for (int i = 0; i < n; i++) {
    if (chBuf[i] != ' ' && dxBuf[i] > 0) {
     string one = char.IsHighSurrogate(chBuf[i]) && i + 1 < n ? new string(chBuf, i, 2) : chBuf[i].ToString();
     TextRenderer.DrawText(g, one, useFont ?? font, new Point(x, y), col, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
    x += dxBuf[i];
   }
   g.Clip = old;
  }
  /// <summary>
  /// Moves the hidden Win32 caret and the IME composition window to the caret, centred in the row
  /// like the text, and gives the composition the editor's font. Any failure is ignored.
  /// </summary>
  void UpdateIme() {
   if (!Gdi || !IsHandleCreated || !Focused || font == null) return;
   try {
    Point p = CaretPx;
    SetCaretPos(p.X, p.Y);
    IntPtr imc = ImmGetContext(Handle);
    if (imc == IntPtr.Zero) return;
    COMPOSITIONFORM cf = new COMPOSITIONFORM {
     dwStyle = 0x0002 /*CFS_POINT*/, x = p.X, y = p.Y + (rowH - glyphH) / 2
    };
    ImmSetCompositionWindow(imc, ref cf);
    LOGFONT lf = new LOGFONT(); font.ToLogFont(lf);
    ImmSetCompositionFontW(imc, lf);   // 未変換文字列をエディタのフォントで出す
    ImmReleaseContext(Handle, imc);
   } catch { }
  }
  protected override void WndProc(ref Message m) {
   // The composition window is repositioned as each composition starts, before default handling.
   if (m.Msg == 0x010D /*WM_IME_STARTCOMPOSITION*/) UpdateIme();
   base.WndProc(ref m);
  }

  /// <summary>
  /// Timers are disposed only when disposing is true, but the GDI handles are freed on every call;
  /// measDC is deleted only when a body HFONT exists.
  /// </summary>
  protected override void Dispose(bool disposing) {
   if (disposing) { blink.Dispose(); dragTimer.Dispose(); hoverTimer.Dispose(); }
   if (hNumFont != IntPtr.Zero) { try { DeleteObject(hNumFont); } catch { } hNumFont = IntPtr.Zero; }
   if (hFont != IntPtr.Zero) {
    try { if (measDC != IntPtr.Zero) { DeleteDC(measDC); measDC = IntPtr.Zero; } DeleteObject(hFont); } catch { }
    hFont = IntPtr.Zero;
   }
   base.Dispose(disposing);
  }
 }
}
