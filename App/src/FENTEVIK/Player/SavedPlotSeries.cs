/*
 * Holds one plotted trace's point arrays and its per-series appearance, with attributes steering
 * both XML serialization and property-grid editing. The colour is stored as an ARGB integer, so
 * the serializer persists ColorArgb while the grid edits the Color wrapper over it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;

namespace FENTEVIK.Player
{
  // A plot trace plus the per-series appearance settings used when charting and
  // when saving/loading plot configurations.
  public sealed class SavedPlotSeries
  {
    public string VariableId { get; set; }
    public string SourceLabel { get; set; }
    public string Unit { get; set; }
    public bool RightAxis { get; set; }

    [DefaultValue(ChartDashStyle.Solid)]
    public ChartDashStyle Dash { get; set; } = ChartDashStyle.Solid;
    [DefaultValue(false)]
    public bool ShowValues { get; set; }

    [DefaultValue(PlotTrendline.None)]
    public PlotTrendline Trendline { get; set; }
    /// <summary>
    /// Matches the initializer, so the serializer can leave a period of 5 out of saved XML.
    /// </summary>
    [DefaultValue(5)]
    public int MovingAveragePeriod { get; set; } = 5;

    // Appearance settings (edited through the property grid).
    [Category("Series")]
    [DisplayName("Legend label")]
    public string Label { get; set; }
    [Category("Series")]
    [DisplayName("Chart type")]
    public PlotSeriesStyle Type { get; set; }
    [Category("Series")]
    public bool Visible { get; set; } = true;
    [Browsable(false)]
    public int ColorArgb { get; set; } = Color.SteelBlue.ToArgb();
    /// <summary>
    /// Kept out of the XML; the colour is saved and restored through ColorArgb instead.
    /// </summary>
    [XmlIgnore]
    [Category("Appearance")]
    public Color Color
    {
      get { return Color.FromArgb(ColorArgb); }
      set { ColorArgb = value.ToArgb(); }
    }
    [Category("Appearance")]
    [DisplayName("Line width")]
    public int Width { get; set; } = 2;
    [Category("Appearance")]
    [DisplayName("Marker size")]
    public int MarkerSize { get; set; } = 5;
    [Category("Appearance")]
    [DisplayName("Marker style")]
    public MarkerStyle Marker { get; set; } = MarkerStyle.Circle;

    // Data
    [Browsable(false)]
    public double[] X { get; set; } = new double[0];
    [Browsable(false)]
    public double[] Y { get; set; } = new double[0];
    /// <summary>
    /// Like X and Y, this starts as a zero-length array rather than null.
    /// </summary>
    [Browsable(false)]
    public bool[] Empty { get; set; } = new bool[0];

    /// <summary>
    /// Returns Label, or a string-table entry when Label is null; an empty Label is returned
    /// unchanged.
    /// </summary>
    public override string ToString()
    {
      return Label ?? App.Strings.StringTable.Ik();
    }
  }
}
