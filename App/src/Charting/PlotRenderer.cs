/*
 * Checks saved plot definitions against fixed limits and draws them into a chart control, either
 * as one shared chart area with primary and secondary y-axes or as vertically stacked panes with
 * one y-axis per curve. Render validates its plot, resets the chart, and builds the area, legend,
 * title and data series. It then appends derived trendline series after all data series, so the
 * series at position i still matches saved curve i. RenderIndependent reuses Render for the shared
 * build, moves each series into its own pane, and stores a clone of the plot on the chart.
 * ExportImage asks for a pixel size and a file name, redraws a captured definition into an
 * off-screen chart of that size, and writes it as PNG through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using FENTEVIK.Player;

namespace Charting
{
    /// <summary>
    /// Render casts its Chart argument to CustomChart on every call, so passing any other Chart
    /// type throws InvalidCastException.
    /// </summary>
    internal static class PlotRenderer
    {
        /// <summary>
        /// Rejects NaN and both infinities. Comparisons such as FontSize &lt; 6 are false for NaN,
        /// so without this check a NaN would slip past every range test.
        /// </summary>
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Throws InvalidDataException at the first plot, series or range that breaks a limit, and
        /// afterwards if the plots hold more than 500000 points in total; a null list passes. Null
        /// optional strings are measured through the StringTable fallback instead of throwing.
        /// </summary>
        public static void Validate(List<SavedPlot> plots)
        {
            if (plots == null) return;
            // The plot count is checked before any plot is walked, so more than 100 plots fails
            // without their contents being read.
            if (plots.Count > 100) throw new System.IO.InvalidDataException(StringTable.TooManyPlotsMessage());
            // The running total is compared only after every plot has passed, so the points limit
            // is reported only when no single plot is invalid on its own.
            long points = 0;
            foreach (SavedPlot s in plots)
            {
                // Because && binds tighter than ||, the TimeUnitIndex range of 0 to 6 applies only
                // to time series. The time range accepts FromSeconds equal to ToSeconds, for
                // example 0 to 0, but rejects 10 to 5.
                if (s == null || s.Series == null || s.Series.Count > 64 ||
                    s.Name == null || s.Name.Length > 1000 || (s.Title ?? StringTable.StringAt23()).Length > 4000 ||
                    (s.Notes ?? StringTable.StringAt23()).Length > 16000 || (s.XTitle ?? StringTable.StringAt23()).Length > 1000 ||
                    (s.YTitle ?? StringTable.StringAt23()).Length > 1000 || (s.Y2Title ?? StringTable.StringAt23()).Length > 1000 ||
                    s.IsTimeSeries && (s.TimeUnitIndex < 0 || s.TimeUnitIndex > 6) ||
                    !Finite(s.FontSize) || s.FontSize < 6 || s.FontSize > 48 ||
                    !Enum.IsDefined(typeof(Docking), s.LegendPosition) ||
                    !Finite(s.FromSeconds) || !Finite(s.ToSeconds) ||
                    s.FromSeconds < 0 || s.ToSeconds < s.FromSeconds)
                    throw new System.IO.InvalidDataException(StringTable.InvalidPlotMessage());
                // Each axis format is optional and is checked by its own Validate only when
                // present.
                s.XFormat?.Validate();
                s.YFormat?.Validate();
                s.Y2Format?.Validate();
                // A fixed range must be finite and strictly increasing, and with a logarithmic
                // x-axis its minimum must be above zero. For example, XMinimum 0 with LogX fails,
                // while 0.1 to 100 passes. Ranges are checked only when automatic scaling is off.
                if (!s.AutoX && (!Finite(s.XMinimum) || !Finite(s.XMaximum) ||
                    s.XMaximum <= s.XMinimum || s.LogX && s.XMinimum <= 0) ||
                    !s.AutoY && (!Finite(s.YMinimum) || !Finite(s.YMaximum) || s.YMaximum <= s.YMinimum))
                    throw new System.IO.InvalidDataException(StringTable.InvalidAxisRangeMessage());
                // The secondary axis has its own message, so a bad right-hand range can be told
                // apart from a bad primary one.
                if (!s.AutoY2 && (!Finite(s.Y2Minimum) || !Finite(s.Y2Maximum) || s.Y2Maximum <= s.Y2Minimum))
                    throw new System.IO.InvalidDataException(StringTable.InvalidSecondaryAxisRangeMessage());
                foreach (SavedPlotSeries item in s.Series)
                {
                    // X, Y and Empty are parallel arrays read with one index in Render, so all
                    // three must have the same length. Enum fields are checked with IsDefined
                    // because they can hold any integer, and Render later converts Type to a chart
                    // type by name. MovingAveragePeriod is checked even when no trendline is set.
                    if (item == null || item.X == null || item.Y == null || item.Empty == null ||
                        item.X.Length != item.Y.Length || item.X.Length != item.Empty.Length ||
                        item.X.Length > 20000 || item.Width < 1 || item.Width > 12 ||
                        item.MarkerSize < 0 || item.MarkerSize > 30 ||
                        !Enum.IsDefined(typeof(PlotSeriesStyle), item.Type) ||
                        !Enum.IsDefined(typeof(MarkerStyle), item.Marker) ||
                        !Enum.IsDefined(typeof(ChartDashStyle), item.Dash) ||
                        !Enum.IsDefined(typeof(PlotTrendline), item.Trendline) ||
                        item.MovingAveragePeriod < 2 || item.MovingAveragePeriod > 1000 ||
                        (item.Label ?? StringTable.StringAt23()).Length > 4000 ||
                        item.X.Any(value => !Finite(value)) ||
                        item.Y.Any(value => !Finite(value)))
                        throw new System.IO.InvalidDataException(StringTable.InvalidSeriesMessage());
                    // Only series that passed add to the total, which sums X lengths. For example,
                    // two series of 20000 and 15000 points add 35000.
                    points += item.X.Length;
                }
            }
            if (points > 500000) throw new System.IO.InvalidDataException(StringTable.TooManyPointsMessage());
        }

        /// <summary>
        /// Redraws the whole chart from one saved plot.
        /// </summary>
        public static void Render(Chart chart, SavedPlot plot)
        {
            // Validation runs before anything is cleared, so an invalid plot throws and the
            // previous drawing stays as it was.
            Validate(new List<SavedPlot> { plot });
            // Independent plots are handed off whole. Otherwise the stored independent plot and
            // pane bindings are dropped, so the chart no longer counts as a pane chart.
            if (plot.IndependentScales) { RenderIndependent((CustomChart)chart, plot); return; }
            ((CustomChart)chart).independentPlot = null;
            ((CustomChart)chart).areaBindings.Clear();

            // source is the same object as plot here. The chart's time unit index is set only for
            // time series and is cleared to null otherwise.
            SavedPlot source = plot;
            ((CustomChart)chart).timeUnitIndex = plot.IsTimeSeries ? (int?)plot.TimeUnitIndex : null;
            // BeginInit and EndInit bracket the rebuild, and the finally block ends initialization
            // even when a step throws.
            chart.BeginInit();
            try
            {
                // All four collections are emptied so nothing from an earlier render survives;
                // legends and titles are rebuilt below only when the plot asks for them.
                chart.Series.Clear(); chart.ChartAreas.Clear(); chart.Legends.Clear(); chart.Titles.Clear();
                // Optional colors are stored as ARGB integers. A null value falls back to white
                // here and for the plot area, to transparent for the legend, and to black for the
                // title.
                chart.BackColor = source.ChartFill != null
                    ? Color.FromArgb(source.ChartFill.Value) : Color.White;
                var area = new ChartArea(StringTable.StringAt86());
                area.AxisX.Title = source.XTitle ?? StringTable.StringAt23();
                area.AxisY.Title = source.YTitle ?? StringTable.StringAt23();
                area.AxisY2.Title = source.Y2Title ?? StringTable.StringAt23();
                // The right-hand axis draws no grid of its own and is switched on only when at
                // least one series is bound to it.
                area.AxisY2.MajorGrid.Enabled = false;
                area.AxisY2.Enabled = source.Series.Any(s => s.RightAxis)
                    ? AxisEnabled.True : AxisEnabled.False;
                area.AxisX.IsLogarithmic = source.LogX;
                area.AxisX.MajorGrid.LineColor = area.AxisY.MajorGrid.LineColor = Color.FromArgb(225, 230, 236);
                area.AxisX.LabelStyle.Format = area.AxisY.LabelStyle.Format = StringTable.StringAt353();
                // Axis titles use the plot font size, while tick labels are one point smaller but
                // never below 7. FontSize 6 gives labels of 7, and 12 gives 11.
                area.AxisX.TitleFont = area.AxisY.TitleFont = area.AxisY2.TitleFont =
                    new Font(StringTable.StringAt121(), source.FontSize);
                area.AxisX.LabelStyle.Font = area.AxisY.LabelStyle.Font = area.AxisY2.LabelStyle.Font =
                    new Font(StringTable.StringAt121(), Math.Max(7, source.FontSize - 1));
                area.BackColor = source.PlotFill != null ? Color.FromArgb(source.PlotFill.Value) : Color.White;
                // Formats are applied before the fixed ranges below, so explicit limits are set
                // after whatever a format applies to the axis.
                source.XFormat?.ApplyTo(area.AxisX);
                source.YFormat?.ApplyTo(area.AxisY);
                source.Y2Format?.ApplyTo(area.AxisY2);
                // Without a fixed range, the axis keeps its default automatic limits.
                if (!source.AutoX)
                {
                    area.AxisX.Minimum = source.XMinimum;
                    area.AxisX.Maximum = source.XMaximum;
                }
                if (!source.AutoY)
                {
                    area.AxisY.Minimum = source.YMinimum;
                    area.AxisY.Maximum = source.YMaximum;
                }
                if (!source.AutoY2)
                {
                    area.AxisY2.Minimum = source.Y2Minimum;
                    area.AxisY2.Maximum = source.Y2Maximum;
                }
                chart.ChartAreas.Add(area);
                if (source.ShowLegend)
                {
                    var legend = new Legend(StringTable.PrimaryLegendName())
                    {
                        Docking = source.LegendPosition,
                        Font = new Font(StringTable.StringAt121(), source.FontSize),
                        BackColor = source.LegendFill != null ? Color.FromArgb(source.LegendFill.Value) : Color.Transparent
                    };
                    // Docking the legend inside the plot needs the area's name, which is why the
                    // area is created first.
                    if (source.LegendInside)
                    {
                        legend.DockedToChartArea = area.Name;
                        legend.IsDockedInsideChartArea = true;
                    }
                    chart.Legends.Add(legend);
                }
                // The title is added whenever there is text, and ShowTitle only sets Visible. A
                // hidden title therefore stays in Titles and is still repositioned in pane mode.
                if (!string.IsNullOrEmpty(source.Title))
                    chart.Titles.Add(new Title(source.Title)
                    {
                        ForeColor = source.TitleColor != null ? Color.FromArgb(source.TitleColor.Value) : Color.Black,
                        Font = new Font(StringTable.StringAt121(), source.FontSize + 2, FontStyle.Bold),
                        Visible = source.ShowTitle
                    });
                // Series names use a 1-based counter, so the first is the prefix plus 1; the same
                // text is the legend entry when a series has no label.
                int seriesIndex = 0;
                foreach (SavedPlotSeries item in source.Series)
                {
                    // Tag carries a ResultVariable only when the series has a variable id.
                    // ChartType is found by matching the PlotSeriesStyle name against
                    // SeriesChartType, so Enum.Parse throws ArgumentException for a style without
                    // a chart type of the same name.
                    var series = new Series(StringTable.SeriesNamePrefix() + (++seriesIndex))
                    {
                        ChartArea = area.Name,
                        Legend = source.ShowLegend ? StringTable.PrimaryLegendName() : StringTable.SecondaryLegendName(),
                        Tag = string.IsNullOrEmpty(item.VariableId)
                            ? null
                            : new FENTEVIK.Exchange.ResultVariable { Id = item.VariableId, Unit = item.Unit },
                        LegendText = item.Label ?? StringTable.SeriesNamePrefix() + seriesIndex,
                        YAxisType = item.RightAxis ? AxisType.Secondary : AxisType.Primary,
                        ChartType = (SeriesChartType)Enum.Parse(typeof(SeriesChartType), item.Type.ToString()),
                        Color = item.Color,
                        BorderWidth = item.Width,
                        BorderDashStyle = item.Dash,
                        IsValueShownAsLabel = item.ShowValues,
                        LabelFormat = StringTable.StringAt353(),
                        MarkerSize = item.MarkerSize,
                        MarkerStyle = item.Marker,
                        Enabled = item.Visible,
                        IsVisibleInLegend = source.ShowLegend
                    };
                    // Points keep their stored order and empty flags. With a logarithmic x-axis,
                    // any x at or below zero is skipped, since validation only demands a positive
                    // minimum for a fixed range.
                    for (int i = 0; i < item.X.Length; i++)
                    {
                        if (source.LogX && item.X[i] <= 0) continue;
                        int point = series.Points.AddXY(item.X[i], item.Y[i]);
                        series.Points[point].IsEmpty = item.Empty[i];
                    }
                    chart.Series.Add(series);
                }
                // Trendlines are added only after every data series, so chart.Series[index] is
                // still the data series for saved curve index; RenderIndependent relies on the
                // same order.
                for (int index = 0; index < source.Series.Count; index++)
                    if (source.Series[index].Trendline != PlotTrendline.None)
                        AddTrendlineSeries(chart, chart.Series[index], source.Series[index], index);
                ((CustomChart)chart).UpdateLogAxes();
                // UpdateLogAxes runs before the scale is recalculated, and DataChanged follows
                // once the data and scale are in place.
                area.RecalculateAxesScale();
                ((CustomChart)chart).DataChanged();
            }
            finally { chart.EndInit(); }
            // Invalidate runs after EndInit so the repaint sees the finished chart.
            chart.Invalidate();
        }

        /// <summary>
        /// Builds one dashed line series of width 2 that copies the area, axis, color, visibility
        /// and legend settings of its data series. It keeps that series in Tag so RenderIndependent
        /// can find it and move it with its curve. The name uses index + 1 to match the 1-based
        /// data series names.
        /// </summary>
        private static void AddTrendlineSeries(Chart chart, Series original, SavedPlotSeries saved, int index)
        {
            var trend = new TrendlineSeries(StringTable.TrendlineNamePrefix() + (index + 1))
            {
                Trendline = saved.Trendline,
                Period = saved.MovingAveragePeriod,
                ChartType = SeriesChartType.Line,
                ChartArea = original.ChartArea,
                Legend = original.Legend,
                YAxisType = original.YAxisType,
                Color = original.Color,
                BorderDashStyle = ChartDashStyle.Dash,
                BorderWidth = 2,
                Enabled = original.Enabled,
                IsVisibleInLegend = original.IsVisibleInLegend,
                LegendText = (saved.Label ?? original.Name) +
                    (saved.Trendline == PlotTrendline.Linear
                        ? StringTable.LinearTrendSuffix() : StringTable.MovingAverageSuffix()),
                Tag = original
            };
            // A linear trend is an ordinary least-squares line through the non-empty points, drawn
            // as one segment from the smallest to the largest x.
            if (saved.Trendline == PlotTrendline.Linear)
            {
                DataPoint[] source = original.Points.Where(p => !p.IsEmpty).ToArray();
                // At least two points are needed. If every x is equal the denominator is zero, the
                // slope is not finite, and no trend points are added.
                if (source.Length >= 2)
                {
                    // Example: points (1,2), (2,4) and (3,6) give centerX 2 and centerY 4, a
                    // denominator of 2 and a numerator of 4, so the slope is 2. The segment then
                    // runs from (1,2) to (3,6).
                    double centerX = source.Average(p => p.XValue), centerY = source.Average(p => p.YValues[0]);
                    double denominator = source.Sum(p => (p.XValue - centerX) * (p.XValue - centerX));
                    double slope = source.Sum(p => (p.XValue - centerX) * (p.YValues[0] - centerY)) / denominator;
                    if (Finite(slope))
                        foreach (double x in new[] { source.Min(p => p.XValue), source.Max(p => p.XValue) })
                        {
                            double y = centerY + slope * (x - centerX);
                            if (Finite(y)) trend.Points.AddXY(x, y);
                        }
                }
            }
            else
            {
                // A moving average keeps the last Period values in a queue with a running sum. An
                // empty point clears both, so averaging restarts after each gap.
                var window = new Queue<double>();
                double sum = 0.0;
                foreach (DataPoint point in original.Points)
                {
                    if (point.IsEmpty) { window.Clear(); sum = 0.0; }
                    else
                    {
                        window.Enqueue(point.YValues[0]);
                        sum += point.YValues[0];
                        // Once the queue holds one value more than Period, the oldest value leaves
                        // both the queue and the sum, keeping exactly Period values.
                        if (window.Count > trend.Period) sum -= window.Dequeue();
                    }
                    // Every source point gets a trend point at the same x, marked empty until the
                    // window is full. With Period 3 and y values 1, 2, 3, 4, the first two points
                    // are empty, then come 6/3 = 2 and 9/3 = 3.
                    double value = sum / trend.Period;
                    bool complete = window.Count == trend.Period && Finite(value);
                    int p = trend.Points.AddXY(point.XValue, complete ? value : 0); trend.Points[p].IsEmpty = !complete;
                }
            }
            // A trend with no drawable point is kept out of the legend but is still added to the
            // chart.
            trend.IsVisibleInLegend &= trend.Points.Any(p => !p.IsEmpty);
            chart.Series.Add(trend);
        }

        /// <summary>
        /// Throws InvalidOperationException when the chart has no series. The modal size dialog
        /// allows widths of 400 to 6000 and heights of 300 to 6000, defaulting to 1600 by 1000.
        /// </summary>
        public static void ExportImage(IWin32Window owner, Chart source)
        {
            if (source.Series.Count == 0)
                throw new InvalidOperationException(StringTable.NoSeriesToExportMessage());
            using (var sizeDialog = new Form
            {
                Text = StringTable.ExportImageTitle(), StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(350, 140), FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            })
            {
                var width = new NumericUpDown { Minimum = 400, Maximum = 6000,
                    Value = 1600, Location = new Point(100, 15), Width = 110 };
                var height = new NumericUpDown { Minimum = 300, Maximum = 6000,
                    Value = 1000, Location = new Point(100, 48), Width = 110 };
                var export = new Button { Text = StringTable.SaveButtonText(), DialogResult = DialogResult.OK,
                    Location = new Point(110, 95), Width = 110 };
                var cancel = new Button { Text = StringTable.CancelButtonText(), DialogResult = DialogResult.Cancel,
                    Location = new Point(230, 95) };
                sizeDialog.Controls.AddRange(new Control[] { new Label { Text = StringTable.WidthLabelText(),
                    AutoSize = true, Location = new Point(15, 18) },
                    new Label { Text = StringTable.HeightLabelText(), AutoSize = true,
                    Location = new Point(15, 51) }, width, height, export, cancel });
                sizeDialog.AcceptButton = export; sizeDialog.CancelButton = cancel;
                // Cancel ends quietly; the using block disposes the dialog either way.
                if (sizeDialog.ShowDialog(owner) != DialogResult.OK) return;
            // Each side may reach 6000, so the pixel count is capped separately at 16 million. For
            // example, 4000 by 4000 passes, while 6000 by 3000 is rejected.
            if (width.Value * height.Value > 16000000)
                throw new InvalidOperationException(StringTable.ImageTooLargeMessage());
            using (var dialog = new SaveFileDialog
            {
                Title = StringTable.ExportImageTitle(), Filter = StringTable.PngFileFilter(), DefaultExt = StringTable.PngDefaultExtension(),
                FileName = StringTable.DefaultImageFileName()
            })
            if (dialog.ShowDialog(owner) == DialogResult.OK)
            {
                // The image is always encoded as PNG, so only that extension is accepted, compared
                // without regard to case.
                if (!Path.GetExtension(dialog.FileName).Equals(StringTable.PngFileExtension(), StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException(StringTable.ImageNotPngMessage());
                using (var exportChart = new CustomChart { Size = new Size((int)width.Value, (int)height.Value) })
                {
                    // The chart is drawn again from a captured definition at the requested size
                    // instead of scaling the on-screen bitmap. A non-null independentPlot marks a chart
                    // drawn with independent panes.
                    if ((source as CustomChart)?.independentPlot != null)
                        RenderIndependent(exportChart, SavedPlot.Capture(source, StringTable.CaptureLegendName(), 0, 0));
                    else
                        Render(exportChart, SavedPlot.Capture(source, StringTable.CaptureLegendName(), 0, 0));
                    // The image goes first to a uniquely named temporary file beside the target,
                    // so a failure while drawing or saving leaves an existing target file
                    // untouched.
                    string temporary = dialog.FileName + StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt99();
                    try
                    {
                        exportChart.SaveImage(temporary, ChartImageFormat.Png);
                        // File.Replace needs an existing destination and File.Move fails when one
                        // exists, hence the branch. The finally block removes the temporary file
                        // if it is still there after a failure.
                        if (File.Exists(dialog.FileName))
                            File.Replace(temporary, dialog.FileName, null);
                        else File.Move(temporary, dialog.FileName);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
            }
            }
        }

        /// <summary>
        /// Draws the saved curves as vertically stacked panes that share only the
        /// x-axis. Every curve gets its own y-axis so independent magnitudes keep
        /// their own limits, units and ticks.
        /// </summary>
        internal static void RenderIndependent(CustomChart chart, SavedPlot plot)
        {
            // Render gets a clone with independent scales and the legend off, so it does not call
            // back here and builds one shared area holding the plain series.
            SavedPlot source = plot.Clone();
            source.IndependentScales = false; source.ShowLegend = false;
            // Render resets independentPlot and areaBindings, so both must be set after this call, not
            // before.
            Render(chart, source); // validate, clear, and create shared x-axis
            // No legend is shown in pane mode; curve labels travel in the area bindings below.
            chart.Legends.Clear();
            // This clone keeps IndependentScales true, and a non-null independentPlot is what
            // ExportImage checks to redraw with panes.
            SavedPlot stored = plot.Clone();
            stored.IndependentScales = true;
            chart.independentPlot = stored;
            // The area Render created becomes the first pane; every later curve gets a new area.
            ChartArea primary = chart.ChartAreas[0];
            // Only the first visible curve's pane shows the x-axis title, labels, line and ticks;
            // if no curve is visible, the first pane does.
            int xAxisPane = plot.Series.FindIndex(s => s.Visible);
            if (xAxisPane < 0) xAxisPane = 0;
            // With automatic x scaling every pane takes the range of all visible curves, so the
            // panes still share one x-axis; without two distinct values NaN leaves it automatic.
            double[] domain = plot.Series.Where(s => s.Visible).SelectMany(s => s.X).Where(x => !plot.LogX || x > 0).DefaultIfEmpty(double.NaN).ToArray();
            // Example: visible curves with x from 0 to 5 and from 2 to 10 give low 0 and high 10,
            // and every pane uses that range.
            double low = domain.Min(), high = domain.Max();
            for (int index = 0; index < plot.Series.Count; index++)
            {
                // Pairing series with saved curves by index depends on Render adding data series
                // before trendlines.
                Series series = chart.Series[index]; SavedPlotSeries saved = plot.Series[index];
                ChartArea area = index == 0 ? primary : new ChartArea(StringTable.IndependentAreaPrefix() + index);
                if (index > 0) chart.ChartAreas.Add(area);
                area.BackColor = Color.Transparent;
                area.AxisX.Minimum = !plot.AutoX ? plot.XMinimum : high > low ? low : double.NaN; area.AxisX.Maximum = !plot.AutoX ? plot.XMaximum : high > low ? high : double.NaN;
                area.AxisX.IsLogarithmic = plot.LogX;
                plot.XFormat?.ApplyTo(area.AxisX);
                // A curve on the right axis takes the secondary format and range settings, but in
                // its pane they go to the primary y-axis, since each pane has only one.
                PlotAxisFormat format = saved.RightAxis ? plot.Y2Format : plot.YFormat;
                if (format != null) format.ApplyTo(area.AxisY);
                area.AxisX.Title = index == xAxisPane ? plot.XTitle : StringTable.StringAt23();
                area.AxisX.LabelStyle.Enabled = index == xAxisPane;
                area.AxisX.LineWidth = index == xAxisPane ? 1 : 0;
                area.AxisX.MajorTickMark.Enabled = index == xAxisPane;
                area.AxisX.MinorTickMark.Enabled = false; area.AxisX.MajorGrid.Enabled = area.AxisX.MinorGrid.Enabled = false;
                area.AxisX.TitleFont = new Font(StringTable.StringAt121(), 8F); area.AxisX.LabelStyle.Font = new Font(StringTable.StringAt121(), 8F);
                // Each pane's y-axis draws no title, labels, ticks, line or grid, and does not
                // start from zero, so automatic limits follow the data.
                area.AxisY.IsStartedFromZero = false; area.AxisY.Title = StringTable.StringAt23();
                area.AxisY.LabelStyle.Enabled = false; area.AxisY.LineWidth = 0;
                area.AxisY.MajorTickMark.Enabled = area.AxisY.MinorTickMark.Enabled = false;
                area.AxisY.MajorGrid.Enabled = area.AxisY.MinorGrid.Enabled = false;
                area.AxisY2.Enabled = AxisEnabled.False;
                bool auto = saved.RightAxis ? plot.AutoY2 : plot.AutoY;
                // NaN keeps the axis automatic; otherwise the primary or secondary fixed limits
                // apply.
                area.AxisY.Minimum = auto ? double.NaN :
                    (saved.RightAxis ? plot.Y2Minimum : plot.YMinimum);
                area.AxisY.Maximum = auto ? double.NaN :
                    (saved.RightAxis ? plot.Y2Maximum : plot.YMaximum);
                // Every series moves to the primary axis of its own pane and leaves the legend.
                series.ChartArea = area.Name; series.YAxisType = AxisType.Primary;
                series.IsVisibleInLegend = false;
                // Colors come from ChartComposition by position and replace the saved series
                // color.
                Color color = ChartComposition.GetSeriesColor(index);
                series.Color = color;
                // Trendlines are found through the Tag reference set in AddTrendlineSeries, then
                // follow their curve into the pane and take its color.
                foreach (TrendlineSeries trendline in chart.Series.OfType<TrendlineSeries>().Where(s => s.Tag == series))
                {
                    trendline.ChartArea = area.Name; trendline.YAxisType = AxisType.Primary;
                    trendline.Color = color; trendline.IsVisibleInLegend = false;
                }
                // Only visible curves get a binding. showValueText is true when at least one point
                // is not marked empty.
                if (saved.Visible)
                    chart.areaBindings.Add(new CustomChart.AreaBinding
                    {
                        valueAxis = area.AxisY,
                        chartArea = area,
                        title = saved.Label,
                        unit = saved.Unit,
                        color = color,
                        showValueText = saved.Empty.Any(x => !x)
                    });
            }
            // LayoutAreas runs first, then every area, the first included, has its scale
            // recalculated.
            chart.LayoutAreas();
            foreach (ChartArea area in chart.ChartAreas) area.RecalculateAxesScale();
            // Titles span the full width in a band whose height, in percent, is 2200 divided by
            // the chart height and capped at 100. A 550 pixel chart gives 4 percent, and a height
            // of 0 counts as 1, giving 100.
            foreach (Title title in chart.Titles)
                title.Position = new ElementPosition(0, 0, 100,
                    Math.Min(100, 2200.0F / Math.Max(1, chart.Height)));
            chart.DataChanged(); chart.Invalidate();
        }
    }
}
