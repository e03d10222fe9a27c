/*
 * Maps UI text to replacement strings and applies them across a live Windows Forms control tree.
 * TextTranslator looks up exact, case-sensitive matches in a fixed table, and has a variant that
 * translates a selected value only when the owning field's name and group meet set rules.
 * ControlLocalizer walks a control once, translates the texts of selected control types, tool
 * strip items and grid headers, then recurses into children. It also subscribes to the add events,
 * so controls, items and columns added later are translated as they appear. Weak tables record
 * what has been visited, so nothing is translated or subscribed twice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using App.Strings;

namespace App.Results
{
    internal static class TextTranslator
    {
        /// <summary>
        /// Returns a value unchanged when it is null or has no exact ordinal match in the table, so
        /// unknown text passes through rather than being blanked.
        /// </summary>
        internal static string Translate(string value)
        {
            if (value == null || !ExactTranslations.TryGetValue(value, out string translated))
            {
                return value;
            }

            return translated;
        }

        /// <summary>
        /// Decides from the field's name and group whether selectedName is translated, replaced by
        /// a fixed string, or returned as is. A null name is replaced by the same fallback string
        /// in every test.
        /// </summary>
        internal static string TranslateWithContext(
            string name,
            string group,
            string selectedName)
        {
            // Special case: outside the two excluded groups, for names with this prefix and
            // marker, two specific selections map to fixed results that do not come from the
            // table.
            if (group != StringTable.StringAt280()
                && group != StringTable.StringAt281()
                && (name ?? StringTable.StringAt23()).StartsWith(StringTable.StringAt282(), StringComparison.Ordinal)
                && (name ?? StringTable.StringAt23()).Contains(StringTable.StringAt283()))
            {
                if ((name ?? StringTable.StringAt23()).Contains(StringTable.StringAt284())
                    && selectedName == StringTable.StringAt285())
                {
                    return StringTable.StringAt286();
                }
                if ((name ?? StringTable.StringAt23()).Contains(StringTable.StringAt287())
                    && selectedName == StringTable.StringAt288())
                {
                    return StringTable.StringAt289();
                }
            }
            // Any other combination that fails the group, prefix or marker test returns the
            // selection untranslated. Only names passing every test reach the table lookup.
            if (group == StringTable.StringAt280()
                || group == StringTable.StringAt281()
                || !(name ?? StringTable.StringAt23()).StartsWith(StringTable.StringAt290(), StringComparison.Ordinal)
                || !(name ?? StringTable.StringAt23()).Contains(StringTable.StringAt291()))
            {
                return selectedName;
            }

            return Translate(selectedName);
        }

        /// <summary>
        /// Several source strings share one target. Keys must stay distinct, because a duplicate
        /// key makes the collection initializer throw and the type fails to initialize.
        /// </summary>
        private static readonly Dictionary<string, string> ExactTranslations = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { StringTable.StringAt292(), StringTable.StringAt293() },
            { StringTable.StringAt294(), StringTable.StringAt293() },
            { StringTable.StringAt295(), StringTable.StringAt293() },
            { StringTable.StringAt296(), StringTable.StringAt297() },
            { StringTable.StringAt298(), StringTable.StringAt299() },
            { StringTable.StringAt300(), StringTable.StringAt301() },
            { StringTable.StringAt302(), StringTable.StringAt303() },
            { StringTable.StringAt304(), StringTable.StringAt301() },
            { StringTable.StringAt305(), StringTable.StringAt306() },
            { StringTable.StringAt307(), StringTable.StringAt308() },
            { StringTable.StringAt309(), StringTable.StringAt310() },
            { StringTable.StringAt311(), StringTable.StringAt312() },
            { StringTable.StringAt313(), StringTable.StringAt310() },
            { StringTable.StringAt314(), StringTable.StringAt315() },
            { StringTable.StringAt316(), StringTable.StringAt317() },
            { StringTable.StringAt318(), StringTable.StringAt317() },
            { StringTable.StringAt319(), StringTable.StringAt320() },
            { StringTable.StringAt321(), StringTable.StringAt322() },
            { StringTable.StringAt323(), StringTable.StringAt324() },
            { StringTable.StringAt325(), StringTable.StringAt324() },
            { StringTable.StringAt326(), StringTable.StringAt327() },
            { StringTable.StringAt328(), StringTable.StringAt327() },
            { StringTable.StringAt329(), StringTable.StringAt330() },
            { StringTable.StringAt331(), StringTable.StringAt330() },
            { StringTable.StringAt332(), StringTable.StringAt333() },
            { StringTable.StringAt334(), StringTable.StringAt333() },
            { StringTable.StringAt335(), StringTable.StringAt336() },
            { StringTable.StringAt337(), StringTable.StringAt338() },
            { StringTable.StringAt339(), StringTable.StringAt340() },
            { StringTable.StringAt341(), StringTable.StringAt340() },
            { StringTable.StringAt342(), StringTable.StringAt343() },
            { StringTable.StringAt344(), StringTable.StringAt345() },
            { StringTable.StringAt346(), StringTable.StringAt347() },
            { StringTable.StringAt348(), StringTable.StringAt349() }
        };
    }

    /// <summary>
    /// Walks controls in place. The weak tables let disposed controls and items be collected while
    /// still marking the ones already handled.
    /// </summary>
    internal static class ControlLocalizer
    {
        /// <summary>
        /// Safe to call repeatedly and re-entrantly. Its own ControlAdded handler calls it again,
        /// so the early return keeps a control from being translated twice or gaining duplicate
        /// handlers.
        /// </summary>
        internal static void LocalizeControl(Control control)
        {
            object state;
            if (LocalizedControls.TryGetValue(control, out state))
            {
                return;
            }
            // Marked before any work, so recursion through child controls or add events raised
            // during processing finds it already visited.
            LocalizedControls.Add(control, new object());
            // Only these four types have their own Text translated. Labels, forms and other
            // controls keep their text, though their children are still visited.
            if (control is TabPage || control is Button || control is CheckBox || control is RadioButton)
            {
                control.Text = TextTranslator.Translate(control.Text);
            }
            var toolStrip = control as ToolStrip;
            if (toolStrip != null)
            {
                foreach (object item in toolStrip.Items) { LocalizeItem((ToolStripItem)item); }
                // Items added to the strip later are translated through this handler.
                // LocalizeItem's own marking stops double work.
                toolStrip.ItemAdded += delegate(object sender, ToolStripItemEventArgs e) { LocalizeItem(e.Item); };
            }
            var treeView = control as TreeView;
            // Only the tree with this exact Name is handled, and only its top-level nodes. Nested
            // nodes and nodes added later are left as they are.
            if (treeView != null && treeView.Name == StringTable.StringAt350())
            {
                foreach (TreeNode node in treeView.Nodes) { node.Text = TextTranslator.Translate(node.Text); }
            }
            var grid = control as DataGridView;
            if (grid != null)
            {
                foreach (object column in grid.Columns) { LocalizeColumn((DataGridViewColumn)column); }
                grid.ColumnAdded += delegate(object sender, DataGridViewColumnEventArgs e) { LocalizeColumn(e.Column); };
            }
            foreach (object child in control.Controls) { LocalizeControl((Control)child); }
            control.ControlAdded += delegate(object sender, ControlEventArgs e) { LocalizeControl(e.Control); };
        }

        /// <summary>
        /// Columns whose Name starts with the excluded prefix keep their header text.
        /// </summary>
        private static void LocalizeColumn(DataGridViewColumn column)
        {
            if (!column.Name.StartsWith(StringTable.StringAt351(), StringComparison.Ordinal))
            {
                column.HeaderText = TextTranslator.Translate(column.HeaderText);
            }
        }

        /// <summary>
        /// Translates both the item's Text and its ToolTipText. Translate returns a null tooltip as
        /// null. Items are marked once, then drop-down children are handled recursively and watched
        /// for later additions.
        /// </summary>
        private static void LocalizeItem(ToolStripItem item)
        {
            object state;
            if (LocalizedToolStripItems.TryGetValue(item, out state))
            {
                return;
            }
            LocalizedToolStripItems.Add(item, new object());
            item.Text = TextTranslator.Translate(item.Text);
            item.ToolTipText = TextTranslator.Translate(item.ToolTipText);
            var drop = item as ToolStripDropDownItem;
            if (drop != null)
            {
                foreach (object child in drop.DropDownItems) { LocalizeItem((ToolStripItem)child); }
                drop.DropDown.ItemAdded += delegate(object sender, ToolStripItemEventArgs e) { LocalizeItem(e.Item); };
            }
        }

        private static readonly ConditionalWeakTable<Control, object> LocalizedControls = new ConditionalWeakTable<Control, object>();
        private static readonly ConditionalWeakTable<ToolStripItem, object> LocalizedToolStripItems = new ConditionalWeakTable<ToolStripItem, object>();
    }
}
