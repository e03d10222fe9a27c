/*
 * Drives the trend comparison chart on the main form. It applies a saved plot draft, adds,
 * replaces and removes compared series from grid menus, drags grid rows onto the chart, and
 * handles per-series toggles and toolbar actions. Small handler classes each keep the references
 * they need (the form, a pane, a chart, a series, menu items) and forward events to form methods
 * such as AddVariablesAsync, RemoveSeriesById, EditChartAsync and RenderPlot. They share form
 * state: plotSeries, trendAppearance, keepComparison, independentScales and isDraggingRow. The
 * 64-series limit is checked both when enabling menu items and when accepting a drop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Loads a draft in four steps: validate it, load its variables, copy each series' styling
        /// onto the matching ComparedTrend, then render. The draft's own series list is not kept.
        /// Exceptions are not caught here, so the caller must handle them.
        /// </summary>
        private async Task ApplyDraftPlotAsync(SavedPlot draft)
        {
            PlotRenderer.Validate(new List<SavedPlot> { draft });
            // The OR means a draft can turn independent scales on but never off. If the form
            // already has true and the draft has false, the value stays true.
            this.independentScales = this.independentScales || draft.IndependentScales;
            if (this.stackedLayoutButton != null) this.stackedLayoutButton.Checked = this.independentScales;
            // This check runs before any variables load, so a draft with a blank variable id fails
            // without changing the plotted series.
            if (draft.Series.Any(series => string.IsNullOrWhiteSpace(series.VariableId)))
                throw new InvalidOperationException(StringTable.ExcelCorruptContent());
            await this.AddVariablesAsync(draft.Series.Select((SavedPlotSeries series) => series.VariableId).ToArray(), false);
            foreach (ComparedTrend item in this.plotSeries)
            {
                // Each plotted series must have a draft entry with the same id, or First throws
                // InvalidOperationException. If the draft lists an id twice, the first entry wins.
                SavedPlotSeries saved = draft.Series.First((SavedPlotSeries series) => series.VariableId == item.Variable.Id);
                item.Label = saved.Label;
                item.Color = saved.Color;
                item.Width = saved.Width;
                item.Dash = saved.Dash;
                item.ShowValues = saved.ShowValues;
                item.Trendline = saved.Trendline;
                item.MovingAveragePeriod = saved.MovingAveragePeriod;
                // The conversion goes through the member name. saved.Type must have a name that
                // also exists in SeriesChartType, or Enum.Parse throws ArgumentException.
                item.Style = (SeriesChartType)Enum.Parse(typeof(SeriesChartType), saved.Type.ToString());
                item.Right = saved.RightAxis;
                item.Visible = saved.Visible;
                item.MarkerSize = saved.MarkerSize;
                item.Marker = saved.Marker;
            }
            // Only chart-level settings are kept in trendAppearance. Per-series styling now lives
            // on the ComparedTrend items set above.
            this.trendAppearance = draft.Clone();
            this.trendAppearance.Series.Clear();
            this.keepComparison = true;
            RenderPlot();
        }

        /// <summary>
        /// Predicate that picks the series belonging to a grid row, matching either the row's main
        /// variable or its secondary variable. If a row has neither, only a series whose variable
        /// id is null would match.
        /// </summary>
        private sealed class VariableRowFilter
        {
            public GridRow row;

            internal bool Matches(ComparedTrend item)
            {
                return item.Variable.Id == row.Variable?.Id || item.Variable.Id == row.SecondaryVariable?.Id;
            }
        }

        /// <summary>
        /// Context menu logic for one analysis pane. UpdateMenuState runs as the menu opens and
        /// sets which of the three items are enabled. The click handlers act on the variable
        /// currently selected in the pane.
        /// </summary>
        private sealed class ContextMenuHandlers2
        {
            public MainForm Editor;
            public AnalysisPane pane;
            public ToolStripMenuItem add;
            public ToolStripMenuItem replace;
            public ToolStripMenuItem remove;

            internal void OnAddClicked(object sender, EventArgs e)
            {
                ResultVariable x = Editor.GetSelectedVariable(pane);
                if (x == null) return;
                // The returned task is not awaited. The tab switch to index 1 therefore happens at
                // once, before the variable has loaded.
                Editor.AddVariableAsync(x);
                Editor.chartTabs.SelectedIndex = 1;
            }

            internal async void ReplaceVariableAsync(object sender, EventArgs e)
            {
                ResultVariable x = Editor.GetSelectedVariable(pane);
                if (x == null) return;
                try
                {
                    await Editor.AddVariablesAsync(new[] { x.Id }, false);
                    // Replacing drops trendAppearance, so chart-level styling that came from an
                    // applied draft is discarded before the next render.
                    Editor.trendAppearance = null;
                    Editor.keepComparison = true;
                    Editor.RenderPlot();
                    Editor.chartTabs.SelectedIndex = 1;
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Editor.ShowError(ex); }
            }

            internal void OnRemoveClicked(object sender, EventArgs e)
            {
                ResultVariable x = Editor.GetSelectedVariable(pane);
                if (x != null) Editor.RemoveSeriesById(x.Id);
            }

            internal void UpdateMenuState(object sender, CancelEventArgs e)
            {
                ResultVariable x = this.Editor.GetSelectedVariable(this.pane);
                bool plotted = x != null && this.Editor.plotSeries.Any((ComparedTrend item) => item.Variable.Id == x.Id);
                // With 64 series plotted, Add is disabled. Replace stays enabled because it has no
                // count check.
                this.add.Enabled = x != null && !plotted && Editor.plotSeries.Count < 64;
                this.replace.Enabled = x != null;
                this.remove.Enabled = plotted;
            }
        }

        /// <summary>
        /// Predicate matching a result variable by id only.
        /// </summary>
        private sealed class ResultVariableMatcher
        {
            public ResultVariable variable;

            internal bool Matches(ResultVariable candidate)
            {
                return candidate.Id == variable.Id;
            }
        }

        /// <summary>
        /// Holds one payload and provides two id predicates: one for plotted series and one for
        /// result variables.
        /// </summary>
        private sealed class PayloadMatcher
        {
            public SeriesPayload payload;

            internal bool MatchesSeries(ComparedTrend item)
            {
                return item.Variable.Id == payload.VariableId;
            }

            internal bool MatchesVariable(ResultVariable candidate)
            {
                return candidate.Id == payload.VariableId;
            }
        }

        /// <summary>
        /// Starts a row drag from the grid. Mouse-down records the drag data and the start point.
        /// Mouse-move starts the drag only once the pointer leaves the system drag rectangle around
        /// that point. Mouse-up drops any pending data.
        /// </summary>
        private sealed class GridDragHandlers
        {
            public AnalysisPane pane;
            public DataObject pending;
            public Point start;
            public MainForm Editor;

            internal void OnGridMouseDown(object sender, MouseEventArgs e)
            {
                // Resetting on every press means data from an earlier press is never reused.
                // isDraggingRow also stays false until a real drag begins.
                this.pending = null;
                this.Editor.isDraggingRow = false;
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                DataGridView.HitTestInfo hit = this.pane.Grid.HitTest(e.X, e.Y);
                // A click on a header or on empty space gives RowIndex -1. The upper bound is
                // checked against pane.Rows because that list is indexed next.
                if (hit.RowIndex < 0 || hit.RowIndex >= this.pane.Rows.Count)
                {
                    return;
                }
                GridRow row = this.pane.Rows[hit.RowIndex];
                // In one section, a press on column 3 drags the row's secondary variable, falling
                // back to the main variable when there is none. Every other case drags the main
                // variable.
                ResultVariable variable = this.pane.Section == StringTable.StringAt293() && hit.ColumnIndex == 3
                    ? (row.SecondaryVariable ?? row.Variable)
                    : row.Variable;
                this.pending = this.Editor.CreateDragData(variable);
                this.start = e.Location;
            }

            internal void OnGridMouseMove(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left || pending == null)
                {
                    return;
                }
                // The rectangle is centred on the press point. With a 4x4 drag size and a start of
                // (100,50), it spans x 98 to 101. Moving to x 102 falls outside it and starts the
                // drag.
                Rectangle threshold = new Rectangle(
                    start.X - SystemInformation.DragSize.Width / 2,
                    start.Y - SystemInformation.DragSize.Height / 2,
                    SystemInformation.DragSize.Width,
                    SystemInformation.DragSize.Height);
                if (threshold.Contains(e.Location))
                {
                    return;
                }
                DataObject data = pending;
                // Pending is cleared before DoDragDrop, so one press starts at most one drag.
                pending = null;
                // This flag is not reset when the drag ends. It stays true until the next
                // mouse-down in this grid.
                this.Editor.isDraggingRow = true;
                this.pane.Grid.DoDragDrop(data, DragDropEffects.Copy);
            }

            internal void OnGridMouseUp(object sender, MouseEventArgs e)
            {
                this.pending = null;
            }
        }

        private sealed class ChartDropHandlers
        {
            public Chart chart;
            public MainForm Editor;

            internal void OnDragOver(object sender, DragEventArgs e)
            {
                // A drop is accepted only if the source allows Copy, the data yields a variable
                // id, and fewer than 64 series are plotted.
                bool valid = (e.AllowedEffect & DragDropEffects.Copy) != 0 && this.Editor.GetDropVariableId(e.Data) != null && this.Editor.plotSeries.Count < 64;
                e.Effect = valid ? DragDropEffects.Copy : DragDropEffects.None;
                // A valid drop gets a green 2-pixel border. Otherwise the width is 0, so no border
                // is visible.
                this.chart.BorderlineColor = valid ? Color.FromArgb(24, 126, 102) : Color.FromArgb(210, 220, 230);
                this.chart.BorderlineWidth = valid ? 2 : 0;
                this.chart.BorderlineDashStyle = ChartDashStyle.Solid;
            }

            internal void OnDragLeave(object sender, EventArgs e)
            {
                this.chart.BorderlineWidth = 0;
            }

            internal async void OnDragDrop(object sender, DragEventArgs e)
            {
                // The border is cleared first, so the highlight goes away even when the drop is
                // rejected below.
                this.chart.BorderlineWidth = 0;
                string id = this.Editor.GetDropVariableId(e.Data);
                // The checks are repeated because OnDragOver's result does not guard the drop
                // itself.
                if (id == null || this.Editor.plotSeries.Count >= 64)
                {
                    return;
                }
                try
                {
                    // The tab switches before the load is awaited, so the chart tab is already
                    // showing while the series loads.
                    this.Editor.chartTabs.SelectedIndex = 1;
                    await this.Editor.AddVariablesAsync(new[] { id }, true);
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { this.Editor.ShowError(error); }
            }
        }

        /// <summary>
        /// Handlers for the menu of one plotted series, bound to that ComparedTrend when the menu
        /// is built.
        /// </summary>
        private sealed class SeriesMenuHandlers
        {
            public ComparedTrend series;
            public MainForm Editor;

            internal async void OnEditSeriesClicked(object sender, EventArgs e)
            {
                // A result of -1 means the series is no longer in plotSeries.
                int index = this.Editor.plotSeries.IndexOf(this.series);
                if (index < 0) return;
                // Removal goes through EditChartAsync with operation 1, pointing at the series
                // by its index in plotSeries; the index check above stops a series already removed
                // from being sent as -1.
                await this.Editor.EditChartAsync(this.Editor.mainChart, 1, new ChartElementEventArgs { Element = global::Charting.ChartElement.Series, ElementIndex = index });
            }

            internal void OnToggleVisibleClicked(object sender, EventArgs e)
            {
                // The flag is flipped in place and the whole plot is rendered again to show it.
                this.series.Visible = !this.series.Visible;
                Editor.RenderPlot();
            }

            internal void OnToggleRightAxisClicked(object sender, EventArgs e)
            {
                this.series.Right = !this.series.Right;
                Editor.RenderPlot();
            }

            internal void OnRemoveVariableClicked(object sender, EventArgs e)
            {
                this.Editor.RemoveSeriesById(this.series.Variable.Id);
            }
        }

        /// <summary>
        /// Holds a bitmap so it can be disposed when the event it is attached to fires.
        /// </summary>
        private sealed class SwatchDisposer
        {
            public Bitmap swatch;

            internal void DisposeSwatch(object sender, EventArgs e) => swatch.Dispose();
        }

        /// <summary>
        /// Predicate matching a plotted series by its variable id.
        /// </summary>
        private sealed class SeriesIdMatcher
        {
            public string Id2;

            internal bool Matches(ComparedTrend item)
            {
                return item.Variable.Id == Id2;
            }
        }

        private sealed partial class StartupTasks
        {
            /// <summary>
            /// Toolbar handlers sharing the form and the chart drop-down button.
            /// </summary>
            public MainForm Editor;
            public ToolStripDropDownButton chart;

            internal async void OnAddSeriesClicked(object sender, EventArgs e)
            {
                // Nothing happens until an archive is open, since the dialog's labels come from
                // its manifest.
                if (this.Editor.archiveReader == null) return;
                SelectionDialog form = new SelectionDialog(ResultLabeling.Create(this.Editor.archiveReader.Manifest), this.Editor.inputPaneButton.Checked, this.Editor.timeRange.RangeStart, this.Editor.timeRange.RangeEnd, this.Editor.timeUnitBox.SelectedIndex);
                using (form)
                {
                    // If the dialog is cancelled, the method returns and the using block disposes
                    // the dialog.
                    if (form.ShowDialog(this.Editor) != DialogResult.OK) return;
                    try
                    {
                        // The load is awaited inside the using block, so the dialog is disposed
                        // only after adding finishes or fails.
                        await this.Editor.AddVariablesAsync(form.Selection.Select((SeriesCandidate selected) => selected.Variable.Id).ToArray(), true);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { this.Editor.ShowError(ex); }
                }
            }

            internal void OnSeriesMenuOpening(object sender, EventArgs e)
            {
                this.Editor.RebuildComparedSeriesMenu();
            }

            internal void OnClearClicked(object sender, EventArgs e)
            {
                this.Editor.ResetPlot();
            }

            internal async void OnEditDocumentClicked(object sender, EventArgs e)
            {
                await this.Editor.EditChartAsync(this.Editor.mainChart, 0, null);
            }

            internal async void OnAppearanceItemClicked(object sender, EventArgs e)
            {
                await this.Editor.EditChartAsync(this.Editor.mainChart, 2, null);
            }

            internal async void OnEditLegendClicked(object sender, EventArgs e)
            {
                await this.Editor.EditChartAsync(this.Editor.mainChart, 3, null);
            }

            internal void OnCaptureClicked(object sender, EventArgs e)
            {
                try
                {
                    // A capture is made only when at least one series is plotted. It is stored
                    // with a fixed title and the current time range.
                    if (this.Editor.plotSeries.Count > 0) this.Editor.AddSavedPlot(SavedPlot.Capture(this.Editor.mainChart, StringTable.CapturedPlotTitle(), this.Editor.timeRange.RangeStart, this.Editor.timeRange.RangeEnd));
                }
                catch (Exception ex) { this.Editor.ShowError(ex); }
            }

            internal void OnExportImageClicked(object sender, EventArgs e)
            {
                try { PlotRenderer.ExportImage(this.Editor, this.Editor.mainChart); }
                catch (Exception ex) { this.Editor.ShowError(ex); }
            }

            internal void OnDropDownOpening(object sender, EventArgs e)
            {
                // All drop-down items are enabled or disabled together, depending only on whether
                // any series is plotted.
                foreach (ToolStripItem item in this.chart.DropDownItems)
                    item.Enabled = this.Editor.plotSeries.Count > 0;
            }

            internal void OnRefreshClicked(object sender, EventArgs e)
            {
                this.Editor.OpenPlotWindow(this.Editor.selectedVariable);
            }

            internal void OnToggleSplitClicked(object sender, EventArgs e)
            {
                // Passing the negated collapse state flips the output pane's first panel between
                // shown and hidden.
                this.Editor.SetPanelsCollapsed(!this.Editor.outputPane.Split.Panel1Collapsed);
            }

            internal async void OnAppearanceButtonClicked(object sender, EventArgs e)
            {
                await this.Editor.EditChartAsync(this.Editor.mainChart, 2, null);
            }

            internal void OnToggleStackedClicked(object sender, EventArgs e)
            {
                ((CustomChart)this.Editor.mainChart).stackedLayout = !((CustomChart)this.Editor.mainChart).stackedLayout;
                // Toggling stacked layout in either direction leaves independentScales set to
                // true.
                this.Editor.independentScales = true;
                this.Editor.RenderPlot();
            }

            internal void OnExportWithSeriesClicked(object sender, EventArgs e)
            {
                // Unlike OnExportImageClicked, this export does nothing when no series is plotted.
                if (this.Editor.plotSeries.Count == 0)
                {
                    return;
                }
                try { PlotRenderer.ExportImage(this.Editor, this.Editor.mainChart); }
                catch (Exception ex) { this.Editor.ShowError(ex); }
            }

            internal void OnToolStripDisposed(object sender, EventArgs e)
            {
                // Images on the clear button and the chart drop-down are disposed when the tool
                // strip is disposed. The null-conditional skips items with no image.
                foreach (ToolStripItem item in new ToolStripItem[] { this.Editor.clearSeriesButton, this.chart })
                {
                    item.Image?.Dispose();
                }
                this.Editor.ClearSeriesMenu();
            }
        }
    }
}
