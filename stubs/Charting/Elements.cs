// Stand-in for the chart library (System.Windows.Forms.DataVisualization.Charting): a plain,
// self-written replacement holding only what this program calls. These are the elements a chart
// keeps (areas, axes, series, points, titles, legends, strip lines) and their collections; the
// drawing and hit testing live in Chart.cs.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// A rectangle in percent of its container (the chart for an area's Position, the area for
    /// its InnerPlotPosition). A part left unset (NaN) is taken from the automatic layout.
    /// </summary>
    public class ElementPosition
    {
        float x = float.NaN, y = float.NaN, width = float.NaN, height = float.NaN;
        public ElementPosition() { }
        public ElementPosition(float x, float y, float width, float height)
        { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float X { get => float.IsNaN(x) ? 0 : x; set => x = value; }
        public float Y { get => float.IsNaN(y) ? 0 : y; set => y = value; }
        public float Width { get => float.IsNaN(width) ? 0 : width; set => width = value; }
        public float Height { get => float.IsNaN(height) ? 0 : height; set => height = value; }
        /// <summary>True while no part is set; setting true clears every part.</summary>
        public bool Auto
        {
            get => float.IsNaN(x) && float.IsNaN(y) && float.IsNaN(width) && float.IsNaN(height);
            set { if (value) x = y = width = height = float.NaN; }
        }
        /// <summary>Places this position inside <paramref name="container"/>, using
        /// <paramref name="automatic"/> (absolute pixels) for each part that is not set.</summary>
        internal RectangleF Resolve(RectangleF container, RectangleF automatic)
        {
            float left = float.IsNaN(x) ? automatic.Left : container.Left + container.Width * x / 100f;
            float top = float.IsNaN(y) ? automatic.Top : container.Top + container.Height * y / 100f;
            float w = float.IsNaN(width) ? automatic.Right - left : container.Width * width / 100f;
            float h = float.IsNaN(height) ? automatic.Bottom - top : container.Height * height / 100f;
            return new RectangleF(left, top, Math.Max(0, w), Math.Max(0, h));
        }
    }

    /// <summary>Text settings of an axis's tick labels.</summary>
    public class LabelStyle
    {
        public bool Enabled { get; set; } = true;
        public string Format { get; set; } = "";
        public Font Font { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
    }

    /// <summary>Grid lines across the plot area at an axis's intervals.</summary>
    public class Grid
    {
        internal Grid(bool enabled) { Enabled = enabled; }
        public bool Enabled { get; set; }
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
    }

    /// <summary>Short marks on an axis line at its intervals.</summary>
    public class TickMark
    {
        internal TickMark(bool enabled) { Enabled = enabled; }
        public bool Enabled { get; set; }
        public Color LineColor { get; set; } = Color.Black;
    }

    /// <summary>The range an axis currently shows, known once the chart has been laid out or
    /// <see cref="ChartArea.RecalculateAxesScale"/> has run.</summary>
    public class AxisScaleView
    {
        readonly Axis axis;
        internal AxisScaleView(Axis axis) { this.axis = axis; }
        public double ViewMinimum => axis.ShownMinimum;
        public double ViewMaximum => axis.ShownMaximum;
        /// <summary>Zooming is not offered, so there is nothing to undo.</summary>
        public void ZoomReset(int numberOfViews) { }
        public void ZoomReset() { }
    }

    /// <summary>A vertical line drawn across an area at an x value.</summary>
    public class Cursor
    {
        public double Position { get; set; } = double.NaN;
        public Color LineColor { get; set; } = Color.Red;
        public int LineWidth { get; set; } = 1;
    }

    /// <summary>A band (StripWidth above zero) or line (StripWidth zero) at a value of an axis,
    /// drawn behind the series. IntervalOffset is the value it starts at.</summary>
    public class StripLine
    {
        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
        public Color BackColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public string Text { get; set; } = "";
        public object Tag { get; set; }
    }

    /// <summary>One of the four axes of a chart area. Minimum, Maximum and Interval are NaN
    /// while automatic; the shown range is then computed from the points.</summary>
    public class Axis
    {
        internal Axis(ChartArea area, AxisName name)
        {
            ChartArea = area; AxisName = name;
            ScaleView = new AxisScaleView(this);
        }
        internal ChartArea ChartArea { get; }
        public AxisName AxisName { get; }
        public string Name => AxisName.ToString();
        public string Title { get; set; } = "";
        public Font TitleFont { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        public Color TitleForeColor { get; set; } = Color.Black;
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        /// <summary>Distance between ticks (in decades on a logarithmic axis); NaN or 0 is automatic.</summary>
        public double Interval { get; set; } = double.NaN;
        public bool IsLogarithmic { get; set; }
        public bool IsReversed { get; set; }
        public bool IsStartedFromZero { get; set; } = true;
        public AxisEnabled Enabled { get; set; } = AxisEnabled.Auto;
        public LabelStyle LabelStyle { get; set; } = new LabelStyle();
        public Grid MajorGrid { get; set; } = new Grid(true);
        public Grid MinorGrid { get; set; } = new Grid(false);
        public TickMark MajorTickMark { get; set; } = new TickMark(true);
        public TickMark MinorTickMark { get; set; } = new TickMark(false);
        public int LineWidth { get; set; } = 1;
        public Color LineColor { get; set; } = Color.Black;
        public StripLinesCollection StripLines { get; } = new StripLinesCollection();
        public AxisScaleView ScaleView { get; }

        internal bool IsX => AxisName == AxisName.X || AxisName == AxisName.X2;
        /// <summary>Shown range (data values, also on a logarithmic axis) and tick step (in
        /// decades on a logarithmic axis), set by the scale computation.</summary>
        internal double ShownMinimum = double.NaN, ShownMaximum = double.NaN, Step = double.NaN;
        /// <summary>Whether the axis is drawn in the last layout, and the pixel span it maps to
        /// (left..right for x, bottom..top for y).</summary>
        internal bool Shown;
        internal float PixelStart, PixelEnd;

        double Scaled(double value) => IsLogarithmic ? Math.Log10(value) : value;
        double Unscaled(double value) => IsLogarithmic ? Math.Pow(10, value) : value;

        /// <summary>The pixel (x for horizontal, y for vertical axes) that shows this value.</summary>
        public double ValueToPixelPosition(double axisValue)
        {
            ChartArea.Chart?.EnsureLayout();
            return ToPixel(axisValue);
        }

        /// <summary>The value shown at this pixel (x for horizontal, y for vertical axes).</summary>
        public double PixelPositionToValue(double position)
        {
            ChartArea.Chart?.EnsureLayout();
            return ToValue(position);
        }

        internal double ToPixel(double axisValue)
        {
            double low = Scaled(ShownMinimum), high = Scaled(ShownMaximum);
            if (!(high > low)) return PixelStart;
            double fraction = (Scaled(axisValue) - low) / (high - low);
            if (IsReversed) fraction = 1 - fraction;
            return PixelStart + fraction * (PixelEnd - PixelStart);
        }

        internal double ToValue(double position)
        {
            double low = Scaled(ShownMinimum), high = Scaled(ShownMaximum);
            if (PixelEnd == PixelStart || !(high > low)) return ShownMinimum;
            double fraction = (position - PixelStart) / (PixelEnd - PixelStart);
            if (IsReversed) fraction = 1 - fraction;
            return Unscaled(low + fraction * (high - low));
        }

        /// <summary>Computes the shown range and tick step from the fixed limits or the points.</summary>
        internal void ComputeScale(IEnumerable<double> values)
        {
            double low = double.PositiveInfinity, high = double.NegativeInfinity;
            foreach (double v in values)
            {
                if (double.IsNaN(v) || double.IsInfinity(v) || IsLogarithmic && v <= 0) continue;
                if (v < low) low = v;
                if (v > high) high = v;
            }
            bool fixedLow = !double.IsNaN(Minimum) && (!IsLogarithmic || Minimum > 0);
            bool fixedHigh = !double.IsNaN(Maximum) && (!IsLogarithmic || Maximum > 0);
            if (IsLogarithmic)
            {
                if (double.IsInfinity(low)) { low = 1; high = 10; }
                double a = fixedLow ? Math.Log10(Minimum) : Math.Floor(Math.Log10(low));
                double b = fixedHigh ? Math.Log10(Maximum) : Math.Ceiling(Math.Log10(high));
                if (!fixedHigh && b <= a) b = a + 1;
                if (!fixedLow && a >= b) a = b - 1;
                Step = Interval > 0 ? Interval : Math.Max(1, Math.Ceiling((b - a) / 10));
                ShownMinimum = Math.Pow(10, a); ShownMaximum = Math.Pow(10, b);
                return;
            }
            if (double.IsInfinity(low)) { low = 0; high = fixedLow || fixedHigh ? low : 1; }
            if (!IsX && IsStartedFromZero && !fixedLow && !fixedHigh)
            { if (low > 0) low = 0; if (high < 0) high = 0; }
            if (fixedLow) low = Minimum;
            if (fixedHigh) high = Maximum;
            if (fixedLow && !fixedHigh && high <= low) high = low + 1;
            if (fixedHigh && !fixedLow && low >= high) low = high - 1;
            if (high <= low) { double pad = low == 0 ? 1 : Math.Abs(low) * 0.1; low -= pad; high += pad; }
            double step = Interval > 0 ? Interval : NiceStep((high - low) / 5);
            if (!fixedLow) low = Math.Floor(low / step) * step;
            if (!fixedHigh) high = Math.Ceiling(high / step) * step;
            if (high <= low) high = low + step;
            if (!(Interval > 0)) step = NiceStep((high - low) / 5);
            // Too many ticks would only smear the axis; the step is widened instead.
            while ((high - low) / step > 200) step *= 10;
            ShownMinimum = low; ShownMaximum = high; Step = step;
        }

        static double NiceStep(double rough)
        {
            if (!(rough > 0) || double.IsInfinity(rough)) return 1;
            double power = Math.Pow(10, Math.Floor(Math.Log10(rough))), f = rough / power;
            return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * power;
        }

        /// <summary>The values where ticks, labels and grid lines go.</summary>
        internal List<double> TickValues()
        {
            var ticks = new List<double>();
            if (double.IsNaN(ShownMinimum) || !(Step > 0)) return ticks;
            if (IsLogarithmic)
            {
                double a = Math.Log10(ShownMinimum), b = Math.Log10(ShownMaximum);
                for (double e = Math.Ceiling(a / Step - 1e-9) * Step; e <= b + 1e-9 && ticks.Count < 500; e += Step)
                    ticks.Add(Math.Pow(10, e));
                return ticks;
            }
            double first = Math.Ceiling(ShownMinimum / Step - 1e-9) * Step;
            for (int i = 0; ticks.Count < 500; i++)
            {
                double v = first + i * Step;
                if (v > ShownMaximum + Step * 1e-9) break;
                ticks.Add(Math.Abs(v) < Step * 1e-9 ? 0 : v);
            }
            return ticks;
        }

        /// <summary>Minor grid positions: five per major step on a linear axis, 2..9 per decade
        /// on a logarithmic one.</summary>
        internal List<double> MinorValues()
        {
            var values = new List<double>();
            if (double.IsNaN(ShownMinimum) || !(Step > 0)) return values;
            if (IsLogarithmic)
            {
                for (double e = Math.Floor(Math.Log10(ShownMinimum)); e < Math.Log10(ShownMaximum) && values.Count < 1000; e++)
                    for (int k = 2; k < 10; k++)
                    {
                        double v = k * Math.Pow(10, e);
                        if (v > ShownMinimum && v < ShownMaximum) values.Add(v);
                    }
                return values;
            }
            double minor = Step / 5, first = Math.Ceiling(ShownMinimum / minor) * minor;
            for (double v = first; v <= ShownMaximum && values.Count < 1000; v += minor) values.Add(v);
            return values;
        }

        internal string FormatValue(double value)
        {
            string format = LabelStyle.Format;
            try { return string.IsNullOrEmpty(format) ? value.ToString("G6") : value.ToString(format); }
            catch (FormatException) { return value.ToString("G6"); }
        }
    }

    /// <summary>A plot box with its four axes. Series name it through <see cref="Series.ChartArea"/>.</summary>
    public class ChartArea
    {
        public ChartArea() : this("") { }
        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis(this, AxisName.X); AxisY = new Axis(this, AxisName.Y);
            AxisX2 = new Axis(this, AxisName.X2); AxisY2 = new Axis(this, AxisName.Y2);
        }
        internal Chart Chart;
        public string Name { get; set; }
        public Axis AxisX { get; }
        public Axis AxisY { get; }
        public Axis AxisX2 { get; }
        public Axis AxisY2 { get; }
        public Axis[] Axes => new[] { AxisX, AxisY, AxisX2, AxisY2 };
        public Color BackColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Black;
        public int BorderWidth { get; set; } = 1;
        public bool Visible { get; set; } = true;
        public ElementPosition Position { get; set; } = new ElementPosition();
        public ElementPosition InnerPlotPosition { get; set; } = new ElementPosition();
        public Cursor CursorX { get; } = new Cursor();
        public Cursor CursorY { get; } = new Cursor();

        /// <summary>Last laid-out area and plot rectangles, in pixels.</summary>
        internal RectangleF Bounds, PlotBounds;

        /// <summary>Recomputes the shown range of each axis from the current limits and points.</summary>
        public void RecalculateAxesScale()
        {
            if (Chart != null) Chart.LayoutNow();
            else foreach (Axis axis in Axes) axis.ComputeScale(new double[0]);
        }
    }

    /// <summary>One data point: an x value and its y value(s).</summary>
    public class DataPoint
    {
        public DataPoint() { }
        public DataPoint(double xValue, double yValue) { XValue = xValue; YValues = new[] { yValue }; }
        public double XValue { get; set; }
        public double[] YValues { get; set; } = new double[1];
        public bool IsEmpty { get; set; }
        public string ToolTip { get; set; } = "";
        public string Label { get; set; } = "";
        public Color Color { get; set; } = Color.Empty;
        public object Tag { get; set; }
    }

    /// <summary>The points of a series in the order they were added.</summary>
    public class DataPointCollection : Collection<DataPoint>
    {
        /// <summary>Adds a point and returns its index.</summary>
        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
            return Count - 1;
        }

        /// <summary>Adds a point at the next whole x (its index plus one) and returns its index.</summary>
        public int AddY(double yValue) { Add(new DataPoint(Count + 1, yValue)); return Count - 1; }

        /// <summary>Replaces the points by pairs from the two sequences, up to the shorter one.</summary>
        public void DataBindXY(IEnumerable xValue, params IEnumerable[] yValues)
        {
            Clear();
            if (xValue == null || yValues == null || yValues.Length == 0 || yValues[0] == null) return;
            IEnumerator xs = xValue.GetEnumerator(), ys = yValues[0].GetEnumerator();
            while (xs.MoveNext() && ys.MoveNext())
                Add(new DataPoint(Convert.ToDouble(xs.Current), Convert.ToDouble(ys.Current)));
        }
    }

    /// <summary>A named set of points drawn in one style and colour in one chart area.</summary>
    public class Series
    {
        readonly Dictionary<string, string> custom = new Dictionary<string, string>();
        public Series() : this("") { }
        public Series(string name) { Name = name; }
        public string Name { get; set; }
        /// <summary>Name of the chart area it is drawn in; empty or unknown means the first.</summary>
        public string ChartArea { get; set; } = "";
        /// <summary>Name of the legend it is listed in; empty means the first.</summary>
        public string Legend { get; set; } = "";
        public string LegendText { get; set; } = "";
        public object Tag { get; set; }
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public AxisType XAxisType { get; set; } = AxisType.Primary;
        public AxisType YAxisType { get; set; } = AxisType.Primary;
        public ChartValueType XValueType { get; set; } = ChartValueType.Auto;
        /// <summary>Empty until set; the chart then draws it in a palette colour.</summary>
        public Color Color { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public bool IsValueShownAsLabel { get; set; }
        public string LabelFormat { get; set; } = "";
        public int MarkerSize { get; set; } = 5;
        public MarkerStyle MarkerStyle { get; set; } = MarkerStyle.None;
        public Color MarkerColor { get; set; } = Color.Empty;
        public bool Enabled { get; set; } = true;
        public bool IsVisibleInLegend { get; set; } = true;
        public string ToolTip { get; set; } = "";
        public DataPointCollection Points { get; } = new DataPointCollection();
        /// <summary>Named drawing settings; "PointWidth" (column width as a fraction of the
        /// point spacing) is the one the drawing reads.</summary>
        public string this[string name]
        {
            get => custom.TryGetValue(name, out string value) ? value : null;
            set { if (value == null) custom.Remove(name); else custom[name] = value; }
        }
    }

    /// <summary>A line of text drawn above the chart areas (or at its Position when set).</summary>
    public class Title
    {
        public Title() : this("") { }
        public Title(string text) { Text = text; }
        public string Name { get; set; } = "";
        public string Text { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
        public Color BackColor { get; set; } = Color.Empty;
        public bool Visible { get; set; } = true;
        public Docking Docking { get; set; } = Docking.Top;
        public ElementPosition Position { get; set; } = new ElementPosition();
        internal RectangleF Bounds;
    }

    /// <summary>A list of the series, each with a short line in its colour and its legend text.</summary>
    public class Legend
    {
        public Legend() : this("") { }
        public Legend(string name) { Name = name; }
        public string Name { get; set; }
        public Docking Docking { get; set; } = Docking.Right;
        public Font Font { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
        public Color BackColor { get; set; } = Color.Empty;
        public bool Enabled { get; set; } = true;
        public string DockedToChartArea { get; set; } = "";
        public bool IsDockedInsideChartArea { get; set; } = true;
        /// <summary>Largest share of the chart (percent of its height or width) the legend takes.</summary>
        public float MaximumAutoSize { get; set; } = 50f;
        internal RectangleF Bounds;
        internal readonly List<KeyValuePair<RectangleF, LegendItem>> Items = new List<KeyValuePair<RectangleF, LegendItem>>();
    }

    /// <summary>One entry of a drawn legend; it names the series it stands for.</summary>
    public class LegendItem
    {
        public LegendItem() { }
        public LegendItem(string name, Color color) { Name = name; Color = color; }
        public string Name { get; set; }
        public string SeriesName { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>What <see cref="Chart.HitTest(int, int)"/> found under a point.</summary>
    public class HitTestResult
    {
        public ChartElementType ChartElementType { get; set; } = ChartElementType.Nothing;
        public object Object { get; set; }
        public Series Series { get; set; }
        public int PointIndex { get; set; } = -1;
        public ChartArea ChartArea { get; set; }
        public Axis Axis { get; set; }
        public object SubObject { get; set; }
    }

    /// <summary>The drawing surface handed to paint events.</summary>
    public class ChartGraphics
    {
        internal ChartGraphics(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; }
    }

    /// <summary>Sent after an element (each chart area, then the chart) has been drawn.</summary>
    public class ChartPaintEventArgs : EventArgs
    {
        internal ChartPaintEventArgs(Chart chart, object element, ChartGraphics graphics)
        { Chart = chart; ChartElement = element; ChartGraphics = graphics; }
        public Chart Chart { get; }
        public object ChartElement { get; }
        public ChartGraphics ChartGraphics { get; }
    }

    /// <summary>Asks for the tool tip text of the element under the mouse.</summary>
    public class ToolTipEventArgs : EventArgs
    {
        public ToolTipEventArgs(int x, int y, string text, HitTestResult result)
        { X = x; Y = y; Text = text; HitTestResult = result; }
        public int X { get; }
        public int Y { get; }
        public string Text { get; set; }
        public HitTestResult HitTestResult { get; }
    }

    /// <summary>A list of named chart elements, reachable by index or by name.</summary>
    public abstract class NamedCollection<T> : Collection<T> where T : class
    {
        internal abstract string NameOf(T item);
        internal abstract T Create(string name);
        internal Chart Owner;
        public T this[string name]
        {
            get
            {
                T item = FindByName(name);
                if (item == null) throw new ArgumentException("No element is named '" + name + "'.", nameof(name));
                return item;
            }
        }
        public T FindByName(string name)
        {
            foreach (T item in this) if (NameOf(item) == name) return item;
            return null;
        }
        public int IndexOf(string name)
        {
            for (int i = 0; i < Count; i++) if (NameOf(this[i]) == name) return i;
            return -1;
        }
        /// <summary>Adds a new element with this name and returns it.</summary>
        public T Add(string name) { T item = Create(name); Add(item); return item; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Changed(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); Changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Changed(); }
        protected override void ClearItems() { base.ClearItems(); Changed(); }
        int suspended;
        /// <summary>Holds back repainting for changes until the matching ResumeUpdates.</summary>
        public void SuspendUpdates() { suspended++; }
        public void ResumeUpdates() { if (suspended > 0 && --suspended == 0) Changed(); }
        internal virtual void Changed() { if (suspended == 0) Owner?.Invalidate(); }
    }

    public class SeriesCollection : NamedCollection<Series>
    {
        internal override string NameOf(Series item) => item.Name;
        internal override Series Create(string name) => new Series(name);
        /// <summary>A series added without an area or legend name is given the first one's.</summary>
        protected override void InsertItem(int index, Series item)
        {
            if (Owner != null && string.IsNullOrEmpty(item.ChartArea) && Owner.ChartAreas.Count > 0) item.ChartArea = Owner.ChartAreas[0].Name;
            if (Owner != null && string.IsNullOrEmpty(item.Legend) && Owner.Legends.Count > 0) item.Legend = Owner.Legends[0].Name;
            base.InsertItem(index, item);
        }
    }

    public class ChartAreaCollection : NamedCollection<ChartArea>
    {
        internal override string NameOf(ChartArea item) => item.Name;
        internal override ChartArea Create(string name) => new ChartArea(name);
        protected override void InsertItem(int index, ChartArea item) { item.Chart = Owner; base.InsertItem(index, item); }
        protected override void SetItem(int index, ChartArea item) { item.Chart = Owner; base.SetItem(index, item); }
    }

    public class LegendCollection : NamedCollection<Legend>
    {
        internal override string NameOf(Legend item) => item.Name;
        internal override Legend Create(string name) => new Legend(name);
    }

    public class TitleCollection : NamedCollection<Title>
    {
        internal override string NameOf(Title item) => item.Name;
        internal override Title Create(string text) => new Title(text);
        /// <summary>Adds a title showing this text and returns it.</summary>
        public new Title Add(string text) { Title item = new Title(text); Add(item); return item; }
    }

    public class StripLinesCollection : Collection<StripLine> { }
}
