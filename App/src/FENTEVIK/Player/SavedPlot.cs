/*
 * Describes a plotted chart as a library entry: titles, axis ranges and formats, colors, legend
 * placement and every series' points. Capture builds one from a live Chart. A CustomChart that
 * already carries a plot in independentPlot is cloned and given the new source and span. Any other
 * chart is read axis by axis, each non-trendline series is copied with its paired TrendlineSeries
 * settings, and the result is passed to PlotRenderer.Validate. Clone serializes to XML and reads
 * it back, so every stored member needs a public getter and setter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using Charting;

namespace FENTEVIK.Player
{
	/// <summary>A saved plot: properties a library entry wraps. The top level is editable in
	/// the model library; <see cref="Series"/> carries the full data to re-render a preview
	/// and to re-plot it.</summary>
	public sealed class SavedPlot
	{
		/// <summary>
		/// Name and Title start from the same StringTable default. The other fields start with the
		/// title and legend shown, a 10-point font, the legend at the bottom and each axis
		/// automatic over 0 to 1.
		/// </summary>
		private string name = StringTable.PlotDefaultName();
		private string title = StringTable.PlotDefaultName();
		private bool showTitle = true;
		private string xTitle;
		private string yTitle;
		private string y2Title;
		private PlotAxisFormat xFormat;
		private PlotAxisFormat yFormat;
		private PlotAxisFormat y2Format;
		private int? chartFill;
		private int? plotFill;
		private int? titleColor;
		private int? legendFill;
		private bool legendInside;
		private bool isTimeSeries;
		private bool independentScales;
		private int timeUnitIndex;
		private float fontSize = 10f;
		private bool showLegend = true;
		private Docking legendPosition = Docking.Bottom;
		private bool logX;
		private bool autoX = true;
		private double xMinimum;
		private double xMaximum = 1;
		private bool autoY = true;
		private double yMinimum;
		private double yMaximum = 1;
		private bool autoY2 = true;
		private double y2Minimum;
		private double y2Maximum = 1;
		private string notes;
		private string source;
		private double fromSeconds;
		private double toSeconds;
		/// <summary>
		/// The list starts empty rather than null, so Capture can add to it at once; the setter
		/// accepts any list, null included.
		/// </summary>
		private List<SavedPlotSeries> series = new List<SavedPlotSeries>();

		/// <summary>
		/// Falls back to the default name when Name has been set to null.
		/// </summary>
		public override string ToString() { return Name ?? StringTable.PlotDefaultName(); }

		/// <summary>Library display name, editable in the property grid.</summary>
		[Category("Library"), DisplayName("Name")] public string Name { get => name; set => name = value; }

		[Category("Chart")] public string Title { get => title; set => title = value; }
		[DefaultValue(true)] public bool ShowTitle { get => showTitle; set => showTitle = value; }
		[Category("Chart"), DisplayName("X axis title")] public string XTitle { get => xTitle; set => xTitle = value; }
		[Category("Chart"), DisplayName("Y axis title")] public string YTitle { get => yTitle; set => yTitle = value; }
		public string Y2Title { get => y2Title; set => y2Title = value; }

		/// <summary>
		/// The nullable colors stay null until Capture fills them, and TitleColor and LegendFill
		/// stay null when the chart has no title or no legend.
		/// </summary>
		public PlotAxisFormat XFormat { get => xFormat; set => xFormat = value; }
		public PlotAxisFormat YFormat { get => yFormat; set => yFormat = value; }
		public PlotAxisFormat Y2Format { get => y2Format; set => y2Format = value; }
		public int? ChartFill { get => chartFill; set => chartFill = value; }
		public int? PlotFill { get => plotFill; set => plotFill = value; }
		public int? TitleColor { get => titleColor; set => titleColor = value; }
		public int? LegendFill { get => legendFill; set => legendFill = value; }
		public bool LegendInside { get => legendInside; set => legendInside = value; }
		public bool IsTimeSeries { get => isTimeSeries; set => isTimeSeries = value; }
		public bool IndependentScales { get => independentScales; set => independentScales = value; }
		/// <summary>
		/// Capture sets this either to the chart's own timeUnitIndex or to a position in
		/// TimeUnit.All found from the X axis title, with 0 used when no title matches.
		/// </summary>
		public int TimeUnitIndex { get => timeUnitIndex; set => timeUnitIndex = value; }
		[Category("Chart"), DisplayName("Font size")] public float FontSize { get => fontSize; set => fontSize = value; }
		[Category("Legend"), DisplayName("Show legend")] public bool ShowLegend { get => showLegend; set => showLegend = value; }
		[Category("Legend"), DisplayName("Position")] public Docking LegendPosition { get => legendPosition; set => legendPosition = value; }
		[Category("Axes"), DisplayName("Logarithmic X")] public bool LogX { get => logX; set => logX = value; }
		[Category("Axes"), DisplayName("Automatic X range")] public bool AutoX { get => autoX; set => autoX = value; }
		/// <summary>
		/// With AutoX off and no bounds entered, the default X range is 0 to 1; the Y and Y2 ranges
		/// follow the same pattern.
		/// </summary>
		[Category("Axes"), DisplayName("X minimum")] public double XMinimum { get => xMinimum; set => xMinimum = value; }
		[Category("Axes"), DisplayName("X maximum")] public double XMaximum { get => xMaximum; set => xMaximum = value; }
		[Category("Axes"), DisplayName("Automatic Y range")] public bool AutoY { get => autoY; set => autoY = value; }
		[Category("Axes"), DisplayName("Y minimum")] public double YMinimum { get => yMinimum; set => yMinimum = value; }
		[Category("Axes"), DisplayName("Y maximum")] public double YMaximum { get => yMaximum; set => yMaximum = value; }
		public bool AutoY2 { get => autoY2; set => autoY2 = value; }
		public double Y2Minimum { get => y2Minimum; set => y2Minimum = value; }
		public double Y2Maximum { get => y2Maximum; set => y2Maximum = value; }

		/// <summary>Free-form notes saved with the selected result view, editable in the
		/// property grid.</summary>
		[Category("Library"), DisplayName("Notes"),
			Description("Annotations saved with this selected result view.")]
		public string Notes { get => notes; set => notes = value; }

		// The result the view was captured from and the captured time span.
		[Browsable(false)] public string Source { get => source; set => source = value; }
		/// <summary>
		/// Both bounds are set by Capture on either path, including when an existing plot is
		/// copied.
		/// </summary>
		[Browsable(false)] public double FromSeconds { get => fromSeconds; set => fromSeconds = value; }
		[Browsable(false)] public double ToSeconds { get => toSeconds; set => toSeconds = value; }

		[Browsable(false)] public List<SavedPlotSeries> Series { get => series; set => series = value; }

		/// <summary>Capture a chart's complete display format and the plotted data. A chart that
		/// already carries a saved format is copied; any other chart falls back to a format
		/// seeded from the chart itself.</summary>
		public static SavedPlot Capture(Chart chart, string source, double from, double to)
		{
			// On this path the stored plot is cloned as it stands, series data included, and
			// Validate is not run.
			var format = (chart as CustomChart)?.independentPlot;
			if (format != null)
			{
				var copy = format.Clone();
				copy.Source = source;
				copy.FromSeconds = from;
				copy.ToSeconds = to;
				return copy;
			}
			// A chart with no series raises InvalidOperationException before ChartAreas is read.
			if (chart.Series.Count == 0)
				throw new InvalidOperationException(StringTable.PlotEmpty());
			var area = chart.ChartAreas[0];
			// The time unit: declared by the chart when it knows it, otherwise derived from
			// the axis title.
			int? timeUnit = (chart as CustomChart)?.timeUnitIndex;
			// A NaN bound marks an automatic axis. If either bound is NaN the range is saved as
			// automatic, and NaN bounds are stored as 0 and 1. For example, AxisX.Minimum 2 and
			// Maximum NaN give AutoX true, XMinimum 2 and XMaximum 1. When no time unit is
			// declared, a TimeUnit matches only if the X title equals the StringAt383 text, its
			// symbol and the StringAt384 text in that order. A miss returns -1, which Math.Max
			// turns into 0.
			var plot = new SavedPlot
			{
				Name = chart.Titles.Count == 0 ? source : chart.Titles[0].Text,
				Title = chart.Titles.Count == 0 ? source : chart.Titles[0].Text,
				ShowTitle = chart.Titles.Count == 0 || chart.Titles[0].Visible,
				XTitle = area.AxisX.Title,
				YTitle = area.AxisY.Title,
				Y2Title = area.AxisY2.Title,
				IsTimeSeries = timeUnit != null || area.AxisX.Title.StartsWith(StringTable.StringAt383(), StringComparison.Ordinal),
				TimeUnitIndex = timeUnit ?? Math.Max(0, Array.FindIndex(TimeUnit.All,
					u => area.AxisX.Title == StringTable.StringAt383() + u.Symbol + StringTable.StringAt384())),
				AutoY2 = double.IsNaN(area.AxisY2.Minimum) || double.IsNaN(area.AxisY2.Maximum),
				Y2Minimum = double.IsNaN(area.AxisY2.Minimum) ? 0 : area.AxisY2.Minimum,
				Y2Maximum = double.IsNaN(area.AxisY2.Maximum) ? 1 : area.AxisY2.Maximum,
				LogX = (chart as CustomChart)?.IsLogScaled(area) ?? area.AxisX.IsLogarithmic,
				FontSize = area.AxisX.TitleFont.Size,
				ShowLegend = chart.Legends.Count > 0 && chart.Legends[0].Enabled,
				LegendPosition = chart.Legends.Count > 0 ? chart.Legends[0].Docking : Docking.Bottom,
				Source = source,
				FromSeconds = from,
				ToSeconds = to,
				AutoX = double.IsNaN(area.AxisX.Minimum) || double.IsNaN(area.AxisX.Maximum),
				AutoY = double.IsNaN(area.AxisY.Minimum) || double.IsNaN(area.AxisY.Maximum),
				XMinimum = double.IsNaN(area.AxisX.Minimum) ? 0 : area.AxisX.Minimum,
				XMaximum = double.IsNaN(area.AxisX.Maximum) ? 1 : area.AxisX.Maximum,
				YMinimum = double.IsNaN(area.AxisY.Minimum) ? 0 : area.AxisY.Minimum,
				YMaximum = double.IsNaN(area.AxisY.Maximum) ? 1 : area.AxisY.Maximum,
			};
			// Auto-log may reject invalid finite bounds while the live chart remains
			// linear. Preserve positive finite values if enough data were available.
			if (plot.LogX && !area.AxisX.IsLogarithmic && area.AxisX.Minimum <= 0)
				plot.AutoX = true;
			// Axis formats come from each axis, and colors are kept as ARGB integers so they
			// serialize as plain numbers.
			plot.XFormat = PlotAxisFormat.FromAxis(area.AxisX);
			plot.YFormat = PlotAxisFormat.FromAxis(area.AxisY);
			plot.Y2Format = PlotAxisFormat.FromAxis(area.AxisY2);
			plot.ChartFill = chart.BackColor.ToArgb();
			plot.PlotFill = area.BackColor.ToArgb();
			if (chart.Titles.Count > 0) plot.TitleColor = chart.Titles[0].ForeColor.ToArgb();
			if (chart.Legends.Count > 0)
			{
				plot.LegendFill = chart.Legends[0].BackColor.ToArgb();
				plot.LegendInside = chart.Legends[0].IsDockedInsideChartArea;
			}
			// Trendline series are skipped as entries of their own. Each is found by the Tag
			// reference that points at its base series, and its type and period are stored there.
			// A series with no trendline gets None and a period of 5.
			foreach (var s in chart.Series)
			{
				if (s is TrendlineSeries) continue;
				var trendline = chart.Series.OfType<TrendlineSeries>().FirstOrDefault(p => p.Tag == s);
				// VariableId is set only for time series: the ResultVariable Id, otherwise the Tag
				// as a string, otherwise null. Enum.Parse throws ArgumentException for a ChartType
				// name that PlotSeriesStyle lacks. An empty color becomes SteelBlue and a width of
				// 0 becomes 1. The unit falls back to the title of the axis the series is drawn
				// on. X, Y and Empty are parallel arrays with one entry per point, and only the
				// first Y value of each point is kept.
				plot.Series.Add(new SavedPlotSeries
				{
					VariableId = plot.IsTimeSeries
						? ((s.Tag as FENTEVIK.Exchange.ResultVariable)?.Id ?? s.Tag as string) : null,
					Label = string.IsNullOrEmpty(s.LegendText) ? s.Name : s.LegendText,
					Type = (PlotSeriesStyle)Enum.Parse(typeof(PlotSeriesStyle), s.ChartType.ToString()),
					ColorArgb = (s.Color.IsEmpty ? System.Drawing.Color.SteelBlue : s.Color).ToArgb(),
					Width = Math.Max(1, s.BorderWidth),
					Dash = s.BorderDashStyle,
					ShowValues = s.IsValueShownAsLabel,
					Trendline = trendline == null ? PlotTrendline.None : trendline.Trendline,
					MovingAveragePeriod = trendline == null ? 5 : trendline.Period,
					MarkerSize = s.MarkerSize,
					Marker = s.MarkerStyle,
					Visible = s.Enabled,
					Unit = (s.Tag as FENTEVIK.Exchange.ResultVariable)?.Unit
						?? (s.YAxisType == AxisType.Secondary ? area.AxisY2.Title : area.AxisY.Title),
					RightAxis = s.YAxisType == AxisType.Secondary,
					X = s.Points.Select(p => p.XValue).ToArray(),
					Y = s.Points.Select(p => p.YValues[0]).ToArray(),
					Empty = s.Points.Select(p => p.IsEmpty).ToArray(),
				});
			}
			// A recorded plot must reconstruct, so a malformed one is caught now, when the
			// message names the capture rather than a later load of the file.
			PlotRenderer.Validate(new List<SavedPlot> { plot });
			return plot;
		}

		/// <summary>A deep, independent copy of this plot, for placing it somewhere else without
		/// two charts sharing one mutable format.</summary>
		/// <returns>The copy.</returns>
		public SavedPlot Clone()
		{
			// Only members that XmlSerializer writes survive the copy. Reading the data back
			// builds a new Series list and new arrays, so changing the copy leaves this plot
			// unchanged.
			using (var copiedData = new System.IO.MemoryStream())
			{
				var copySerializer = new System.Xml.Serialization.XmlSerializer(typeof(SavedPlot));
				copySerializer.Serialize(copiedData, this);
				copiedData.Position = 0;
				return (SavedPlot)copySerializer.Deserialize(copiedData);
			}
		}
	}
}
