/*
 * Defines two display records: a saved plot with an optional reference value, and a labelled,
 * coloured time band.
 */
using System.Windows.Forms;

namespace FENTEVIK.Player
{
    public sealed class CompositionPanel
    {
        public SavedPlot Plot { get; set; }
        public double? Reference { get; set; }

        public override string ToString()
        {
            // Null, empty or whitespace-only titles fall back to Name; Plot must be set first.
            return string.IsNullOrWhiteSpace(Plot.Title) ? Plot.Name : Plot.Title;
        }
    }

    public sealed class CompositionBand
    {
        public string Label { get; set; }
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public int ColorArgb { get; set; }

        public override string ToString()
        {
            // Example: label A with 1.5 to 3 gives "A 1.5-3 s".
            return Label + " " + StartSeconds.ToString() + "-" + EndSeconds.ToString() + " s";
        }
    }
}
