using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using FENTEVIK.Player;

namespace Charting
{
    /// <summary>
    /// Chart control with double-click element activation, stacked or shared plot layout, and logarithmic axis handling.
    /// When stacked, each plot has its own ChartArea with its own axis titles.
    /// When not stacked, the range labels of each plot are drawn manually above and below the shared area.
    /// </summary>
    internal class CustomChart : Chart
    {
        /// <summary>
        /// Raised when the chart is double-clicked or activated. If this occurred over the chart itself, the
        /// element is either Chart or Series; if over a legend, it is Legend; if over the title bar, it is Title.
        /// </summary>
        private EventHandler<ChartElementEventArgs> activated;
        /// <summary>
        /// The time unit index of a rendered time plot; null for other plots.
        /// </summary>
        internal int? timeUnitIndex;
        /// <summary>
        /// The plot drawn with independent panes; null after any other render.
        /// </summary>
        internal SavedPlot independentPlot;
        /// <summary>
        /// True to show each plot in a separate, stacked area.
        /// </summary>
        internal bool stackedLayout;
        /// <summary>
        /// List of plots in use.
        /// </summary>
        internal readonly List<AreaBinding> areaBindings = new List<AreaBinding>();
        /// <summary>
        /// Increments each time the data changes.
        /// </summary>
        private int dataVersion;
        /// <summary>
        /// Axes meant to use the logarithmic scale, which are linear for now because they have no positive values.
        /// </summary>
        private readonly HashSet<Axis> pendingLogAxes = new HashSet<Axis>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomChart"/> class.
        /// </summary>
        public CustomChart()
        {
            MinimumSize = new Size(1, 1);
            TabStop = true;
            AccessibleDescription = StringTable.KB();
            PostPaint += OnChartPostPaint;
            GetToolTipText += OnChartToolTip;
        }

        /// <summary>
        /// Adds a handler for the activation of a chart element.
        /// </summary>
        internal void AddActivated(EventHandler<ChartElementEventArgs> value)
        {
            // Lock-free add: the handler list is swapped in only if no other thread changed it
            // since it was read; otherwise the loop retries with the newer list.
            EventHandler<ChartElementEventArgs> d = activated, e; do { e = d; EventHandler<ChartElementEventArgs> f = (EventHandler<ChartElementEventArgs>)Delegate.Combine(e, value); d = System.Threading.Interlocked.CompareExchange(ref activated, f, e); } while (d != e);
        }

        /// <summary>
        /// Removes a handler for the activation of a chart element.
        /// </summary>
        internal void RemoveActivated(EventHandler<ChartElementEventArgs> value)
        {
            // Lock-free remove, retried in the same way until the swap succeeds against an
            // unchanged list.
            EventHandler<ChartElementEventArgs> d = activated, e; do { e = d; EventHandler<ChartElementEventArgs> f = (EventHandler<ChartElementEventArgs>)Delegate.Remove(e, value); d = System.Threading.Interlocked.CompareExchange(ref activated, f, e); } while (d != e);
        }

        /// <summary>
        /// Creates the EventArgs object to send in an activation event.
        /// </summary>
        internal ChartElementEventArgs BuildHitInfo(HitTestResult hit)
        {
            ChartElementEventArgs args = new ChartElementEventArgs { Element = ChartElement.Chart };
            if (hit == null) { return args; }
            if (hit.ChartElementType == ChartElementType.Title) { args.Element = ChartElement.Title; return args; }
            Series series = hit.Series;
            LegendItem legendItem = hit.Object as LegendItem;
            if (series == null && legendItem != null && !string.IsNullOrEmpty(legendItem.SeriesName))
            {
                series = Series.FindByName(legendItem.SeriesName);
            }
            // A series whose Tag holds another Series stands for that series, so the hit is
            // reported against the tagged series instead.
            Series taggedSeries = series?.Tag as Series;
            if (taggedSeries != null) { series = taggedSeries; }
            // Series hits take precedence over axis and legend hits, and a legend item resolves to
            // its series by name when the hit itself carries no series.
            if (series != null) { args.Element = ChartElement.Series; args.ElementIndex = Series.IndexOf(series); return args; }
            if (hit.Axis != null)
            {
                // X and X2 both report as XAxis; any Y axis other than Y2 reports as LeftAxis.
                args.Element = hit.Axis.AxisName == AxisName.X || hit.Axis.AxisName == AxisName.X2 ? ChartElement.XAxis : hit.Axis.AxisName == AxisName.Y2 ? ChartElement.RightAxis : ChartElement.LeftAxis;
                return args;
            }
            if (hit.Object is Legend || hit.ChartElementType == ChartElementType.LegendArea || hit.ChartElementType == ChartElementType.LegendTitle)
            {
                args.Element = ChartElement.Legend;
            }
            return args;
        }

        /// <summary>
        /// Gets the tool tip string describing the element under the mouse.
        /// </summary>
        internal static string DescribeHit(ChartElementEventArgs args)
        {
            if (args.Element == ChartElement.Series) { return StringTable.KD(); }
            if (args.Element == ChartElement.Title) { return StringTable.StringAt194(); }
            if (args.Element == ChartElement.Legend) { return StringTable.Kc(); }
            if (args.GetElementOrder() != 2) { return StringTable.Kb(); }
            return StringTable.KC();
        }

        /// <summary>
        /// On double-click, raise the activation event.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // The log axes are brought up to date before the base handler and the hit test run, so
            // both see the axes as they are painted.
            UpdateLogAxes();
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left || activated == null) { return; }
            activated(this, BuildHitInfo(HitTest(e.X, e.Y)));
        }

        /// <summary>
        /// On F4, also raise the activation event.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F4 && activated != null)
            {
                e.Handled = e.SuppressKeyPress = true;
                activated(this, new ChartElementEventArgs { Element = ChartElement.Chart });
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Gets the number of charts per row.
        /// </summary>
        internal int ColumnCount() { return Math.Min(Math.Max(1, Width / 230), Math.Max(1, areaBindings.Count)); }
        /// <summary>
        /// Gets the number of rows.
        /// </summary>
        internal int RowCount() { return (areaBindings.Count + ColumnCount() - 1) / ColumnCount(); }

        /// <summary>
        /// Updates the size and position of the control's internal graphics.
        /// </summary>        
        internal void LayoutAreas()
        {
            if (independentPlot == null) { return; }
            if (stackedLayout && areaBindings.Count > 0)
            {
                // In the stacked layout, the areas share 88 percent of the height below an 8
                // percent top margin. For example, 4 plots each get 22 percent, placed at 8, 30,
                // 52 and 74.
                float areaHeight = 88f / areaBindings.Count;
                for (int i = 0; i < areaBindings.Count; i++)
                {
                    AreaBinding binding = areaBindings[i];
                    ChartArea area = binding.chartArea;
                    area.Position = new ElementPosition(0, 8 + i * areaHeight, 100, areaHeight);
                    area.InnerPlotPosition = new ElementPosition(15, 5, 80, 70);
                    area.AxisY.LabelStyle.Enabled = true;
                    area.AxisY.LineWidth = 1;
                    area.AxisY.Title = binding.title + (string.IsNullOrEmpty(binding.unit) ? StringTable.StringAt23() : StringTable.Fd() + binding.unit + StringTable.dK());
                    area.AxisX.LineWidth = 1;
                    // Only the bottom area shows X ticks, labels and title, so the stacked areas
                    // read as one shared X axis.
                    area.AxisX.MajorTickMark.Enabled = i == areaBindings.Count - 1;
                    area.AxisX.LabelStyle.Enabled = i == areaBindings.Count - 1;
                    area.AxisX.Title = i == areaBindings.Count - 1 ? independentPlot.XTitle : StringTable.StringAt23();
                }
            }
            else
            {
                // The top reserves 26 pixels plus a 16-pixel row of range labels per row and an
                // 8-pixel gap. The bottom reserves one label row per row plus 62 pixels. For
                // example, with a height of 400 and 2 rows, top is 66 and bottom is 306.
                int top = 26 + RowCount() * 16 + 8, bottom = Height - RowCount() * 16 - 62;
                foreach (ChartArea area in ChartAreas)
                {
                    area.Position = new ElementPosition(0, 0, 100, 100);
                    // The values are converted to percent of the height. The top is capped at 42
                    // percent and the height kept at 12 percent or more, so a very short control
                    // still shows a plot. Height is floored at 1 to avoid division by zero.
                    area.InnerPlotPosition = new ElementPosition(8, Math.Min(42f, 100f * top / Math.Max(1, Height)), 88, Math.Max(12f, 100f * (bottom - top) / Math.Max(1, Height)));
                }
            }
        }

        protected override void OnResize(EventArgs e)
        {
            // The areas are positioned before the base resize, so the resize handling works with
            // the new layout.
            LayoutAreas();
            base.OnResize(e);
        }

        /// <summary>
        /// Draws the axis range labels when the plots share one area.
        /// </summary>
        private void DrawAxisLabels(Graphics g)
        {
            // Stacked areas show their ranges as axis titles, so labels are drawn only in the
            // shared layout.
            if (stackedLayout) { return; }
            GraphicsState state = g.Save();
            try
            {
                // The post-paint graphics may still be clipped to the area being painted; the clip
                // is removed so labels outside it appear. Save and Restore in the finally block
                // put the clip back.
                g.ResetClip();
                using (Font font = new Font(StringTable.StringAt121(), 8))
                using (StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                {
                    float columnWidth = (Width - 24) / (float)ColumnCount();
                    for (int i = 0; i < areaBindings.Count; i++)
                    {
                        AreaBinding binding = areaBindings[i];
                        float x = 12 + columnWidth * (i % ColumnCount());
                        int row = i / ColumnCount();
                        double min = binding.valueAxis.ScaleView.ViewMinimum, max = binding.valueAxis.ScaleView.ViewMaximum;
                        using (SolidBrush brush = new SolidBrush(binding.color))
                            foreach (bool minmax in new bool[] { true, false })
                            {
                                // On a reversed axis the top label shows the minimum. The true
                                // pass draws the top label and the false pass draws the bottom
                                // label.
                                bool isTop = minmax != binding.valueAxis.IsReversed;
                                double val = isTop ? max : min;
                                string str = binding.title + StringTable.Kd() + (binding.showValueText ? (isTop ? StringTable.KF() : StringTable.Ke()) + val.ToString(StringTable.StringAt353(), CultureInfo.CurrentCulture) + (string.IsNullOrEmpty(binding.unit) ? StringTable.StringAt23() : StringTable.eo() + binding.unit) : StringTable.KE());
                                // Top labels start at 26 pixels and bottom labels in the band
                                // reserved by LayoutAreas, with one 16-pixel line per row.
                                g.DrawString(str, font, brush, new RectangleF(x, minmax ? 26 + row * 16 : Height - RowCount() * 16 - 3 + row * 16, columnWidth - 8, 16), format);
                            }
                    }
                }
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Gets whether the X axis is, or is meant to be, logarithmic.
        /// </summary>        
        internal bool IsLogScaled(ChartArea area) => area.AxisX.IsLogarithmic || pendingLogAxes.Contains(area.AxisX);

        /// <summary>
        /// Updates the list of log scale axes.
        /// </summary>
        internal void UpdateLogAxes()
        {
            // Axes of chart areas that no longer exist are dropped first, so the pending set holds
            // only axes still shown and does not keep removed areas alive.
            pendingLogAxes.RemoveWhere(axis => !ChartAreas.Cast<ChartArea>().Any(c => c.AxisX == axis || c.AxisX2 == axis));
            foreach (ChartArea area in ChartAreas)
            {
                foreach (bool secondary in new bool[] { false, true })
                {
                    Axis axis = secondary ? area.AxisX2 : area.AxisX;
                    if (!axis.IsLogarithmic && !pendingLogAxes.Contains(axis)) { continue; }
                    // An axis may go logarithmic only when an enabled series drawn on it has a
                    // point with X above zero; a series whose ChartArea is the default name counts
                    // for the first area only. Points at zero or below would make a logarithmic
                    // axis throw while painting.
                    if (Series.Cast<Series>().Any(s => s.Enabled && (s.ChartArea == area.Name || s.ChartArea == StringTable.IP() && ChartAreas.IndexOf(area) == 0) && s.XAxisType == (secondary ? AxisType.Secondary : AxisType.Primary) && s.Points.Any(p => p.XValue > 0)))
                    {
                        if (!axis.IsLogarithmic) { axis.IsLogarithmic = true; }
                        pendingLogAxes.Remove(axis);
                    }
                    else
                    {
                        // The axis is remembered as pending so that it turns logarithmic again as
                        // soon as a positive X value appears, and so IsLogScaled still reports it
                        // as logarithmic meanwhile.
                        pendingLogAxes.Add(axis);
                        if (axis.IsLogarithmic) { axis.IsLogarithmic = false; }
                    }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Log axes are checked before every paint, because series data can change between
            // paints and a logarithmic axis with no positive values would fail while drawing.
            UpdateLogAxes();
            base.OnPaint(e);
        }

        /// <summary>
        /// When moving the mouse, handle zeroes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Mouse moves can trigger tool tips and hit tests on the axes, so the log state is
            // refreshed first.
            UpdateLogAxes();
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Fills a series with the given points; values that are not finite become empty points.
        /// </summary>
        internal static void SetSeriesPoints(Series series, double[] xs, double[] ys)
        {
            series.Points.Clear();
            for (int i = 0; i < xs.Length; i++)
            {
                // NaN and infinite values are added as 0 but flagged empty, so the point keeps its
                // X position without a value that cannot be plotted.
                bool infinite = double.IsNaN(ys[i]) || double.IsInfinity(ys[i]);
                int k = series.Points.AddXY(xs[i], infinite ? 0 : ys[i]);
                series.Points[k].IsEmpty = infinite;
            }
        }

        /// <summary>
        /// Marks the plot as needing a refresh.
        /// </summary>
        public void DataChanged() { dataVersion++; }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new ChartAccessibleObject(this);
        }

        /// <summary>
        /// After the last plot area is painted, draws the axis range labels.
        /// </summary>
        private void OnChartPostPaint(object sender, ChartPaintEventArgs e)
        {
            // Labels are drawn once per paint, after the last plot area, so later areas do not
            // paint over them.
            if (independentPlot != null && areaBindings.Count > 0 && e.ChartElement == areaBindings[areaBindings.Count - 1].chartArea)
            {
                DrawAxisLabels(e.ChartGraphics.Graphics);
            }
        }

        /// <summary>
        /// Shows the point under the mouse and what activating the element does.
        /// </summary>
        private void OnChartToolTip(object sender, ToolTipEventArgs e)
        {
            // The tool tip hint describes activation, so it is suppressed when no one handles
            // activation.
            if (activated == null) { return; }
            ChartElementEventArgs hit = BuildHitInfo(e.HitTestResult);
            string text = StringTable.Kf() + DescribeHit(hit) + StringTable.StringAt94();
            HitTestResult result = e.HitTestResult;
            // The index is checked against the point count because a hit may carry no point or an
            // index past the end.
            if (result.Series != null && result.PointIndex >= 0 && result.PointIndex < result.Series.Points.Count)
            {
                DataPoint point = result.Series.Points[result.PointIndex];
                text = (string.IsNullOrEmpty(result.Series.LegendText) ? result.Series.Name : result.Series.LegendText) + StringTable.StringAt82() + (point.IsEmpty ? StringTable.KG() : point.XValue.ToString(StringTable.Ez(), CultureInfo.CurrentCulture) + StringTable.Kd() + point.YValues[0].ToString(StringTable.Ez(), CultureInfo.CurrentCulture)) + StringTable.StringAt82() + text;
            }
            e.Text = text;
        }

        /// <summary>
        /// Describes a plot.
        /// </summary>
        internal sealed class AreaBinding
        {
            internal Axis valueAxis;
            internal ChartArea chartArea;
            internal string title, unit;
            internal Color color;
            internal bool showValueText;
        }

        /// <summary>
        /// Accessibility information for the plot as a whole.
        /// </summary>
        private sealed class ChartAccessibleObject : ControlAccessibleObject
        {
            private readonly CustomChart chart;
            private readonly Dictionary<string, SeriesAccessibleObject> children = new Dictionary<string, SeriesAccessibleObject>();

            public ChartAccessibleObject(CustomChart owner) : base(owner) { chart = owner; }

            public override AccessibleRole Role => AccessibleRole.Chart;

            public override string Name { get { return chart.AccessibleName ?? StringTable.Oa(); } set { chart.AccessibleName = value; } }

            public override string DefaultAction => StringTable.OB();

            public override void DoDefaultAction()
            {
                chart.activated?.Invoke(chart, new ChartElementEventArgs { Element = ChartElement.Chart });
            }

            public override int GetChildCount()
            {
                return chart.Series.Count;
            }

            public override AccessibleObject GetChild(int index)
            {
                if (index < 0 || index >= chart.Series.Count) { return null; }
                string name = chart.Series[index].Name;
                SeriesAccessibleObject child;
                // Child objects are cached by series name so that repeated queries return the same
                // object for the same series.
                if (!children.TryGetValue(name, out child)) { children.Add(name, child = new SeriesAccessibleObject(this, chart, name)); }
                return child;
            }
        }

        /// <summary>
        /// Plot data accessibility information for a series.
        /// </summary>
        private sealed class SeriesAccessibleObject : AccessibleObject
        {
            private readonly ChartAccessibleObject parent;
            private readonly CustomChart chart;
            private readonly string seriesName;
            private string cachedValue;
            private int cachedVersion = -1;

            public SeriesAccessibleObject(ChartAccessibleObject owner, CustomChart control, string name)
            {
                parent = owner;
                chart = control;
                seriesName = name;
            }

            private Series FindSeries()
            {
                // The series is looked up by name on each use, so renamed or removed series yield
                // null instead of a stale object.
                int k = chart.Series.IndexOf(seriesName);
                return k >= 0 ? chart.Series[k] : null;
            }

            public override AccessibleObject Parent => parent;

            public override AccessibleRole Role => AccessibleRole.Graphic;

            public override string Name { get { Series s = FindSeries(); return s == null ? seriesName : (string.IsNullOrEmpty(s.LegendText) ? s.Name : s.LegendText); } }

            public override string DefaultAction => StringTable.Ob();

            public override void DoDefaultAction()
            {
                Series s = FindSeries();
                if (s == null) { return; }
                chart.activated?.Invoke(chart, new ChartElementEventArgs { Element = ChartElement.Series, ElementIndex = chart.Series.IndexOf(s) });
            }

            public override Rectangle Bounds => chart.Visible && chart.IsHandleCreated ? chart.RectangleToScreen(chart.ClientRectangle) : Rectangle.Empty;

            public override AccessibleStates State { get { return AccessibleStates.ReadOnly | (chart.Visible ? 0 : AccessibleStates.Offscreen); } }

            public override string Value
            {
                get
                {
                    Series s = FindSeries();
                    if (s == null) { return StringTable.StringAt23(); }
                    // The text is rebuilt only after DataChanged bumps the version. Any other
                    // change to the points goes unnoticed until then.
                    if (cachedVersion == chart.dataVersion) { return cachedValue; }
                    StringBuilder sb = new StringBuilder();
                    // The header uses the titles of the first chart area only, whichever area the
                    // series is drawn in.
                    sb.Append(chart.ChartAreas[0].AxisX.Title).Append(StringTable.StringAt175()).Append(chart.ChartAreas[0].AxisY.Title).Append(StringTable.ER());
                    foreach (DataPoint pt in s.Points)
                    {
                        if (sb.Length > 0) { sb.Append(StringTable.OC()); }
                        sb.Append(pt.XValue.ToString(StringTable.FF(), CultureInfo.InvariantCulture)).Append(StringTable.ER()).Append(pt.YValues[0].ToString(StringTable.FF(), CultureInfo.InvariantCulture));
                    }
                    cachedValue = sb.ToString();
                    cachedVersion = chart.dataVersion;
                    return cachedValue;
                }
            }
        }
    }
}
