/*
 * Wraps Windows shell, DWM, uxtheme and user32 calls behind small methods that degrade quietly.
 * Each family has a flag that turns off after its first exception, and from then on its calls
 * return null, fall back or do nothing. ThemeTree walks a control tree once and hooks
 * HandleCreated and ControlAdded, so later handles and children get the dark or light native
 * theme. ThemeAll reapplies the current Theme to every open form. Ui measures text with
 * TextRenderer and lays out button rows, and IxvavexDialog builds a frameless dialog whose top
 * client strip serves as caption and close box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Ixvavex
{
    static class Native
    {
        // ---- Explorer-style file icons ----
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }
        public const uint SHGFI_ICON = 0x100;
        public const uint SHGFI_SMALLICON = 0x1;
        public const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attr, ref SHFILEINFO psfi, uint cb, uint flags);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);

        static bool shellOk = true, cmpOk = true, dwmOk = true;
        /// <summary>
        /// With useAttr the shell answers from the name and attribute alone, so the path need not
        /// exist. The returned bitmap belongs to the caller, and the native icon handle is
        /// destroyed before returning. Any exception turns icons off for the rest of the process.
        /// </summary>
        public static Bitmap GetSmallIcon(string path, bool isDir, bool useAttr)
        {
            if (!shellOk) return null;
            try
            {
                var info = new SHFILEINFO();
                uint f = SHGFI_ICON | SHGFI_SMALLICON | (useAttr ? SHGFI_USEFILEATTRIBUTES : 0);
                uint a = isDir ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
                // The return value is ignored; a zero hIcon is what signals that there is no icon.
                SHGetFileInfo(path, a, ref info, (uint)Marshal.SizeOf(info), f);
                if (info.hIcon == IntPtr.Zero) return null;
                using (var ico = Icon.FromHandle(info.hIcon)) { var bmp = ico.ToBitmap(); DestroyIcon(info.hIcon); return bmp; }
            }
            catch { shellOk = false; return null; }
        }

        // ---- Natural (digit-aware) path comparison, e.g. file10 after file9 ----
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);
        /// <summary>
        /// Once the shell call has failed, this falls back to case-insensitive ordinal order, where
        /// "file10" sorts before "file9".
        /// </summary>
        public static int CompareNatural(string a, string b)
        {
            if (cmpOk) { try { return StrCmpLogicalW(a, b); } catch { cmpOk = false; } }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // ---- Dark title bar ----
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// Does nothing for a zero handle. It tries attribute 20 first and retries with 19 only
        /// when DWM reports a failure code.
        /// </summary>
        public static void SetDarkTitleBar(IntPtr hwnd, bool dark)
        {
            if (!dwmOk || hwnd == IntPtr.Zero) return;
            try
            {
                int v = dark ? 1 : 0;
                if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, 4) != 0)
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref v, 4);
                // Force a non-client redraw so the title bar repaints right away.
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
            }
            catch { dwmOk = false; }
        }
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

        // ---- Native lists, trees and combo boxes follow the active scheme. ----
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr h, string app, string idList);
        [DllImport("uxtheme.dll", EntryPoint = "#135")]
        private static extern int SetPreferredAppMode(int mode);   // 2 = AllowDark, 3 = ForceLight
        [DllImport("uxtheme.dll", EntryPoint = "#136")]
        private static extern void FlushMenuThemes();
        /// <summary>
        /// -1 means not read yet; if the key or value is missing or unparsable, it stays 0 from
        /// then on.
        /// </summary>
        static int winBuild = -1;
        static int WinBuild
        {
            get
            {
                if (winBuild < 0)
                {
                    winBuild = 0;
                    try
                    {
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                            int.TryParse(k.GetValue("CurrentBuildNumber") as string, out winBuild);
                    }
                    catch { }
                }
                return winBuild;
            }
        }
        /// <summary>
        /// Skipped below build 18362, and once uxtheme has failed; FlushMenuThemes runs right after
        /// the mode change.
        /// </summary>
        public static void SetAppDark(bool dark)
        {
            if (!uxOk || WinBuild < 18362) return;
            try { SetPreferredAppMode(dark ? 2 : 3); FlushMenuThemes(); } catch { uxOk = false; }
        }

        /// <summary>
        /// Starts false under Mono, so no uxtheme call is ever made there.
        /// </summary>
        static bool uxOk = Type.GetType("Mono.Runtime") == null;
        // Keyed weakly so hooked controls can still be collected once they are gone.
        static readonly ConditionalWeakTable<Control, object> hooked = new ConditionalWeakTable<Control, object>();
        /// <summary>
        /// A no-op until the control has a handle, which is why ThemeTree also hooks HandleCreated.
        /// Combo boxes get the CFD class and everything else gets Explorer, each with a DarkMode_
        /// prefix when Theme is dark.
        /// </summary>
        static void ThemeOne(Control c)
        {
            if (!uxOk || !c.IsHandleCreated) return;
            // Only the scrolling/edit/list family gets a native theme.
            if (!(c is ScrollableControl || c is TextBoxBase || c is ListBox ||
                  c is ListView || c is TreeView || c is ComboBox || c is ScrollBar || c is DataGridView)) return;
            // A form only gets themed scrollbars when it scrolls itself.
            if (c is Form && !((Form)c).AutoScroll) return;
            bool dark = !Theme.IsLight;
            try
            {
                if (c is ComboBox)
                    SetWindowTheme(c.Handle, dark ? "DarkMode_CFD" : "CFD", null);
                else
                    SetWindowTheme(c.Handle, dark ? "DarkMode_Explorer" : "Explorer", null);
            }
            catch { uxOk = false; }
        }
        /// <summary>
        /// The first visit to a control attaches ThemedParts and two hooks: HandleCreated themes
        /// the control and sets the title bar for forms, and ControlAdded recurses into new
        /// children. Later visits only re-theme and recurse, so the hooks are never added twice.
        /// </summary>
        public static void ThemeTree(Control root)
        {
            if (root == null) return;
            object mark;
            if (hooked.TryGetValue(root, out mark)) { ThemeOne(root); foreach (Control c in root.Controls) ThemeTree(c); return; }
            hooked.Add(root, new object());
            ThemedParts.Attach(root);
            root.HandleCreated += delegate
            {
                ThemeOne(root);
                var f = root as Form;
                if (f != null) SetDarkTitleBar(f.Handle, !Theme.IsLight);
            };
            root.ControlAdded += delegate(object s, ControlEventArgs e) { ThemeTree(e.Control); };
            ThemeOne(root);
            foreach (Control c in root.Controls) ThemeTree(c);
        }
        // Re-theme every open form's native controls and repaint. Controls without a handle
        // yet are picked up through the HandleCreated hook set in ThemeTree.
        public static void ThemeAll()
        {
            SetAppDark(!Theme.IsLight);
            foreach (Form f in Application.OpenForms)
            {
                if (f.IsHandleCreated) SetDarkTitleBar(f.Handle, !Theme.IsLight);   // caption strip too
                Retheme(f);
                f.Invalidate(true);
            }
        }
        /// <summary>
        /// A plain recursive walk that adds no hooks: a control never passed to ThemeTree is themed
        /// now, but not when it later gets a new handle.
        /// </summary>
        static void Retheme(Control c)
        {
            ThemeOne(c);
            foreach (Control k in c.Controls) Retheme(k);
        }

        // True when the process runs as a packaged (MSIX) app: the call then reports
        // ERROR_INSUFFICIENT_BUFFER (122) for the empty buffer.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);
        /// <summary>
        /// -1 until first asked; if the call throws it stays 0, so IsPackaged then reports false.
        /// </summary>
        static int packaged = -1;
        public static bool IsPackaged
        {
            get
            {
                if (packaged < 0)
                {
                    packaged = 0;
                    // A zero length with a null buffer asks only for the size.
                    try { int n = 0; packaged = GetCurrentPackageFullName(ref n, null) == 122 ? 1 : 0; } catch { }
                }
                return packaged == 1;
            }
        }

        // ---- Window dragging for frameless windows ----
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Capture is released first so the window can take over the mouse; ht is the hit-test code
        /// to act as, and IxvavexDialog passes 2 for the caption. Failures are swallowed.
        /// </summary>
        public static void StartDrag(IntPtr hwnd, int ht)
        {
            try { ReleaseCapture(); SendMessage(hwnd, 0x00A1 /*WM_NCLBUTTONDOWN*/, (IntPtr)ht, IntPtr.Zero); }
            catch { }
        }

        // ---- DPI ----
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
    }

    static class Ui
    {
        // One measurement everywhere buttons are fitted or laid out — TextRenderer, same
        // GDI pipe the paint calls use, so measurement and drawing can't disagree.
        public static int TW(string text, Font f)
        {
            // An unbounded width with zero height keeps the measurement on one line; only the
            // width is returned.
            return TextRenderer.MeasureText(text, f, new Size(int.MaxValue, 0), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
        }
        // Width follows the label + 2x16 padding.
        public static Button Fit(Button b, int min = 0)
        {
            // A label measuring 50 gives 82, unless min is larger.
            b.Width = Math.Max(min, TW(b.Text, b.Font) + 32);
            return b;
        }
        // Lays buttons out left→right at their current widths; returns where the row ends.
        public static int Flow(int gap, params Button[] bs)
        {
            if (bs.Length == 0) return 0;
            // The row starts where the first button already sits, and the result is the right edge
            // of the last button: widths 80 and 60 with gap 8, starting at x=10, end at 158.
            int x = bs[0].Left;
            foreach (var b in bs) { b.Left = x; x += b.Width + gap; }
            return x - gap;
        }
        // Right-aligns a row that ends at right.
        public static void FlowRight(int right, int gap, params Button[] bs)
        {
            // Works from the last button backwards, so the last right edge lands exactly on right:
            // right 300, widths 80 and 60, gap 8 give lefts 152 and 240.
            int x = right;
            for (int i = bs.Length - 1; i >= 0; i--) { x -= bs[i].Width; bs[i].Left = x; x -= gap; }
        }
        // Height a word-wrapped string needs at width w.
        public static int WrapH(string text, Font f, int w)
        {
            // The width bounds the wrapping, and 2 px are added to the measured height.
            return TextRenderer.MeasureText(text, f, new Size(w, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 2;
        }
    }

    // Base for the app's free-form dialogs: frameless + dark title bar + dark theming.
    // The first row of client area doubles as the caption — drag anywhere on it to move
    // (WM_NCLBUTTONDOWN), with a ×-only close box drawn on top. OnLoad shifts everything
    // laid out at y=0 down by the header height and grows the client area to match, so
    // every subclass lays out from y=0.
    class IxvavexDialog : Form
    {
        /// <summary>
        /// Set once in OnLoad and zero before that, so until load the mouse handlers treat every
        /// click as below the strip.
        /// </summary>
        int headH;
        /// <summary>
        /// Guards the shift so that a second OnLoad doesn't move the controls down again.
        /// </summary>
        bool shifted;
        Rectangle closeRect;
        bool hoverClose;
        public IxvavexDialog()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            KeyPreview = true; DoubleBuffered = true; Font = new Font("Yu Gothic UI", 9F);
            // Called before any handle exists, so the HandleCreated hook themes the form and sets
            // its title bar once it is created.
            Native.ThemeTree(this);
        }
        protected override void OnLoad(EventArgs e)
        {
            if (!shifted)
            {
                shifted = true;
                // The font's line height plus 8, so a 17 px line gives a 25 px strip.
                headH = TextRenderer.MeasureText("Ag", Font).Height + 8;
                // Undocked controls are held at the top left while the form grows, so a control
                // anchored to the bottom or right is not moved a second time; the next loop gives
                // each its anchor back.
                var anchors = new Dictionary<Control, AnchorStyles>();
                foreach (Control c in Controls) if (c.Dock == DockStyle.None) { anchors[c] = c.Anchor; c.Anchor = AnchorStyles.Top | AnchorStyles.Left; c.Top += headH; }
                // The client area grows by the header plus 1 px in height and by 2 px in width,
                // and the next loop moves undocked controls right by 1, matching the 1 px frame
                // OnPaint draws; docked controls are left as they are.
                ClientSize = new Size(ClientSize.Width + 2, ClientSize.Height + headH + 1);
                foreach (Control c in Controls) if (c.Dock == DockStyle.None) { c.Left += 1; c.Anchor = anchors[c]; }
                // Recentred on the owner here because the form size just changed.
                if (Owner != null && StartPosition == FormStartPosition.CenterParent)
                {
                    Rectangle o = Owner.Bounds;
                    Location = new Point(o.Left + (o.Width - Width) / 2, o.Top + (o.Height - Height) / 2);
                }
            }
            base.OnLoad(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (var b = new SolidBrush(Theme.BgLog)) g.FillRectangle(b, 0, 0, Width, headH);
            using (var pen = new Pen(Theme.Divider)) g.DrawLine(pen, 0, headH - 1, Width, headH - 1);
            var fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            // Recomputed on every paint from Width and headH, so hover and click tests use the
            // geometry of the last paint.
            closeRect = new Rectangle(Width - headH - 1, 1, headH, headH - 2);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(10, 0, Width - headH - 20, headH), Theme.Dim, fl);
            if (hoverClose) using (var b = new SolidBrush(Theme.Err)) g.FillRectangle(b, closeRect);
            TextRenderer.DrawText(g, "×", Font, closeRect, hoverClose ? Color.White : Theme.Dim, fl | TextFormatFlags.HorizontalCenter);
            using (var pen = new Pen(Theme.Border)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || e.Y >= headH) return;
            // A click on the close box cancels the dialog; a click anywhere else in the strip
            // starts a native caption drag.
            if (closeRect.Contains(e.Location)) { DialogResult = DialogResult.Cancel; Close(); return; }
            Native.StartDrag(Handle, 2);   // HTCAPTION
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool h = closeRect.Contains(e.Location);
            // On a hover change only the close-box column is repainted.
            if (h != hoverClose) { hoverClose = h; Invalidate(new Rectangle(closeRect.X, 0, closeRect.Width, headH)); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverClose) { hoverClose = false; Invalidate(); }
        }
        /// <summary>
        /// OnPaint draws the caption text, so a title change needs a repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    }
}
