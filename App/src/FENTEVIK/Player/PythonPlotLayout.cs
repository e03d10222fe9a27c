using System.Drawing;

namespace FENTEVIK.Player.Shapes
{
    /// <summary>
    /// The font family of the composition's titles and axis labels.
    /// </summary>
    internal static class PythonPlotLayout
    {
        internal static readonly FontFamily SansFamily = FontFamily.GenericSansSerif;
    }
}
