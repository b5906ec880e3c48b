/*
 * Gives flat ComboBoxes and NumericUpDowns a themed look by laying owner-drawn child controls over
 * their system buttons and drawing their border from the parent. Attach checks the control type
 * and calls Frame, then creates a ComboCap or SpinCap that puts itself inside the control. Frame
 * clips the control's own outer pixel with a Region and hooks a Paint handler on whichever control
 * is currently the parent. Size, location, visibility and focus changes invalidate that parent so
 * the frame is redrawn. Both cap controls fill their well with ButtonBg and draw their triangles
 * with Arrow; any other control passed to Attach is left unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixvavex
{
	// The ComboBox arrow button and the NumericUpDown buttons are system parts
	// that cannot be themed. These owner-draw replacements give both a filled
	// well and a visible button, and the parent draws a frame around the control.
	internal static class ThemedParts
	{
		// Base for the well: PopupBg mixed towards Text (0.08 dark / 0.06 light)
		internal static Color ButtonBg {
			// Computed on every get, so it follows the current theme colours.
			get { return Mix ( Theme.PopupBg, Theme.Text, Theme.IsLight ? 0.06 : 0.08 ); }
		}

		/// <summary>
		/// Blends each RGB channel linearly, where t=0 gives a and t=1 gives b; for example a.R=20,
		/// b.R=220 and t=0.08 give 20+200*0.08=36. The cast truncates, and the three-argument
		/// FromArgb makes the result opaque.
		/// </summary>
		static Color Mix ( Color a, Color b, double t )
		{
			return Color.FromArgb ( ( int ) ( a.R + ( b.R - a.R ) * t ), ( int ) ( a.G + ( b.G - a.G ) * t ), ( int ) ( a.B + ( b.B - a.B ) * t ) );
		}

		public static void Attach ( Control c )
		{
			var cb = c as ComboBox;
			// Only flat combo boxes are themed; the return skips the NumericUpDown check.
			if ( cb != null && cb.FlatStyle == FlatStyle.Flat ) { Frame ( cb ); new ComboCap ( cb ); return; }
			var nu = c as NumericUpDown;
			if ( nu != null ) { Frame ( nu ); new SpinCap ( nu ); }
		}

		// The region clips the control's own border pixels off; the parent
		// draws the frame around it instead.
		static void Frame ( Control c )
		{
			Action clip = delegate {
				// Trims one pixel from every side, and is skipped at 2 pixels or less, where the
				// region would be empty or negative.
				if ( c.Width > 2 && c.Height > 2 ) c.Region = new Region ( new Rectangle ( 1, 1, c.Width - 2, c.Height - 2 ) );
			};
			clip();
			// Re-clips at the new size and repaints the parent so the frame at the old bounds is
			// erased.
			c.SizeChanged += delegate { clip(); if ( c.Parent != null ) c.Parent.Invalidate(); };
			c.LocationChanged += delegate { if ( c.Parent != null ) c.Parent.Invalidate(); };
			c.VisibleChanged += delegate { if ( c.Parent != null ) c.Parent.Invalidate(); };
			// Only the current parent is hooked; the handler moves along when the parent changes
			Control hooked = null;
			// Bounds are in the parent's coordinates; width-1 and height-1 keep the pen inside
			// them, and the accent colour marks focus.
			PaintEventHandler draw = delegate ( object s, PaintEventArgs e ) {
				if ( !c.Visible ) return;
				Rectangle b = c.Bounds;
				using ( var pen = new Pen ( c.ContainsFocus ? Theme.Accent : Theme.Border ) )
					e.Graphics.DrawRectangle ( pen, b.X, b.Y, b.Width - 1, b.Height - 1 );
			};
			Action hook = delegate {
				// A repeated call for the same parent returns early, so the handler is never added
				// twice.
				if ( ReferenceEquals ( hooked, c.Parent ) ) return;
				if ( hooked != null ) hooked.Paint -= draw;
				hooked = c.Parent;
				if ( hooked != null ) { hooked.Paint += draw; hooked.Invalidate(); }
			};
			hook();
			c.ParentChanged += delegate { hook(); };
			// Entering and leaving swap the frame between accent and border colour.
			c.Enter += delegate { if ( c.Parent != null ) c.Parent.Invalidate(); };
			c.Leave += delegate { if ( c.Parent != null ) c.Parent.Invalidate(); };
		}

		internal static void Arrow ( Graphics g, Rectangle r, bool up, Color col )
		{
			int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
			// The half-width s is clamped to 2..4; for a 17x20 rectangle, min(17,40)/5=3, so s=3.
			int s = Math.Min ( 4, Math.Max ( 2, Math.Min ( r.Width, r.Height * 2 ) / 5 ) );
			// Both triangles are centred on the rectangle; the up one points to cy-s/2-1 and the
			// down one to cy+s/2+1.
			var pts = up ? new[] { new Point ( cx - s, cy + s / 2 + 1 ), new Point ( cx + s + 1, cy + s / 2 + 1 ), new Point ( cx, cy - s / 2 - 1 ) } : new[] { new Point ( cx - s, cy - s / 2 ), new Point ( cx + s + 1, cy - s / 2 ), new Point ( cx, cy + s / 2 + 1 ) };
			using ( var b = new SolidBrush ( col ) ) {
				// Leaves anti-aliasing switched on in the caller's Graphics.
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.FillPolygon ( b, pts );
			}
		}

		class ComboCap : Control
		{
			readonly ComboBox cb;
			bool hover;
			public ComboCap ( ComboBox cb )
			{
				this.cb = cb;
				// Not selectable and no tab stop, so keyboard focus stays with the combo box.
				SetStyle ( ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true );
				SetStyle ( ControlStyles.Selectable, false );
				TabStop = false;
				cb.Controls.Add ( this );
				Place();
				BringToFront();
				cb.SizeChanged += delegate { Place(); };
				cb.DropDownClosed += delegate { Invalidate(); };
			}
			void Place ()
			{
				int w = SystemInformation.HorizontalScrollBarArrowWidth + 1;
				// Matches the system arrow width and keeps a one-pixel margin inside the clipped
				// region.
				Bounds = new Rectangle ( cb.ClientSize.Width - w - 1, 1, w, Math.Max ( 1, cb.ClientSize.Height - 2 ) );
			}
			protected override void OnMouseEnter ( EventArgs e ) { hover = true; Invalidate(); base.OnMouseEnter ( e ); }
			protected override void OnMouseLeave ( EventArgs e ) { hover = false; Invalidate(); base.OnMouseLeave ( e ); }
			protected override void OnMouseDown ( MouseEventArgs e )
			{
				base.OnMouseDown ( e );
				if ( e.Button != MouseButtons.Left || !cb.Enabled ) return;
				// Focuses the combo box first, then toggles the list open or closed.
				cb.Focus();
				cb.DroppedDown = !cb.DroppedDown;
				Invalidate();
			}
			protected override void OnPaint ( PaintEventArgs e )
			{
				Graphics g = e.Graphics;
				// Highlighted while hovered or while the list is open; DropDownClosed triggers the
				// repaint after the list closes.
				bool act = hover || cb.DroppedDown;
				using ( var b = new SolidBrush ( act ? Theme.CursorAct : ThemedParts.ButtonBg ) )
					g.FillRectangle ( b, ClientRectangle );
				using ( var p = new Pen ( Theme.Border ) ) g.DrawLine ( p, 0, 0, 0, Height );
				ThemedParts.Arrow ( g, ClientRectangle, false, act ? Theme.CursorText : Theme.Dim );
			}
		}

		// Covers the NumericUpDown's own button column; the upper half steps up,
		// the lower half steps down, and holding a button repeats.
		class SpinCap : Control
		{
			readonly NumericUpDown nu;
			/// <summary>
			/// The last child that is not a text box, taken as the native button column; when it is
			/// null, Place falls back to a 16-pixel strip.
			/// </summary>
			readonly Control orig;
			/// <summary>
			/// 1 means the upper half and -1 the lower half; 0 means none.
			/// </summary>
			int pressed, hover; // 1 = 上, -1 = 下
			readonly System.Windows.Forms.Timer rep = new System.Windows.Forms.Timer();
			public SpinCap ( NumericUpDown nu )
			{
				this.nu = nu;
				foreach ( Control c in nu.Controls )
					if ( !( c is TextBoxBase ) ) orig = c;
				SetStyle ( ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true );
				SetStyle ( ControlStyles.Selectable, false );
				TabStop = false;
				nu.Controls.Add ( this );
				Place();
				if ( orig != null ) {
					orig.SizeChanged += delegate { Place(); };
					orig.LocationChanged += delegate { Place(); };
				}
				nu.SizeChanged += delegate { Place(); };
				// The first repeat waits the 400 ms set on press, and each later tick comes after
				// 50 ms.
				rep.Tick += delegate { rep.Interval = 50; Step(); };
				Disposed += delegate { rep.Dispose(); };
			}
			void Place ()
			{
				if ( orig != null ) Bounds = orig.Bounds;
				else Bounds = new Rectangle ( nu.ClientSize.Width - 16, 0, 16, nu.ClientSize.Height );
				BringToFront();
			}
			/// <summary>
			/// The upper half returns 1 and the lower half -1; y exactly at Height/2 counts as
			/// lower.
			/// </summary>
			int Half ( int y ) { return y < Height / 2 ? 1 : -1; }
			void Step ()
			{
				if ( pressed > 0 ) nu.UpButton();
				else if ( pressed < 0 ) nu.DownButton();
			}
			protected override void OnMouseDown ( MouseEventArgs e )
			{
				base.OnMouseDown ( e );
				if ( e.Button != MouseButtons.Left || !nu.Enabled ) return;
				nu.Focus();
				pressed = Half ( e.Y );
				// Steps once immediately, then the timer repeats until the mouse is released.
				Step();
				rep.Interval = 400;
				rep.Start();
				Invalidate();
			}
			protected override void OnMouseUp ( MouseEventArgs e )
			{
				base.OnMouseUp ( e );
				pressed = 0;
				rep.Stop();
				Invalidate();
			}
			protected override void OnMouseMove ( MouseEventArgs e )
			{
				base.OnMouseMove ( e );
				int h = Half ( e.Y );
				if ( h != hover ) { hover = h; Invalidate(); }
			}
			protected override void OnMouseLeave ( EventArgs e )
			{
				base.OnMouseLeave ( e );
				hover = 0;
				Invalidate();
			}
			protected override void OnPaint ( PaintEventArgs e )
			{
				Graphics g = e.Graphics;
				int w = Width, h = Height, half = h / 2;
				var up = new Rectangle ( 0, 0, w, half );
				var dn = new Rectangle ( 0, half, w, h - half );
				using ( var b = new SolidBrush ( ThemedParts.ButtonBg ) ) g.FillRectangle ( b, ClientRectangle );
				// A pressed half takes precedence over the hover highlight.
				int act = pressed != 0 ? pressed : hover;
				if ( act != 0 )
					using ( var b = new SolidBrush ( pressed != 0 ? Theme.CursorAct : Theme.MarkBg ) )
						g.FillRectangle ( b, act > 0 ? up : dn );
				using ( var p = new Pen ( Theme.Border ) ) {
					g.DrawLine ( p, 0, 0, 0, h );
					g.DrawLine ( p, 1, half, w, half );
				}
				ThemedParts.Arrow ( g, up, true, pressed > 0 ? Theme.CursorText : Theme.Dim );
				ThemedParts.Arrow ( g, dn, false, pressed < 0 ? Theme.CursorText : Theme.Dim );
			}
		}
	}
}
