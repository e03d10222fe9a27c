/*
 * Holds one chart axis's label, grid, direction, interval and number-format settings as plain
 * properties that can be edited apart from the chart. FromAxis copies them out of a
 * DataVisualization Axis, ApplyTo writes them back, and Validate throws InvalidDataException for
 * values it rejects.
 */
using App.Strings;

namespace FENTEVIK.Player
{
    /// <summary>Editable presentation settings for one chart axis.</summary>
    public sealed class PlotAxisFormat
    {
        public bool ShowLabels { get; set; } = true;
        public bool MajorGrid { get; set; } = true;
        public bool MinorGrid { get; set; }
        public bool Reversed { get; set; }
        public double Interval { get; set; }
        public string NumberFormat { get; set; } = StringTable.StringAt353();
        /// <summary>
        /// A NaN axis interval is stored as 0, so Interval never holds NaN after a copy from an
        /// axis.
        /// </summary>
        internal static PlotAxisFormat FromAxis(System.Windows.Forms.DataVisualization.Charting.Axis axis)
        {
            return new PlotAxisFormat
            {
                ShowLabels = axis.LabelStyle.Enabled,
                MajorGrid = axis.MajorGrid.Enabled,
                MinorGrid = axis.MinorGrid.Enabled,
                Reversed = axis.IsReversed,
                Interval = double.IsNaN(axis.Interval) ? 0 : axis.Interval,
                NumberFormat = axis.LabelStyle.Format
            };
        }
        internal void ApplyTo(System.Windows.Forms.DataVisualization.Charting.Axis axis)
        {
            axis.LabelStyle.Enabled = ShowLabels;
            axis.MajorGrid.Enabled = MajorGrid;
            axis.MinorGrid.Enabled = MinorGrid;
            axis.IsReversed = Reversed;
            axis.Interval = Interval;
            // A null format is written to the axis as StringTable.StringAt23.
            axis.LabelStyle.Format = NumberFormat ?? StringTable.StringAt23();
        }
        internal void Validate()
        {
            // Rejects NaN, infinite or negative intervals and formats longer than 40 characters. A
            // null format is measured through the same fallback text.
            if (double.IsNaN(Interval) || double.IsInfinity(Interval) || Interval < 0 || (NumberFormat ?? StringTable.StringAt23()).Length > 40)
                throw new System.IO.InvalidDataException(StringTable.Ii());
            // Formatting a sample double checks that the format string is usable, and a
            // FormatException is rethrown as InvalidDataException with its own message.
            try { _ = 12.34.ToString(NumberFormat); }
            catch (System.FormatException) { throw new System.IO.InvalidDataException(StringTable.IJ()); }
        }
    }
}
