/*
 * Event data naming a chart element and its index (-1 when unset); GetElementOrder ranks series 1,
 * axes 2, legend 3, others 0.
 */
using System;

namespace Charting
{
    sealed class ChartElementEventArgs : EventArgs
    {
        internal Int32 GetElementOrder() { return Element == ChartElement.Series ? 1 : Element == ChartElement.Legend ? 3 : (Element == ChartElement.XAxis || Element == ChartElement.LeftAxis || Element == ChartElement.RightAxis) ? 2 : 0; }

        internal ChartElement Element;
        internal Int32 ElementIndex = -1;
    }
}
