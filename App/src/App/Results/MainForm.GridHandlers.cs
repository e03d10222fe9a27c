/*
 * Wires the results window's grids, charts and tag inspector to MainForm state. The handlers cover
 * tab switching, sorting, virtual-mode cell text and tooltips, and chart axis layout. Clicks and
 * selections go to async methods that read from the archive session: AddVariableAsync,
 * LoadSelectedTagAsync and SeekToTime. After every await, those methods discard stale results by
 * comparing the archive they captured, the loaded tag id or the seek version against current form
 * state. The small holder classes keep the values their methods read, so their fields must be
 * assigned before the methods run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dv = System.Windows.Forms.DataVisualization.Charting;
using FENTEVIK.Exchange;
using App.Strings;
using Charting;

namespace App.Results
{
internal sealed partial class MainForm : Form
{
private sealed partial class ComponentGridSource
{
    /// <summary>
    /// Runs when a section tab becomes selected: records the section, moves the shared table into
    /// that tab, and refreshes only if this pane is the active one.
    /// </summary>
    internal void OnTabSelected(object sender, System.EventArgs e)
    {
        if (pane.Sections.SelectedTab == null)
            return;
        // A string Tag takes precedence; the tab caption is the fallback when Tag is missing or
        // not a string.
        pane.Section = pane.Sections.SelectedTab.Tag as string ?? pane.Sections.SelectedTab.Text;
        // In WinForms, adding a control to a new container takes it out of its previous parent, so
        // one TableHost follows whichever tab is selected.
        pane.Sections.SelectedTab.Controls.Add(pane.TableHost);
        if (Form.mainForm.activeGroup == pane)
        {
            // Clearing rowsSample drops the rows' link to a sample, and a redraw is requested only
            // when both an archive and a current sample exist.
            Form.mainForm.rowsSample = null;
            if (Form.mainForm.archiveReader != null && Form.mainForm.currentSample != null)
                Form.mainForm.RequestRedraw();
        }
    }
internal void OnSplitChanged(object sender, System.EventArgs e)
{
    // Re-applies the split container's minimum sizes after every splitter move.
    MainForm.EnforceSplitMinimums(pane.Split);
}
}
/// <summary>
/// Turns a grid cell click into a variable added to the trend view.
/// </summary>
private sealed class CellClickHandler
{
    public AnalysisPane pane;
    public AnalysisHandlers Form;
    public CellClickHandler()
    {
    }
    internal void OnCellClicked(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
    {
        // A click that finishes a row drag must not also add a variable.
        if (Form.mainForm.isDraggingRow)
            return;
        // Header clicks arrive with RowIndex -1, and without an archive reader there is nothing to
        // load.
        if (Form.mainForm.archiveReader == null || e.RowIndex < 0 || e.RowIndex >= pane.Rows.Count)
            return;
        var row = pane.Rows[e.RowIndex];
        // Only in the section named by StringAt293 does column 3 pick SecondaryVariable, falling
        // back to Variable when it is null; every other cell uses Variable.
        var variable = pane.Section == StringTable.StringAt293() &&
            e.ColumnIndex == 3 ? row.SecondaryVariable ?? row.Variable : row.Variable;
        if (variable == null)
            return;
        // The load is not awaited, so the trend tab is shown at once. AddVariableAsync reports its
        // own errors.
        Form.mainForm.AddVariableAsync(variable);
        Form.analyses.SelectedTab = Form.trendTab;
    }
}
private sealed class KindFilter
{
    public AnalysisPane pane;
    public KindFilter()
    {
    }
    /// <summary>
    /// Matches entries whose canonical kind equals the pane's kind and whose id contains the Fl
    /// string.
    /// </summary>
    internal bool Matches(ResultEntry entry)
    {
        return
              MainForm.CanonicalName(entry.Variable.Kind) == pane.Kind &&
                 entry.Variable.Id.Contains(StringTable.Fl());
    }
}
private sealed class NameKindFilter
{
    public string name;
    public KindFilter kindFilter;
    public NameKindFilter()
    {
    }
    internal bool Matches(ResultEntry entry)
    {
        // Tightens the kind test with an ordinal suffix check built as StringAt223 + name + Nd +
        // lowercased pane kind. It also requires the id to contain FL, which is a different string
        // from KindFilter's Fl.
        return
              MainForm.CanonicalName(entry.Variable.Kind) == kindFilter.pane.Kind &&
                 entry.Variable.Id.Contains(StringTable.FL()) &&
                 entry.Variable.Id.EndsWith(StringTable.StringAt223() + name + StringTable.Nd() + kindFilter.pane.Kind.ToLowerInvariant(), StringComparison.Ordinal);
    }
}
    private sealed class ConnectionIdMatcher
    {
        public string owner;
        public ConnectionIdMatcher()
        {
        }

        internal bool Matches(ResultConnection connection)
        {
            // String == is an ordinal, case-sensitive comparison, so the id must match owner
            // exactly.
            return connection.Id == owner;
        }
    }

    private sealed class ChartResizeHandler
    {
        public CustomChart chart;
        public Dv.ChartArea area;
        public string AxisTitle;
        public ChartResizeHandler()
        {
        }

        /// <summary>
        /// Fits the Y axis to the chart height: below 160 px the layout is compact with interval
        /// 100, below 230 px the interval is 50, and otherwise it is 20. For example, a height of
        /// 200 gives 50.
        /// </summary>
        internal void OnResize(object sender, EventArgs e)
        {
            bool compact = chart.ClientSize.Height < 160;
            area.AxisY.Interval = compact ? 100 :
                chart.ClientSize.Height < 230 ? 50 : 20;
            area.AxisY.Title = AxisTitle;
            // In compact mode the axis titles are made transparent rather than removed, so the
            // title text is kept for the next larger size.
            area.AxisY.TitleForeColor = compact ? Color.Transparent : Color.Black;
            area.AxisX.TitleForeColor = compact ? Color.Transparent : Color.Black;
            area.AxisY.LabelStyle.Format = compact ? StringTable.NE() : StringTable.Fp();
            if (compact)
            {
                // Positions are percentages of the chart: the area fills the lower 80%, and the
                // plot starts 12% from the left and spans 84% of the width.
                area.Position = new Dv.ElementPosition(0F, 20F, 100F, 80F);
                area.InnerPlotPosition = new Dv.ElementPosition(12F, 20F, 84F, 40F);
            }
            else
            {
                // Setting Auto undoes the fixed layout a previous compact resize may have set.
                area.Position.Auto = true;
                area.InnerPlotPosition.Auto = true;
            }

            chart.AccessibleName = StringTable.Ne();
        }
    }

    private sealed class XYData
    {
        public List<double> XValues;
        public double[] YValues;
        public XYData()
        {
        }

        /// <summary>
        /// A point is valid only when both coordinates are positive and finite. NaN fails the &gt;
        /// 0 test, so it is rejected too. XValues and YValues are read at the same index, so both
        /// must be at least index + 1 long.
        /// </summary>
        internal bool IsValid(int index)
        {
            return XValues[index] > 0 && YValues[index] > 0 &&
                   !double.IsInfinity(XValues[index]) && !double.IsInfinity(YValues[index]);
        }

        internal double GetX(int index)
        {
            return XValues[index];
        }

        internal double GetY(int index)
        {
            return YValues[index];
        }
    }

    /// <summary>
    /// Stores selectedVariable before the await, so the selection stands even if the load fails.
    /// Cancellation is ignored, and other errors are shown unless the form is shutting down, which
    /// keeps exceptions from escaping this async void method.
    /// </summary>
    private async void AddVariableAsync(ResultVariable variable)
    {
        selectedVariable = variable;
        try
        {
            await AddVariablesAsync(new[] {variable.Id}, true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!isShuttingDown)
            {
                ShowError(ex);
            }
        }
    }

    private sealed class GridHandlers2
    {
        public AccessibleDataGridView grid;
        public AnalysisPane pane;
        public MainForm Form;
        public GridHandlers2()
        {
        }

        /// <summary>
        /// Copies the current row's Raw text; it does nothing when there is no current cell or Raw
        /// is null.
        /// </summary>
        internal void OnCopyClicked(object sender, EventArgs e)
        {
            int row = grid.CurrentCell == null ? -1 :
                grid.CurrentCell.RowIndex;
            if (row >= 0 && row < pane.Rows.Count && pane.Rows[row].Raw != null)
            {
                Clipboard.SetText(pane.Rows[row].Raw);
            }
        }

        /// <summary>
        /// Out-of-range rows give StringAt23. Column 5 is computed from IsCompared instead of read
        /// from Cells, and the other columns are formatted with the invariant culture.
        /// </summary>
        internal string GetCellText(int row, int column)
        {
            if (row < 0 || row >= pane.Rows.Count)
            {
                return StringTable.StringAt23();
            }

            if (column != 5)
            {
                return Convert.ToString(pane.Rows[row].Cells[column], CultureInfo.InvariantCulture);
            }

            return !Form.IsCompared(pane.Rows[row]) ?
                       StringTable.StringAt23() :
                       StringTable.NF();
        }

        internal void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            // Header and out-of-range requests leave e.Value untouched; in-range cells go through
            // grid.CellValueGetter.
            if (e.RowIndex >= 0 && e.RowIndex < pane.Rows.Count &&
                e.ColumnIndex >= 0)
            {
                e.Value = grid.CellValueGetter.Invoke(e.RowIndex, e.ColumnIndex);
            }
        }

        internal void OnToolTipNeeded(object sender,
                        DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= pane.Rows.Count)
            {
                return;
            }

            GridRow row = pane.Rows[e.RowIndex];
            // Column 5 describes the compare state, column 2 shows Raw text (eD when null), and
            // column 4 prefers SampleTip. Other columns get no tooltip.
            if (e.ColumnIndex == 5)
            {
                e.ToolTipText = Form.IsCompared(row)
                                     ? StringTable.NG()
                                     : StringTable.Nf();
            }
            else if (e.ColumnIndex == 2)
            {
                e.ToolTipText = row.Raw ?? StringTable.eD();
            }
            else if (e.ColumnIndex == 4)
            {
                // The cast requires Cells[4] to hold a string or null.
                e.ToolTipText = row.SampleTip ?? (string)row.Cells[4];
            }
        }

        internal void OnHeaderClicked(object sender,
                        DataGridViewCellMouseEventArgs e)
        {
            // Column 5 is not sortable, and a negative index is the row-header column.
            if (e.ColumnIndex < 0 || e.ColumnIndex == 5)
            {
                return;
            }

            // Direction is computed before sortColumn changes. If column 2 is sorted ascending,
            // clicking 2 again makes it descending, while clicking column 3 resets to ascending.
            Form.sortDescending = Form.sortColumn == e.ColumnIndex && !Form.sortDescending;
            Form.sortColumn = e.ColumnIndex;
            Form.SortRows();
            grid.Invalidate();
        }
    }

    private sealed class ColumnComparer
    {
        public int column;
        public MainForm Form;
        public ColumnComparer()
        {
        }

        /// <summary>
        /// Column 2 compares Raw text numerically when both values parse as invariant floats, so
        /// "9" sorts before "10". Anything else falls back to a case-insensitive current-culture
        /// string comparison, in which a null sorts first.
        /// </summary>
        internal int Compare(GridRow first, GridRow second)
        {
            string firstText = column == 2
                            ? first.Raw
                            : Convert.ToString(first.Cells[column], CultureInfo.InvariantCulture);
            string secondText = column == 2
                            ? second.Raw
                            : Convert.ToString(second.Cells[column], CultureInfo.InvariantCulture);
            double firstValue;
            double secondValue;
            int result = column == 2 &&
                             double.TryParse(firstText, NumberStyles.Float,
                                             CultureInfo.InvariantCulture, out firstValue) &&
                             double.TryParse(secondText, NumberStyles.Float,
                                             CultureInfo.InvariantCulture, out secondValue)
                         ? firstValue.CompareTo(secondValue)
                         : StringComparer.CurrentCultureIgnoreCase
                                 .Compare(firstText, secondText);
            // Negating the result reverses the order for descending sorts without a second
            // comparer.
            return Form.sortDescending ? -result : result;
        }
    }

    private sealed class InspectorHandlers
    {
        public MainForm Form;
        public TabControl inspector;
        public InspectorHandlers()
        {
        }

        internal void OnCopyValueClicked(object sender, EventArgs e)
        {
            int row = Form.gridView.CurrentCell == null ? -1 :
                Form.gridView.CurrentCell.RowIndex;
            // Each annotation's Value is an index into currentSample.Values, so the row must be
            // within annotations and the index within Values.
            if (Form.currentSample != null && row >= 0 && row < Form.annotations.Count)
            {
                SampleValue tag = Form.annotations[row];
                if (tag.Value < Form.currentSample.Values.Length &&
                    Form.currentSample.Values[tag.Value] != null)
                {
                    Clipboard.SetText(Form.currentSample.Values[tag.Value]);
                }
            }
        }

        internal void OnValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            // Passes virtual-mode cell requests straight to the form's GetCellText.
            e.Value = Form.GetCellText(e.RowIndex, e.ColumnIndex);
        }

        internal void OnValueToolTipNeeded(object sender,
                        DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= Form.annotations.Count)
            {
                return;
            }

            SampleValue tag = Form.annotations[e.RowIndex];
            // The alias is preferred over the raw name as the tooltip's first part.
            e.ToolTipText = tag.Tag.Alias ?? tag.Tag.Name;
            if (Form.currentSample != null && tag.Value < Form.currentSample.Values.Length)
            {
                // The current value is appended only when its index fits Values, with eD standing
                // in for null.
                e.ToolTipText += StringTable.Ng() +
                    (Form.currentSample.Values[tag.Value] ?? StringTable.eD());
            }

            // A negative Quality means the tag has no quality column; otherwise Quality indexes
            // another entry in Values.
            if (Form.currentSample != null && tag.Quality >= 0)
            {
                e.ToolTipText += StringTable.NH() +
                                  Form.currentSample.Values[tag.Quality];
            }
        }

        internal void OnTagSelectionChanged(object sender, EventArgs e)
        {
            // While the tag list is being rebuilt, selection changes must not start archive reads.
            if (!Form.isRebuildingTagList)
            {
                Form.LoadSelectedTagAsync();
            }
        }

        internal string GetDisplayValue(int row, int column)
        {
            // Column 0 shows time in the selected unit, so 120 s with a 60 s unit shows 2. Other
            // columns show the value, and both use the FF format. Only Times is range-checked, so
            // Values must be at least as long.
            return Form.tagData != null && row >= 0 &&
                           row < Form.tagData.Times.Length
                       ? (column == 0
                              ? Form.tagData.Times[row] / Form.SelectedUnitSeconds()
                              : Form.tagData.Values[row])
                             .ToString(StringTable.FF(), CultureInfo.InvariantCulture)
                       : StringTable.StringAt23();
        }

        internal void OnTimeValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            e.Value = Form.tagValuesGrid.CellValueGetter.Invoke(e.RowIndex, e.ColumnIndex);
        }

        internal void OnTimeCellClicked(object sender, DataGridViewCellEventArgs e)
        {
            // Seeks playback to the time of the clicked history row.
            if (Form.tagData != null &&
                e.RowIndex >= 0 && e.RowIndex < Form.tagData.Times.Length)
            {
                Form.SeekToTime(Form.tagData.Times[e.RowIndex]);
            }
        }

        internal void OnUpdateRequested(object sender, EventArgs e)
        {
            Form.ApplyTagFilter();
        }

        internal void OnClearSelection(object sender, EventArgs e)
        {
            Form.OpenPlotWindow((ResultVariable)null);
        }

        internal void OnInspectorTabChanged(object sender, EventArgs e)
        {
            // History and cursor are refreshed only when the tags tab becomes visible, which
            // avoids reads for a hidden tab.
            if (inspector.SelectedTab == Form.tagsTab)
            {
                Form.UpdateCursor();
                Form.LoadSelectedTagAsync();
            }
        }
    }

    private sealed class SelectedTagFilter
    {
        public string selected;

        internal bool Matches(SampleValue tag)
        {
            return tag.Tag.Id == selected;
        }
    }

    private sealed class TagSearchFilter
    {
        public string query;
        public Func<string, bool> Predicate;
        public TagSearchFilter()
        {
        }

        internal bool Matches(SampleValue tag)
        {
            // An empty query matches every tag; otherwise a case-insensitive substring in Name,
            // Alias or Type is enough. query must not be null.
            return query.Length == 0 ||
                   new[]
                       {tag.Tag.Name, tag.Tag.Alias, tag.Tag.Type}.Any(
                       Predicate ?? (Predicate =
                               new Func<string, bool>(this.ContainsQuery)));
        }

        internal bool ContainsQuery(string text)
        {
            // Alias may be null, so a null text simply fails to match.
            return text != null &&
                   text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }

    private async void LoadSelectedTagAsync()
    {
        // Loads only when the tags tab is actually selected in its parent TabControl and the
        // inspector grid has a current cell within annotations.
        if (tagsTab == null ||
            ((TabControl)tagsTab.Parent).SelectedTab != tagsTab ||
            gridView.CurrentCell == null)
        {
            return;
        }

        int row = gridView.CurrentCell.RowIndex;
        if (row < 0 || row >= annotations.Count)
        {
            return;
        }

        try
        {
            await LoadTagHistoryAsync(annotations[row]);
        }
        catch (Exception ex)
        {
            if (!isShuttingDown)
            {
                ShowError(ex);
            }
        }
    }

    private async Task LoadTagHistoryAsync(SampleValue tag)
    {
        // The session is captured once, so a swapped or closed archive can be detected after the
        // await.
        ResultArchive archive = archiveSession;
        if (archive == null)
        {
            return;
        }

        // Selecting the tag that is already loaded or loading does nothing; a different tag
        // cancels the previous read through its token.
        if (loadedTagId != tag.Tag.Id)
        {
            if (loadCancellation != null)
            {
                loadCancellation.Cancel();
            }

            loadCancellation = new CancellationTokenSource();
            CancellationToken token = loadCancellation.Token;
            loadedTagId = tag.Tag.Id;
            // Grid, chart, title and status are cleared before the read, so stale data is never
            // shown beside the new tag's title.
            tagData = null;
            tagValuesGrid.RowCount = 0;
            detailChart.Series.Clear();
            detailChart.Titles.Clear();
            detailChart.Titles.Add(tag.Tag.Name);
            searchLabel.Text = StringTable.Nh();
            try
            {
                ResultArchive.TrendSeries data = await archive.ReadTrendAsync(tag.Value, token);
                // Any newer request, shutdown, disposal or archive change while reading makes this
                // result obsolete, so it is dropped.
                if (token.IsCancellationRequested || isShuttingDown || IsDisposed ||
                    archive != archiveSession || loadedTagId != tag.Tag.Id)
                {
                    return;
                }

                tagData = data;
                // The grid runs in virtual mode: setting RowCount and invalidating makes it pull
                // rows through GetDisplayValue.
                tagValuesGrid.RowCount = data.Times.Length;
                tagValuesGrid.Invalidate();
                var series = new Dv.Series(tag.Tag.Name)
                {
                    ChartType =
                                             Dv.SeriesChartType.Point,
                    MarkerStyle = Dv.MarkerStyle.Circle,
                    MarkerSize = 5
                };
                CustomChart.SetSeriesPoints(series,
                                         data.Times.Select(
                                             ToSelectedUnit).ToArray(),
                                         data.Values);
                detailChart.Series.Add(series);
                var area = detailChart.ChartAreas[0];
                area.AxisX.Minimum = 0;
                // X runs from 0 to the archive duration in the selected unit. The 1e-12 floor
                // keeps Maximum above Minimum when the duration is 0.
                area.AxisX.Maximum =
                    Math.Max(
                        1E-12,
                        this.archiveReader.Manifest.DurationSeconds /
                        this.SelectedUnitSeconds());
                area.AxisX.Title = StringTable.dj() + this.SelectedUnitSymbol() + StringTable.dK();
                area.RecalculateAxesScale();
                PlotData(detailChart, data);
                area.CursorX.LineColor = Color.Firebrick;
                // The cursor marks the current sample's time, converted to the same unit as the
                // axis.
                if (currentSample != null)
                {
                    area.CursorX.Position = currentSample.TimeSeconds /
                                          SelectedUnitSeconds();
                }

                ((CustomChart)detailChart).DataChanged();
                // The status shows NJ when every value is NaN, which includes an empty series
                // because All is true on no elements; otherwise it shows Ni for stride 1 and NI
                // for any other stride.
                searchLabel.Text =
                    data.Values.All(double.IsNaN)
                        ? StringTable.NJ()
                        : data.Stride == 1
                              ? StringTable.Ni()
                              : StringTable.NI();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Clearing loadedTagId lets a later selection of the same tag retry. The check
                // avoids wiping the id of a newer load.
                if (archive == archiveSession && loadedTagId == tag.Tag.Id)
                {
                    loadedTagId = null;
                }

                throw;
            }
        }
    }

    private async void SeekToIndex(int index)
    {
        // seekCount counts seeks in flight; the finally keeps it balanced whatever the seek does.
        seekCount++;
        try
        {
            await SeekAsync(index, null, true);
        }
        finally
        {
            seekCount--;
        }
    }

    private async Task SeekAsync(int? index, double? targetTime,
           bool resetClock = false)
    {
        ResultArchive archive = archiveSession;
        if (archive == null || isShuttingDown)
        {
            return;
        }

        // Each seek takes a new version. ReadAsync's callback reports true once a newer seek has
        // started, so superseded reads can stop early.
        int version = Interlocked.Increment(ref seekVersion);
        bool statusShown = false;
        try
        {
            Task<ResultArchive.IndexedSample> read = archive.ReadAsync(
                index, targetTime, () => Volatile.Read(ref seekVersion) != version);
            // If the read is not finished within 150 ms, WhenAny returns the delay task and a
            // loading status is shown. A read that finishes in 40 ms never shows it.
            if (!read.IsCompleted &&
                await Task.WhenAny(read,
                                   Task.Delay(150)) !=
                read &&
                !isShuttingDown && !IsDisposed && archive == archiveSession &&
                seekVersion == version)
            {
                captionLabel.Text =
                    StringTable.Nj() + (currentSample == null
                                      ? StringTable.StringAt23()
                                      : StringTable.NK() +
                                        FormatTime(currentSample.TimeSeconds));
                statusShown = true;
            }

            ResultArchive.IndexedSample sample = await read;
            // Results from a superseded seek, a closed form or a replaced archive are discarded.
            if (sample == null || isShuttingDown || IsDisposed ||
                archive != archiveSession || seekVersion != version)
            {
                return;
            }

            // The sample is redrawn only when the clock is being reset, nothing is shown yet, or
            // the index actually changed.
            if (resetClock || currentSample == null ||
                sample.Index != currentIndex)
            {
                ShowSample(sample, resetClock);
            }
        }
        catch (Exception ex)
        {
            if (!isShuttingDown && archive == archiveSession && seekVersion == version)
            {
                ShowError(ex);
            }
        }
        finally
        {
            // The status text is restored only by the seek that changed it, and only while that
            // seek is still the current one.
            if (statusShown && !isShuttingDown && !IsDisposed && archive == archiveSession &&
                seekVersion == version)
            {
                UpdateStatusText();
            }
        }
    }

    private async void SeekToTime(double target)
    {
        // Playback is reset first, so it cannot move the position again after this seek by time.
        ResetPlayback();
        await SeekAsync(null, target);
    }
}
}
