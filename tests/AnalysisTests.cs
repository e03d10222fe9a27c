/*
 * Each test opens a result in a MainForm on the UI thread and drives one area of the form. Open
 * writes an archive from the fixture manifest, adds three section variables and a second tag,
 * waits for the load to finish and selects the first unit. Private state is reached through
 * reflection (F, Call). Pump runs the message loop between steps, because most view updates only
 * land after queued work has run. Modal dialogs are answered by a timer from OnDialog, which must
 * be started before the click that opens them because that click blocks until the dialog closes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Results;
using App.Strings;
using FENTEVIK.Exchange;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The analysis grids, the tag inspector, scripts, the display settings and the
    /// tool strip's shared items, each on a result opened through the form's own load path.
    /// </summary>
    public class AnalysisTests
    {
        /// <summary>
        /// Only fields declared on the runtime type are found, since reflection does not return
        /// private fields that a base class declares. An unknown name yields a null FieldInfo and a
        /// NullReferenceException rather than a clear failure.
        /// </summary>
        static object F(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
        /// <summary>
        /// Public methods are not matched because the flags name only non-public members.
        /// Exceptions from the invoked method arrive wrapped in TargetInvocationException, and an
        /// overloaded name throws AmbiguousMatchException.
        /// </summary>
        static object Call(object owner, string name, params object[] args) => owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        /// <summary>
        /// Each round handles pending window messages and then sleeps 20 ms, so the default 25
        /// rounds give queued work at least about half a second.
        /// </summary>
        static void Pump(int rounds = 25) { for (int i = 0; i < rounds; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } }
        static string Unit => ResultFixture.UnitIds[0];

        /// <summary>
        /// The fixture plus rows for the first unit's first section (ids holding the section's
        /// key) and a second tag. "Temp" reads 1234.5678 + sample index.
        /// </summary>
        static void Run(Action<MainForm> test)
        {
            // The test runs inside the using block, so the form is disposed even when an assertion
            // throws.
            UiThread.Run(() => { using (MainForm form = Open()) test(form); });
        }

        static MainForm Open()
        {
            ResultManifest m = ResultFixture.Manifest();
            // Each row is inserted at index 0, so the final order is Beta, Alpha, Temp, ahead of
            // the fixture's own variables. Temp and Alpha share one kind and Beta has another. The
            // tests depend on this split: the section grid lists two rows, and Beta is found only
            // in the input pane.
            foreach (var row in new[] { Tuple.Create("temp", "Temp", StringTable.StringAt462()), Tuple.Create("alpha", "Alpha", StringTable.StringAt462()), Tuple.Create("beta", "Beta", StringTable.StringAt509()) })
                m.Variables.Insert(0, new ResultVariable { Id = Unit + "/" + StringTable.StringAt283() + "/" + row.Item1, OwnerId = Unit, Name = row.Item2, Unit = "C", Kind = row.Item3 });
            // The alias LV is what lets the search text "lv" find this tag in the tag inspector
            // test.
            m.Tags.Add(new ResultTag { Id = "tag-2", Name = "Level", Alias = "LV", Type = "Double" });
            m.Variables.Add(new ResultVariable { Id = "tag-2/value", OwnerId = "tag-2", Name = "Value", Kind = "Tag" });
            m.Variables.Add(new ResultVariable { Id = "tag-2/quality", OwnerId = "tag-2", Name = "Quality", Kind = "Tag" });
            string path = Path.Combine(ResultFixture.NewDirectory(), "plant" + ResultFixture.ResultArchiveExtension);
            using (var writer = new ResultArchiveWriter(path, m))
            {
                // Values follow manifest order, and the index i feeds ResultFixture.Value. Temp
                // alone reads 1234.5678 + s, so at s = 5 it is 1239.5678. The invariant culture
                // keeps '.' as the decimal separator on any machine locale.
                for (int s = 0; s < ResultFixture.Samples; s++)
                    writer.AddSample(new ResultSample { TimeSeconds = s * 10, Values = m.Variables.Select((v, i) => (v.Name == "Temp" ? 1234.5678 + s : ResultFixture.Value(i, s)).ToString(CultureInfo.InvariantCulture)).ToArray() });
                writer.Complete();
            }
            var form = new MainForm(path);
            // Rethrowing turns any error the form would report into a test failure instead of a
            // message box.
            form.ReportError = error => throw error;
            // The wait below allows at most 750 single rounds, roughly 15 s. It does not assert
            // afterwards, so the test goes on if the load is still running at that point.
            form.Show();
            // The reader is installed while the load is still attached; it ends when isLoadingArchive clears.
            for (int i = 0; i < 750 && (F(form, "archiveReader") == null || (bool)F(form, "isLoadingArchive")); i++) Pump(1);
            // Selecting the first unit makes its group active, which is what ActiveGrid reads.
            Call(form, "SelectUnit", Unit);
            Pump();
            return form;
        }

        /// <summary>
        /// activeGroup changes when another pane's tab is selected, so callers fetch the grid again
        /// after switching, as the display settings test does.
        /// </summary>
        static DataGridView ActiveGrid(MainForm form) => (DataGridView)F(F(form, "activeGroup"), "Grid");
        /// <summary>
        /// The row is matched on the formatted text of column 0, and column 2 holds the displayed
        /// value. Single throws when the name is missing or appears twice, so every lookup also
        /// checks that the name is unique.
        /// </summary>
        static string Cell(DataGridView grid, string name, int column) => Enumerable.Range(0, grid.RowCount).Where(r => (string)grid[0, r].FormattedValue == name).Select(r => (string)grid[column, r].FormattedValue).Single();

        /// <summary>Closes the next modal dialog after letting <paramref name="act"/> work on it.</summary>
        static System.Windows.Forms.Timer OnDialog(MainForm form, Action<Form> act)
        {
            // The timer ticks on the UI thread, and that keeps working inside the modal loop of
            // ShowDialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // The timer stops before act runs, so a slow act cannot be entered a second time. A
            // DialogResult left at None is set to Cancel, which closes the modal dialog and lets
            // the blocked click return.
            timer.Tick += delegate { foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToArray()) { timer.Stop(); act(dialog); if (dialog.DialogResult == DialogResult.None) dialog.DialogResult = DialogResult.Cancel; } };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Temp at sample 0 is 1234.5678 and shows as 1234.57. After seeking to index 5 it is
        /// 1239.5678, shown as 1239.57.
        /// </summary>
        [Fact]
        public void AnalysisGridsFollowPlaybackSectionsAndTheirControls()
        {
            Run(form =>
            {
                DataGridView grid = ActiveGrid(form);
                Assert.Equal("1234.57", Cell(grid, "Temp", 2));
                Call(form, "SeekToIndex", 5); Pump();
                Assert.Equal("1239.57", Cell(grid, "Temp", 2));
                // Another section tab takes the table with it and rebuilds its rows.
                var sections = (TabControl)F(F(form, "activeGroup"), "Sections");
                sections.SelectedIndex = 1; Pump();
                Assert.Same(sections.TabPages[1], ((Control)F(F(form, "activeGroup"), "TableHost")).Parent);
                // The emptied grid is the same object, now hosted on the second tab page, which
                // has no rows for this unit.
                Assert.Equal(0, grid.RowCount);
                sections.SelectedIndex = 0; Pump();
                Assert.Equal(2, grid.RowCount);
                // A header click sorts ascending, a second one descending.
                Call(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(0, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                // The event is raised for column 0 at row -1, the header. Call still finds this
                // protected method, because reflection returns inherited protected members for a
                // derived type.
                Assert.Equal("Alpha", grid[0, 0].FormattedValue);
                Call(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(0, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                Assert.Equal("Temp", grid[0, 0].FormattedValue);
                // Add, replace and remove the selected row's variable in the plot.
                grid.CurrentCell = grid[0, 0];
                // The three menu items are used by position: 0 adds, 1 replaces and 2 removes.
                // After a replace the plot still holds exactly one series.
                var plotted = (System.Collections.IList)F(form, "plotSeries");
                ToolStripItemCollection menu = grid.ContextMenuStrip.Items;
                menu[0].PerformClick(); Pump();
                Assert.Single(plotted);
                Assert.Equal(1, ((TabControl)F(form, "chartTabs")).SelectedIndex);
                menu[1].PerformClick(); Pump();
                Assert.Single(plotted);
                menu[2].PerformClick(); Pump();
                Assert.Empty(plotted);
                // Collapse and expand the panels.
                var collapse = (ToolStripButton)F(form, "collapsePanelsButton");
                // The first click collapses Panel1 of the output pane, and the second click is
                // checked on the input pane.
                collapse.PerformClick();
                Assert.True(((SplitContainer)F(F(form, "outputPane"), "Split")).Panel1Collapsed);
                collapse.PerformClick();
                Assert.False(((SplitContainer)F(F(form, "inputPane"), "Split")).Panel1Collapsed);
            });
        }

        /// <summary>
        /// The dialog's combo box gets the boxed int 4. Temp's 1234.5678 then shows with four
        /// significant digits as 1235, and checking experimental data adds a second detail tab.
        /// </summary>
        [Fact]
        public void DisplaySettingsShowTheChosenSignificantDigitsAndExperimentalData()
        {
            Run(form =>
            {
                var tabs = (TabControl)F(form, "detailTabs");
                Assert.Single(tabs.TabPages);
                bool offered = false;
                OnDialog(form, dialog => { dialog.Controls.OfType<ComboBox>().Single().SelectedItem = 4; CheckBox experimental = dialog.Controls.OfType<CheckBox>().Single(); offered = experimental.Enabled; experimental.Checked = true; dialog.DialogResult = DialogResult.OK; });
                ((ToolStrip)F(form, "toolStrip")).Items.Cast<ToolStripItem>().Single(i => i.Text == StringTable.OpenAutomaticCalculationSettings()).PerformClick();
                // offered records whether the experimental box was enabled before the handler
                // checked it.
                Pump();
                Assert.Equal("1235", Cell(ActiveGrid(form), "Temp", 2));
                Assert.True(offered);
                // Experimental data shows the input pane, whose rows use the same digits.
                Assert.Equal(2, tabs.TabPages.Count);
                // ActiveGrid is read again after this switch, because the input pane brings its
                // own group and grid.
                tabs.SelectedTab = (TabPage)F(F(form, "inputPane"), "Page"); Pump();
                Assert.Equal("0", Cell(ActiveGrid(form), "Beta", 2));
            });
        }

        /// <summary>
        /// With every cell selected, the copy puts each row on the clipboard as tab-separated name,
        /// kind, formatted value and unit.
        /// </summary>
        [Fact]
        public void CopyPutsTheSelectedCellsOnTheClipboard()
        {
            Run(form =>
            {
                DataGridView grid = ActiveGrid(form);
                grid.SelectAll();
                grid.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == StringTable.StringAt515()).PerformClick();
                string text = Clipboard.GetText();
                Assert.Contains("Temp\t" + StringTable.StringAt462() + "\t1234.57\tC", text);
                Assert.Contains("Alpha", text);
                // The raw value of the current row.
                grid.CurrentCell = grid[0, grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].FormattedValue == "Temp").Index];
                // The second copy item gives the stored value of the current row, 1234.5678, not
                // the two-decimal text shown in the grid.
                grid.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == StringTable.StringAt600()).PerformClick();
                Assert.Equal("1234.5678", Clipboard.GetText());
            });
        }

        /// <summary>
        /// The grid starts with two tags, the fixture's and Level. "feed" leaves only Feed rate.
        /// "lv" matches Level through its alias LV regardless of case. An empty search restores
        /// both tags.
        /// </summary>
        [Fact]
        public void TagInspectorFiltersShowsSeeksAndOpensTheHistogram()
        {
            Run(form =>
            {
                var inspector = (TabPage)F(form, "tagsTab");
                ((TabControl)inspector.Parent).SelectedTab = inspector; Pump();
                var tags = (DataGridView)F(form, "gridView");
                Assert.Equal(2, tags.RowCount);
                var search = (TextBox)F(form, "searchBox");
                search.Text = "feed"; Pump();
                Assert.Equal(1, tags.RowCount);
                Assert.Equal("Feed rate", tags[0, 0].FormattedValue);
                search.Text = "lv"; Pump();
                Assert.Equal("Level", tags[0, 0].FormattedValue);
                search.Text = "nothing"; Pump();
                Assert.Equal(0, tags.RowCount);
                search.Text = ""; Pump();
                var times = (DataGridView)F(form, "tagValuesGrid");
                // The values grid has one row per archive sample of the selected tag.
                Assert.Equal(ResultFixture.Samples, times.RowCount);
                tags.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == StringTable.StringAt600()).PerformClick();
                // The expected index is the fixture manifest's variable count, plus the three
                // variables Open inserts, less two. It is passed to ResultFixture.Value at sample
                // 0, just as Open did when it wrote the archive.
                Assert.Equal(ResultFixture.Value(ResultFixture.Manifest().Variables.Count + 3 - 2, 0).ToString(CultureInfo.InvariantCulture), Clipboard.GetText());
                Call(times, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 3)); Pump();
                // Double-clicking row 3 of the values grid seeks playback to sample 3.
                Assert.Equal(3, F(form, "currentIndex"));
                ((ToolStrip)((Control)F(form, "detailChart")).Parent.Controls.Cast<Control>().Single(c => c is ToolStrip)).Items.Cast<ToolStripItem>().Single(i => i.Text == StringTable.StringAt617()).PerformClick(); Pump();
                // The histogram opens without blocking, so it is found in OpenForms and closed by
                // hand rather than through OnDialog.
                Form histogram = Application.OpenForms.Cast<Form>().Last(f => f is Charting.HistogramForm);
                histogram.Close();
            });
        }

        /// <summary>
        /// The handler only records the dialog's type name. It leaves DialogResult at None, so
        /// OnDialog cancels the dialog and the click returns.
        /// </summary>
        [Fact]
        public void ScriptsOpenWhenTheResultIncludesThem()
        {
            Run(form =>
            {
                var scripts = (ToolStripButton)F(form, "scriptsButton");
                Assert.True(scripts.Enabled);
                string shown = null;
                OnDialog(form, dialog => shown = dialog.GetType().Name);
                scripts.PerformClick();
                Assert.Equal("ScriptViewerForm", shown);
            });
        }

        /// <summary>
        /// Three shared items are absent altogether. Calculate and Reset appear two times in total,
        /// each with an image. Mode appears exactly once, and the publish button carries the
        /// PublicResult text and is enabled.
        /// </summary>
        [Fact]
        public void SharedToolStripItemsAreStyledRenamedOrRemoved()
        {
            Run(form =>
            {
                var items = ((ToolStrip)F(form, "toolStrip")).Items.Cast<ToolStripItem>().ToArray();
                Assert.DoesNotContain(items, i => i.Text == StringTable.InvertColors() || i.Text == StringTable.ReleaseMode() || i.Text == StringTable.Dark());
                Assert.All(items.Where(i => i.Text == StringTable.Calculate() || i.Text == StringTable.Reset()), i => Assert.NotNull(i.Image));
                Assert.Equal(2, items.Count(i => i.Text == StringTable.Calculate() || i.Text == StringTable.Reset()));
                Assert.Single(items, i => i.Text == StringTable.Mode());
                var release = (ToolStripButton)F(form, "publishButton");
                Assert.Equal(StringTable.PublicResult(), release.Text);
                Assert.True(release.Enabled);
            });
        }
    }
}
