// Stand-in for the chart library (System.Windows.Forms.DataVisualization.Charting): a plain,
// self-written replacement holding only what this program calls. These are its enumerations.
namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>How a series is drawn: as lines, points, columns or filled areas.</summary>
    public enum SeriesChartType { Point, FastPoint, Line, Spline, StepLine, FastLine, Column, Area, SplineArea }

    /// <summary>The marker shape drawn at each data point.</summary>
    public enum MarkerStyle { None, Square, Circle, Diamond, Triangle, Cross }

    /// <summary>The dash pattern of a line.</summary>
    public enum ChartDashStyle { Solid, Dash, Dot, DashDot }

    /// <summary>The side of the chart (or chart area) that a legend or title is placed on.</summary>
    public enum Docking { Top, Right, Bottom, Left }

    /// <summary>Whether a series is plotted against the primary or the secondary axis.</summary>
    public enum AxisType { Primary, Secondary }

    /// <summary>Whether an axis is shown: always, never, or when a series uses it.</summary>
    public enum AxisEnabled { Auto, True, False }

    /// <summary>Which of the four axes of a chart area this is.</summary>
    public enum AxisName { X, Y, X2, Y2 }

    /// <summary>The file format written by <see cref="Chart.SaveImage(string, ChartImageFormat)"/>.</summary>
    public enum ChartImageFormat { Png, Jpeg, Bmp, Gif, Tiff }

    /// <summary>The kind of element found under a point by <see cref="Chart.HitTest(int, int)"/>.</summary>
    public enum ChartElementType { Nothing, Title, PlottingArea, Axis, DataPoint, LegendArea, LegendTitle, LegendItem }

    /// <summary>The set of colours given to series that have no colour of their own.</summary>
    public enum ChartColorPalette { None, BrightPastel }

    /// <summary>The kind of values stored in a series.</summary>
    public enum ChartValueType { Auto, Double }
}
