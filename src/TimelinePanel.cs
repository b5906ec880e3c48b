/*
 * Draws a bar chart that counts timestamped log lines per time slot between from and to. SetData,
 * SetMatch and resizing all call Rebuild, which picks a slot size, aligns the start, and fills the
 * parallel per-bar counts together with each bar's first line index. OnPaint draws a header line,
 * stacked bars, axis labels and a caret marker from those arrays. Dragging across three or more
 * bars zooms to them, a shorter drag or click raises Jump with a line index, right-click resets
 * the zoom, and the × box raises CloseAsked. Times are tick counts, and scan.Show is added to them
 * for display and slot alignment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace Ixvavex
{
	internal class TimelinePanel : Control
	{
		readonly Font font;
		LogScan scan;
		IList<string> lines;
		Func<string, bool> match;
		long from, to, step;
		/// <summary>
		/// Parallel per-bar arrays, which Rebuild always reallocates together at the same length.
		/// </summary>
		int[] all = new int[0], err = new int[0], warn = new int[0], hit = new int[0], firstLine = new int[0];
		/// <summary>
		/// Bar indices, where -1 means none.
		/// </summary>
		int hover = -1, dragA = -1, dragB = -1, caretBar = -1;
		int headH;
		bool zoomed;
		Rectangle closeRect;
		bool hoverClose;

		public TimelinePanel ( Font f )
		{
			font = f;
			SetStyle ( ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true );
			SetStyle ( ControlStyles.Selectable, false );
			Dock = DockStyle.Top;
			Visible = false;
			headH = f.Height + 8;
			// Room for the header plus six text lines of plot.
			Height = headH + f.Height * 6;
		}

		public event Action<int> Jump;
		public event Action CloseAsked;

		public bool HasTimes { get { return scan != null && scan.Stamped > 0; } }
		public int Stamped { get { return scan == null ? 0 : scan.Stamped; } }

		public void SetData ( IList<string> l, LogScan s, Func<string, bool> m )
		{
			lines = l;
			scan = s;
			match = m;
			// s must be non-null here. A zoom is kept only while it still fits the new data, with
			// `from` allowed below Min within its first bar, as Rebuild aligns it, and `to` up to
			// one second (10,000,000 ticks) past Max; otherwise the full range is shown.
			if ( !zoomed || scan.Stamped == 0 || from + step <= scan.Min || to > scan.Max + TimeSpan.TicksPerSecond ) {
				zoomed = false;
				from = scan.Min;
				to = scan.Max;
			}
			Rebuild();
		}

		public void SetMatch ( Func<string, bool> m ) { match = m; Rebuild(); }

		int AxisW { get { return Ui.TW ( "99999", font ) + 8; } } // axis labels are <=5 chars (max bar count)
		int PlotW { get { return Math.Max ( 10, Width - 20 - AxisW ); } }
		/// <summary>
		/// Bars get at least 5 pixels each, with a minimum of 8 bars.
		/// </summary>
		int MaxBars { get { return Math.Max ( 8, PlotW / 5 ); } }

		void Rebuild ()
		{
			if ( scan == null || scan.Stamped == 0 ) { all = new int[0]; Invalidate(); return; }
			step = LogScan.Bucket ( from, to, MaxBars );
			// Floors from to a multiple of step in display time. For step=600 and from+Show=1250,
			// the remainder is 50, so origin=from-50. For from+Show=-50, the remainder is 550, so
			// origin=from-550.
			long origin = from - ( ( ( from + scan.Show.Ticks ) % step ) + step ) % step; // floor modulo, also correct for negative values
			// The bar count is capped at 4000; from takes the aligned origin, while to is
			// unchanged.
			int n = ( int ) Math.Min ( 4000L, ( to - origin ) / step + 1 );
			from = origin;
			all = new int[n];
			err = new int[n];
			warn = new int[n];
			hit = new int[n];
			firstLine = new int[n];
			// -1 marks a bar that has no line yet.
			for ( int j = 0; j < n; j++ ) firstLine[j] = -1;
			for ( int i = 0; i < scan.Time.Length; i++ ) {
				long t = scan.Time[i];
				// Lines with negative times are never counted.
				if ( t < 0 || t < from ) continue;
				long b = ( t - from ) / step;
				if ( b >= n ) continue;
				if ( lines[i].Length == 0 ) continue; // the file's final newline scans as an empty trailing line
				all[b]++;
				// Level 2 counts as an error and level 1 as a warning; a line adds to at most one
				// of them.
				if ( scan.Level[i] == 2 ) err[b]++;
				else if ( scan.Level[i] == 1 ) warn[b]++;
				// The match function runs for every counted line on each rebuild.
				if ( match != null && match ( lines[i] ) ) hit[b]++;
				// Lines are scanned in order, so the first index stored is the bar's earliest
				// line.
				if ( firstLine[b] < 0 ) firstLine[b] = i;
			}
			Invalidate();
		}

		protected override void OnResize ( EventArgs e )
		{
			base.OnResize ( e );
			// A width change alters MaxBars and therefore the slot size.
			if ( scan != null ) Rebuild();
		}

		public void SetCaretLine ( int line )
		{
			int b = -1;
			// Untimed, out-of-range or not-yet-built cases leave b at -1; the repaint happens only
			// on a change.
			if ( scan != null && line >= 0 && line < scan.Time.Length && scan.Time[line] >= from && step > 0 ) {
				long idx = ( scan.Time[line] - from ) / step;
				if ( idx < all.Length ) b = ( int ) idx;
			}
			if ( b != caretBar ) { caretBar = b; Invalidate(); }
		}

		/// <summary>
		/// Sits right of the axis labels, below the header, and leaves room for the footer dates.
		/// </summary>
		Rectangle Plot { get { return new Rectangle ( 10 + AxisW, headH + 4, PlotW, Height - headH - font.Height - 12 ); } }
		int BarAt ( int x )
		{
			Rectangle r = Plot;
			if ( all.Length == 0 || x < r.Left || x >= r.Right ) return -1;
			// The long multiply avoids overflow. With width 500, 100 bars and x 249 pixels into
			// the plot, the result is bar 49; Min clamps rounding at the right edge.
			return Math.Min ( all.Length - 1, ( int ) ( ( long ) ( x - r.Left ) * all.Length / r.Width ) );
		}
		/// <summary>
		/// BarX(all.Length) gives the plot's right edge.
		/// </summary>
		float BarX ( int i ) { Rectangle r = Plot; return r.Left + ( float ) r.Width * i / Math.Max ( 1, all.Length ); }

		string Fmt ( long utc, bool sec )
		{
			DateTime dt = new DateTime ( utc + scan.Show.Ticks );
			return dt.ToString ( sec ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture );
		}
		string StepName ()
		{
			// Truncates to whole units, so 5400 seconds shows as 1h.
			long s = step / TimeSpan.TicksPerSecond;
			if ( s < 60 ) return L.F ( "{0} 秒", "{0}s", s );
			if ( s < 3600 ) return L.F ( "{0} 分", "{0}min", s / 60 );
			if ( s < 86400 ) return L.F ( "{0} 時間", "{0}h", s / 3600 );
			return L.F ( "{0} 日", "{0}d", s / 86400 );
		}

		protected override void OnMouseDown ( MouseEventArgs e )
		{
			base.OnMouseDown ( e );
			// The close box is tested first, for any mouse button.
			if ( closeRect.Contains ( e.Location ) ) { if ( CloseAsked != null ) CloseAsked(); return; }
			if ( e.Button == MouseButtons.Right ) {
				if ( zoomed && scan != null ) { zoomed = false; from = scan.Min; to = scan.Max; Rebuild(); }
				return;
			}
			int b = BarAt ( e.X );
			if ( b < 0 ) return;
			dragA = dragB = b;
			// Capture keeps move and up events arriving when the pointer leaves the control.
			Capture = true;
		}
		protected override void OnMouseMove ( MouseEventArgs e )
		{
			base.OnMouseMove ( e );
			bool hc = closeRect.Contains ( e.Location );
			if ( hc != hoverClose ) { hoverClose = hc; Invalidate(); }
			int b = BarAt ( e.X );
			if ( dragA >= 0 ) {
				// Positions off the plot return -1 and keep the last dragB.
				if ( b >= 0 && b != dragB ) { dragB = b; Invalidate(); }
				return;
			}
			if ( b != hover ) { hover = b; Invalidate(); }
		}
		protected override void OnMouseUp ( MouseEventArgs e )
		{
			base.OnMouseUp ( e );
			if ( dragA < 0 ) return;
			Capture = false;
			int a = Math.Min ( dragA, dragB ), b = Math.Max ( dragA, dragB );
			dragA = dragB = -1;
			// Spanning three or more bars zooms. For a=4 and b=6, the range becomes from+4*step to
			// from+7*step-1, cut to Min and Max, and Rebuild then re-aligns it.
			if ( b - a >= 2 ) {
				// round the range outward to whole bars
				long nf = Math.Max ( scan.Min, from + a * step ), nt = Math.Min ( scan.Max, from + ( b + 1 ) * step - 1 );
				from = nf;
				to = nt;
				zoomed = true;
				Rebuild();
				return;
			}
			// the miss case (empty bar) lands on the next filled bar's first line
			for ( int i = a; i < all.Length; i++ ) if ( firstLine[i] >= 0 ) { if ( Jump != null ) Jump ( firstLine[i] ); break; }
			Invalidate();
		}
		protected override void OnMouseLeave ( EventArgs e )
		{
			base.OnMouseLeave ( e );
			if ( hover >= 0 || hoverClose ) { hover = -1; hoverClose = false; Invalidate(); }
		}

		protected override void OnPaint ( PaintEventArgs e )
		{
			Graphics g = e.Graphics;
			g.Clear ( Theme.BgLog );
			const TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
			using ( var pen = new Pen ( Theme.Divider ) ) g.DrawLine ( pen, 0, Height - 1, Width, Height - 1 );
			// Rebuilt on each paint, so the mouse handlers test the last painted position.
			closeRect = new Rectangle ( Width - headH - 2, 1, headH, headH - 2 );
			if ( hoverClose ) using ( var b = new SolidBrush ( Theme.Err ) ) g.FillRectangle ( b, closeRect );
			TextRenderer.DrawText ( g, "×", font, closeRect, hoverClose ? Color.White : Theme.Dim, f | TextFormatFlags.HorizontalCenter );
			Rectangle head = new Rectangle ( 10, 0, Width - headH - 24, headH );

			if ( scan == null || scan.Stamped == 0 ) {
				TextRenderer.DrawText ( g, L.T ( "時刻の入った行が見つかりません（ISO 形式・2026/04/06 形式・Apr 28 13:05:37 形式などに対応）", "No timestamped lines found (ISO, 2026/04/06, Apr 28 13:05:37 and similar formats are supported)" ), font, head, Theme.Dim, f );
				return;
			}
			string info;
			// The drag end while dragging, otherwise the hovered bar.
			int p = dragA >= 0 ? dragB : hover;
			if ( dragA >= 0 )
				info = L.F ( "{0} 〜 {1} を拡大（離すと拡大）", "Zoom {0} - {1} (release to zoom)", Fmt ( from + Math.Min ( dragA, dragB ) * step, true ), Fmt ( from + ( Math.Max ( dragA, dragB ) + 1 ) * step - 1, true ) );
			else if ( p >= 0 && p < all.Length )
				info = Fmt ( from + p * step, true ) + L.F ( "〜（{0}）\u3000{1} 行", "+{0}  {1} lines", StepName(), all[p] )
					+ ( err[p] > 0 ? L.F ( "\u3000エラー {0}", "  errors {0}", err[p] ) : "" )
					+ ( warn[p] > 0 ? L.F ( "\u3000警告 {0}", "  warnings {0}", warn[p] ) : "" )
					+ ( match != null ? L.F ( "\u3000一致 {0}", "  matches {0}", hit[p] ) : "" )
					+ L.T ( "\u3000クリックでその時刻へ", "  click to jump" );
			else info = Fmt ( from, false ) + L.T ( " 〜 ", " - " ) + Fmt ( Math.Min ( to, from + all.Length * step ), false ) + L.F ( "\u30001 本 {0}", "  1 bar = {0}", StepName() ) + L.F ( "\u3000時刻のある行 {0}", "  timestamped lines {0}", scan.Stamped ) + ( zoomed ? L.T ( "\u3000右クリックで全体に戻す", "  right-click to zoom out" ) : L.T ( "\u3000ドラッグで拡大", "  drag to zoom" ) );
			TextRenderer.DrawText ( g, info, font, head, Theme.HeaderAct, f );

			Rectangle pl = Plot;
			// Starting at 1 keeps the height division valid; bars scale to the tallest one.
			int max = 1;
			foreach ( int v in all ) max = Math.Max ( max, v );
			using ( var normB = new SolidBrush ( FlatBtn.Mix ( Theme.BgLog, Theme.Text, 0.3 ) ) )
			using ( var errB = new SolidBrush ( Theme.Err ) )
			using ( var warnB = new SolidBrush ( Theme.Busy ) )
			using ( var hitB = new SolidBrush ( Theme.Accent ) )
			using ( var rngB = new SolidBrush ( FlatBtn.Mix ( Theme.BgLog, Theme.Accent, 0.25 ) ) ) {
				if ( dragA >= 0 ) {
					float rx = BarX ( Math.Min ( dragA, dragB ) ), rx2 = BarX ( Math.Max ( dragA, dragB ) + 1 );
					g.FillRectangle ( rngB, rx, pl.Top, rx2 - rx, pl.Height );
				}
				for ( int i = 0; i < all.Length; i++ ) {
					if ( all[i] == 0 ) continue;
					// A 1-pixel gap is left only while bars are at least about 3 pixels wide.
					float x = BarX ( i ), w = Math.Max ( 1, BarX ( i + 1 ) - x - ( all.Length < PlotW / 3 ? 1 : 0 ) );
					// Any nonzero count is drawn at least 1 pixel tall.
					Func<int, float> h = delegate ( int v ) { return v == 0 ? 0 : Math.Max ( 1, ( float ) pl.Height * v / max ); };
					float ha = h ( all[i] ), he = h ( err[i] ), hw = h ( warn[i] );
					g.FillRectangle ( i == hover ? hitB : normB, x, pl.Bottom - ha, w, ha );
					// Warnings stack directly on the errors at the bottom of the total bar.
					if ( hw > 0 ) g.FillRectangle ( warnB, x, pl.Bottom - he - hw, w, hw );
					if ( he > 0 ) g.FillRectangle ( errB, x, pl.Bottom - he, w, he );
					// Matches are drawn over the left half of the bar.
					if ( match != null && hit[i] > 0 ) { float hh = h ( hit[i] ); g.FillRectangle ( hitB, x, pl.Bottom - hh, Math.Max ( 1, w / 2 ), hh ); }
				}
			}
			using ( var pen = new Pen ( Theme.Divider ) ) g.DrawLine ( pen, pl.Left, pl.Bottom, pl.Right, pl.Bottom );
			if ( caretBar >= 0 ) using ( var pen = new Pen ( Theme.Accent ) { DashStyle = DashStyle.Dot } ) {
				float cc = ( BarX ( caretBar ) + BarX ( caretBar + 1 ) ) / 2;
				g.DrawLine ( pen, cc, pl.Top, cc, pl.Bottom );
			}
			Rectangle foot = new Rectangle ( pl.Left, pl.Bottom + 2, pl.Width, font.Height + 4 );
			// The end of the last bar, which can lie past to.
			long endU = from + all.Length * step;
			TextRenderer.DrawText ( g, Fmt ( from, false ), font, foot, Theme.Faint, f );
			TextRenderer.DrawText ( g, Fmt ( from + ( endU - from ) / 2, false ), font, foot, Theme.Faint, f | TextFormatFlags.HorizontalCenter );
			TextRenderer.DrawText ( g, Fmt ( endU, false ), font, foot, Theme.Faint, f | TextFormatFlags.Right );
			TextRenderer.DrawText ( g, max.ToString(), font, new Rectangle ( 6, pl.Top - 2, AxisW - 4, font.Height + 2 ), Theme.Faint, f | TextFormatFlags.Right );
			TextRenderer.DrawText ( g, "0", font, new Rectangle ( 6, pl.Bottom - font.Height, AxisW - 4, font.Height + 2 ), Theme.Faint, f | TextFormatFlags.Right );
		}
	}
}
