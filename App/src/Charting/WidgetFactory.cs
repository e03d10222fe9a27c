/*
 * Builds and styles WinForms controls with a shared four-color palette. Polish walks a form's
 * whole control tree, themes split containers, tabs and tool strips, and gives tool strip buttons
 * that have no image either a menu bitmap or a glyph drawn by RenderGlyph. CardList turns a
 * ListBox into owner-drawn two-line cards whose text comes from caller-supplied functions. The
 * other helpers build form pieces, such as a scrolling vertical panel that keeps its children
 * fitted to its width, labelled fields, enum drop-downs, number boxes, themed buttons, a footer
 * bar and a color swatch button.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using App.Results;
using App.Strings;

namespace Charting
{
    static class WidgetFactory
    {
        /// <summary>
        /// Fill and border of primary buttons and the selection rail in CardList.
        /// </summary>
        public static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(35, 104, 181);
        public static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(43, 58, 78);
        public static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(101, 117, 138);
        /// <summary>
        /// Background for forms, footers and unselected list cards.
        /// </summary>
        public static readonly System.Drawing.Color Surface = System.Drawing.Color.FromArgb(240, 245, 251);

        /// <summary>
        /// Touches only the controls present when it is called, so it should run after the form is
        /// built. Buttons added later get no glyph or tooltip.
        /// </summary>
        public static void Polish(Form form)
        {
            form.BackColor = Surface;
            // The delegate is declared as null first so the lambda can call itself recursively,
            // since a lambda cannot refer to its own variable inside that variable's initializer.
            Action<Control> style = null;
            style = control =>
            {
                // The type checks are separate ifs, not else-ifs, and a control that matches none
                // of them still has its children visited at the end.
                if (control is SplitContainer split)
                {
                    // The panels are painted white, so the container's own border color shows only
                    // in the 6-pixel splitter gap.
                    split.BackColor = ControlTheme.BorderColor;
                    split.SplitterWidth = 6;
                    split.Panel1.BackColor = split.Panel2.BackColor = System.Drawing.Color.White;
                }
                if (control is TabControl tabs)
                {
                    tabs.Padding = new System.Drawing.Point(12, 7);
                }
                if (control is TabPage page)
                {
                    page.BackColor = System.Drawing.Color.White;
                    page.Padding = new Padding(6);
                }
                if (control is ToolStrip strip)
                {
                    ControlTheme.StyleToolStrip(strip);
                    strip.CanOverflow = true;
                    // Walks only the strip's top-level items, so buttons inside drop-downs are not
                    // restyled. Buttons that already have an Image are skipped.
                    foreach (ToolStripItem item in strip.Items)
                    {
                        if (item is ToolStripButton button && button.Image == null)
                        {
                            // The first test that matches picks the glyph, in the order contains,
                            // equals, equals, starts-with, starts-with. A text that matches
                            // several tests gets the earliest glyph, and a text that matches none
                            // gets null.
                            string glyph = button.Text.Contains(StringTable.ic()) ? StringTable.dZ() :
                                button.Text == StringTable.iD() ? StringTable.LL() :
                                button.Text == StringTable.id() ? StringTable.dn() :
                                button.Text.StartsWith(StringTable.NY()) ? StringTable.NZ() :
                                button.Text.StartsWith(StringTable.Ny()) ? StringTable.HO() : null;
                            // These two texts take a bitmap from MenuIcons.GetMenuIcon ahead of any glyph match.
                            if (button.Text == StringTable.iH())
                            {
                                button.Image = MenuIcons.GetMenuIcon(StringTable.fc());
                            }
                            else if (button.Text == StringTable.Ln())
                            {
                                button.Image = MenuIcons.GetMenuIcon(StringTable.StringAt136());
                            }
                            else if (glyph != null)
                            {
                                button.Image = RenderGlyph(glyph);
                            }
                            // The display style changes only when an image was assigned. The
                            // Disposed handler releases the bitmap together with the button.
                            if (button.Image != null)
                            {
                                button.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
                                button.Disposed += (_, __) => button.Image?.Dispose();
                            }
                            // Tooltip and accessible name are set for every image-less button,
                            // even one that received no image.
                            button.ToolTipText = button.Text;
                            button.AccessibleName = button.Text;
                        }
                    }
                }
                // The parent is styled before its children, depth-first.
                foreach (Control child in control.Controls) style(child);
            };
            style(form);
            WindowIconHelper.ApplyIcon(form);
        }

        /// <summary>
        /// Every item is drawn in a fixed 56-pixel row. The title and detail delegates are called
        /// with the item object on every repaint.
        /// </summary>
        public static void CardList(ListBox list, Func<object, string> title, Func<object, string> detail)
        {
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = 56;
            list.BorderStyle = BorderStyle.None;
            list.BackColor = Surface;
            list.DrawItem += (_, e) =>
            {
                // Index is -1 when the list paints with no item, so nothing is drawn.
                if (e.Index < 0) return;
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (var background = new SolidBrush(selected ? System.Drawing.Color.FromArgb(221, 235, 251) : Surface))
                    e.Graphics.FillRectangle(background, e.Bounds);
                if (selected)
                {
                    // A 3-pixel-wide accent bar inset 4 pixels at top and bottom. In a 56-pixel
                    // row it runs from Top+4 and is 48 pixels tall.
                    using (var rail = new SolidBrush(Accent))
                        e.Graphics.FillRectangle(rail, e.Bounds.Left, e.Bounds.Top + 4, 3, e.Bounds.Height - 8);
                }
                object item = list.Items[e.Index];
                // The text box is inset 12 pixels on each side, and Math.Max keeps its width at
                // least 1 on very narrow lists.
                var line = new Rectangle(e.Bounds.Left + 12, e.Bounds.Top + 8, Math.Max(1, e.Bounds.Width - 24), 20);
                // The bold font is created and disposed on each paint.
                using (var bold = new Font(list.Font, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, title(item), bold, line, Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                // The title occupies Top+8 to Top+28 and the detail Top+31 to Top+51, which fits
                // inside the 56-pixel row.
                line.Y += 23;
                TextRenderer.DrawText(e.Graphics, detail(item), list.Font, line, Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                e.DrawFocusRectangle();
            };
        }

        /// <summary>
        /// Column 0 stretches to 100% for the hint label, and column 1 auto-sizes to the buttons. A
        /// null hint falls back to StringTable.StringAt23, and the margins of the caller's buttons
        /// are overwritten.
        /// </summary>
        public static Control Footer(Button primary, Button secondary = null, string hint = null)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(12, 8, 12, 8),
                BackColor = Surface,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.AutoSize) }
            };
            panel.Controls.Add(new Label
            {
                Text = hint ?? StringTable.StringAt23(),
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = Muted
            }, 0, 0);
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            // The 6-pixel right margin separates the primary button from the secondary one.
            primary.Margin = new Padding(0, 3, 6, 0);
            actions.Controls.Add(primary);
            if (secondary != null)
            {
                secondary.Margin = new Padding(0, 3, 0, 0);
                actions.Controls.Add(secondary);
            }
            panel.Controls.Add(actions, 1, 0);
            return panel;
        }

        /// <summary>
        /// Draws the glyph text centered in a 24x24 bitmap with an 18-pixel font named by
        /// StringTable.Ig. The caller receives the bitmap, and both callers here dispose it when
        /// their button is disposed.
        /// </summary>
        internal static Bitmap RenderGlyph(string glyph)
        {
            var bitmap = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var font = new Font(StringTable.Ig(), 18, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(ControlTheme.TextColor))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(glyph, font, brush, new RectangleF(0, 0, 24, 24), format);
            return bitmap;
        }

        internal static System.Windows.Forms.ToolStripButton CreateToolButton(string text, string glyph, EventHandler onClick)
        {
            // The text is kept for the tooltip and accessible name, but only the image is
            // displayed.
            var button = new System.Windows.Forms.ToolStripButton(text, RenderGlyph(glyph), onClick)
            {
                DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image,
                ToolTipText = text,
                AccessibleName = text
            };
            button.Disposed += (_, __) => button.Image?.Dispose();
            return button;
        }

        public static FlowLayoutPanel Stack()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new System.Windows.Forms.Padding(12),
                BackColor = System.Drawing.Color.White
            };
            // Re-entry guard: changing widths and ResumeLayout raise Layout and SizeChanged, which
            // call fit again. Without the flag those calls would recurse.
            bool fitting = false;
            Action fit = () =>
            {
                if (fitting) return;
                fitting = true;
                // Scrollbar width is reserved whether or not a scrollbar is shown. Example: a
                // 400-pixel client area minus 24 of padding minus a 17-pixel scrollbar gives 359,
                // and the result never goes below 100.
                int width = Math.Max(100, panel.ClientSize.Width - panel.Padding.Horizontal -
                    System.Windows.Forms.SystemInformation.VerticalScrollBarWidth);
                panel.SuspendLayout();
                try
                {
                    foreach (Control control in panel.Controls)
                    {
                        // Each child's own horizontal margin is subtracted. Field's controls have
                        // a horizontal margin of 0, so they get the full 359.
                        int available = Math.Max(100, width - control.Margin.Horizontal);
                        // Auto-sized labels get a width cap with height 0 (unbounded) so they wrap
                        // instead of being stretched. Other controls are resized only when their
                        // width differs, which avoids extra layout passes.
                        if (control is Label label && label.AutoSize)
                            label.MaximumSize = new System.Drawing.Size(available, 0);
                        else if (control.Width != available)
                            control.Width = available;
                    }
                }
                finally
                {
                    // The finally block resumes layout and clears the guard even if a resize
                    // throws.
                    panel.ResumeLayout();
                    fitting = false;
                }
            };
            // Fitting runs on resize, on every added child and on each layout pass, so children
            // added after creation are fitted too.
            panel.SizeChanged += (_, __) => fit();
            panel.ControlAdded += (_, __) => fit();
            panel.Layout += (_, __) => fit();
            return panel;
        }

        /// <summary>
        /// The 260-pixel width is only a starting size, because inside Stack fit resets it to the
        /// available width. The 12-pixel top margin separates groups.
        /// </summary>
        public static Label Section(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = Ink,
                Font = new System.Drawing.Font(StringTable.StringAt121(), 10f, System.Drawing.FontStyle.Bold),
                Width = 260,
                Height = 28,
                Margin = new System.Windows.Forms.Padding(0, 12, 0, 4)
            };
        }
        /// <summary>
        /// Appends a muted auto-size label and then the control. The label text also becomes the
        /// control's accessible name, and Stack's ControlAdded handler replaces the 258-pixel
        /// width.
        /// </summary>
        public static void Field(System.Windows.Forms.FlowLayoutPanel panel, string label, Control control)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Muted, Margin = new System.Windows.Forms.Padding(0, 8, 0, 3) });
            control.AccessibleName = label;
            control.Width = 258;
            control.Margin = new System.Windows.Forms.Padding(0, 0, 0, 3);
            panel.Controls.Add(control);
        }
        /// <summary>
        /// Enum.GetValues throws if type is not an enum. The values are copied into an object[]
        /// because Items.AddRange takes that array type, and they appear in the order GetValues
        /// returns them.
        /// </summary>
        public static System.Windows.Forms.ComboBox Options(Type type)
        {
            var box = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
            var choices = System.Enum.GetValues(type);
            var copy = new object[choices.Length];
            choices.CopyTo(copy, 0);
            box.Items.AddRange(copy);
            return box;
        }
        public static System.Windows.Forms.NumericUpDown Number(decimal min, decimal max, int decimals = 0)
        {
            return new System.Windows.Forms.NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Width = 120 };
        }

        /// <summary>
        /// Primary buttons are accent-filled with white text and darken on hover. Others are white
        /// with a border-colored outline and a Surface hover color.
        /// </summary>
        public static Button Button(string text, bool primary = false)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new System.Drawing.Size(32, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : System.Drawing.Color.White,
                ForeColor = primary ? System.Drawing.Color.White : Ink,
                Padding = new Padding(8, 3, 8, 3),
                Margin = new Padding(0, 8, 6, 4),
                FlatAppearance = { BorderColor = primary ? Accent : ControlTheme.BorderColor, MouseOverBackColor = primary ? System.Drawing.Color.FromArgb(29, 90, 158) : Surface }
            };
        }
        public static void ColorButton(Button button, System.Drawing.Color color)
        {
            button.BackColor = color;
            // Uses HSL brightness. Surface (240,245,251) has brightness about 0.96 and gets Ink
            // text, while (35,104,181) has about 0.42 and gets white text.
            button.ForeColor = color.GetBrightness() < 0.55 ? System.Drawing.Color.White : Ink;
            // Masking with 0xffffff drops alpha, so Accent becomes 0x2368B5 before it is formatted
            // with the StringTable format and wrapped in the two fixed pieces.
            button.Text = StringTable.IH() + (color.ToArgb() & 0xffffff).ToString(StringTable.Ih()) + StringTable.II();
        }
    }
}
