/*
 * Checks saved plot descriptions against fixed limits, turns one into a chart, and exports a chart
 * as a PNG file. Render validates the plot, then either rebuilds the chart's single area, legend,
 * title and series from scratch or hands off to RenderIndependentScales. That method calls Render
 * on a clone with IndependentScales switched off, then moves each series into its own chart area,
 * with all areas sharing one X range. Trendline series are appended only after every data series,
 * so chart.Series[i] stays the series built from plot.Series[i], and both renderers depend on
 * that. ExportImage rebuilds a captured copy of the chart off screen at the requested size and
 * writes it through a temporary file.
 */
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace PlotWorkbench
{
    static class PlotChart
    {
        /// <summary>
        /// Rejects NaN and both infinities; every double that can reach an axis limit or a point
        /// passes through here.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Throws InvalidDataException at the first plot or series that breaks a limit and changes
        /// nothing; a null list passes unchecked. Null optional texts count as empty, and each
        /// non-null axis format checks itself through its own Validate.
        /// </summary>
        public static void Validate(List<SavedPlot> plots)
        {
            if (plots == null) return;
            // The plot count is checked before the loop, so an oversized list is rejected without
            // inspecting any plot.
            if (plots.Count > 100) throw new InvalidDataException(ResourceStrings.PlotSecurityTooManyPlots());
            // Points are summed across every plot, so 30 plots of 20000 points each (600000) fail
            // even though each series is within its own limit.
            long samples = 0;
            foreach (SavedPlot plot in plots)
            {
                // The time unit index is checked only for time series and must be 0 to 6;
                // ToSeconds may equal FromSeconds but not be smaller, and LegendPosition must be a
                // defined Docking value.
                if (plot == null || plot.Series == null || plot.Series.Count > 64 ||
                    plot.Name == null || plot.Name.Length > 1000 ||
                    (plot.Title ?? ResourceStrings.Empty()).Length > 4000 ||
                    (plot.Notes ?? ResourceStrings.Empty()).Length > 16000 ||
                    (plot.XTitle ?? ResourceStrings.Empty()).Length > 1000 ||
                    (plot.YTitle ?? ResourceStrings.Empty()).Length > 1000 ||
                    (plot.Y2Title ?? ResourceStrings.Empty()).Length > 1000 ||
                    (plot.IsTimeSeries && (plot.TimeUnitIndex < 0 || plot.TimeUnitIndex > 6)) ||
                    !Finite(plot.FontSize) || plot.FontSize < 6 || plot.FontSize > 48 ||
                    !Enum.IsDefined(typeof(Docking), plot.LegendPosition) || !Finite(plot.FromSeconds) || !Finite(plot.ToSeconds) ||
                    plot.FromSeconds < 0 || plot.ToSeconds < plot.FromSeconds)
                    throw new InvalidDataException(ResourceStrings.PlotSecurityInvalidPlot());
                plot.XFormat?.Validate(); plot.YFormat?.Validate(); plot.Y2Format?.Validate();
                // Manual ranges must be finite and strictly increasing, and a logarithmic X axis
                // also needs a positive minimum, so XMinimum 0 with LogX fails.
                if ((!plot.AutoX && (!Finite(plot.XMinimum) || !Finite(plot.XMaximum) || plot.XMaximum <= plot.XMinimum || (plot.LogX && plot.XMinimum <= 0))) ||
                    (!plot.AutoY && (!Finite(plot.YMinimum) || !Finite(plot.YMaximum) || plot.YMaximum <= plot.YMinimum)))
                    throw new InvalidDataException(ResourceStrings.PlotSecurityInvalidAxisRange());
                // The secondary range is checked whenever AutoY2 is off, even if no series uses
                // the right axis.
                if (!plot.AutoY2 && (!Finite(plot.Y2Minimum) || !Finite(plot.Y2Maximum) || plot.Y2Maximum <= plot.Y2Minimum))
                    throw new InvalidDataException(ResourceStrings.PlotSecurityInvalidSecondaryAxisRange());
                foreach (SavedPlotSeries series in plot.Series)
                {
                    // X, Y and Empty are parallel arrays and must match in length;
                    // MovingAveragePeriod must be 2 to 1000 even when the series has no trendline.
                    if (series == null || series.X == null || series.Y == null || series.Empty == null ||
                        series.X.Length != series.Y.Length || series.X.Length != series.Empty.Length || series.X.Length > 20000 ||
                        series.Width < 1 || series.Width > 12 || series.MarkerSize < 0 || series.MarkerSize > 30 ||
                        !Enum.IsDefined(typeof(PlotSeriesStyle), series.Type) || !Enum.IsDefined(typeof(MarkerStyle), series.Marker) ||
                        !Enum.IsDefined(typeof(ChartDashStyle), series.Dash) || !Enum.IsDefined(typeof(PlotTrendline), series.Trendline) ||
                        series.MovingAveragePeriod < 2 || series.MovingAveragePeriod > 1000 ||
                        (series.Label ?? ResourceStrings.Empty()).Length > 4000 || series.X.Any(v => !Finite(v)) || series.Y.Any(v => !Finite(v)))
                        throw new InvalidDataException(ResourceStrings.PlotSecurityInvalidSeries());
                    samples += series.X.Length;
                }
            }
            if (samples > 500000)
                throw new InvalidDataException(ResourceStrings.PlotSecurityTooManyPoints());
        }

        public static void Render(Chart chart, SavedPlot plot)
        {
            // The cast means any Chart that is not a ChartView throws InvalidCastException here.
            ChartView view = (ChartView)chart;
            view.AutoY = plot.AutoY; view.AutoY2 = plot.AutoY2;
            // Validation runs before anything is cleared, so a rejected plot leaves the chart's
            // existing series, areas, legends and titles in place.
            Validate(new List<SavedPlot> { plot });
            // RenderIndependentScales comes back into Render with IndependentScales false, so this
            // branch is taken only once per call.
            if (plot.IndependentScales)
            {
                RenderIndependentScales(view, plot);
                return;
            }
            // Clearing IndependentPlot and the legend entries marks the view as a single-area
            // chart again; the independent path sets them after its own Render call.
            view.IndependentPlot = null;
            view.LegendEntries.Clear();
            view.TimeUnitIndex = plot.IsTimeSeries ? plot.TimeUnitIndex : (int?)null;
            // EndInit sits in finally so the BeginInit pairing holds even when building the chart
            // throws.
            chart.BeginInit();
            try
            {
                // Everything is cleared first, so rendering into the same chart again does not
                // accumulate areas or series.
                chart.Series.Clear(); chart.ChartAreas.Clear(); chart.Legends.Clear(); chart.Titles.Clear();
                // Colours are stored as ARGB integers; a null value falls back to white here,
                // transparent for the legend and black for the title.
                chart.BackColor = Color.FromArgb(plot.ChartFill ?? Color.White.ToArgb());
                ChartArea area = new ChartArea(ResourceStrings.PlotArea());
                area.AxisX.Title = plot.XTitle ?? ResourceStrings.Empty();
                area.AxisY.Title = plot.YTitle ?? ResourceStrings.Empty();
                area.AxisY2.Title = plot.Y2Title ?? ResourceStrings.Empty();
                area.AxisY2.MajorGrid.Enabled = false;
                // Show the secondary axis only when a series uses it.
                area.AxisY2.Enabled = plot.Series.Any(v => v.RightAxis) ? AxisEnabled.True : AxisEnabled.False;
                area.AxisX.IsLogarithmic = plot.LogX;
                area.AxisX.MajorGrid.LineColor = area.AxisY.MajorGrid.LineColor = Color.FromArgb(225, 230, 236);
                area.AxisX.LabelStyle.Format = area.AxisY.LabelStyle.Format = ResourceStrings.TimeFormat();
                area.AxisX.TitleFont = area.AxisY.TitleFont = area.AxisY2.TitleFont = new Font(ResourceStrings.FontFamily(), plot.FontSize);
                // Axis labels are one point smaller than titles but never below 7: font size 6
                // gives 7, and 12 gives 11.
                area.AxisX.LabelStyle.Font = area.AxisY.LabelStyle.Font = area.AxisY2.LabelStyle.Font = new Font(ResourceStrings.FontFamily(), Math.Max(7, plot.FontSize - 1f));
                area.BackColor = Color.FromArgb(plot.PlotFill ?? Color.White.ToArgb());
                plot.XFormat?.Apply(area.AxisX); plot.YFormat?.Apply(area.AxisY); plot.Y2Format?.Apply(area.AxisY2);
                // When an Auto flag is on, no limit is assigned and the axis keeps its default
                // automatic scale.
                if (!plot.AutoX) { area.AxisX.Minimum = plot.XMinimum; area.AxisX.Maximum = plot.XMaximum; }
                if (!plot.AutoY) { area.AxisY.Minimum = plot.YMinimum; area.AxisY.Maximum = plot.YMaximum; }
                if (!plot.AutoY2) { area.AxisY2.Minimum = plot.Y2Minimum; area.AxisY2.Maximum = plot.Y2Maximum; }
                chart.ChartAreas.Add(area);
                if (plot.ShowLegend)
                {
                    Legend legend = new Legend(ResourceStrings.Legend()) { Docking = plot.LegendPosition, Font = new Font(ResourceStrings.FontFamily(), plot.FontSize),
                        BackColor = Color.FromArgb(plot.LegendFill ?? Color.Transparent.ToArgb()) };
                    if (plot.LegendInside) { legend.DockedToChartArea = area.Name; legend.IsDockedInsideChartArea = true; }
                    chart.Legends.Add(legend);
                }
                // A title is added only for non-empty text; ShowTitle only sets Visible, so a
                // hidden title still stays on the chart.
                if (!string.IsNullOrEmpty(plot.Title))
                    chart.Titles.Add(new Title(plot.Title) { Visible = plot.ShowTitle, ForeColor = Color.FromArgb(plot.TitleColor ?? Color.Black.ToArgb()),
                        Font = new Font(ResourceStrings.FontFamily(), plot.FontSize + 2, FontStyle.Bold) });
                for (int i = 0; i < plot.Series.Count; i++)
                {
                    SavedPlotSeries curve = plot.Series[i];
                    // Series are named with a 1-based index. ChartType is parsed from the
                    // PlotSeriesStyle member name, so each style name must match a SeriesChartType
                    // member or Enum.Parse throws.
                    Series series = new Series(ResourceStrings.Series() + (i + 1)) { ChartArea = area.Name,
                        Legend = plot.ShowLegend ? ResourceStrings.Legend() : ResourceStrings.NoLegend(),
                        Tag = string.IsNullOrEmpty(curve.VariableId) ? null :
                            new ResultVariable { Id = curve.VariableId, Unit = curve.Unit },
                        LegendText = curve.Label ?? ResourceStrings.Series() + (i + 1),
                        YAxisType = curve.RightAxis ? AxisType.Secondary : AxisType.Primary,
                        ChartType = (SeriesChartType)Enum.Parse(typeof(SeriesChartType), curve.Type.ToString()),
                        Color = curve.Color, BorderWidth = curve.Width, BorderDashStyle = curve.Dash,
                        IsValueShownAsLabel = curve.ShowValues, LabelFormat = ResourceStrings.TimeFormat(),
                        MarkerSize = curve.MarkerSize, MarkerStyle = curve.Marker,
                        Enabled = curve.Visible, IsVisibleInLegend = plot.ShowLegend };
                    // On a logarithmic X axis non-positive X values are skipped, so the series can
                    // hold fewer points than the arrays; each added point still takes its own
                    // Empty flag.
                    for (int j = 0; j < curve.X.Length; j++)
                    {
                        if (plot.LogX && curve.X[j] <= 0) continue; // Unsuitable for logarithmic axis.
                        int p = series.Points.AddXY(curve.X[j], curve.Y[j]);
                        series.Points[p].IsEmpty = curve.Empty[j];
                    }
                    chart.Series.Add(series);
                }
                // Trendlines are added in a second pass because inserting them inside the first
                // loop would shift chart.Series[i] away from plot.Series[i].
                for (int i = 0; i < plot.Series.Count; i++)
                    if (plot.Series[i].Trendline != PlotTrendline.None)
                        AddTrendline(chart, chart.Series[i], plot.Series[i], i);
                view.RefreshAxes();
                area.RecalculateAxesScale();
                view.DataChanged();
            }
            finally { chart.EndInit(); }
            chart.Invalidate();
        }

        /// <summary>
        /// Builds a dashed line series tagged with its source series and copying its area, axis,
        /// colour and visibility. Linear gives a least-squares line; any other trendline value
        /// gives a moving average.
        /// </summary>
        private static void AddTrendline(Chart chart, Series source, SavedPlotSeries curve, int index)
        {
            TrendlineSeries trend = new TrendlineSeries(ResourceStrings.TrendlineSeriesPrefix() + (index + 1)) { Trendline = curve.Trendline, Period = curve.MovingAveragePeriod, Tag = source, ChartType = SeriesChartType.Line,
                ChartArea = source.ChartArea, Legend = source.Legend, YAxisType = source.YAxisType, Color = source.Color,
                BorderDashStyle = ChartDashStyle.Dash, BorderWidth = 2, Enabled = source.Enabled, IsVisibleInLegend = source.IsVisibleInLegend,
                LegendText = (curve.Label ?? source.Name) + (curve.Trendline == PlotTrendline.Linear ? ResourceStrings.LinearTrendline() : ResourceStrings.MovingAverageTrendline()) };
            if (curve.Trendline == PlotTrendline.Linear)
            {
                // Works from the chart's points, so gap points and X values dropped for a log axis
                // are left out of the fit.
                DataPoint[] points = source.Points.Where(v => !v.IsEmpty).ToArray();
                if (points.Length >= 2)
                {
                    // Slope is Σ(dx·dy)/Σdx². For (1,2),(2,4),(3,5): centerX 2, centerY 3.667,
                    // denominator 2, numerator 3, slope 1.5, and the line runs from (1, 2.167) to
                    // (3, 5.167).
                    double centerX = points.Average(v => v.XValue), centerY = points.Average(v => v.YValues[0]);
                    double denominator = points.Sum(v => (v.XValue - centerX) * (v.XValue - centerX)), slope = points.Sum(v => (v.XValue - centerX) * (v.YValues[0] - centerY)) / denominator;
                    // With fewer than two points, or with every X equal (zero denominator), no
                    // point is added; otherwise only the two end points at minimum and maximum X
                    // are drawn.
                    if (Finite(slope))
                        foreach (double x in new[] { points.Min(v => v.XValue), points.Max(v => v.XValue) })
                        {
                            double y = centerY + slope * (x - centerX);
                            if (Finite(y)) trend.Points.AddXY(x, y);
                        }
                }
            }
            else
            {
                // Every source point gets a trend point at the same X. An empty point resets the
                // window so an average never spans a gap, and a point stays empty until the window
                // holds Period values. With Period 3 and Y values 1,2,3,4 the trend is empty,
                // empty, 2, 3.
                Queue<double> window = new Queue<double>(); double sum = 0;
                foreach (DataPoint point in source.Points)
                {
                    if (point.IsEmpty) { window.Clear(); sum = 0; }
                    else { window.Enqueue(point.YValues[0]); sum += point.YValues[0]; if (window.Count > trend.Period) sum -= window.Dequeue(); }
                    double average = sum / trend.Period;
                    bool valid = window.Count == trend.Period && Finite(average);
                    trend.Points[trend.Points.AddXY(point.XValue, valid ? average : 0)].IsEmpty = !valid;
                }
            }
            // The legend entry is hidden when the trendline produced no non-empty point.
            trend.IsVisibleInLegend &= trend.Points.Any(v => !v.IsEmpty);
            chart.Series.Add(trend);
        }

        /// <summary>
        /// Throws when the chart has no series. It then asks for a size, rejects oversized images,
        /// asks for a file name that must end in the PNG extension, and writes the file.
        /// </summary>
        public static void ExportImage(IWin32Window owner, Chart source)
        {
            if (source.Series.Count == 0) throw new InvalidOperationException(ResourceStrings.PlotEmpty());
            using (Form sizeForm = new Form { Text = ResourceStrings.ExportImage(), StartPosition=FormStartPosition.CenterParent,
                ClientSize = new Size(350,140), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox=false })
            {
                NumericUpDown width = new NumericUpDown { Minimum=400, Maximum=6000, Value=1600, Location=new Point(100,15), Width=110 };
                NumericUpDown height = new NumericUpDown { Minimum=300, Maximum=6000, Value=1000, Location=new Point(100,48), Width=110 };
                Button ok = new Button { Text=ResourceStrings.ExportImageButton(), DialogResult=DialogResult.OK, Location=new Point(110,95), Width=110 };
                Button cancel = new Button { Text=ResourceStrings.Cancel(), DialogResult=DialogResult.Cancel, Location=new Point(230,95) };
                sizeForm.Controls.AddRange(new Control[] { new Label { Text=ResourceStrings.Width(), AutoSize=true, Location=new Point(15,18) },
                    new Label { Text=ResourceStrings.Height(), AutoSize=true, Location=new Point(15,51) }, width, height, ok, cancel });
                sizeForm.AcceptButton = ok; sizeForm.CancelButton = cancel;
                if (sizeForm.ShowDialog(owner) != DialogResult.OK) return;
                // The pixel cap is separate from the spinner limits: 4000×4000 passes, while
                // 6000×3000 (18,000,000) is refused.
                if (width.Value * height.Value > 16000000)
                    throw new InvalidOperationException(ResourceStrings.ExportImageTooLarge());
                using (SaveFileDialog dialog = new SaveFileDialog { Title=ResourceStrings.ExportImage(), Filter=ResourceStrings.PngFilter(),
                    DefaultExt=ResourceStrings.PngExtension(), FileName=ResourceStrings.PlotFileName() })
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    // Test the actual saved filename, including one typed manually.
                    if (!Path.GetExtension(dialog.FileName).Equals(ResourceStrings.PngFileExtension(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(ResourceStrings.PngFilterError());
                    // Rendering into a separate ChartView leaves the on-screen chart's size alone;
                    // the copy follows the independent path whenever the source has an
                    // IndependentPlot.
                    using (ChartView export = new ChartView { Size=new Size((int)width.Value,(int)height.Value) })
                    {
                        if ((source as ChartView)?.IndependentPlot != null) RenderIndependentScales(export, SavedPlot.Capture(source, ResourceStrings.Plot(), 0, 0)); else Render(export, SavedPlot.Capture(source, ResourceStrings.Plot(), 0, 0));
                        // The temporary name extends the target path with a new GUID, so it lands
                        // in the same directory and the final Move or Replace stays there.
                        string temporaryPath = dialog.FileName + ResourceStrings.TemporarySuffix() + Guid.NewGuid().ToString(ResourceStrings.GuidFormat()) + ResourceStrings.TemporaryExtension();
                        try
                        {
                            export.SaveImage(temporaryPath, ChartImageFormat.Png);
                            // Replace is used for an existing target, with no backup file, and
                            // Move for a new one; the finally block removes the temporary file
                            // whenever a step fails.
                            if (File.Exists(dialog.FileName))
                                File.Replace(temporaryPath, dialog.FileName, null);
                            else
                                File.Move(temporaryPath, dialog.FileName);
                        }
                        finally
                        {
                            if (File.Exists(temporaryPath))
                                File.Delete(temporaryPath);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Produces one stacked or overlaid area per series, each with its own Y scale and one
        /// shared X range. Only one area shows the X axis, and the chart legend is replaced by
        /// LegendEntries.
        /// </summary>
        internal static void RenderIndependentScales(ChartView chart, SavedPlot plot)
        {
            chart.StackedScales = plot.Stacked;
            // Working on clones keeps the caller's plot unchanged; switching IndependentScales off
            // makes Render take its normal path instead of coming back here.
            SavedPlot base0 = plot.Clone();
            base0.IndependentScales = false; base0.ShowLegend = false;
            Render(chart, base0);
            chart.Legends.Clear();
            SavedPlot mode = plot.Clone(); mode.IndependentScales = true; chart.IndependentPlot = mode;
            ChartArea firstArea = chart.ChartAreas[0];
            // The X range covers only visible series and, on a log axis, positive X values. With
            // no values it falls back to 0 to 1, or 1 to 10 on a log axis.
            double[] domain = plot.Series.Where(series => series.Visible).SelectMany(series => series.X).Where(x => !plot.LogX || x > 0).ToArray();
            double minX = plot.AutoX ? (domain.Length == 0 ? plot.LogX ? 1 : 0 : domain.Min()) : plot.XMinimum;
            double maxX = plot.AutoX ? (domain.Length == 0 ? plot.LogX ? 10 : 1 : domain.Max()) : plot.XMaximum;
            // A collapsed range is widened: all X equal to 5 gives a maximum of 6, and all X equal
            // to 100 gives 110.
            if (maxX <= minX) maxX = minX + Math.Max(1, Math.Abs(minX) * 0.1);
            // The first visible series carries the X title, labels and tick marks; series 0 is
            // used when none is visible.
            int bottom = plot.Series.FindIndex(s => s.Visible); if (bottom < 0) bottom = 0;
            for (int i = 0; i < plot.Series.Count; i++)
            {
                SavedPlotSeries curve = plot.Series[i]; Series source = chart.Series[i];
                // Series 0 keeps the area that Render created; each other series gets a new area
                // named with its index.
                ChartArea area = i == 0 ? firstArea : new ChartArea(ResourceStrings.AxisGroupPrefix() + i); if (i > 0) chart.ChartAreas.Add(area);
                area.BackColor = Color.Transparent;
                area.AxisX.Minimum = minX; area.AxisX.Maximum = maxX; area.AxisX.IsLogarithmic = plot.LogX;
                plot.XFormat?.Apply(area.AxisX);
                PlotAxisFormat axisFormat = curve.RightAxis ? plot.Y2Format : plot.YFormat;
                if (axisFormat != null) axisFormat.Apply(area.AxisY);
                area.AxisX.Title = i == bottom ? plot.XTitle : ResourceStrings.Empty();
                area.AxisX.LabelStyle.Enabled = i == bottom; area.AxisX.LineWidth = i == bottom ? 1 : 0;
                area.AxisX.MajorTickMark.Enabled = i == bottom; area.AxisX.MinorTickMark.Enabled = false;
                area.AxisX.MajorGrid.Enabled = area.AxisX.MinorGrid.Enabled = false;
                area.AxisX.TitleFont = new Font(ResourceStrings.FontFamily(), 8); area.AxisX.LabelStyle.Font = new Font(ResourceStrings.FontFamily(), 8);
                area.AxisY.IsStartedFromZero = false;
                area.AxisY.Title = ResourceStrings.Empty(); area.AxisY.LabelStyle.Enabled = false; area.AxisY.LineWidth = 0;
                area.AxisY.MajorTickMark.Enabled = area.AxisY.MinorTickMark.Enabled = false; area.AxisY.MajorGrid.Enabled = area.AxisY.MinorGrid.Enabled = false;
                area.AxisY2.Enabled = AxisEnabled.False;
                bool auto = curve.RightAxis ? plot.AutoY2 : plot.AutoY;
                // NaN leaves an automatic series free to autoscale; otherwise it takes the manual
                // range of its saved side.
                area.AxisY.Minimum = auto ? double.NaN : curve.RightAxis ? plot.Y2Minimum : plot.YMinimum;
                area.AxisY.Maximum = auto ? double.NaN : curve.RightAxis ? plot.Y2Maximum : plot.YMaximum;
                source.ChartArea = area.Name; source.YAxisType = AxisType.Primary; source.IsVisibleInLegend = false;
                // Saved series colours are replaced by ChartComposition.PlotColor(i) in this mode,
                // and any trendline tagged with the series follows it.
                Color color = ChartComposition.PlotColor(i); source.Color = color;
                foreach (TrendlineSeries trend in chart.Series.OfType<TrendlineSeries>().Where(s => s.Tag == source))
                {
                    trend.ChartArea = area.Name; trend.YAxisType = AxisType.Primary; trend.Color = color; trend.IsVisibleInLegend = false;
                }
                // Hidden series get no legend entry, and HasData is true when at least one point
                // is not flagged empty.
                if (curve.Visible) chart.LegendEntries.Add(new ChartView.LegendEntry { Axis = area.AxisY, Area = area,
                    Title = curve.Label, Unit = curve.Unit, Color = color, HasData = curve.Empty.Any(empty => !empty) });
            }
            chart.ArrangeAreas(); foreach (ChartArea area in chart.ChartAreas) area.RecalculateAxesScale();
            // Title height is 2200 divided by the chart height, as a percentage capped at 100: a
            // 440-pixel chart gives 5%, and a height of 0 is treated as 1, giving 100.
            foreach (Title title in chart.Titles) title.Position = new ElementPosition(0,0,100,Math.Min(100,2200f/Math.Max(1,chart.Height)));
            chart.DataChanged(); chart.Invalidate();
        }

    }
}
