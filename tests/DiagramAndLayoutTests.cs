/*
 * Drives the main form on a result written by ResultFixture and checks the diagram, layout saving
 * and validation, the archive copy, the canvas image, the arrange menu and the overview chart's
 * units. All six tests run inside UiThread.Run and open the form through Open, which pumps Windows
 * messages until the archive reader is set and opening has ended. Private fields and methods are
 * reached by name through Get and Call, so renaming one of them breaks these tests at run time.
 * Work that finishes later is awaited with Pump, and modal dialogs are answered by a timer whose
 * ticks run inside the dialog's own message loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Results;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using SelsaTix.GraphLib;
using SelsaTixWarp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The diagram's look, layouts, save archive as and export, each on a result opened
    /// the way the program opens it (the form's argument).
    /// </summary>
    public class DiagramAndLayoutTests
    {
        /// <summary>
        /// Reads a non-public instance field by name; if no field has that name, GetField returns
        /// null and the test fails with a NullReferenceException.
        /// </summary>
        private static object Get(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Invokes a non-public instance method by name; an exception thrown inside it reaches the
        /// test wrapped in a TargetInvocationException.
        /// </summary>
        private static object Call(object owner, string name, params object[] args) => owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);

        private static void Pump(Func<bool> done)
        {
            // Up to 500 rounds of 20 ms sleep plus event handling, so a condition gets roughly ten
            // seconds before the assertion below fails the test.
            for (int i = 0; i < 500 && !done(); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(done());
        }

        /// <summary>Starts the form on a result as the program does and waits until it is shown.</summary>
        private static MainForm Open(string path)
        {
            // Rethrowing from ReportError makes an error the form would only report fail the test
            // instead.
            MainForm form = new MainForm(path) { ReportError = ex => throw ex };
            form.Show();
            // The form is ready once archiveReader is set and isOpeningWorkspace is false; both
            // are needed, since the reader is set before opening has ended.
            Pump(() => Get(form, "archiveReader") != null && !(bool)Get(form, "isOpeningWorkspace"));
            return form;
        }

        private static FlowsheetView Diagram(MainForm form) => (FlowsheetView)Get(form, "Diagram");

        /// <summary>
        /// Matches a shape by the Id of its EquipmentWarp tag to the fixture's unit id at that
        /// index; Single throws if there is no such shape or more than one.
        /// </summary>
        private static Shape Unit(FlowsheetView view, int index) => view.EquipmentShapes.Single(s => ((EquipmentWarp)s.Tag).Id == ResultFixture.UnitIds[index]);

        [Fact]
        public void MovedUnitSavedIntoTheArchiveIsWhereItWasAfterReopening()
        {
            UiThread.Run(() =>
            {
                string path = ResultFixture.Write(ResultFixture.NewDirectory());
                using (MainForm form = Open(path))
                {
                    Shape unit = Unit(Diagram(form), 1);
                    unit.Rectangle = new RectangleF(333, 222, unit.Width, unit.Height);
                    // Ctrl+S
                    Call(form, "SaveLayout", false);
                    // The save completes later; pendingSave going back to null marks its end,
                    // after which nothing may be left unsaved.
                    Pump(() => Get(form, "pendingSave") == null);
                    Assert.False((bool)Call(form, "HasUnsavedChanges"));
                }
                // The layout is read straight from the archive after the form is disposed, before
                // reopening shows it again.
                Assert.Equal(333, PlayerLayoutStore.Read(path).Equipment.Single(e => e.Id == ResultFixture.UnitIds[1]).X);
                using (MainForm form = Open(path))
                    Assert.Equal(new PointF(333, 222), Unit(Diagram(form), 1).Rectangle.Location);
            });
        }

        [Fact]
        public void LayoutWhoseUnitsDoNotMatchTheResultIsRefused()
        {
            UiThread.Run(() =>
            {
                string path = ResultFixture.Write(ResultFixture.NewDirectory());
                using (MainForm form = Open(path))
                {
                    ResultManifest manifest = ((ResultArchiveReader)Get(form, "archiveReader")).Manifest;
                    PlayerLayout layout = Diagram(form).CaptureLayout(manifest);
                    // The unchanged capture must pass, so each refusal below comes only from its
                    // own change.
                    LayoutFile.Validate(layout, manifest);
                    layout.Equipment[0].Id = "other-unit";
                    Assert.Throws<InvalidDataException>(() => LayoutFile.Validate(layout, manifest));
                    // A fresh capture each time, because the previous one was altered.
                    layout = Diagram(form).CaptureLayout(manifest);
                    layout.Equipment.RemoveAt(2);
                    Assert.Throws<InvalidDataException>(() => LayoutFile.Validate(layout, manifest));
                    layout = Diagram(form).CaptureLayout(manifest);
                    layout.Equipment[2].Ports.RemoveAt(0);
                    Assert.Throws<InvalidDataException>(() => LayoutFile.Validate(layout, manifest));
                }
            });
        }

        [Fact]
        public void SaveArchiveAsWritesAnArchiveTheReaderValidates()
        {
            UiThread.Run(() =>
            {
                string directory = ResultFixture.NewDirectory();
                string path = ResultFixture.Write(directory), copy = Path.Combine(directory, "copy" + ResultFixture.ResultArchiveExtension);
                using (MainForm form = Open(path))
                {
                    Unit(Diagram(form), 0).Rectangle = new RectangleF(500, 400, 110, 65);
                    // What Ctrl+Shift+S runs once the dialog names the copy.
                    ResultArchive session = (ResultArchive)Get(form, "archiveSession");
                    // Writes the copy from the session's archive file, with the run id and the
                    // layout serialized after the move above.
                    MainForm.WriteArchiveSafely(session.Path, copy, ((ResultArchiveReader)Get(form, "archiveReader")).Manifest.RunId, (byte[])Call(form, "SerializeLayout"));
                }
                using (ResultArchiveReader reader = new ResultArchiveReader(copy))
                {
                    reader.ValidateAllBlocks();
                    Assert.Equal(ResultFixture.Samples, reader.Manifest.SampleCount);
                }
                Assert.Equal(500, PlayerLayoutStore.Read(copy).Equipment.Single(e => e.Id == ResultFixture.UnitIds[0]).X);
                // The original archive has no stored layout, so the move went into the copy only.
                Assert.Null(PlayerLayoutStore.Read(path));
            });
        }

        [Fact]
        public void CanvasBitmapHasTheCanvasSize()
        {
            UiThread.Run(() =>
            {
                string directory = ResultFixture.NewDirectory();
                using (MainForm form = Open(ResultFixture.Write(directory)))
                {
                    FlowsheetView view = Diagram(form);
                    string file = Path.Combine(directory, "canvas.png");
                    // The export dialog takes the file name and saves; any later dialog (an error) is cancelled.
                    bool named = false;
                    // SaveCanvasImage blocks in the dialog's modal loop, and this timer's ticks
                    // run inside that loop, which is what lets it fill in the dialog.
                    var timer = new Timer { Interval = 100 };
                    timer.Tick += delegate
                    {
                        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToArray())
                        {
                            if (named) { dialog.DialogResult = DialogResult.Cancel; continue; }
                            named = true;
                            // The file name is typed into the combo box that shows that text, then
                            // Save is clicked.
                            dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "Player模型").Text = file;
                            dialog.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                        }
                    };
                    timer.Start();
                    Call(form, "SaveCanvasImage");
                    // Disposed once the dialog has returned, so no tick touches a later window.
                    timer.Dispose();
                    using (Bitmap bitmap = new Bitmap(file))
                        Assert.Equal(view.AutoScrollMinSize, bitmap.Size);
                }
            });
        }
        [Fact]
        public void ArrangeMenuAlignsTheSelectedUnitsAndDistributesOnlyThreeOrMore()
        {
            UiThread.Run(() =>
            {
                using (MainForm form = Open(ResultFixture.Write(ResultFixture.NewDirectory())))
                {
                    FlowsheetView view = Diagram(form);
                    // The diagram's context menu moves to the view that opening a result puts in place.
                    Assert.NotNull(view.ContextMenuStrip);
                    ToolStripMenuItem arrange = ((ToolStrip)Get(form, "toolStrip")).Items.OfType<ToolStripDropDownItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>())
                        .Single(i => i.DropDownItems.Cast<ToolStripItem>().Any(c => c.Text == App.Strings.StringTable.StringAt639()));
                    view.SelectShape(Unit(view, 2));
                    // Selecting unit 2 and inverting leaves the other units selected; the expected
                    // states below show the last two items, the ones that per the test's name need
                    // three or more units, disabled.
                    view.InvertSelection();
                    // The drop-down is opened before Enabled is read, so states that are set when
                    // it opens are in place.
                    arrange.ShowDropDown();
                    Assert.Equal(new[] { true, true, true, true, true, true, true, true, false, false }, arrange.DropDownItems.Cast<ToolStripItem>().Select(i => i.Enabled));
                    arrange.HideDropDown();
                    arrange.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == App.Strings.StringTable.StringAt639()).PerformClick();
                    // Units 0 and 1 are aligned to X = 40, while unit 2, not selected, stays at
                    // 440.
                    Assert.Equal(new[] { 40f, 40f, 440f }, Enumerable.Range(0, 3).Select(i => Unit(view, i).Rectangle.X));
                }
            });
        }

        [Fact]
        public void UnitsBoxAndComponentsButtonSwitchTheOverviewScaleAndAggregateCurves()
        {
            UiThread.Run(() =>
            {
                using (MainForm form = Open(ResultFixture.Write(ResultFixture.NewDirectory())))
                {
                    var axis = ((System.Windows.Forms.DataVisualization.Charting.Chart)Get(form, "overviewChart")).ChartAreas[0].AxisX;
                    // The title first has to show kVA; only then does switching the box to index 1
                    // show whether the title changes to MVA.
                    Pump(() => axis.Title.Contains("kVA"));
                    ((ToolStripComboBox)Get(form, "sizeUnitBox")).SelectedIndex = 1;
                    Pump(() => axis.Title.Contains("MVA"));
                    Assert.True((bool)Get(form, "sizesInMva"));
                    ((ToolStripButton)Get(form, "componentCurvesButton")).PerformClick();
                    // The components button switches the chart into aggregate mode.
                    Assert.True((bool)Get(form, "aggregateMode"));
                }
            });
        }
    }
}
