/*
 * Stores a chart's display settings together with its plotted points, so a view can be kept,
 * edited in a property grid and drawn again later. Capture reads a live Chart. A SimulationChart
 * whose SelectedView is already a SavedPlot is cloned and given the new source and time span. Any
 * other chart is read axis by axis and series by series, then passed to PlotChart.Validate before
 * it is returned. Clone copies by an XmlSerializer round trip, so DisplayMode, marked XmlIgnore,
 * is never stored and is always rebuilt from IndependentScales and Stacked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;
using PlotWorkbench;

namespace FENTEVIK.Player
{
    public sealed class SavedPlot
    {
        /// <summary>
        /// A new instance starts with the title and legend shown, a 10-point font, the legend
        /// docked at the bottom and all three axis ranges automatic.
        /// </summary>
        string name=ResourceStrings.IL();
        string title=ResourceStrings.IL();
        bool showTitle=true;
        float fontSize=10f;
        bool showLegend=true;
        Docking legendPosition=Docking.Bottom;
        bool autoX=true;
        double xMinimum;
        bool autoY=true;
        double yMinimum;
        bool autoY2=true;
        double y2Minimum;
        /// <summary>
        /// The list starts empty rather than null, so Capture can add to it straight away; the
        /// setter accepts whatever list it is given.
        /// </summary>
        List<SavedPlotSeries> series=new List<SavedPlotSeries>();

        [Category("Library")]
        [DisplayName("Name")]
        public string Name { get { return name; } set { name=value; } }
        [Category("Chart")] public string Title { get { return title; } set { title=value; } }
        [DefaultValue(true)] public bool ShowTitle { get { return showTitle; } set { showTitle=value; } }
        [Category("Chart")][DisplayName("X axis title")] public string XTitle { get; set; }
        [Category("Chart")][DisplayName("Y axis title")] public string YTitle { get; set; }
        public string Y2Title { get; set; }
        public PlotAxisFormat XFormat { get; set; }
        public PlotAxisFormat YFormat { get; set; }
        public PlotAxisFormat Y2Format { get; set; }
        public int? ChartFill { get; set; }
        public int? PlotFill { get; set; }
        public int? TitleColor { get; set; }
        public int? LegendFill { get; set; }
        public bool LegendInside { get; set; }
        public bool IsTimeSeries { get; set; }
        public bool IndependentScales { get; set; }
        public bool Stacked { get; set; }

        /// <summary>0 independent, 1 stacked, 2 single.</summary>
        [XmlIgnore]
        public int DisplayMode => !IndependentScales ? 2 : (Stacked ? 1 : 0);

        /// <summary>
        /// Sets the two flags that DisplayMode reads back. Mode 2 clears IndependentScales, mode 1
        /// sets both flags, and any other value, such as 0 or 7, gives independent unstacked
        /// scales. In mode 2 with two or more series, both Y axes are kept in use. If every series
        /// is on the right axis, the first moves left. If none is, the last moves right. After the
        /// first case, the remaining series are still on the right, so the second check does not
        /// fire. With zero or one series nothing moves.
        /// </summary>
        public void SetDisplayMode(int mode)
        {
            IndependentScales=mode!=2;
            Stacked          =mode==1;
            if(mode==2&&Series.Count>1 && Series.All(b => b.RightAxis))
                Series[0].RightAxis=false;
            if(mode==2&&Series.Count>1 && !Series.Any(b => b.RightAxis))
                Series[Series.Count-1].RightAxis=true;
        }
        /// <summary>
        /// DropDownList allows only these three entries to be chosen, and no entry is selected
        /// until a caller sets SelectedIndex.
        /// </summary>
        internal static ComboBox CreateDisplayModeComboBox() => new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList, AccessibleName=ResourceStrings.IJ(), Items={ResourceStrings.Ij(), ResourceStrings.IK(), ResourceStrings.Ik()}};
        public int TimeUnitIndex { get; set; }
        [Category("Chart")][DisplayName("Font size")] public float FontSize { get { return fontSize; } set { fontSize=value; } }
        [Category("Legend")][DisplayName("Show legend")] public bool ShowLegend { get { return showLegend; } set { showLegend=value; } }
        [Category("Legend")][DisplayName("Position")] public Docking LegendPosition { get { return legendPosition; } set { legendPosition=value; } }
        [Category("Axes")][DisplayName("Logarithmic X")] public bool LogX { get; set; }
        [Category("Axes")][DisplayName("Automatic X range")] public bool AutoX { get { return autoX; } set { autoX=value; } }
        [Category("Axes")][DisplayName("X minimum")] public double XMinimum { get { return xMinimum; } set { xMinimum=value; } }
        /// <summary>
        /// With the maximum at 1 and the minimum at 0, turning AutoX off without entering bounds
        /// gives a 0 to 1 range; the Y and Y2 maxima follow the same pattern.
        /// </summary>
        [Category("Axes")][DisplayName("X maximum")] public double XMaximum { get; set; } = 1;
        [Category("Axes")][DisplayName("Automatic Y range")] public bool AutoY { get { return autoY; } set { autoY=value; } }
        [Category("Axes")][DisplayName("Y minimum")] public double YMinimum { get { return yMinimum; } set { yMinimum=value; } }
        [Category("Axes")][DisplayName("Y maximum")] public double YMaximum { get; set; } = 1;
        public bool AutoY2 { get { return autoY2; } set { autoY2=value; } }
        public double Y2Minimum { get { return y2Minimum; } set { y2Minimum=value; } }
        public double Y2Maximum { get; set; } = 1;
        [Category("Library")]
        [DisplayName("Notes")]
        [Description("Annotations saved with this selected result view.")]
        public string Notes { get; set; }
        /// <summary>
        /// Source and the time span are hidden from the grid and are filled in by Capture on both
        /// of its paths.
        /// </summary>
        [Browsable(false)] public string Source { get; set; }
        [Browsable(false)] public double FromSeconds { get; set; }
        [Browsable(false)] public double ToSeconds { get; set; }
        [Browsable(false)] public List<SavedPlotSeries> Series { get { return series; } set { series=value; } }
        /// <summary>
        /// Falls back to the ResourceStrings value when Name has been set to null.
        /// </summary>
        public override string ToString() { return Name ?? ResourceStrings.IL(); }

        /// <summary>Capture the displayed chart, including any manual axis, annotation, and series selections.</summary>
        public static SavedPlot Capture(Chart chart, string source, double from, double to)
        {
            // On this path every setting and all series data of the selected view are kept, and
            // only Source and the span change. Validate is not run here.
            if(chart is SimulationChart simulation&&simulation.SelectedView is SavedPlot captured) {
                SavedPlot copy=captured.Clone();
                copy.Source=source;
                copy.FromSeconds=from;
                copy.ToSeconds=to;
                return copy;
            }
            // A chart with no series raises InvalidOperationException before any axis is read.
            if(chart.Series.Count==0)
                throw new InvalidOperationException(ResourceStrings.Il());
            ChartArea area=chart.ChartAreas[0];
            // This is null for any chart that is not a SimulationChart, which sends IsTimeSeries
            // and TimeUnitIndex to their title-based fallbacks.
            int? sourceTime=(chart as SimulationChart)?.TimeUnit;
            // A NaN bound marks an automatic axis. If either bound is NaN the range is saved as
            // automatic, and NaN bounds are stored as 0 and 1 so the numbers stay finite. For
            // example, Minimum NaN and Maximum 50 give AutoY true, YMinimum 0 and YMaximum 50.
            // TimeUnitIndex looks for the TimeUnit whose symbol, placed between
            // ResourceStrings.dj() and ResourceStrings.dK(), equals the X title. A miss returns
            // -1, which Math.Max turns into 0.
            var plot=new SavedPlot{
                Name=chart.Titles.Count==0 ? source : chart.Titles[0].Text,
                Title=chart.Titles.Count==0 ? source : chart.Titles[0].Text,
                ShowTitle=chart.Titles.Count==0 || chart.Titles[0].Visible,
                XTitle=area.AxisX.Title,
                YTitle=area.AxisY.Title,
                Y2Title=area.AxisY2.Title,
                IsTimeSeries=sourceTime.HasValue||area.AxisX.Title.StartsWith(ResourceStrings.dj(), StringComparison.Ordinal),
                TimeUnitIndex=sourceTime??Math.Max(0, Array.FindIndex(TimeUnit.All, b => area.AxisX.Title==ResourceStrings.dj()+b.Symbol+ResourceStrings.dK())),
                AutoY2=double.IsNaN(area.AxisY2.Minimum)||double.IsNaN(area.AxisY2.Maximum),
                Y2Minimum=double.IsNaN(area.AxisY2.Minimum) ?0 : area.AxisY2.Minimum,
                Y2Maximum=double.IsNaN(area.AxisY2.Maximum) ?1 : area.AxisY2.Maximum,
                LogX=(chart as SimulationChart)?.LogarithmicX(area) ?? area.AxisX.IsLogarithmic,
                FontSize=area.AxisX.TitleFont.Size,
                ShowLegend=chart.Legends.Count>0 && chart.Legends[0].Enabled,
                LegendPosition=chart.Legends.Count>0 ? chart.Legends[0].Docking : Docking.Bottom,
                Source=source,FromSeconds=from,ToSeconds=to,
                AutoX=double.IsNaN(area.AxisX.Minimum)||double.IsNaN(area.AxisX.Maximum), AutoY=double.IsNaN(area.AxisY.Minimum)||double.IsNaN(area.AxisY.Maximum),
                XMinimum=double.IsNaN(area.AxisX.Minimum) ?0 : area.AxisX.Minimum, XMaximum=double.IsNaN(area.AxisX.Maximum) ?1 : area.AxisX.Maximum,
                YMinimum=double.IsNaN(area.AxisY.Minimum) ?0 : area.AxisY.Minimum, YMaximum=double.IsNaN(area.AxisY.Maximum) ?1 : area.AxisY.Maximum,
            };
            // A value the SimulationChart holds for AutoY or Y2Auto overrides the flag worked out
            // from NaN bounds.
            if((chart as SimulationChart)?.AutoY.HasValue==true)
                plot.AutoY=((SimulationChart)chart).AutoY.Value;
            if((chart as SimulationChart)?.Y2Auto.HasValue==true)
                plot.AutoY2=((SimulationChart)chart).Y2Auto.Value;
            // LogX can be true while the axis is still drawn linear. A minimum at or below zero
            // cannot be a logarithmic bound, so the saved range is left automatic.
            if(plot.LogX && !area.AxisX.IsLogarithmic && area.AxisX.Minimum<=0)
                plot.AutoX=true;
            // Formats and colors are stored as ARGB integers. TitleColor and LegendFill stay null
            // when the chart has no title or no legend.
            plot.XFormat=PlotAxisFormat.From(area.AxisX);
            plot.YFormat=PlotAxisFormat.From(area.AxisY);
            plot.Y2Format=PlotAxisFormat.From(area.AxisY2);
            plot.ChartFill=chart.BackColor.ToArgb();
            plot.PlotFill=area.BackColor.ToArgb();
            if(chart.Titles.Count>0)
                plot.TitleColor=chart.Titles[0].ForeColor.ToArgb();
            if(chart.Legends.Count>0) {
                plot.LegendFill=chart.Legends[0].BackColor.ToArgb();
                plot.LegendInside=chart.Legends[0].IsDockedInsideChartArea;
            }
            // ReferenceSeries entries are not saved on their own. Each one is found by reference
            // equality of its Tag with the series it belongs to, and its trendline and period are
            // stored on that series. Without one, the series gets None and a period of 5.
            foreach(Series source_series in chart.Series) {
                if(source_series is ReferenceSeries)
                    continue;
                var reference=chart.Series.OfType<ReferenceSeries>().FirstOrDefault(b => b.Tag==(object)source_series);
                // VariableId is kept only for time series: the ResultVariable Id, otherwise the
                // Tag as a string, otherwise null. Enum.Parse throws ArgumentException for a
                // ChartType name that PlotSeriesStyle lacks. An empty color becomes SteelBlue and
                // a width of 0 becomes 1. X, Y and Empty are parallel arrays with one entry per
                // point, and only the first Y value is kept.
                plot.Series.Add(new SavedPlotSeries{VariableId=plot.IsTimeSeries ? (source_series.Tag as FENTEVIK.Exchange.ResultVariable)?.Id ?? source_series.Tag as string : null,
                    Label=string.IsNullOrEmpty(source_series.LegendText)?source_series.Name:source_series.LegendText,Type=(PlotSeriesStyle)Enum.Parse(typeof(PlotSeriesStyle), source_series.ChartType.ToString()),
                    ColorArgb=source_series.Color.IsEmpty?Color.SteelBlue.ToArgb():source_series.Color.ToArgb(),Width=Math.Max(1,source_series.BorderWidth),Dash=source_series.BorderDashStyle,
                    ShowValues=source_series.IsValueShownAsLabel,Trendline=reference==null ? PlotTrendline.None : reference.Trendline,MovingAveragePeriod=reference==null ? 5 : reference.MovingAveragePeriod,
                    MarkerSize=source_series.MarkerSize,Marker=source_series.MarkerStyle,Visible=source_series.Enabled,
                    Unit=(source_series.Tag as FENTEVIK.Exchange.ResultVariable)?.Unit ?? (source_series.YAxisType==AxisType.Secondary ? area.AxisY2.Title : area.AxisY.Title),
                    RightAxis=source_series.YAxisType==AxisType.Secondary,
                    X=source_series.Points.Select(b => b.XValue).ToArray(),Y=source_series.Points.Select(b => b.YValues[0]).ToArray(),Empty=source_series.Points.Select(b => b.IsEmpty).ToArray()});
            }
            // Validation runs on the newly read plot only, wrapped in a one-item list.
            PlotChart.Validate(new List<SavedPlot> { plot });
            return plot;
        }
        /// <summary>
        /// The copy is built by serializing to XML and reading it back, so only public read/write
        /// members are carried over. The result holds its own Series list and arrays.
        /// </summary>
        public SavedPlot Clone()
        {
            using(var stream=new MemoryStream()) {
                var serializer=new XmlSerializer(typeof(SavedPlot));
                serializer.Serialize(stream, this);
                stream.Position=0;
                return (SavedPlot)serializer.Deserialize(stream);
            }
        }
    }
}
