/*
 * Builds a fixed-size About dialog whose whole client area is one owner-drawn canvas. The canvas
 * works out a DPI scale once and sizes itself from it, and the form takes that size. Painting lays
 * out, from top to bottom, a glow, the artwork, the texts, a divider, the developer logo, a link
 * and a Close button, using a running y offset. Each paint records the link and button rectangles,
 * and the mouse handlers hit-test those for hover and clicks, so hit-testing only works after the
 * first paint. The form's KeyDown handler also closes it on Return or Escape.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Ixvavex
{
    internal class AboutForm : IxvavexDialog
    {
        public const string Url = "https://alsalor.com";
        private readonly Canvas canvas;

        public AboutForm()
        {
            Text = L.T("Vega について", "About Vega");

            // The canvas W and H are known only after its constructor has measured DPI, so its
            // Size is set in a second step. ClientSize is then copied from it, so the form wraps
            // the canvas exactly.
            canvas = new Canvas(Font) { Location = new Point(0, 0) };
            canvas.Size = new Size(canvas.W, canvas.H);
            Controls.Add(canvas);
            ClientSize = canvas.Size;

            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape)
                {
                    Close();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Loads an embedded resource by manifest name and returns a separate Bitmap copy, so the
        /// stream can be disposed at once; an image from Image.FromStream needs its stream open for
        /// as long as the image lives. A missing resource or any failure gives null, and the paint
        /// code checks for null before using either image.
        /// </summary>
        private static Bitmap Res(string name)
        {
            try
            {
                using (Stream stream = typeof(AboutForm).Assembly.GetManifestResourceStream(name))
                    if (stream != null)
                        using (Image img = Image.FromStream(stream)) return new Bitmap(img);
            }
            catch { }
            return null;
        }

        private static readonly Color VegaBlue = Color.FromArgb(33, 65, 224);

        private class Canvas : Control
        {
            public readonly int W, H;
            private readonly Font f, fSmall, fTag;
            private Rectangle linkRect, closeRect;
            private bool hoverLink, hoverClose;
            private readonly float k;
            /// <summary>
            /// Either image may be null. Paint then uses a fixed height for the art and skips the
            /// developer logo.
            /// </summary>
            private readonly Bitmap logo    = Res("about-logo.png");
            private readonly Bitmap devLogo = Res("about-alsalor.png");

            public Canvas(Font baseFont)
            {
                // User painting with double buffering keeps the repaints caused by hover changes
                // from flickering.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // k is the horizontal DPI divided by 96, so at 144 DPI k = 1.5 and every layout
                // number passed through S is scaled by it.
                using (Graphics g = CreateGraphics()) k = g.DpiX / 96f;
                f = new Font(baseFont.FontFamily, 9.5f);
                fSmall = new Font(baseFont.FontFamily, 8.5f);
                fTag = new Font(baseFont.FontFamily, 11.5f, FontStyle.Bold);
                // At k = 1.5 the canvas becomes 720 by 783 pixels.
                W = S(480); H = S(522);
                Cursor = Cursors.Default;
            }

            /// <summary>
            /// Rounds to the nearest whole number. Math.Round uses banker's rounding, so a midpoint
            /// such as 2.5 becomes 2.
            /// </summary>
            private int S(int v) { return (int)Math.Round(v * k); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Bg);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                TextFormatFlags center = TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

                // Soft glow behind the hero art.
                using (GraphicsPath gp = new GraphicsPath())
                {
                    // The ellipse runs past the left, right and top edges, so only its lower part
                    // shows. Its centre point sits near the top middle, where the glow is
                    // strongest at alpha 70, and it fades to transparent at the rim.
                    Rectangle rc = new Rectangle(-S(80), -S(190), W + S(160), S(440));
                    gp.AddEllipse(rc);
                    using (PathGradientBrush pgb = new PathGradientBrush(gp)
                        {
                            CenterColor = Color.FromArgb(70, VegaBlue),
                            SurroundColors = new Color[] { Color.FromArgb(0, VegaBlue) },
                            CenterPoint = new PointF(W / 2f, S(40)),
                        })
                        g.FillPath(pgb, gp);
                }

                // Hero artwork at card width, with a glow along its lower edge.
                int artW = W - S(84);
                // The art keeps the logo's aspect ratio at width artW. For example, at k = 1 artW
                // is 396, and an 800x400 logo gives artH 198. Without the logo, a fixed S(120)
                // keeps everything below in place.
                int artH = logo != null ? (int)Math.Round(logo.Height * (double)artW / logo.Width) : S(120);
                int artX = (W - artW) / 2;
                int artY = S(44);
                using (GraphicsPath gp = new GraphicsPath())
                {
                    // A flat ellipse, S(52) tall and slightly wider than the art, is centred on
                    // the art's bottom edge. It is filled before the logo is drawn, so the image
                    // sits over it.
                    Rectangle rc = new Rectangle(artX - S(10), artY + artH - S(26), artW + S(20), S(52));
                    gp.AddEllipse(rc);
                    using (PathGradientBrush pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterColor = Color.FromArgb(70, VegaBlue);
                        pgb.SurroundColors = new Color[] { Color.FromArgb(0, VegaBlue) };
                        g.FillPath(pgb, gp);
                    }
                }
                if (logo != null)
                    g.DrawImage(logo, new Rectangle(artX, artY, artW, artH));

                // From here on, each block moves y by its own height plus spacing. If you reorder
                // blocks, move their y steps with them.
                int y = artY + artH + S(18);

                TextRenderer.DrawText(g, "Version " + Cfg.Version, fSmall,
                    new Rectangle(0, y, W, S(18)), Theme.Faint, center);

                y += S(34);
                TextRenderer.DrawText(g, L.T("Config もログも、夜空のように見渡せる。",
                    "See your configs and logs like a night sky."), fTag,
                    new Rectangle(S(20), y, W - S(40), S(26)), Theme.HeaderAct, center);

                y += S(32);
                string desc = L.T("ネットワークエンジニアのためのテキストエディタ。\n単体の exe で動き、外部のサービスには頼りません。",
                    "A text editor for network engineers.\nA single exe, no installer, no outside services.");
                // The description's wrapped height is measured at the same width and with the same
                // flags used to draw it. The divider below therefore follows however many lines
                // the active language needs.
                int measured = TextRenderer.MeasureText(desc, f, new Size(W - S(32), 0), center).Height;
                TextRenderer.DrawText(g, desc, f,
                    new Rectangle(S(16), y, W - S(32), measured + 4), Theme.Dim, center);

                y += measured + S(26);
                using (Pen p = new Pen(Theme.Divider)) g.DrawLine(p, S(40), y, W - S(40), y);

                y += S(20);
                TextRenderer.DrawText(g, L.T("開発", "Developed by"), fSmall,
                    new Rectangle(0, y, W, S(16)), Theme.Faint, center);

                y += S(22);
                // Developer logo, slightly faded.
                if (devLogo != null)
                {
                    // The height is fixed at S(24) and the width follows the image's aspect ratio.
                    int sh = S(24), sw = (int)Math.Round(devLogo.Width * (double)sh / devLogo.Height);
                    using (ImageAttributes ia = new ImageAttributes())
                    {
                        ColorMatrix cm = new ColorMatrix();
                        // Matrix33 scales the alpha channel, so the logo is drawn at 82% opacity.
                        cm.Matrix33 = 0.82f;
                        ia.SetColorMatrix(cm);
                        g.DrawImage(devLogo, new Rectangle(W / 2 - sw / 2, y, sw, sh),
                            0, 0, devLogo.Width, devLogo.Height, GraphicsUnit.Pixel, ia);
                    }
                    // y moves past the logo only when the logo exists, so without it the link
                    // moves up.
                    y += sh + S(12);
                }
                string link = "alsalor.com";
                int lw = Ui.TW(link, f);
                // The link rectangle is widened by S(4) on each side and kept for hit-testing in
                // the mouse handlers.
                linkRect = new Rectangle(W / 2 - lw / 2 - S(4), y, lw + S(8), S(20));
                // An underlined font is created only while the link is hovered and is disposed
                // right after drawing. The shared f is never disposed here.
                Font lf = hoverLink ? new Font(f, FontStyle.Underline) : f;
                TextRenderer.DrawText(g, link, lf, linkRect, Theme.Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter);
                if (!object.ReferenceEquals(lf, f)) lf.Dispose();

                y += S(24);
                TextRenderer.DrawText(g, "© 2026 ALSALOR", fSmall,
                    new Rectangle(0, y, W, S(16)), Theme.Faint, center);

                // Close button pinned to the bottom
                string ok = L.T("閉じる", "Close");
                // The button is at least S(96) wide; a longer label gives its text width plus
                // S(32) of padding.
                int bw = Math.Max(S(96), Ui.TW(ok, f) + S(32)), bh = S(30);
                // The button is anchored to the bottom edge through H rather than to y, so its
                // position does not depend on the content above it.
                closeRect = new Rectangle(W / 2 - bw / 2, H - bh - S(22), bw, bh);
                // The hover state draws a lighter blue fill.
                using (SolidBrush b = new SolidBrush(hoverClose
                    ? Color.FromArgb(52, 86, 240) : VegaBlue))
                    g.FillRectangle(b, closeRect);
                TextRenderer.DrawText(g, ok, f, closeRect, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                // Repaints only when a hover state changes, not on every mouse move.
                bool l = linkRect.Contains(e.Location), c = closeRect.Contains(e.Location);
                if (l != hoverLink || c != hoverClose)
                {
                    hoverLink = l; hoverClose = c;
                    Cursor = (l || c) ? Cursors.Hand : Cursors.Default;
                    Invalidate();
                }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                // Clears both hover flags when the pointer leaves, so neither the link nor the
                // button stays highlighted.
                if (hoverLink || hoverClose) { hoverLink = hoverClose = false; Invalidate(); }
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                if (e.Button != MouseButtons.Left) return;
                // Only left clicks count, and the link is tested first. Both rectangles come from
                // the last paint.
                if (linkRect.Contains(e.Location))
                {
                    // The URL is opened through the shell, and any failure to start it is ignored.
                    try { Process.Start(Url); } catch { }
                }
                else if (closeRect.Contains(e.Location))
                {
                    // Closes the form that hosts the canvas.
                    FindForm().Close();
                }
            }

            protected override void Dispose(bool disposing)
            {
                // The fonts and images are the canvas's own, so they go with it.
                if (disposing)
                {
                    f.Dispose(); fSmall.Dispose(); fTag.Dispose();
                    if (logo != null) logo.Dispose();
                    if (devLogo != null) devLogo.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
