/*
 * Tests plotting end to end. The player form opens the fixture archive through its constructor
 * path, and the tests load the trend chart and open a histogram window from a grid double-click.
 * They also check histogram counts, statistics and CSV export, render saved plots to PNG, and
 * cover axis and series validation, editor trendlines, rereading a saved plot for a shorter range,
 * and the size limits of compositions. Get reads private fields of the form by name. Pump fails
 * the test if its condition is not met within its time limit. TwoSeriesPlot builds the time plot
 * of fixture columns 0 and 6 that several tests share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Results;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using Xunit;

namespace Tests
{
    /// <summary>Trend plots, the plot editor, saved plots, compositions, histograms and image export.</summary>
    public class PlotTests
    {
        /// <summary>
        /// The lookup uses the owner's runtime type, so it finds fields declared on that class and
        /// not private fields of its base classes.
        /// </summary>
        private static T Get<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Unlike PumpUntil in the playback tests, this asserts at the end, so a timeout of 40
        /// seconds by default fails the test.
        /// </summary>
        private static void Pump(Func<bool> done, int seconds = 40)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        /// <summary>Opens the fixture archive in the player window as the program's start does.</summary>
        private static MainForm OpenPlayer(string path)
        {
            // Answering No to every confirmation keeps a modal prompt from blocking the test
            // thread.
            var form = new MainForm(path) { ConfirmResult = () => DialogResult.No };
            form.Show();
            // Both the reader and the session must exist before the archive counts as open.
            Pump(() => Get<ResultArchiveReader>(form, "archiveReader") != null && Get<ResultArchive>(form, "archiveSession") != null);
            return form;
        }

        /// <summary>A time plot of two fixture columns, as the trend chart would capture it.</summary>
        private static SavedPlot TwoSeriesPlot()
        {
            // AutoX is off and XMaximum matches ToSeconds, so the stored x range is 0 to 300
            // seconds.
            var plot = new SavedPlot { Name = "p", Title = "p", IsTimeSeries = true, ToSeconds = 300, AutoX = false, XMaximum = 300 };
            foreach (int column in new[] { 0, 6 })
                plot.Series.Add(new SavedPlotSeries
                {
                    VariableId = ResultFixture.Manifest().Variables[column].Id, Label = "c" + column, Unit = "t/h",
                    X = Enumerable.Range(0, ResultFixture.Samples).Select(s => s * 10.0).ToArray(),
                    Y = Enumerable.Range(0, ResultFixture.Samples).Select(s => ResultFixture.Value(column, s)).ToArray(),
                    Empty = new bool[ResultFixture.Samples]
                });
            return plot;
        }

        [Fact]
        public void TwoSeriesAddedToTheTrendPlotCarryTheArchivePoints()
        {
            UiThread.Run(() =>
            {
                var manifest = ResultFixture.Manifest();
                using (MainForm form = OpenPlayer(ResultFixture.Write(ResultFixture.NewDirectory())))
                {
                    var added = form.AddVariablesAsync(new[] { manifest.Variables[0].Id, manifest.Variables[6].Id }, true);
                    Pump(() => added.IsCompleted);
                    Chart chart = Get<Chart>(form, "mainChart");
                    Assert.Equal(2, chart.Series.Count);
                    for (int i = 0; i < 2; i++)
                    {
                        // The chart keeps the order of the requested ids, so series 0 is column 0
                        // and series 1 is column 6.
                        int column = i == 0 ? 0 : 6;
                        Assert.Equal(Enumerable.Range(0, ResultFixture.Samples).Select(s => s * 10.0), chart.Series[i].Points.Select(p => p.XValue));
                        Assert.Equal(Enumerable.Range(0, ResultFixture.Samples).Select(s => ResultFixture.Value(column, s)), chart.Series[i].Points.Select(p => p.YValues[0]));
                    }
                }
            });
        }

        [Fact]
        public void DoubleClickOnAGridRowOpensTheHistogramOfThatRowNotTheSavedPlotsWindow()
        {
            UiThread.Run(() =>
            {
                // Ids holding the marker the first section lists, so the selected unit's grid has a row.
                ResultManifest manifest = ResultFixture.Manifest();
                foreach (ResultVariable variable in manifest.Variables.Where(v => v.Name == "Flow"))
                    variable.Id = variable.OwnerId + "/" + StringTable.StringAt283() + "/flow";
                using (MainForm form = OpenPlayer(ResultFixture.Write(ResultFixture.NewDirectory(), manifest)))
                {
                    DataGridView grid = Get<DataGridView>(form, "sampleGrid");
                    Pump(() => grid.RowCount > 0);
                    // The current cell is set first, so the double-click acts on row 0 as the
                    // handler sees it.
                    grid.CurrentCell = grid[0, 0];
                    // The protected handler is called directly to raise the double-click without a
                    // real mouse gesture.
                    typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 0) });
                    HistogramForm window = Assert.Single(Get<List<HistogramForm>>(form, "panelList"));
                    object item = Get<ComboBox>(window, "_variable").SelectedItem;
                    // The item's type is not known here, so its Variable field is read through
                    // reflection; it must be column 0, the first unit's flow.
                    Assert.Equal(manifest.Variables[0].Id, ((ResultVariable)item.GetType().GetField("Variable").GetValue(item)).Id);
                    // The saved-plots document must stay closed, which shows the double-click went
                    // only to the histogram.
                    Assert.Null(Get<PlotEditorForm>(form, "activeDocument"));
                }
            });
        }

        [Fact]
        public void HistogramOfAKnownColumnHasItsCountsAndStatisticsAndTheCsvHoldsItsValues()
        {
            UiThread.Run(() =>
            {
                string path = ResultFixture.Write(ResultFixture.NewDirectory());
                ResultManifest manifest = ResultFixture.Manifest();
                ResultVariable variable = manifest.Variables[2];
                using (var window = new HistogramForm(path, manifest, variable.Id, variable.OwnerId, false, 0))
                {
                    window.Show();
                    // Plotting runs in the background, so the test waits for the single series and
                    // for _busy to clear.
                    Get<Button>(window, "_plot").PerformClick();
                    Chart chart = Get<Chart>(window, "_chart");
                    Pump(() => chart.Series.Count == 1 && !Get<bool>(window, "_busy"));
                    // Values 200, 201.5 .. 245 in 20 bins of 2.25: two, one, two, ... and the maximum joins the last bin.
                    Assert.Equal(Enumerable.Range(0, 20).Select(k => k == 19 || k % 2 == 0 ? 2.0 : 1.0), chart.Series[0].Points.Select(p => p.YValues[0]));
                    string details = Get<Label>(window, "_details").Text;
                    double[] values = Enumerable.Range(0, ResultFixture.Samples).Select(s => ResultFixture.Value(2, s)).ToArray();
                    // The sample standard deviation divides by n − 1.
                    double deviation = Math.Sqrt(values.Sum(v => (v - values.Average()) * (v - values.Average())) / (values.Length - 1));
                    Assert.Contains(StringTable.IncludedCount() + "31", details);
                    // Evenly spaced values have their mean at the midpoint, (200 + 245) / 2 =
                    // 222.5.
                    Assert.Contains(StringTable.MeanValuePrefix() + "222.5" + StringTable.StandardDeviationPrefix(), details);
                    int start = details.IndexOf(StringTable.StandardDeviationPrefix()) + StringTable.StandardDeviationPrefix().Length;
                    // The deviation is the text between its prefix and the export-statistics
                    // label, parsed in invariant culture and compared to 9 decimal places.
                    Assert.Equal(deviation, double.Parse(details.Substring(start, details.IndexOf(StringTable.StatisticExportStatistics()) - start), CultureInfo.InvariantCulture), 9);

                    // The export step the form runs after its file dialog, with its default separator and decimal comma.
                    string csv = Path.Combine(Path.GetDirectoryName(path), "h.csv");
                    // The call exports column 2 over 0 to 300 seconds with ';' as separator and a
                    // decimal comma, and returns the number of rows written, here 31.
                    Assert.Equal(31, ResultAnalysis.ExportCsv(path, manifest.RunId, 2, csv, 0, 300, 1, "s", ';', true, CancellationToken.None));
                    string[] lines = File.ReadAllLines(csv);
                    // One header line plus the 31 data rows.
                    Assert.Equal(32, lines.Length);
                    // Each row is the time in whole seconds and then the round-trip value with its
                    // point turned into a comma; the time is expected in invariant form.
                    Assert.Equal(values.Select((v, s) => (s * 10).ToString(CultureInfo.InvariantCulture) + ";" + v.ToString("R", CultureInfo.InvariantCulture).Replace('.', ',')), lines.Skip(1));
                }
            });
        }

        [Fact]
        public void HistogramWithNoValuesInItsRangeShowsTheProgramsMessage()
        {
            UiThread.Run(() =>
            {
                string path = ResultFixture.Write(ResultFixture.NewDirectory());
                ResultManifest manifest = ResultFixture.Manifest();
                using (var window = new HistogramForm(path, manifest, manifest.Variables[2].Id, manifest.Variables[2].OwnerId, false, 0))
                {
                    window.Show();
                    // No sample lies between 1 and 9 seconds, since the fixture's samples fall on
                    // 0 and 10.
                    window.SetTimeRange(1, 9);
                    Get<Button>(window, "_plot").PerformClick();
                    Pump(() => Get<Label>(window, "_status").Text == StringTable.NoValidHistogramValues());
                    Assert.Empty(Get<Chart>(window, "_chart").Series);
                }
            });
        }

        [Fact]
        public void SavedPlotRendersToAPngOfTheAskedSize()
        {
            UiThread.Run(() =>
            {
                string file = Path.Combine(ResultFixture.NewDirectory(), "plot.png");
                // The steps PlotRenderer.ExportImage takes after its size and file dialogs.
                using (var image = new CustomChart { Size = new Size(900, 420) })
                {
                    // The image is rendered and saved at the control's own size, which the PNG
                    // check confirms.
                    PlotRenderer.Render(image, TwoSeriesPlot());
                    image.SaveImage(file, ChartImageFormat.Png);
                }
                using (var png = Image.FromFile(file))
                    Assert.Equal(new Size(900, 420), png.Size);
                // Independent panes with an automatic x range share the range of the data, not
                // the stored limits.
                var independent = TwoSeriesPlot(); independent.AutoX = true; independent.XMaximum = 1; independent.IndependentScales = true;
                using (var chart = new CustomChart())
                {
                    PlotRenderer.Render(chart, independent);
                    Assert.All(chart.ChartAreas, area => Assert.Equal(new[] { 0.0, 300.0 }, new[] { area.AxisX.Minimum, area.AxisX.Maximum }));
                }
            });
        }

        [Fact]
        public void InvalidAxisRangeIsRefusedByTheEditorAndTheRenderer()
        {
            UiThread.Run(() =>
            {
                using (var editor = new PlotEditorForm2(TwoSeriesPlot(), 2))
                {
                    // Turning off AutoY makes the manual limits apply, and a minimum equal to the
                    // maximum is an empty range.
                    Get<CheckBox>(editor, "AutoY").Checked = false;
                    Get<NumericUpDown>(editor, "YMinimum").Value = 5;
                    Get<NumericUpDown>(editor, "YMaximum").Value = 5;
                    // Commit refuses the range, leaves Apply disabled and shows the range message.
                    Assert.False((bool)typeof(PlotEditorForm2).GetMethod("Commit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, null));
                    Assert.False(Get<Button>(editor, "Apply").Enabled);
                    Assert.Equal(StringTable.InvalidAxisRangeMessage(), Get<Label>(editor, "Message").Text);
                }
                // A secondary minimum of 2 above its maximum of 1 is refused with its own message.
                var plot = TwoSeriesPlot(); plot.AutoY2 = false; plot.Y2Minimum = 2; plot.Y2Maximum = 1;
                Assert.Equal(StringTable.InvalidSecondaryAxisRangeMessage(), Assert.Throws<InvalidDataException>(() => PlotRenderer.Validate(new List<SavedPlot> { plot })).Message);
                // A logarithmic axis cannot start at 0, so that range is refused too.
                plot = TwoSeriesPlot(); plot.LogX = true; plot.XMinimum = 0;
                Assert.Equal(StringTable.InvalidAxisRangeMessage(), Assert.Throws<InvalidDataException>(() => PlotRenderer.Validate(new List<SavedPlot> { plot })).Message);
                // Adding 63 copies brings the plot to 65 series, which Validate refuses as a
                // whole.
                plot = TwoSeriesPlot(); plot.Series.AddRange(Enumerable.Range(0, 63).Select(_ => plot.Series[0]));
                Assert.Equal(StringTable.InvalidPlotMessage(), Assert.Throws<InvalidDataException>(() => PlotRenderer.Validate(new List<SavedPlot> { plot })).Message);
            });
        }

        [Fact]
        public void EditorTrendlineAndMovingAverageAreDrawnAndKept()
        {
            UiThread.Run(() =>
            {
                var plot = TwoSeriesPlot();
                plot.Series[0].Trendline = PlotTrendline.Linear;
                plot.Series[1].Trendline = PlotTrendline.MovingAverage; plot.Series[1].MovingAveragePeriod = 3;
                using (var editor = new PlotEditorForm2(plot, 1))
                {
                    Chart preview = Get<Chart>(editor, "Preview");
                    // Only TrendlineSeries are counted, one for each plotted series.
                    TrendlineSeries[] trends = preview.Series.OfType<TrendlineSeries>().ToArray();
                    Assert.Equal(2, trends.Length);
                    // Column 0 rises 1.5 per 10 s, so the fitted line runs from 0 to 45.
                    Assert.Equal(new[] { 0.0, 45.0 }, trends[0].Points.Select(p => Math.Round(p.YValues[0], 9)));
                    // The third point is the first full window: (600 + 601.5 + 603) / 3.
                    Assert.Equal(new[] { true, true, false }, trends[1].Points.Take(3).Select(p => p.IsEmpty));
                    Assert.Equal(601.5, trends[1].Points[2].YValues[0], 9);
                    // Capturing the preview keeps the second series' moving-average setting.
                    Assert.Equal(PlotTrendline.MovingAverage, SavedPlot.Capture(preview, "c", 0, 300).Series[1].Trendline);
                }
            });
        }

        [Fact]
        public void SavedPlotRereadForAShorterRangeHoldsTheArchivePoints()
        {
            UiThread.Run(() =>
            {
                string path = ResultFixture.Write(ResultFixture.NewDirectory());
                ResultManifest manifest;
                // The manifest is read from the archive, and the reader is closed before the plot
                // is reread.
                using (var reader = new ResultArchiveReader(path)) manifest = reader.Manifest;
                // Reading 0 to 100 seconds gives samples at 0, 10, ..., 100, which is 11 points
                // per series.
                var read = PlotReader.ReadAsync(path, manifest, TwoSeriesPlot(), 0, 100, 0, CancellationToken.None);
                Pump(() => read.IsCompleted);
                SavedPlotSeries series = read.Result.Plot.Series[1];
                Assert.Equal(Enumerable.Range(0, 11).Select(s => s * 10.0), series.X);
                Assert.Equal(Enumerable.Range(0, 11).Select(s => ResultFixture.Value(6, s)), series.Y);
                // The plot's stored x maximum follows the reread range, 100 rather than 300.
                Assert.Equal(100, read.Result.Plot.XMaximum);
            });
        }

        [Fact]
        public void CompositionStacksAndOverlaysSavedPlotsWithinItsLimits()
        {
            UiThread.Run(() =>
            {
                // Two panels are stacked under one title, and one shaded band covers 50 to 120
                // seconds.
                var composition = new ChartComposition { Title = "c", Panels = { new CompositionPanel { Plot = TwoSeriesPlot() }, new CompositionPanel { Plot = TwoSeriesPlot() } } };
                composition.Bands.Add(new CompositionBand { Label = "b", StartSeconds = 50, EndSeconds = 120, ColorArgb = Color.SlateGray.ToArgb() });
                using (Bitmap stacked = composition.RenderBitmap())
                    Assert.Equal(new Size(1700, 70 + 310 * 2 + 130), stacked.Size);
                composition.Layout = CompositionLayout.Overlay;
                using (Bitmap overlay = composition.RenderBitmap())
                    Assert.Equal(1700, overlay.Width);
                // Twelve copies make 13 bands, which is refused; RemoveRange then goes back to the
                // single band.
                composition.Bands.AddRange(Enumerable.Range(0, 12).Select(_ => composition.Bands[0]));
                Assert.Throws<InvalidDataException>(() => composition.RenderBitmap());
                composition.Bands.RemoveRange(1, 12);
                // Seven more panels make nine, which rendering refuses as well.
                composition.Panels.AddRange(Enumerable.Range(0, 7).Select(_ => new CompositionPanel { Plot = TwoSeriesPlot() }));
                Assert.Throws<InvalidDataException>(() => composition.RenderBitmap());
            });
        }
    }
}
