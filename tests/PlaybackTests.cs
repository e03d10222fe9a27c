/*
 * Drives the result player's main form as a user would, reading its private state through
 * reflection. Archive writes a fixture archive whose variable ids use the section form the sample
 * grid expects. Open loads it through the private LoadResultAsync and pumps messages until a
 * sample is current. The tests then check the diagram's shapes, the grid values while stepping and
 * playing, refusal of a bad file, the welcome panel's recent button, and selection sync between
 * the diagram and the unit box. Fields and methods are looked up by string name, so renaming one
 * in MainForm makes these tests fail only when they run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Results;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.BasicShapes;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Open a result archive, see its flowsheet and values, play it back, keep the
    /// selection in step. Each test drives the real main form the way its buttons do.
    /// </summary>
    public class PlaybackTests
    {
        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field shows up as a
        /// NullReferenceException rather than a compile error.
        /// </summary>
        private static T Get<T>(MainForm form, string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static bool PumpUntil(Func<bool> done, int milliseconds = 8000)
        {
            // Each round processes window messages so async continuations and timers can run, then
            // sleeps 10 ms; the default 8000 ms gives 800 rounds. The final call to done lets
            // callers assert on the outcome.
            for (int i = 0; i < milliseconds / 10 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        /// <summary>
        /// The fixture archive with variable ids in the program's section form: a unit variable
        /// carries the unit section, a stream variable the stream section, so the grid lists them.
        /// </summary>
        private static string Archive()
        {
            ResultManifest manifest = ResultFixture.Manifest();
            // Tag variables keep their ids. Every other variable becomes owner/section/name, using
            // the stream section for owners in StreamIds and the unit section for all others.
            foreach (ResultVariable v in manifest.Variables.Where(v => v.Kind != "Tag"))
                v.Id = v.OwnerId + "/" + (ResultFixture.StreamIds.Contains(v.OwnerId) ? StringTable.StringAt291() : StringTable.StringAt283()) + "/" + v.Name;
            return ResultFixture.Write(ResultFixture.NewDirectory(), manifest);
        }

        /// <summary>The form, shown, with the archive opened through the open dialog's load call.</summary>
        private static MainForm Open(string path)
        {
            // Any error the form reports is rethrown and fails the test; the refusal test swaps
            // this handler for one that records the error.
            MainForm form = new MainForm(null) { ReportError = ex => throw new Exception("unexpected", ex) };
            form.Show();
            // Invoke returns once the async method first yields, and the rest of the load finishes
            // during the pumping below.
            typeof(MainForm).GetMethod("LoadResultAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { path });
            // A load counts as finished only when a sample is current and the loading flag is
            // clear, since the flag alone is also false before the load starts.
            Assert.True(PumpUntil(() => Get<ResultSample>(form, "currentSample") != null && !Get<bool>(form, "isLoading")));
            return form;
        }

        /// <summary>Value shown in the grid for the selected owner's output ("Flow") variable.</summary>
        private static string GridValue(MainForm form)
        {
            // The condition is never true, so this simply pumps for 300 ms to let the grid refresh
            // before it is read.
            PumpUntil(() => false, 300);
            DataGridView grid = Get<DataGridView>(form, "sampleGrid");
            // Column 0 holds the variable name and column 2 its shown value; Single throws if
            // there is no "Flow" row or more than one.
            return Convert.ToString(grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "Flow").Cells[2].Value);
        }

        [Fact]
        public void OpenedArchiveShowsItsFlowsheetAndFirstSample()
        {
            UiThread.Run(() =>
            {
                using (MainForm form = Open(Archive()))
                {
                    FlowsheetView diagram = Get<FlowsheetView>(form, "Diagram");
                    // One shape per unit, its class by port count (one, two, three ports).
                    Assert.Equal(new[] { typeof(OnePortDefault), typeof(TwoPortsDefault), typeof(ThreePortsDefault) }, diagram.EquipmentShapes.Select(s => s.GetType()));
                    Assert.All(diagram.StreamConnections, c => Assert.Equal(ConnectionEnds.RightFilledArrow, c.LineEnd));
                    Assert.Equal(2, diagram.StreamConnections.Count());
                    // The first unit is selected and the grid shows its output at sample 0.
                    Assert.Equal(ResultFixture.UnitIds[0], diagram.SelectedId);
                    // The grid is expected to show six significant digits in invariant culture, so
                    // the expected text is built the same way.
                    Assert.Equal(ResultFixture.Value(0, 0).ToString("G6", System.Globalization.CultureInfo.InvariantCulture), GridValue(form));
                }
            });
        }

        [Fact]
        public void StepForwardShowsTheNextSample()
        {
            UiThread.Run(() =>
            {
                using (MainForm form = Open(Archive()))
                {
                    Get<Button>(form, "nextButton").PerformClick();
                    // The fixture's samples are 10 seconds apart, so one step forward moves from 0
                    // to 10.
                    Assert.True(PumpUntil(() => Get<ResultSample>(form, "currentSample").TimeSeconds == 10));
                    Assert.Equal(ResultFixture.Value(0, 1).ToString("G6", System.Globalization.CultureInfo.InvariantCulture), GridValue(form));
                    Get<Button>(form, "stepBackButton").PerformClick();
                    Assert.True(PumpUntil(() => Get<ResultSample>(form, "currentSample").TimeSeconds == 0));
                }
            });
        }

        [Fact]
        public void FileThatIsNotAnArchiveIsRefusedAndTheOpenOneStays()
        {
            UiThread.Run(() =>
            {
                string good = Archive();
                string bad = Path.Combine(Path.GetDirectoryName(good), "bad" + ResultFixture.ResultArchiveExtension);
                // The file has the archive extension but plain text inside, so only the load
                // itself can refuse it.
                File.WriteAllText(bad, "not an archive");
                using (MainForm form = Open(good))
                {
                    Exception reported = null;
                    form.ReportError = ex => reported = ex;
                    // The bad file is loaded into the same form that already holds the good
                    // archive.
                    typeof(MainForm).GetMethod("LoadResultAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { bad });
                    Assert.True(PumpUntil(() => reported != null));
                    // After the refusal the status shows the error text, while the session and the
                    // diagram still hold the good archive and its three units.
                    Assert.StartsWith(StringTable.NC(), Get<Label>(form, "statusLabel2").Text);
                    Assert.Equal(good, Get<ResultArchive>(form, "archiveSession").Path);
                    Assert.Equal(3, Get<FlowsheetView>(form, "Diagram").EquipmentShapes.Count());
                }
            });
        }

        [Fact]
        public void RecentFileButtonOfTheWelcomePanelOpensIt()
        {
            UiThread.Run(() =>
            {
                string path = Archive();
                // Opening and closing a form once records the path as recent, and a new form reads
                // that list when it builds its welcome panel.
                using (Open(path)) { }
                using (MainForm form = new MainForm(null) { ReportError = ex => throw new Exception("unexpected", ex) })
                {
                    form.Show();
                    // The button is nested three levels inside the welcome panel and is found by
                    // its accessible name: the open-results text followed by the full path.
                    Button recent = Get<Panel>(form, "welcomePanel").Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().First(b => b.AccessibleName == StringTable.OpenResultsPage() + path);
                    recent.PerformClick();
                    Assert.True(PumpUntil(() => Get<ResultArchive>(form, "archiveSession")?.Path == path));
                }
            });
        }

        [Fact]
        public void PlaybackRunsToTheEndOrLoops()
        {
            UiThread.Run(() =>
            {
                using (MainForm form = Open(Archive()))
                {
                    TimelineControl timeline = Get<TimelineControl>(form, "timeRange");
                    // The timer reads the speed from the chosen item's text, so index 4 must hold
                    // an item it can parse.
                    Get<ComboBox>(form, "speedBox").SelectedIndex = 4;
                    Get<Button>(form, "playPauseButton").PerformClick();
                    // The timer parses the speed item; without looping playback stops at the last sample.
                    Assert.True(PumpUntil(() => !Get<bool>(form, "isPlaying")));
                    // Without looping, playback stops with the timeline at its maximum and the
                    // grid showing the last sample.
                    Assert.Equal(timeline.Maximum, timeline.Value);
                    Assert.Equal(ResultFixture.Value(0, ResultFixture.Samples - 1).ToString("G6", System.Globalization.CultureInfo.InvariantCulture), GridValue(form));
                    // Looping goes back to the start and keeps playing.
                    Get<CheckBox>(form, "loopCheck").Checked = true;
                    Get<Button>(form, "playPauseButton").PerformClick();
                    // One second of pumping would pass the end again, and playback is still
                    // running only because it wrapped back to the start.
                    PumpUntil(() => false, 1000);
                    Assert.True(Get<bool>(form, "isPlaying"));
                    // Pausing takes effect in the click handler itself, so no pumping is needed
                    // before the check.
                    Get<Button>(form, "playPauseButton").PerformClick();
                    Assert.False(Get<bool>(form, "isPlaying"));
                }
            });
        }

        [Fact]
        public void SelectionStaysInStepBetweenDiagramAndUnitBox()
        {
            UiThread.Run(() =>
            {
                using (MainForm form = Open(Archive()))
                {
                    FlowsheetView diagram = Get<FlowsheetView>(form, "Diagram");
                    ComboBox units = Get<ComboBox>(form, "selectionBox");
                    // Picking the stream in the box selects it in the diagram and fills the grid with its values.
                    units.SelectedIndex = 3;
                    Assert.Equal(ResultFixture.StreamIds[0], diagram.SelectedId);
                    // The grid now shows the fixture's column 6 at sample 0.
                    Assert.Equal(ResultFixture.Value(6, 0).ToString("G6", System.Globalization.CultureInfo.InvariantCulture), GridValue(form));
                    // A click on the third unit in the diagram selects it in the box.
                    Shape third = diagram.EquipmentShapes.Last();
                    // The shape's centre in model units is scaled by Zoom and shifted by
                    // AutoScrollPosition, which is zero or negative, to give the pixel inside the
                    // diagram.
                    Point click = Point.Round(new PointF((third.Rectangle.X + third.Rectangle.Width / 2) * diagram.Zoom + diagram.AutoScrollPosition.X, (third.Rectangle.Y + third.Rectangle.Height / 2) * diagram.Zoom + diagram.AutoScrollPosition.Y));
                    // Control's protected handlers are called through reflection, and virtual
                    // dispatch runs the diagram's own overrides.
                    typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(diagram, new object[] { new MouseEventArgs(MouseButtons.Left, 1, click.X, click.Y, 0) });
                    typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(diagram, new object[] { new MouseEventArgs(MouseButtons.Left, 1, click.X, click.Y, 0) });
                    // The item type is not known here, so its Id property is read through
                    // reflection.
                    Assert.Equal(ResultFixture.UnitIds[2], units.SelectedItem.GetType().GetProperty("Id").GetValue(units.SelectedItem));
                }
            });
        }
    }
}
