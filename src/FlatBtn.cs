/*
 * Provides a double-buffered panel and a flat button whose colours come from the current theme.
 * The button recomputes its colours in ApplyColors at construction, on every On change and on
 * Restyle. With Toggle set, a click flips On before the Click handlers run, so they see the new
 * state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex
{
    internal class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    // Small themed button that never takes focus.
    internal class FlatBtn : Button
    {
        private bool on;
        /// When true the button acts as a checkbox.
        public bool Toggle;

        public FlatBtn(string text, Font f)
        {
            // The button is not selectable and has no tab stop, so clicking it never takes focus
            // from the focused control.
            SetStyle(ControlStyles.Selectable, false);
            Text = text;
            Font = f;
            FlatStyle = FlatStyle.Flat;
            TabStop = false;
            UseMnemonic = false;
            // The size is the text width plus 22 by the font height plus 10.
            Size = new Size(Ui.TW(text, f) + 22, f.Height + 10);
            ApplyColors();
        }

        public bool On
        {
            get { return on; }
            set { on = value; ApplyColors(); }
        }

        /// Re-apply colors after a theme switch.
        public void Restyle() { ApplyColors(); }

        private void ApplyColors()
        {
            // When on, the background sits 28% of the way from BgLog toward Accent.
            BackColor = on ? Mix(Theme.BgLog, Theme.Accent, 0.28) : Theme.Bg;
            ForeColor = on ? Theme.HeaderAct : Theme.Text;
            FlatAppearance.BorderColor = on ? Theme.Accent : Theme.Border;
            // The hover and press backgrounds are the current background moved 8% and 16% toward
            // the text colour, so they follow the on state.
            FlatAppearance.MouseOverBackColor = Mix(BackColor, Theme.Text, 0.08);
            FlatAppearance.MouseDownBackColor = Mix(BackColor, Theme.Text, 0.16);
        }

        protected override void OnClick(EventArgs e)
        {
            if (Toggle) On = !on;
            base.OnClick(e);
        }

        /// Fire the click without the mouse.
        public void Press() { OnClick(EventArgs.Empty); }

        public static Color Mix(Color a, Color b, double t)
        {
            // Blends each channel linearly and drops alpha, so the result is opaque; the int cast
            // truncates. For example, R going from 0 to 200 at t = 0.28 gives 56.
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                  (int)(a.G + (b.G - a.G) * t),
                                  (int)(a.B + (b.B - a.B) * t));
        }
    }
}
