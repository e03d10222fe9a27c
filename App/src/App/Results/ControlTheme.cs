/*
 * Applies one shared look to WinForms dialogs after they are built, instead of setting fonts and
 * colors on each form. StyleControls walks a control tree from its root and sets the window icon
 * on forms. It hands tool strips and grids to StyleToolStrip and StyleGrid and styles tree views
 * inline; these three end the walk at that node. Tab controls, tab pages, split containers and
 * buttons are styled and then recursed into. Every branch reads the same static palette and the
 * two fonts built once from one face name, and tool strips paint through ThemeColorTable so their
 * backgrounds, borders and highlights match that palette.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Strings;

namespace App.Results
{
    // 共通デザインテーマ。
    // ダイアログ類の見た目をメイン画面に揃える。各フォームへ Font/Color をべた書き
    // せず、フォーム生成後にコントロールツリーを走査して既定値を当てる方式とする。
    internal static class ControlTheme
    {
        /// <summary>
        /// Only the items present at call time get the wider padding, so this must run after the
        /// strip is populated; only top-level buttons and drop-down buttons are matched, so
        /// separators, labels and other item kinds keep their own padding.
        /// </summary>
        internal static void StyleToolStrip(ToolStrip toolStrip)
        {
            toolStrip.Font = UiFont;
            toolStrip.BackColor = Color.White;
            toolStrip.ForeColor = TextColor;
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip.Padding = new Padding(8, 4, 8, 4);
            // The professional renderer takes every color from ThemeColorTable, which flattens the
            // strip gradient to plain white and draws borders and separators in the palette's
            // border color.
            toolStrip.Renderer = new ToolStripProfessionalRenderer(new ThemeColorTable());
            foreach (ToolStripItem item in toolStrip.Items)
            {
                if (item is ToolStripButton || item is ToolStripDropDownButton)
                {
                    item.Padding = new Padding(4, 3, 4, 3);
                }
            }
        }

        internal static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = BorderColor;
            // This must be false, or the visual-style header renderer ignores the header back,
            // fore and selection colors set on the next lines.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.ColumnHeadersDefaultCellStyle.BackColor = SurfaceColor;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = TextColor;
            grid.ColumnHeadersDefaultCellStyle.Font = UiBoldFont;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = SurfaceColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = TextColor;
            // With header resizing disabled, the fixed 32-pixel height set next is kept rather
            // than recomputed from the header font.
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 32;
            grid.DefaultCellStyle.Font = UiFont;
            grid.DefaultCellStyle.ForeColor = TextColor;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 237, 252);
            grid.DefaultCellStyle.SelectionForeColor = TextColor;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 254);
            // RowTemplate affects only rows added after this call; rows already in the grid keep
            // their height.
            grid.RowTemplate.Height = 27;
        }

        // ToolStrip / DataGridView / TreeView は自前で整えるので子の再帰を行わない。
        internal static void StyleControls(Control control)
        {
            // A form gets the icon and then still falls through the checks below, so its child
            // controls are walked.
            Form form = control as Form;
            if (form != null)
            {
                WindowIconHelper.ApplyIcon(form);
            }
            ToolStrip toolStrip = control as ToolStrip;
            if (toolStrip != null)
            {
                StyleToolStrip(toolStrip);
                return;
            }
            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                StyleGrid(grid);
                return;
            }
            TreeView tree = control as TreeView;
            if (tree != null)
            {
                tree.Font = UiFont;
                tree.BorderStyle = BorderStyle.None;
                tree.BackColor = Color.White;
                tree.ForeColor = TextColor;
                tree.ItemHeight = 24;
                tree.Indent = 19;
                return;
            }
            // Unlike the three branches above, the tab, page, split and button cases do not
            // return, so the loop at the end still reaches their children.
            TabControl tabs = control as TabControl;
            if (tabs != null)
            {
                tabs.Font = UiFont;
                // For a TabControl, Padding is a Point giving the horizontal and vertical space
                // around each tab caption.
                tabs.Padding = new Point(13, 6);
            }
            TabPage page = control as TabPage;
            if (page != null)
            {
                page.BackColor = Color.White;
                page.Padding = new Padding(3);
            }
            SplitContainer split = control as SplitContainer;
            if (split != null)
            {
                // The container's own back color shows only in the splitter gap, so with white
                // panels this draws a 6-pixel divider in the border color.
                split.BackColor = BorderColor;
                split.SplitterWidth = 6;
                split.BorderStyle = BorderStyle.None;
                split.Panel1.BackColor = Color.White;
                split.Panel2.BackColor = Color.White;
            }
            Button button = control as Button;
            if (button != null)
            {
                button.Font = UiFont;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = BorderColor;
                button.FlatAppearance.MouseOverBackColor = SurfaceColor;
                // Only a button still on the default system background turns white; a button given
                // its own color before this call keeps it.
                if (button.BackColor == SystemColors.Control) button.BackColor = Color.White;
            }
            // Recursion reaches nested containers at any depth; a SplitContainer's two panels are
            // among its child controls, so their contents are styled too.
            foreach (Control child in control.Controls)
            {
                StyleControls(child);
            }
        }

        /// <summary>
        /// Palette fixed at type initialization and read by the styling methods and by
        /// ThemeColorTable; the internal fields can also be read by other code.
        /// </summary>
        internal static readonly Color TextColor = Color.FromArgb(40, 55, 74);
        internal static readonly Color MutedColor = Color.FromArgb(99, 115, 135);
        internal static readonly Color AccentColor = Color.FromArgb(35, 104, 181);
        internal static readonly Color SurfaceColor = Color.FromArgb(245, 248, 252);
        internal static readonly Color BorderColor = Color.FromArgb(218, 226, 236);
        /// <summary>
        /// Both fonts are created once and shared by every control this class styles.
        /// </summary>
        private static readonly Font UiFont = new Font(StringTable.StringAt121(), 9f);
        private static readonly Font UiBoldFont = new Font(StringTable.StringAt121(), 9f, FontStyle.Bold);

        /// <summary>
        /// Overrides only the colors listed below; every other part the professional renderer draws
        /// keeps its default.
        /// </summary>
        private sealed class ThemeColorTable : ProfessionalColorTable
        {
            public override Color ToolStripGradientBegin
            {
                get { return Color.White; }
            }

            public override Color ToolStripGradientMiddle
            {
                get { return Color.White; }
            }

            public override Color ToolStripGradientEnd
            {
                get { return Color.White; }
            }

            public override Color MenuStripGradientBegin
            {
                get { return SurfaceColor; }
            }

            public override Color MenuStripGradientEnd
            {
                get { return SurfaceColor; }
            }

            public override Color ToolStripBorder
            {
                get { return BorderColor; }
            }

            public override Color SeparatorDark
            {
                get { return BorderColor; }
            }

            public override Color SeparatorLight
            {
                get { return Color.White; }
            }

            public override Color ButtonSelectedGradientBegin
            {
                get { return Color.FromArgb(231, 241, 253); }
            }

            /// <summary>
            /// Middle and end both return the begin color, so the hovered-button highlight is a
            /// flat fill; changing the begin value changes all three.
            /// </summary>
            public override Color ButtonSelectedGradientMiddle
            {
                get { return ButtonSelectedGradientBegin; }
            }

            public override Color ButtonSelectedGradientEnd
            {
                get { return ButtonSelectedGradientBegin; }
            }

            public override Color ButtonCheckedGradientBegin
            {
                get { return Color.FromArgb(218, 233, 252); }
            }

            /// <summary>
            /// Same flattening for checked buttons: the middle and end stops reuse the begin color.
            /// </summary>
            public override Color ButtonCheckedGradientMiddle
            {
                get { return ButtonCheckedGradientBegin; }
            }

            public override Color ButtonCheckedGradientEnd
            {
                get { return ButtonCheckedGradientBegin; }
            }
        }
    }
}
