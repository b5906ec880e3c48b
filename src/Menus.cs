/*
 * Builds the application's context menus. MenuColors feeds a palette to the standard professional
 * renderer, New makes an empty menu using it, and Add, Sep and Head append items in call order.
 * The current choice is marked by a text prefix and colour instead of a check image, so the image
 * margin is hidden.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvavex {
    /// <summary>右クリックメニューの配色。枠もチェック欄も柿色の線が出ていたのを無地に落とす。</summary>
    class MenuColors : ProfessionalColorTable {
        /// <summary>
        /// The hover fill, its border and both gradient ends all return this one blend, so a
        /// highlighted item is a flat block with no separate outline.
        /// </summary>
        static Color Hi { get { return FlatBtn.Mix(Theme.PopupBg, Theme.Accent, 0.30); } }
        public override Color ToolStripDropDownBackground { get { return Theme.PopupBg; } }
        public override Color ImageMarginGradientBegin { get { return Theme.PopupBg; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.PopupBg; } }
        public override Color ImageMarginGradientEnd { get { return Theme.PopupBg; } }
        public override Color MenuBorder { get { return Theme.Border; } }
        public override Color MenuItemBorder { get { return Hi; } }
        public override Color MenuItemSelected { get { return Hi; } }
        public override Color MenuItemSelectedGradientBegin { get { return Hi; } }
        public override Color MenuItemSelectedGradientEnd { get { return Hi; } }
        /// <summary>
        /// Both separator lines use one colour, giving a single flat rule.
        /// </summary>
        public override Color SeparatorDark { get { return Theme.Divider; } }
        public override Color SeparatorLight { get { return Theme.Divider; } }
    }

    static class Menus {
        public static ContextMenuStrip New(Font f) {
            return new ContextMenuStrip {
                Renderer = new ToolStripProfessionalRenderer(new MenuColors()) { RoundedEdges = false },
                ShowImageMargin = false, Font = f, BackColor = Theme.PopupBg, ForeColor = Theme.Text
            };
        }
        public static ToolStripMenuItem Add(this ContextMenuStrip m, string text, Action act,
                                            bool current = false, string keys = null) {
            // A dot marks the current item. Other items get an ideographic space plus a space so
            // their text starts near the same column. Ampersands are doubled so they show
            // literally.
            ToolStripMenuItem it = new ToolStripMenuItem((current ? "● " : "\u3000 ") + text.Replace("&", "&&")) {
                ForeColor = current ? Theme.HeaderAct : Theme.Text
            };
            // keys is display text only; no shortcut is registered.
            if (keys != null) it.ShortcutKeyDisplayString = keys;
            it.Click += (s, e) => act();
            m.Items.Add(it);
            return it;
        }
        public static void Sep(this ContextMenuStrip m) { m.Items.Add(new ToolStripSeparator()); }
        /// <summary>
        /// A disabled item acts as an unclickable heading. It has no prefix, so it sits left of the
        /// item text.
        /// </summary>
        public static void Head(this ContextMenuStrip m, string text) {
            m.Items.Add(new ToolStripMenuItem(text) { Enabled = false });
        }
    }
}
