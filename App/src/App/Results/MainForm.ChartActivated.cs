using System.Windows.Forms.DataVisualization.Charting;
using Charting;

namespace App.Results
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Async void because it is an event handler; exceptions escaping here are not observed by
        /// any caller.
        /// </summary>
        private async void OnChartExportRequested(object sender, ChartElementEventArgs e)
        {
            await this.ExportChartAsync((Chart)sender, e.GetElementOrder(), e);
        }
    }
}
