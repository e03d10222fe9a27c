/*
 * Routes a chart element activation to EditChartAsync with the chart, element order and original
 * event arguments.
 */
using System.Windows.Forms.DataVisualization.Charting;
using Charting;

namespace App.Results
{
    internal sealed partial class MainForm
    {
        private async void OnChartActivated(object sender, ChartElementEventArgs e)
        {
            await this.EditChartAsync((Chart)sender, e.GetElementOrder(), e);
        }
    }
}
