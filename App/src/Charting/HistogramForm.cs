/*
 * Lets the user pick one result column from a simulation manifest, compute a histogram of its
 * values over a time window, and plot it or stream the column to a CSV file. The constructor
 * builds a labelled variable list once; Refine filters it into the signal combo box whenever the
 * kind, search text or complex toggle changes. Calculate and Export read every setting on the UI
 * thread, hand the work to ResultAnalysis on a worker task, and share one cancellation source with
 * the Cancel button and form closing. SetBusy locks the inputs during a run, and ClearPlot
 * discards the chart whenever an input changes so the plot always matches the settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Results;
using App.Strings;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace Charting
{
    /// <summary>
    /// Dialog for analysing one simulation result column as a histogram and exporting it to CSV.
    /// </summary>
    internal sealed class HistogramForm : Form
    {
        /// <summary>
        /// Raised only by the Save chart toolbar item, and only when a series is plotted; the
        /// captured range is converted back to seconds.
        /// </summary>
        public event Action<SavedPlot>? PlotSaved;
        /// <summary>
        /// _file and _runId are passed to every ResultAnalysis call; _ownerId drives the owner
        /// filter at kind index 0 in Refine.
        /// </summary>
        private readonly string _file, _runId, _ownerId;
        private readonly ResultManifest _source;
        /// <summary>
        /// Full list built once in the constructor; Refine only filters it and never changes it.
        /// </summary>
        private readonly List<VariableItem> _variables = new List<VariableItem>();
        private readonly ComboBox _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
        private readonly ComboBox _variable = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 850 };
        private readonly TextBox _search = new TextBox { Width = 210 };
        private readonly CheckBox _complex = new CheckBox { Text = StringTable.ShowComplexVariables(), AutoSize = true };
        private readonly ComboBox _unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        /// <summary>
        /// Both boxes hold times in the selected display unit, not seconds; multiply by
        /// _unitSeconds to get seconds.
        /// </summary>
        private readonly NumericUpDown _from = CreateNumberBox(), _to = CreateNumberBox();
        /// <summary>
        /// _low and _high bound the value axis rather than time; _bins allows 1 to 500 bins and
        /// starts at 20.
        /// </summary>
        private readonly NumericUpDown _low = CreateNumberBox(), _high = CreateNumberBox(), _bins = new NumericUpDown { Minimum = 1, Maximum = 500, Value = 20, Width = 110 };
        private readonly CheckBox _auto = new CheckBox { Text = StringTable.AutomaticRangeLabel(), Checked = true, AutoSize = true };
        private readonly CheckBox _cumulative = new CheckBox { Text = StringTable.CumulativeDistribution(), AutoSize = true };
        private readonly ComboBox _scale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly ComboBox _separator = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly CheckBox _comma = new CheckBox { Text = StringTable.UseDecimalComma(), Checked = true, AutoSize = true };
        private readonly Label _details = new Label { Dock = DockStyle.Bottom, Height = 85, Padding = new Padding(8), AutoEllipsis = true };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 28, AutoEllipsis = true, Padding = new Padding(5) };
        private readonly CustomChart _chart = new CustomChart { Dock = DockStyle.Fill, BackColor = Color.White, AccessibleName = StringTable.ChartAccessibleName() };
        private readonly Button _plot = WidgetFactory.Button(StringTable.CalculateAndPlot(), true);
        private readonly Button _export = WidgetFactory.Button(StringTable.ComputeAndExport(), false);
        private readonly Button _cancelButton = WidgetFactory.Button(StringTable.CancelLabel(), false);
        /// <summary>
        /// A new source is created for each run; the Cancel button and FormClosing cancel whichever
        /// run is current.
        /// </summary>
        private CancellationTokenSource? _cancellation;
        /// <summary>
        /// Seconds per display unit. A box showing 2 with a factor of 60 means 120 s.
        /// </summary>
        private double _unitSeconds = 1.0;
        /// <summary>
        /// True while a worker task runs; ClearPlot and the enabling of _low and _high check it.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Time boxes start at a minimum of 0 with nine decimals so fine fractions of a unit
        /// survive conversion.
        /// </summary>
        private static NumericUpDown CreateNumberBox()
        {
            return new NumericUpDown
            {
                Minimum = 0,
                Maximum = decimal.MaxValue,
                DecimalPlaces = 9,
                Width = 145,
                ThousandsSeparator = false
            };
        }

        /// <summary>
        /// Casting a double outside the decimal range to decimal throws OverflowException, so such
        /// values are pinned to the limits first. For example, 1e30 becomes decimal.MaxValue, about
        /// 7.9e28.
        /// </summary>
        private static decimal ToDecimalClamped(double value)
        {
            if (value >= (double)decimal.MaxValue)
                return decimal.MaxValue;
            if (value <= (double)decimal.MinValue)
                return decimal.MinValue;
            return (decimal)value;
        }

        /// <summary>Sets the analysed time range, given in seconds.</summary>
        public void SetTimeRange(double start, double end)
        {
            // Dividing converts seconds to display units. With a factor of 60, start 120 shows as
            // 2.
            _from.Value = ToDecimalClamped(start / _unitSeconds);
            _to.Value = ToDecimalClamped(end / _unitSeconds);
        }

        /// <summary>
        /// Formats with the invariant culture so the decimal point does not depend on the user's
        /// locale; NaN and infinities show the not-available text instead.
        /// </summary>
        private static string FormatValue(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ?
                StringTable.Na() : value.ToString(StringTable.StatisticValueFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the variable list, fills the selectors, lays out the controls and wires the
        /// events. Refine runs last so the combo box is populated before the requested selection is
        /// applied.
        /// </summary>
        public HistogramForm(string file, ResultManifest source, string? selectedId, string? selectedOwner,
            bool showExp, int timeUnit)
        {
            _file = file;
            _runId = source.RunId;
            _source = source;
            _ownerId = selectedOwner;
            Font = new Font(StringTable.StringAt121(), 9);
            BackColor = Color.White;
            _cancelButton.Enabled = false;
            Text = StringTable.DataExportTitlePrefix() + Path.GetFileName(file);
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 760);
            MinimumSize = new Size(850, 600);
            // Maps owner ids to prefixed display names. Connection and tag entries replace any
            // earlier entry with the same id, so tags win.
            var names = source.Units.ToDictionary(u => u.Id, u => StringTable.ManifestUnitOwnerPrefix() + u.Name);
            foreach (var co in source.Connections)
                names[co.Id] = StringTable.ManifestConnectionOwnerPrefix() + co.Name;
            foreach (var tg in source.Tags)
                names[tg.Id] = StringTable.ManifestTagOwnerPrefix() + tg.Name;
            // Column stores the index into source.Variables, not into _variables. Skipped entries
            // therefore do not shift the column numbers passed to ResultAnalysis.
            for (int i = 0; i < source.Variables.Count; i++)
            {
                var rv = source.Variables[i];
                string k = KindNames.Canonical(rv.Kind);
                // The skip test compares the raw Kind, while k (the canonical form) is used for
                // the label suffix.
                if (rv.Kind == StringTable.StringAt281())
                    continue;
                string? owner;
                // When the owner id is unknown, owner stays null and the label falls back to the
                // raw owner id.
                names.TryGetValue(rv.OwnerId, out owner);
                _variables.Add(new VariableItem
                {
                    Column = i,
                    Variable = rv,
                    Label = (owner ?? rv.OwnerId) + StringTable.StringAt175() + TextTranslator.TranslateWithContext(rv.Id, k, rv.Name) +
                        (k == StringTable.ComplexKind() ? StringTable.ComplexVariableSuffix() : k == StringTable.RealKind() ? StringTable.RealVariableSuffix() : StringTable.StringAt23())
                });
            }
            _kind.Items.AddRange(new object[] {
                StringTable.AvailableQuantities(), StringTable.NodeVoltages(), StringTable.ConnectionCurrents(), StringTable.UnitQuantities(), StringTable.AllQuantities() });
            // Index 4 lists all quantities and index 0 lists only the selected owner's; these
            // indices match the branches in Refine.
            _kind.SelectedIndex = string.IsNullOrEmpty(_ownerId) ? 4 : 0;
            // The toggle is usable only if at least one variable is complex, and it starts checked
            // only when showExp was requested and the toggle is usable.
            _complex.Enabled = source.Variables.Any(v => KindNames.Canonical(v.Kind) == StringTable.ComplexKind());
            _complex.Checked = showExp && _complex.Enabled;
            foreach (var u in TimeUnit.All)
                _unit.Items.Add(u);
            // The requested unit index is clamped to 0..6, so -1 becomes 0 and 9 becomes 6.
            _unit.SelectedIndex = Math.Max(0, Math.Min(6, timeUnit));
            _unitSeconds = TimeUnit.All[_unit.SelectedIndex].Seconds;
            // The window starts as the whole run: _from keeps its initial 0 and _to is the
            // duration in display units.
            _to.Value = ToDecimalClamped(source.DurationSeconds / _unitSeconds);
            // Value bounds may be negative, unlike the time boxes. The default range is 0..1,
            // disabled while the automatic range is checked.
            _low.Minimum = _high.Minimum = decimal.MinValue;
            _high.Value = 1;
            _low.Enabled = _high.Enabled = false;
            // These plain strings, in this order, are what Calculate passes as the Scale and
            // compares against when titling the Y axis.
            _scale.Items.AddRange(new object[] { StringTable.Count(), StringTable.Percentage(), StringTable.Density() });
            _scale.SelectedIndex = 0;
            _scale.FormattingEnabled = true;
            // Only the displayed text changes; SelectedItem stays the plain string that
            // ResultAnalysis.Histogram accepts: Count, Percentage or Density.
            _scale.Format += (s, e) => {
                if (Equals(e.ListItem, StringTable.Percentage()))
                    e.Value = StringTable.SemilogarithmicPlot();
                else if (Equals(e.ListItem, StringTable.Density()))
                    e.Value = StringTable.LogarithmicPlot();
            };
            // The item order matters: Export maps index 0 to ';', 1 to ',' and anything else to a
            // tab.
            _separator.Items.AddRange(new object[] { StringTable.SemicolonColumn(), StringTable.CommaColumn(), StringTable.TabColumn() });
            _separator.SelectedIndex = 0;
            _separator.Width = 220;
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(7), ColumnCount = 1, RowCount = 2 };
            var selector = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            selector.Controls.Add(new Label {
                Text = StringTable.ResultTypeAndSignal(), AutoSize = true,
                Padding = new Padding(0, 6, 3, 0)
            });
            selector.Controls.Add(_kind);
            selector.Controls.Add(_search);
            selector.Controls.Add(_complex);
            grid.Controls.Add(selector, 0, 0);
            grid.Controls.Add(_variable, 0, 1);
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var left = WidgetFactory.Stack();
            left.Controls.Add(WidgetFactory.Section(StringTable.AnalysisCalculation()));
            left.Controls.Add(new Label {
                Text = StringTable.StatisticsExplanation(), Width = 250, Height = 38,
                ForeColor = WidgetFactory.Muted
            });
            // Resets the window to the full run. SetTimeRange converts the seconds into the
            // current unit, and the resulting ValueChanged events clear the plot.
            var reference = WidgetFactory.Button(StringTable.ReferenceToWhole(), false);
            reference.Click += delegate
            {
                SetTimeRange(0, _source.DurationSeconds);
            };
            left.Controls.Add(reference);
            Field(left, StringTable.DisplayUnit(), _unit);
            Field(left, StringTable.FromAndTo(), _from);
            Field(left, StringTable.ToLabel(), _to);
            left.Controls.Add(new Label {
                Text = StringTable.EventTimesNotCovered(),
                AutoSize = false, Width = 250, Height = 32
            });
            left.Controls.Add(WidgetFactory.Section(StringTable.DistributionAnalysis()));
            Field(left, StringTable.Bins(), _bins);
            left.Controls.Add(_auto);
            Field(left, StringTable.Minimum(), _low);
            Field(left, StringTable.Maximum(), _high);
            Field(left, StringTable.ValueAxis(), _scale);
            left.Controls.Add(_cumulative);
            left.Controls.Add(_plot);
            left.Controls.Add(WidgetFactory.Section(StringTable.ExportFormat()));
            left.Controls.Add(new Label {
                Text = StringTable.EventValueRule(),
                Width = 250, Height = 40, Margin = new Padding(0, 15, 0, 0)
            });
            Field(left, StringTable.FieldSeparator(), _separator);
            left.Controls.Add(_comma);
            left.Controls.Add(_export);
            left.Controls.Add(_cancelButton);
            // The Y axis is pinned at 0 because every scale plots non-negative bar heights.
            var plot = new ChartArea(StringTable.DistributionAnalysis());
            plot.AxisX.MajorGrid.LineColor = plot.AxisY.MajorGrid.LineColor = Color.Gainsboro;
            plot.AxisY.Minimum = 0;
            plot.AxisX.LabelStyle.Format = plot.AxisY.LabelStyle.Format = StringTable.StringAt353();
            _chart.ChartAreas.Add(plot);
            var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            bar.Items.Add(StringTable.SaveChart(), null, (s, e) => {
                if (_chart.Series.Count > 0)
                    PlotSaved?.Invoke(SavedPlot.Capture(_chart, StringTable.DistributionAnalysis(), (double)_from.Value * _unitSeconds,
                        (double)_to.Value * _unitSeconds));
            });
            bar.Items.Add(StringTable.ExportImage(), null, (s, e) => {
                // Image export failures are shown in the status bar instead of propagating out of
                // the click handler.
                try { PlotRenderer.ExportImage(this, _chart); }
                catch (Exception error) { _status.Text = error.Message; }
            });
            var right = new Panel { Dock = DockStyle.Fill, Size = new Size(700, 600) };
            right.Controls.Add(_chart);
            right.Controls.Add(_details);
            right.Controls.Add(bar);
            // A control has only one parent, so adding the three buttons here moves them out of
            // the left stack into this bottom bar.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(8, 0, 8, 0), WrapContents = false, BackColor = WidgetFactory.Surface, AccessibleName = StringTable.ExportComputeHint() };
            actions.Controls.Add(_plot);
            actions.Controls.Add(_export);
            actions.Controls.Add(_cancelButton);
            right.Controls.Add(actions);
            _search.AccessibleName = StringTable.GridFilterHint();
            var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1000, 600), SplitterDistance = 290, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 270, Panel2MinSize = 300 };
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(right);
            // The Fill container is added before the docked top grid and bottom status bar, so it
            // receives only the space they leave.
            Controls.Add(split);
            Controls.Add(grid);
            Controls.Add(_status);
            // The manual bounds become editable only when the automatic range is off and no run is
            // active.
            _auto.CheckedChanged += (s, e) => { _low.Enabled = _high.Enabled = !_auto.Checked && !_busy; };
            _kind.SelectedIndexChanged += (s, e) => Refine();
            _search.TextChanged += (s, e) => Refine();
            _complex.CheckedChanged += (s, e) => Refine();
            // Picking another signal clears the chart directly, even while busy; this differs from
            // ClearPlot.
            _variable.SelectedIndexChanged += (s, e) => { _chart.Series.Clear(); _chart.Titles.Clear(); _details.Text = StringTable.StringAt23(); };
            // Any change that would alter the result discards the current plot. While busy,
            // ClearPlot ignores these events, including Calculate's own write-back of the
            // automatic range.
            foreach (NumericUpDown input in new[] { _from, _to, _bins, _low, _high })
                input.ValueChanged += (s, e) => ClearPlot();
            _auto.CheckedChanged += (s, e) => ClearPlot();
            _cumulative.CheckedChanged += (s, e) => ClearPlot();
            _scale.SelectedIndexChanged += (s, e) => ClearPlot();
            // Converts the current window to seconds with the old factor before switching, so the
            // absolute range is kept. For example, 2 at 60 s per unit becomes 120 s, then 120 at 1
            // s per unit.
            _unit.SelectedIndexChanged += delegate
            {
                double start = (double)_from.Value * _unitSeconds;
                double end = (double)_to.Value * _unitSeconds;
                _unitSeconds = TimeUnit.All[_unit.SelectedIndex].Seconds;
                _from.Value = ToDecimalClamped(start / _unitSeconds);
                _to.Value = ToDecimalClamped(end / _unitSeconds);
            };
            // Calculate and Export catch their own exceptions, so these async handlers do not let
            // errors escape into the message loop.
            _plot.Click += async (s, e) => await Calculate();
            _export.Click += async (s, e) => await Export();
            _cancelButton.Click += delegate
            {
                // Cancelling only signals the token; the running method then reports cancellation
                // and re-enables the form through its own catch and finally blocks.
                if (_cancellation != null) _cancellation.Cancel();
            };
            // Closing cancels any running task; the IsDisposed checks after each await keep the
            // code from touching the disposed form.
            FormClosing += (s, e) => { if (_cancellation != null) _cancellation.Cancel(); };
            Refine();
            // The caller's requested signal is selected only if it survived the initial filter;
            // otherwise Refine's default selection stays.
            VariableItem first = _variable.Items.Cast<VariableItem>().FirstOrDefault(i => i.Variable.Id == selectedId);
            if (first != null)
                _variable.SelectedItem = first;
            _status.Text = StringTable.AnalysisResultHint();
        }

        private static void Field(FlowLayoutPanel container, string text, Control control)
        {
            WidgetFactory.Field(container, text, control);
        }

        /// <summary>
        /// Does nothing while a run is active or nothing is plotted; otherwise it empties the chart
        /// and details and shows a hint in the status bar.
        /// </summary>
        private void ClearPlot()
        {
            if (_busy || _chart.Series.Count == 0)
                return;
            _chart.Series.Clear();
            _chart.Titles.Clear();
            _details.Text = StringTable.StringAt23();
            _chart.DataChanged();
            _status.Text = StringTable.ValueSaveHint();
        }

        private void Refine()
        {
            // Filters on the complex toggle, a case-insensitive substring of the label, and the
            // kind index: 0 means same owner, 1 and 2 are id prefixes, 3 is an exact raw Kind, and
            // 4 means everything.
            string query = _search.Text.Trim();
            VariableItem previous = _variable.SelectedItem as VariableItem;
            var filtered = _variables.Where(i => (_complex.Checked || KindNames.Canonical(i.Variable.Kind) != StringTable.ComplexKind())
                && (query.Length == 0 || i.Label.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                && (_kind.SelectedIndex == 4
                    || (_kind.SelectedIndex == 0 && i.Variable.OwnerId == _ownerId)
                    || (_kind.SelectedIndex == 1 && i.Variable.Id.StartsWith(StringTable.StringAt282()))
                    || (_kind.SelectedIndex == 2 && i.Variable.Id.StartsWith(StringTable.StringAt290()))
                    || (_kind.SelectedIndex == 3 && i.Variable.Kind == StringTable.StringAt280()))).ToArray();
            // BeginUpdate and EndUpdate bracket the refill so the list repaints once; finally
            // ensures EndUpdate runs even if the refill throws.
            _variable.BeginUpdate();
            try
            {
                _variable.Items.Clear();
                _variable.Items.AddRange(filtered);
                // Keeps the previous signal if it is still listed, otherwise selects the first
                // item. An empty filter leaves the selection null, which Calculate and Export
                // reject.
                VariableItem match = filtered.FirstOrDefault(i => i.Variable.Id == previous?.Variable.Id);
                if (match == null && filtered.Length > 0)
                    match = filtered[0];
                _variable.SelectedItem = match;
            }
            finally { _variable.EndUpdate(); }
            _chart.Series.Clear();
            _chart.Titles.Clear();
            _details.Text = StringTable.StringAt23();
        }

        /// <summary>
        /// Locks every input during a run and unlocks it afterwards. The complex toggle is
        /// recomputed from the manifest instead of set to true, and the bounds also honour the
        /// automatic-range box.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _export.Enabled = _plot.Enabled = !busy;
            _cancelButton.Enabled = busy;
            _variable.Enabled = _kind.Enabled = _search.Enabled = !busy;
            _complex.Enabled = !busy && _source.Variables.Any(v => KindNames.Canonical(v.Kind) == StringTable.ComplexKind());
            NumericUpDown[] controls = { _from, _to, _bins, _low, _high };
            foreach (NumericUpDown control in controls)
                control.Enabled = !busy;
            _scale.Enabled = _separator.Enabled = _comma.Enabled = _unit.Enabled = !busy;
            _auto.Enabled = _cumulative.Enabled = !busy;
            _low.Enabled = _high.Enabled = !busy && !_auto.Checked;
        }

        /// <summary>
        /// Reads all settings on the UI thread before the worker starts, because the controls must
        /// not be read from another thread. Times are converted to seconds, while Minimum and
        /// Maximum stay in value units.
        /// </summary>
        private async Task Calculate()
        {
            VariableItem variable = _variable.SelectedItem as VariableItem;
            if (variable == null)
            {
                _status.Text = StringTable.SignalRequireSelect();
                return;
            }
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            var options = new HistogramOptions
            {
                From = (double)_from.Value * _unitSeconds,
                To = (double)_to.Value * _unitSeconds,
                Bins = (int)_bins.Value,
                AutomaticRange = _auto.Checked,
                Minimum = (double)_low.Value,
                Maximum = (double)_high.Value,
                Scale = (string)_scale.SelectedItem,
                Cumulative = _cumulative.Checked
            };
            // The chart is cleared here rather than through ClearPlot, which would skip clearing
            // once busy.
            _chart.Series.Clear();
            _details.Text = StringTable.StringAt23();
            SetBusy(true);
            _status.Text = StringTable.StatisticsCalculating();
            try
            {
                HistogramResult result;
                // Passing the token to Task.Run as well means a run cancelled before it starts
                // also surfaces as OperationCanceledException at the await.
                result = await Task.Run(() => ResultAnalysis.Histogram(_file, _runId, variable.Column,
                    options, token), token);
                // If the form was closed during the run, this exits without touching controls; the
                // finally block also skips SetBusy.
                if (IsDisposed) return;
                // Writes the computed range back so that switching the automatic range off starts
                // from the values just used. _busy is still true here, so ClearPlot ignores these
                // changes.
                if (options.AutomaticRange)
                {
                    _low.Value = ToDecimalClamped(result.Minimum);
                    _high.Value = ToDecimalClamped(result.Maximum);
                }
                var series = new Series(StringTable.RelativeFrequency())
                {
                    ChartType = SeriesChartType.Column,
                    Color = Color.SteelBlue
                };
                series[StringTable.PointValueChartType()] = StringTable.PointValueBar();
                // Each bar sits at its bin centre. With Minimum 0 and Width 0.5, bin 2 is drawn at
                // x = 1.25 with the tooltip range 1 to 1.5. The last bin gets a different closing
                // mark, and the tooltip shows the raw count while the bar shows the scaled height.
                for (int i = 0; i < result.Counts.Length; i++)
                {
                    int index = series.Points.AddXY(result.Minimum + (i + .5) * result.Width, result.Heights[i]);
                    series.Points[index].ToolTip = StringTable.ChartRange() + (result.Minimum + i * result.Width).ToString(StringTable.StatisticValueFormat(), CultureInfo.InvariantCulture) + StringTable.ChartRangeSeparator() +
                        (result.Minimum + (i + 1) * result.Width).ToString(StringTable.StatisticValueFormat(), CultureInfo.InvariantCulture)
                        + (i == result.Counts.Length - 1 ? StringTable.ChartRightParen() : StringTable.ChartRightBracket()) + StringTable.ChartCount()
                        + result.Counts[i] + StringTable.ChartCountSuffix();
                }
                _chart.Series.Add(series);
                _chart.Titles.Clear();
                _chart.Titles.Add(variable.Label);
                ChartArea area = _chart.ChartAreas[0];
                // The X axis is fixed to the histogram range so that no bins are cut off or padded
                // by automatic scaling.
                area.AxisX.Minimum = result.Minimum;
                area.AxisX.Maximum = result.Maximum;
                area.AxisX.Title = string.IsNullOrEmpty(variable.Variable.Unit) ?
                    StringTable.HistogramBinLabel() :
                    variable.Variable.Unit;
                // The Y title depends on both the cumulative flag and the selected scale string.
                area.AxisY.Title = options.Cumulative ?
                    (options.Scale == StringTable.Count() ? StringTable.CumulativeProbability() :
                    (options.Scale == StringTable.Percentage() ? StringTable.CumulativeLog10Linear() :
                    StringTable.CumulativeLog10Log10()))
                    : (options.Scale == StringTable.Percentage() ? StringTable.SemilogarithmicPlot() :
                    (options.Scale == StringTable.Density() ? StringTable.LogarithmicPlot() :
                    StringTable.Linear()));
                area.RecalculateAxesScale();
                _chart.DataChanged();
                _details.Text = StringTable.IncludedCount() + result.Included +
                    StringTable.SkippedCount() + result.Missing + StringTable.BelowRangeCount() + result.Below +
                    StringTable.StringAt175() + result.Above + StringTable.MeanValuePrefix() + FormatValue(result.Mean) +
                    StringTable.StandardDeviationPrefix() + FormatValue(result.StandardDeviation) + StringTable.StatisticExportStatistics();
                _status.Text = StringTable.StatisticsCalculatedStatus();
            }
            catch (OperationCanceledException) { if (!IsDisposed) _status.Text = StringTable.StatisticsCancelledStatus(); }
            catch (Exception error) { if (!IsDisposed) _status.Text = error.Message; }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        /// <summary>
        /// Asks for the destination first; cancelling the dialog returns before any state changes.
        /// All settings are then captured on the UI thread, and the worker returns the number of
        /// rows written.
        /// </summary>
        private async Task Export()
        {
            VariableItem variable = _variable.SelectedItem as VariableItem;
            if (variable == null)
            {
                _status.Text = StringTable.SignalRequireSelect();
                return;
            }
            string destination;
            using (var dialog = new SaveFileDialog { Title = StringTable.ExportResultColumn(), Filter = StringTable.ExportCsvFilter(), DefaultExt = StringTable.CsvExtension(), FileName = StringTable.ExportDefaultFileName() })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                destination = dialog.FileName;
            }
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            double start = (double)_from.Value * _unitSeconds;
            double end = (double)_to.Value * _unitSeconds;
            // The seconds-per-unit factor and the unit symbol are passed along so the export can
            // express times in the display unit.
            double factor = _unitSeconds;
            string symbol = TimeUnit.All[_unit.SelectedIndex].Symbol;
            char separator = _separator.SelectedIndex == 0 ? ';' : (_separator.SelectedIndex == 1 ? ',' : '\t');
            bool comma = _comma.Checked;
            SetBusy(true);
            _status.Text = StringTable.ExportRunningStatus();
            try
            {
                long rows;
                rows = await Task.Run(() => ResultAnalysis.ExportCsv(_file, _runId, variable.Column, destination,
                    start, end, factor, symbol, separator, comma, token), token);
                if (!IsDisposed)
                    _status.Text = StringTable.ExportExportedStatusPrefix() + rows + StringTable.RowsWrittenToLabel() + destination;
            }
            catch (OperationCanceledException) { if (!IsDisposed) _status.Text = StringTable.ExportCancelledStatus(); }
            catch (Exception error) { if (!IsDisposed) _status.Text = error.Message; }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        /// <summary>
        /// One selectable signal. ToString returns Label, so the combo box shows the label, and
        /// Column is the index into the manifest's variable list.
        /// </summary>
        private sealed class VariableItem
        {
            public int Column;
            public ResultVariable Variable = null!;
            public string Label = null!;
            public override string ToString() { return Label; }
        }
    }
}
