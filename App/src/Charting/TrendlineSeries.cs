using System.Windows.Forms.DataVisualization.Charting;
using FENTEVIK.Player;

namespace Charting
{
  // A chart Series that also carries its own moving-average / trendline settings,
  // so each curve on a plot can differ.
  sealed class TrendlineSeries : Series
  {
    /// <summary>
    /// The name is passed to the base Series as its chart name.
    /// </summary>
    internal TrendlineSeries(string name) : base(name) { }
    /// <summary>
    /// Trendline and Period start at None and zero, not at SavedPlotSeries' defaults.
    /// </summary>
    internal PlotTrendline Trendline;
    internal int Period;
  }
}
