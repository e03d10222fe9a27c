/*
 * Shows the analysis scripts of a result manifest in a read-only window: a list of entries on the
 * left, and on the right the chosen script's code as plain text under a details label. The
 * constructor rejects manifests without included scripts, lays out the controls and fills the list
 * in manifest order. A small state object holds the controls and the script array, so the
 * selection handler can map a list index back to its script.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FENTEVIK.Exchange;

namespace Charting
{
    sealed class ScriptViewerForm : Form
    {
        internal ScriptViewerForm(ResultManifest manifest)
        {
            var state = new ScriptViewerState();
            // Anything but true throws, before any control is built.
            if (manifest == null || manifest.ScriptsIncluded != true)
                throw new InvalidOperationException("Scripts are not available in this result package.");
            Text = "FENTEVIK 方案展示";
            Font = new Font("Microsoft YaHei UI", 10F);
            Size = new Size(1100, 740);
            MinimumSize = new Size(700, 450);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1080, 640), SplitterDistance = 260, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 180, Panel2MinSize = 300 };
            state.list = new ListBox { Name = "ScriptList", AccessibleName = "Analysis script list", Dock = DockStyle.Fill, HorizontalScrollbar = true };
            state.code = new RichTextBox { Name = "ScriptView", AccessibleName = "Pure string display", Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false, DetectUrls = false, Font = new Font("Consolas", 10F), BackColor = Color.White, ScrollBars = RichTextBoxScrollBars.Both };
            state.details = new Label { Dock = DockStyle.Top, Height = 64, Padding = new Padding(8) };
            var note = new Label { Text = "Scripts are visible strings only; no process, command, DLL/SO, formula or dynamic evaluation.", Dock = DockStyle.Top, Height = 36, Padding = new Padding(8) };
            split.Panel1.Controls.Add(state.list);
            split.Panel2.Controls.Add(state.code);
            // Added after the Fill-docked view. WinForms docks the last added control first, so
            // the label takes the top strip and the code view fills the rest. The same holds for
            // the note and the split.
            split.Panel2.Controls.Add(state.details);
            Controls.Add(split);
            Controls.Add(note);
            // Copied to an array so that list positions and array indices match one to one.
            state.scripts = manifest.Scripts.ToArray();
            foreach (ResultScript script in state.scripts)
                state.list.Items.Add((string.IsNullOrEmpty(script.Folder) ? "" : script.Folder + "/") + script.Name);
            state.list.SelectedIndexChanged += state.HandleSelectionChanged;
            // The handler is attached first, so selecting index 0 shows the first script at once.
            if (state.scripts.Length != 0) state.list.SelectedIndex = 0; else state.details.Text = "No analysis scripts";
        }

        private sealed class ScriptViewerState
        {
            public ListBox list;
            public ResultScript[] scripts;
            public RichTextBox code;
            public Label details;

            internal void HandleSelectionChanged(object sender, EventArgs e)
            {
                // SelectedIndex is -1 when nothing is selected, and then nothing changes.
                int index = list.SelectedIndex; if (index < 0) return; ResultScript script = scripts[index];
                code.Text = script.Code;
                // Produces a line such as "Kind · Enabled · order 3 · RunMode".
                details.Text = script.Kind + " · " + (script.Enabled ? "Enabled" : "Disabled") + " · order " + script.ExecutionOrder.ToString() + " · " + script.RunMode;
            }
        }
    }
}
