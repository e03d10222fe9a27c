/*
 * Declares option sets for plot layout, series style and trendline, plus internal chart element
 * names.
 */
using System.Drawing;

namespace FENTEVIK.Player
{
    public enum CompositionLayout
    {
        /// <summary>
        /// Value 0, so an unassigned layout defaults to Stacked.
        /// </summary>
        Stacked,
        Overlay
    }

    public enum PlotSeriesStyle
    {
        Line,
        Spline,
        StepLine,
        FastLine,
        Point,
        FastPoint,
        Column,
        Area,
        SplineArea
    }

    public enum PlotTrendline
    {
        /// <summary>
        /// Value 0, so an unassigned trendline setting means None.
        /// </summary>
        None,
        Linear,
        MovingAverage
    }
}

namespace Charting
{
    /// <summary>
    /// Internal, so only code in this assembly can use these names.
    /// </summary>
    internal enum ChartElement
    {
        Chart,
        Title,
        Series,
        Legend,
        XAxis,
        LeftAxis,
        RightAxis
    }
}
