/*
 * Lets a user browse, edit, refresh and import series into a list of saved charts that the caller
 * owns and that is changed in place. Choosing a chart in the list loads its settings into the
 * editing tabs, or loads the pending draft if one exists. Leaving a chart or series saves the
 * control values as drafts in dictionaries keyed by the original objects. CommitChanges clones
 * each edited chart, applies its drafts, validates the whole set and only then swaps it into the
 * library. Refresh and import run asynchronously between SetBusy(true) and SetBusy(false), which
 * create and dispose the cancellation source and lock the UI. A user close only hides the form and
 * keeps the drafts; CloseWithoutPrompt is the way to really close it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using A;
using FENTEVIK.Player;
using oa;

namespace PlotWorkbench
{
    internal sealed class PlotWorkbenchForm : Form
    {
        /// <summary>
        /// library is the caller's own list and is changed in place by Add, Remove, refresh and
        /// commit, so the caller sees every change. timeRange returns the playback range as (from
        /// seconds, to seconds, unit index), the same order AddTimeRangePlot and CaptureCurrentTime
        /// read it in.
        /// </summary>
        private readonly List<SavedPlot> library; private readonly Func<SavedPlot> current; private readonly Action saveRecording; private readonly string recordingPath; private readonly FENTEVIK.Exchange.ResultManifest source; private readonly Func<Tuple<double, double, int>> timeRange; private readonly bool showExp;
        private readonly ListBox list; private readonly ChartView viewer; private readonly Label status, empty; private readonly Func<SavedPlot, Task> showTrend;
        private readonly TextBox name, title, x, y, ytwo, notes; private readonly CheckBox legend, logx, autox, autoy, visible, usesRight; private readonly ComboBox display, docking; private readonly NumericUpDown font, xmin, xmax, ymin, ymax, width, markerSize;
        private readonly ListBox chartSeries; private readonly TextBox seriesLabel; private readonly ComboBox seriesType, markerStyle; private readonly Button colour, applyAxes; private readonly Label detail;
        private readonly ToolStrip commands; private readonly ToolStripButton showTrendButton; private readonly Button saveSeries, applySeries; private TabControl tabs; private readonly NumericUpDown fromValue, toValue; private readonly ComboBox timeUnit; private readonly Label timeSummary; private readonly Button applyTimeRequest;
        /// <summary>
        /// timeUnitIndex records which unit the From/To boxes are currently expressed in, so
        /// TimeUnitChanged can convert from the old unit after the combo already shows the new one.
        /// suppressTimeRequest stops Apply's own combo change from converting again. refreshing is
        /// true from SetBusy(true) to SetBusy(false). draftColor holds the colour chosen in the
        /// dialog until it is captured in a series draft.
        /// </summary>
        private bool suppressLoad; private int timeUnitIndex; private bool suppressTimeRequest; private bool allowClose; private bool refreshing; private Color draftColor;
        private System.Threading.CancellationTokenSource refreshCancellation;
        /// <summary>
        /// Plot-level drafts, keyed by the library plot they belong to. CommitChanges takes only
        /// the settings from a draft, through CopyPlotSettings.
        /// </summary>
        private readonly Dictionary<SavedPlot, SavedPlot> drafts = new Dictionary<SavedPlot, SavedPlot>();
        /// <summary>
        /// Series drafts, keyed by the series object inside a library plot. CommitChanges matches
        /// them to the clone's series by position.
        /// </summary>
        private readonly Dictionary<SavedPlotSeries, SavedPlotSeries> seriesDrafts = new Dictionary<SavedPlotSeries, SavedPlotSeries>();
        /// <summary>
        /// loadedPlot and loadedSeries name the objects the editor controls currently show, so the
        /// Store methods write control values back under the right key before the controls are
        /// refilled. loading is true while controls are being filled, which stops change events
        /// from marking dirty or storing drafts.
        /// </summary>
        private SavedPlot loadedPlot; private SavedPlotSeries loadedSeries; private bool loading;
        /// <summary>
        /// Plots edited since the last successful commit; drives IsDirty and the unsaved marker.
        /// </summary>
        private readonly HashSet<SavedPlot> dirtyPlots = new HashSet<SavedPlot>();
        /// <summary>
        /// Both selectors return null when nothing is selected; most callers check selection()
        /// before using it.
        /// </summary>
        private SavedPlot selection() { return list.SelectedItem as SavedPlot; }
        private SavedPlotSeries selectedSeries() { return chartSeries.SelectedItem as SavedPlotSeries; }
        public PlotWorkbenchForm(List<SavedPlot> library, Func<SavedPlot> current,
            Action saveRecording, string recordingPath, FENTEVIK.Exchange.ResultManifest source,
            Func<Tuple<double, double, int>> timeRange, bool showExp,
            Func<SavedPlot, Task> showTrend)
        {
            // Owner-drawn with a fixed 54-pixel row so DrawPlotItem can paint two text lines per
            // chart.
            list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 54, AccessibleName = ResourceStrings.SavedCharts() };
            viewer = new ChartView { Dock = DockStyle.Fill, AccessibleName = ResourceStrings.PreviewChart() };
            status = new Label { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(10),
                AutoEllipsis = true, ForeColor = UiFactory.Muted, BackColor = UiFactory.Surface };
            empty = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(14, 10, 0, 0),
                Font = new Font(ResourceStrings.FontFamily(), 11, FontStyle.Bold), ForeColor = UiFactory.Ink };
            name = new TextBox(); title = new TextBox(); x = new TextBox(); y = new TextBox(); ytwo = new TextBox();
            notes = new TextBox { Multiline = true, Height = 70 };
            legend = new CheckBox { Text = ResourceStrings.ShowLegend(), AutoSize = true }; logx = new CheckBox { Text = ResourceStrings.LogarithmicHorizontalAxis(), AutoSize = true };
            autox = new CheckBox { Text = ResourceStrings.AutomaticHorizontalBounds(), AutoSize = true }; autoy = new CheckBox { Text = ResourceStrings.AutomaticVerticalBounds(), AutoSize = true };
            display = SavedPlot.CreateDisplayModeComboBox(); docking = UiFactory.Options(typeof(System.Windows.Forms.DataVisualization.Charting.Docking));
            // The axis bounds accept the full decimal range with 6 decimals, so any double passed
            // through ToDecimal can be assigned to Value.
            font = UiFactory.Number(6, 48, 0); xmin = UiFactory.Number(decimal.MinValue, decimal.MaxValue, 6); xmax = UiFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
            ymin = UiFactory.Number(decimal.MinValue, decimal.MaxValue, 6); ymax = UiFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
            chartSeries = new ListBox { Width = 258, Height = 135, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle }; seriesLabel = new TextBox();
            seriesType = UiFactory.Options(typeof(PlotSeriesStyle)); markerStyle = UiFactory.Options(typeof(System.Windows.Forms.DataVisualization.Charting.MarkerStyle));
            visible = new CheckBox { Text = ResourceStrings.DrawSeries(), AutoSize = true }; usesRight = new CheckBox { Text = ResourceStrings.UseRightAxis(), AutoSize = true };
            width = UiFactory.Number(1, 12, 0); markerSize = UiFactory.Number(0, 30, 0);
            colour = UiFactory.Button(ResourceStrings.ChooseColour(), false);
            detail = new Label { Width = 258, Height = 48, AutoEllipsis = true, ForeColor = UiFactory.Muted };
            commands = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8), BackColor = Color.White };
            showTrendButton = new ToolStripButton(ResourceStrings.ShowTrend());
            saveSeries = UiFactory.Button(ResourceStrings.ApplyChartChanges(), true);
            applySeries = UiFactory.Button(ResourceStrings.ApplySeriesChanges(), true);
            // Time range boxes start at zero and keep 9 decimals, enough for small fractions after
            // dividing by a large unit.
            fromValue = UiFactory.Number(0, decimal.MaxValue, 9); toValue = UiFactory.Number(0, decimal.MaxValue, 9);
            timeUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; timeSummary = new Label { Width = 258, Height = 70, ForeColor = UiFactory.Muted, AutoEllipsis = true };
            applyTimeRequest = UiFactory.Button(ResourceStrings.RefreshData(), true);
            this.library = library; this.current = current; this.saveRecording = saveRecording; this.recordingPath = recordingPath; this.source = source; this.timeRange = timeRange; this.showExp = showExp;
            this.showTrend = showTrend;
            // Re-detects time-range charts from their horizontal title: a title equal to prefix +
            // unit symbol + suffix, the format AddTimeRangePlot writes, marks the chart as a time
            // series with that unit's index. Charts that match no unit keep their existing flags.
            foreach (SavedPlot stored in library)
            {
                int match = Array.FindIndex(TimeUnit.All, candidate => stored.XTitle == ResourceStrings.TimeAxisPrefix() + candidate.Symbol + ResourceStrings.TimeAxisSuffix());
                if (match >= 0)
                {
                    stored.IsTimeSeries = true;
                    stored.TimeUnitIndex = match;
                }
            }
            Text = ResourceStrings.ChartLibrary(); Font = new Font(ResourceStrings.FontFamily(), 9); Size = new Size(1380, 860); MinimumSize = new Size(1100, 680);
            StartPosition = FormStartPosition.CenterParent; BackColor = Color.White;
            // Each command goes through BeginOperation or a guarded call, so limit and validation
            // exceptions end up in the status bar instead of escaping the click handler.
            commands.Items.Add(ResourceStrings.NewChart(), null, delegate { NewTimePlot(); });
            commands.Items.Add(ResourceStrings.ImportSeries(), null, async delegate { await ImportSeriesAsync(); });
            commands.Items.Add(new ToolStripSeparator());
            commands.Items.Add(ResourceStrings.EditChart(), null, OnEditPlotClick);
            showTrendButton.ToolTipText = ResourceStrings.ShowTrendTooltip(); showTrendButton.Click += OnTrendClick;
            commands.Items.Add(showTrendButton);
            ToolStripDropDownButton add = new ToolStripDropDownButton(ResourceStrings.AddMenu());
            // current() may return null, which Add ignores.
            add.DropDownItems.Add(ResourceStrings.AddCurrentChart(), null, delegate { BeginOperation(delegate { Add(current()); }); });
            add.DropDownItems.Add(ResourceStrings.DuplicateChart(), null, delegate { BeginOperation(DuplicatePlot); });
            // Removal changes the library at once without a commit; drafts left for the removed
            // chart are dropped at the next commit, because CommitChanges walks only the library
            // and then clears all drafts.
            add.DropDownItems.Add(ResourceStrings.RemoveChart(), null, delegate { if (selection() != null) { library.Remove(selection()); RefreshList(); } });
            commands.Items.Add(add);
            // Tab index 2 is the time range tab, given the order chart, canvas, time, axes in
            // which the pages are added below.
            commands.Items.Add(ResourceStrings.ShowTimeRange(), null, delegate { tabs.SelectedIndex = 2; });
            commands.Items.Add(ResourceStrings.Export(), null, delegate { BeginOperation(delegate { PlotChart.ExportImage(this, viewer); }); });
            // The recording is saved only when all pending drafts committed and validated.
            commands.Items.Add(ResourceStrings.SaveRecording(), null, delegate { if (CommitChanges()) saveRecording(); });
            // Cancel must stay the last toolbar item: SetBusy shows and hides it by position and
            // keeps it enabled by matching its text.
            ToolStripButton cancel = new ToolStripButton(ResourceStrings.Cancel(), null, delegate { refreshCancellation?.Cancel(); }) { Visible = false };
            commands.Items.Add(cancel);
            // Size comes before SplitterDistance and the minimum sizes in the initializer, so
            // those values fit within the container's width when they are assigned.
            SplitContainer main = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1360, 720), SplitterDistance = 220,
                Panel1MinSize = 180, Panel2MinSize = 740, FixedPanel = FixedPanel.Panel1, BackColor = UiFactory.Surface, SplitterWidth = 5 };
            main.Panel1.BackColor = UiFactory.Surface; list.BackColor = UiFactory.Surface;
            main.Panel1.Controls.Add(list); main.Panel1.Controls.Add(new Label { Text = ResourceStrings.Charts(), Dock = DockStyle.Top, Height = 38, Padding = new Padding(12), ForeColor = UiFactory.Muted });
            SplitContainer detailSplit = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1130, 720), SplitterDistance = 770,
                Panel1MinSize = 360, Panel2MinSize = 330, FixedPanel = FixedPanel.Panel2, SplitterWidth = 5 };
            detailSplit.Panel1.BackColor = Color.White; detailSplit.Panel1.Controls.Add(viewer);
            detailSplit.Panel1.Controls.Add(status); detailSplit.Panel1.Controls.Add(empty);
            // tabs is assigned here instead of in the field list, so it is not readonly.
            TabControl tab = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 7) }; tabs = tab;
            TabPage chart = new TabPage(ResourceStrings.ChartSurface()), chartCanvas = new TabPage(ResourceStrings.ChartCanvas());
            chart.Controls.Add(ChartTab()); chartCanvas.Controls.Add(ChartCanvasTab());
            // The Apply buttons on the chart and canvas tabs and the axis tab's button all commit
            // every draft in the library, not only the visible tab.
            Control save = UiFactory.Footer(saveSeries, null, null); chart.Controls.Add(save);
            Control applySeriesFooter = UiFactory.Footer(applySeries, null, null); chartCanvas.Controls.Add(applySeriesFooter);
            tab.TabPages.Add(chart); tab.TabPages.Add(chartCanvas);
            TabPage time = new TabPage(ResourceStrings.TimeRange()); time.Controls.Add(TimeTab());
            Control timeActions = UiFactory.Footer(applyTimeRequest, null, null); time.Controls.Add(timeActions);
            tab.TabPages.Add(time);
            TabPage axes = new TabPage(ResourceStrings.Axes()); axes.Controls.Add(AxisTab()); applyAxes = UiFactory.Button(ResourceStrings.ApplyChartChanges(), true);
            applyAxes.Click += delegate { CommitChanges(); };
            // The axis Apply button follows the chart tab's button, which LoadPlot enables only
            // when a chart is selected.
            saveSeries.EnabledChanged += delegate { applyAxes.Enabled = saveSeries.Enabled; };
            axes.Controls.Add(UiFactory.Footer(applyAxes, null, null)); tab.TabPages.Add(axes);
            detailSplit.Panel2.Controls.Add(tab); main.Panel2.Controls.Add(detailSplit); Controls.Add(main); Controls.Add(commands);
            // Display index 2 is the shared-scale mode (StorePlotDraft stores IndependentScales as
            // index != 2), the only mode in which the right-axis option is enabled.
            UiFactory.Polish(this); display.SelectedIndexChanged += delegate { usesRight.Enabled = display.SelectedIndex == 2; };
            list.DrawItem += DrawPlotItem;
            // suppressLoad keeps RefreshList's intermediate selection changes from loading plots;
            // RefreshList then calls LoadPlot once itself.
            list.SelectedIndexChanged += delegate { if (!suppressLoad) LoadPlot(); }; chartSeries.SelectedIndexChanged += delegate { LoadSeries(); };
            saveSeries.Click += delegate { CommitChanges(); }; applySeries.Click += delegate { CommitChanges(); }; applyTimeRequest.Click += async delegate { await RefreshPlotAsync(); };
            autox.CheckedChanged += delegate { xmin.Enabled = xmax.Enabled = !autox.Checked; }; autoy.CheckedChanged += delegate { ymin.Enabled = ymax.Enabled = !autoy.Checked; };
            // The colour button raises no value-change event, so a confirmed colour calls
            // MarkDirty directly; cancelling the dialog leaves draftColor unchanged.
            colour.Click += delegate { ColorDialog dialog = new ColorDialog { Color = draftColor, FullOpen = true }; try { if (dialog.ShowDialog(this) != DialogResult.OK) return; draftColor = dialog.Color; UiFactory.ColorButton(colour, draftColor); MarkDirty(); } finally { dialog.Dispose(); } };
            // The dirty handlers are attached only after the first RefreshList has filled the
            // controls.
            FormClosing += OnFormClosing; RefreshList(); TrackDrafts(); viewer.SetHitHandler(OnPlotHit);
        }

        /// <summary>
        /// Builds the chart tab: display mode, labels, text size, legend and note.
        /// </summary>
        private Control ChartTab()
        {
            FlowLayoutPanel panel = UiFactory.Stack();
            UiFactory.Field(panel, ResourceStrings.DisplayMode(), display);
            panel.Controls.Add(UiFactory.Section(ResourceStrings.Labels()));
            UiFactory.Field(panel, ResourceStrings.ChartName(), name);
            UiFactory.Field(panel, ResourceStrings.Title(), title);
            UiFactory.Field(panel, ResourceStrings.TextSize(), font);
            panel.Controls.Add(legend); UiFactory.Field(panel, ResourceStrings.LegendPosition(), docking);
            panel.Controls.Add(UiFactory.Section(ResourceStrings.Annotation()));
            UiFactory.Field(panel, ResourceStrings.Note(), notes);
            return panel;
        }

        /// <summary>
        /// Builds the axes tab. The automatic-bounds checkboxes enable or disable the matching
        /// min/max boxes through the constructor's handlers.
        /// </summary>
        private Control AxisTab()
        {
            FlowLayoutPanel panel = UiFactory.Stack();
            panel.Controls.Add(UiFactory.Section(ResourceStrings.AxisTitles()));
            UiFactory.Field(panel, ResourceStrings.HorizontalTitle(), x);
            UiFactory.Field(panel, ResourceStrings.LeftTitle(), y);
            UiFactory.Field(panel, ResourceStrings.RightTitle(), ytwo);
            panel.Controls.Add(UiFactory.Section(ResourceStrings.HorizontalAxis()));
            panel.Controls.Add(logx); panel.Controls.Add(autox);
            UiFactory.Field(panel, ResourceStrings.HorizontalMinimum(), xmin);
            UiFactory.Field(panel, ResourceStrings.HorizontalMaximum(), xmax);
            panel.Controls.Add(UiFactory.Section(ResourceStrings.VerticalAxis()));
            panel.Controls.Add(autoy);
            UiFactory.Field(panel, ResourceStrings.VerticalMinimum(), ymin);
            UiFactory.Field(panel, ResourceStrings.VerticalMaximum(), ymax);
            return panel;
        }

        /// <summary>
        /// Builds the series tab: the series list of the selected chart, reorder and remove
        /// buttons, and the editor for one series.
        /// </summary>
        private Control ChartCanvasTab()
        {
            FlowLayoutPanel panel = UiFactory.Stack();
            panel.Controls.Add(UiFactory.Section(ResourceStrings.TrendSeries()));
            panel.Controls.Add(chartSeries);
            FlowLayoutPanel order = new FlowLayoutPanel { Width = 258, Height = 42, WrapContents = false, Margin = Padding.Empty };
            Button up = UiFactory.Button(ResourceStrings.Up(), false), down = UiFactory.Button(ResourceStrings.Down(), false), remove = UiFactory.Button(ResourceStrings.Remove(), false);
            up.Click += delegate { MoveSelectedSeries(-1); };
            down.Click += delegate { MoveSelectedSeries(1); };
            // Removal edits the selected library plot's series list directly rather than through
            // drafts; LoadPlot then rebuilds the series list and editor.
            remove.Click += delegate { if (selectedSeries() != null) { selection().Series.Remove(selectedSeries()); LoadPlot(); } };
            order.Controls.AddRange(new Control[] { up, down, remove });
            panel.Controls.Add(order);
            panel.Controls.Add(detail);
            UiFactory.Field(panel, ResourceStrings.Label(), seriesLabel);
            UiFactory.Field(panel, ResourceStrings.LineStyle(), seriesType);
            UiFactory.Field(panel, ResourceStrings.Colour(), colour);
            UiFactory.Field(panel, ResourceStrings.Width(), width);
            UiFactory.Field(panel, ResourceStrings.Marker(), markerStyle);
            UiFactory.Field(panel, ResourceStrings.MarkerSize(), markerSize);
            panel.Controls.Add(visible); panel.Controls.Add(usesRight);
            return panel;
        }

        /// <summary>
        /// Builds the time range tab, whose From/To values are read by RefreshPlotAsync when
        /// Refresh is pressed.
        /// </summary>
        private Control TimeTab()
        {
            FlowLayoutPanel panel = UiFactory.Stack();
            panel.Controls.Add(UiFactory.Section(ResourceStrings.TimeRangeSection()));
            panel.Controls.Add(new Label { Text = ResourceStrings.UseTheCurrentPlaybackSelectionToDefineTheSampledDataRequestedForTheSelectedSavedChart(), Width = 258, Height = 65, ForeColor = UiFactory.Muted });
            // The combo holds TimeUnit.All in order, so its SelectedIndex is used directly as an
            // index into TimeUnit.All everywhere. Setting index 0 here runs before TimeUnitChanged
            // is attached, so it converts nothing.
            timeUnit.Items.AddRange(TimeUnit.All); timeUnit.SelectedIndex = 0;
            UiFactory.Field(panel, ResourceStrings.DisplayUnit(), timeUnit);
            UiFactory.Field(panel, ResourceStrings.From(), fromValue); UiFactory.Field(panel, ResourceStrings.To(), toValue);
            Button prefill = UiFactory.Button(ResourceStrings.PrefillFromCurrentPlayback(), false);
            prefill.Click += delegate { CaptureCurrentTime(); };
            panel.Controls.Add(prefill);
            // Math.Max turns -1 (no unit selected) into unit 0 for the whole-run range, from 0 to
            // the source duration.
            Button wholeRun = UiFactory.Button(ResourceStrings.UseWholeRun(), false); wholeRun.Click += delegate { Apply(0, source.DurationSeconds, Math.Max(0, timeUnit.SelectedIndex)); };
            panel.Controls.Add(wholeRun);
            panel.Controls.Add(timeSummary);
            panel.Controls.Add(new Label { Text = ResourceStrings.TheSelectedRangeCapturesTheTimeSpanSeriesChangesChartChangesCanBeAppliedToTheOpenChart(), Width = 258, Height = 65, ForeColor = UiFactory.Muted });
            timeUnit.SelectedIndexChanged += TimeUnitChanged;
            return panel;
        }

        /// <summary>
        /// Shows a range given in seconds in the chosen unit: with a unit of 60 seconds, 90 to 300
        /// s appear as 1.5 to 5. timeUnitIndex is set before the combo changes, and
        /// suppressTimeRequest blocks TimeUnitChanged, so the new values are not converted a second
        /// time.
        /// </summary>
        private void Apply(double rangeFrom, double rangeTo, int unit)
        {
            suppressTimeRequest = true;
            try { timeUnitIndex = unit; timeUnit.SelectedIndex = unit; fromValue.Value = ToDecimal(rangeFrom / TimeUnit.All[unit].Seconds); toValue.Value = ToDecimal(rangeTo / TimeUnit.All[unit].Seconds); }
            finally { suppressTimeRequest = false; }
        }

        /// <summary>
        /// Shows the selected chart's stored range and summary. Refresh is enabled only for
        /// time-series charts.
        /// </summary>
        private void UpdateTimeRange()
        {
            SavedPlot plot = selection();
            applyTimeRequest.Enabled = plot != null && plot.IsTimeSeries;
            if (plot == null) { timeSummary.Text = ResourceStrings.NoChartSelected(); return; }
            Apply(plot.FromSeconds, plot.ToSeconds, Math.Max(0, plot.TimeUnitIndex));
            timeSummary.Text = plot.IsTimeSeries ? ResourceStrings.RequestedTimeRange() + plot.FromSeconds.ToString(ResourceStrings.Number()) + ResourceStrings.SecondsUntil() + plot.ToSeconds.ToString(ResourceStrings.Number()) + ResourceStrings.SecondsOutOf() + source.DurationSeconds.ToString(ResourceStrings.Number()) + ResourceStrings.SecondsClear() : ResourceStrings.ThisChartDoesNotUseATimeRange();
        }

        /// <summary>
        /// SetBusy(true) must come before any use of refreshCancellation.Token, because the source
        /// is created here. SetBusy(false) disposes it and sets it to null. While busy, only the
        /// Cancel item stays enabled, matched by its text. The trend button is then set from
        /// CanShowTrend, which is false while refreshing.
        /// </summary>
        private void SetBusy(bool value)
        {
            refreshing = value;
            if (value) refreshCancellation = new System.Threading.CancellationTokenSource();
            if (!IsDisposed)
            {
                tabs.Enabled = !value;
                list.Enabled = !value;
                foreach (ToolStripItem item in commands.Items)
                    item.Enabled = !value || item.Text == ResourceStrings.Cancel();
                commands.Items[commands.Items.Count - 1].Visible = value;
            }
            if (!value)
            {
                refreshCancellation?.Dispose();
                refreshCancellation = null;
            }
            showTrendButton.Enabled = CanShowTrend();
        }

        /// <summary>
        /// A trend needs an idle form and a time-series chart with at least one series, each series
        /// having a variable id; for example, two series with one empty id returns false.
        /// </summary>
        private bool CanShowTrend()
        {
            SavedPlot plot = selection();
            if (!refreshing && plot != null && plot.IsTimeSeries && plot.Series.Count > 0)
                return plot.Series.All(series => !string.IsNullOrEmpty(series.VariableId));
            return false;
        }

        /// <summary>
        /// Ignored while busy or when nothing is selected.
        /// </summary>
        private async Task RefreshPlotAsync()
        {
            if (refreshing || selection() == null) return;
            SavedPlot target = selection();
            // The range is read from the boxes before CommitChanges, because the commit reloads
            // the plot and UpdateTimeRange then overwrites the boxes with the stored range.
            // Example: 2 to 5 in a unit of 60 seconds gives 120 to 300 s.
            double rangeFrom = (double)fromValue.Value * TimeUnit.All[timeUnit.SelectedIndex].Seconds;
            double rangeTo = (double)toValue.Value * TimeUnit.All[timeUnit.SelectedIndex].Seconds;
            int unit = timeUnit.SelectedIndex;
            if (!CommitChanges()) return;
            // Selection is read again because the commit replaces each edited plot with a new
            // clone.
            target = selection();
            SetBusy(true);
            SaveStatus(ResourceStrings.RefreshingSeries() + target.Series.Count.ToString() + ResourceStrings.SeriesEllipsis());
            try
            {
                RefreshResult refreshed = await PlotRefresher.ReadAsync(recordingPath, source, target, rangeFrom, rangeTo, unit, refreshCancellation.Token);
                if (IsDisposed) return;
                // The whole library is validated with the refreshed plot in place before anything
                // is replaced, so a rejected result leaves the library unchanged.
                PlotChart.Validate(library.Select(plot => ReferenceEquals(plot, target) ? refreshed.Plot : plot).ToList());
                int index = library.IndexOf(target);
                // If the target is no longer in the library, the refreshed result is dropped.
                if (index < 0) return;
                library[index] = refreshed.Plot;
                RefreshList();
                list.SelectedItem = refreshed.Plot;
                SaveStatus(ResourceStrings.RefreshedSeries() + refreshed.Plot.Series.Count.ToString() + ResourceStrings.SeriesRefreshed() + (refreshed.EmptySeries > 0 ? refreshed.EmptySeries.ToString() + ResourceStrings.EmptySeriesNote() : ResourceStrings.Blank()) + ResourceStrings.RefreshDone());
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed) SaveStatus(ResourceStrings.RefreshCancelled());
            }
            catch (Exception error)
            {
                if (!IsDisposed) SaveStatus(error.Message);
            }
            finally
            {
                // Runs on every path, including the disposed early return, so the busy state and
                // the cancellation source are always cleared.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Paints one list row: a selection or surface background, the chart name in bold at the
        /// top, and the series count and chart kind below.
        /// </summary>
        private void DrawPlotItem(object sender, DrawItemEventArgs e)
        {
            // A negative index comes with an empty list and has no item to draw.
            if (e.Index < 0) return;
            using (SolidBrush back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(218, 233, 250) : UiFactory.Surface))
                e.Graphics.FillRectangle(back, e.Bounds);
            SavedPlot plot = (SavedPlot)list.Items[e.Index];
            using (Font bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, plot.Name, bold, new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 8, e.Bounds.Width - 20, 20), UiFactory.Ink, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, plot.Series.Count.ToString() + ResourceStrings.SeriesCountSeparator() + (plot.IsTimeSeries ? ResourceStrings.TimeRangeChart() : ResourceStrings.StaticChart()), Font, new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 29, e.Bounds.Width - 20, 18), UiFactory.Muted, TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Runs a synchronous operation and reports any exception as the status text instead of
        /// throwing.
        /// </summary>
        private void BeginOperation(Action operation)
        {
            try { operation(); }
            catch (Exception error) { SaveStatus(error.Message); }
        }

        public void SaveStatus(string message)
        {
            status.Text = message;
        }

        /// <summary>
        /// Creates a chart for the current playback range; failures such as the 100-chart limit
        /// appear in the status bar.
        /// </summary>
        private void NewTimePlot()
        {
            BeginOperation(AddTimeRangePlot);
        }

        /// <summary>
        /// Does nothing while another operation runs. With nothing selected, a new time-range chart
        /// is created first so there is a target.
        /// </summary>
        private async Task ImportSeriesAsync()
        {
            if (refreshing) return;
            if (selection() == null) NewTimePlot();
            // Committing first means the import works on the committed library object and no draft
            // is lost when ApplyImport drops the target's drafts.
            if (!CommitChanges()) return;
            SavedPlot target = selection();
            if (target == null) return;
            if (!target.IsTimeSeries) { SaveStatus(ResourceStrings.ImportNeedsTimeRange()); return; }
            // Variables already charted are excluded by ordinal id match before the picker opens.
            HashSet<string> existingIds = new HashSet<string>(target.Series.Select(series => series.VariableId), StringComparer.Ordinal);
            List<VariableInfo> candidates = UnitCatalog.Create(source).Where(variable => !existingIds.Contains(variable.Variable.Id)).ToList();
            // 64 series per chart is the cap; a chart already at the cap, or with nothing left to
            // offer, skips the picker.
            if (target.Series.Count >= 64 || candidates.Count == 0) { SaveStatus(ResourceStrings.NoVariablesToImport()); return; }
            List<VariableInfo> chosen;
            using (SeriesPickerDialog picker = new SeriesPickerDialog(candidates, showExp, target.FromSeconds, target.ToSeconds, target.TimeUnitIndex))
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                chosen = picker.Selection;
            }
            // The picker's choices are filtered again against the current series, then checked
            // against the cap: 60 existing plus 5 chosen is 65, over 64, so nothing is read.
            chosen = chosen.Where(variable => !target.Series.Any(series => series.VariableId == variable.Variable.Id)).ToList();
            if (chosen.Count == 0) { SaveStatus(ResourceStrings.NothingNewToImport()); return; }
            if (target.Series.Count + chosen.Count > 64) { SaveStatus(ResourceStrings.SeriesLimitReached()); return; }
            SetBusy(true);
            SaveStatus(ResourceStrings.ImportingSeries() + chosen.Count.ToString() + ResourceStrings.SeriesEllipsis());
            try
            {
                // Data is read with the chart's own stored range and unit, not the values in the
                // time range tab.
                ImportResult imported = await SeriesImporter.ReadAsync(recordingPath, source.RunId, chosen, target.FromSeconds, target.ToSeconds, target.TimeUnitIndex, refreshCancellation.Token);
                if (IsDisposed) return;
                ApplyImport(target, imported);
                SaveStatus(ResourceStrings.ImportedSeries() + imported.Series.Count.ToString() + ResourceStrings.SeriesImported() + (imported.Stride == 1 ? ResourceStrings.FullResolution() : ResourceStrings.Downsampled()) + (imported.Unavailable.Count > 0 ? ResourceStrings.UnavailablePrefix() + imported.Unavailable.Count.ToString() + ResourceStrings.UnavailableSuffix() : ResourceStrings.Blank()));
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed) SaveStatus(ResourceStrings.ImportCancelled());
            }
            catch (Exception error)
            {
                if (!IsDisposed) SaveStatus(error.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Builds the new series set on a clone, so a throw for a missing axis or a failed
        /// validation leaves the target unchanged.
        /// </summary>
        private void ApplyImport(SavedPlot target, ImportResult imported)
        {
            SavedPlot proposed = target.Clone();
            foreach (SavedPlotSeries added in imported.Series)
            {
                string unit = UnitCatalog.UnitName(added.Unit);
                // Axis units are recomputed on each pass, so series added earlier in the loop
                // count. Units are compared by UnitCatalog.UnitName and ignore case.
                string[] leftUnits = proposed.Series.Where(series => !series.RightAxis).Select(series => UnitCatalog.UnitName(series.Unit)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                string[] rightUnits = proposed.Series.Where(series => series.RightAxis).Select(series => UnitCatalog.UnitName(series.Unit)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // A unit already on an axis joins that axis. Otherwise the series goes to an empty
                // left axis, then an empty right one, and that axis's title is set if blank. With
                // both axes holding other units, a shared-scale chart throws, while an
                // independent-scale chart keeps the series' imported axis flag.
                if (leftUnits.Contains(unit, StringComparer.OrdinalIgnoreCase))
                    added.RightAxis = false;
                else if (rightUnits.Contains(unit, StringComparer.OrdinalIgnoreCase))
                    added.RightAxis = true;
                else if (leftUnits.Length == 0)
                {
                    added.RightAxis = false;
                    if (string.IsNullOrEmpty(proposed.YTitle)) proposed.YTitle = added.Unit;
                }
                else if (rightUnits.Length == 0)
                {
                    added.RightAxis = true;
                    if (string.IsNullOrEmpty(proposed.Y2Title)) proposed.Y2Title = added.Unit;
                }
                else if (!proposed.IndependentScales)
                    throw new InvalidOperationException(ResourceStrings.NoFreeAxisForUnit());
                // Default colours follow the series position in the growing list.
                added.Color = SeriesImporter.DefaultColor(proposed.Series.Count);
                proposed.Series.Add(added);
            }
            PlotChart.Validate(library.Select(plot => ReferenceEquals(plot, target) ? proposed : plot).ToList());
            // The target's drafts, dirty mark and series drafts are discarded, because its series
            // list is replaced by the imported set.
            drafts.Remove(target);
            dirtyPlots.Remove(target);
            foreach (SavedPlotSeries series in target.Series)
                seriesDrafts.Remove(series);
            // Only the series list and the two axis titles are copied back, so the target keeps
            // its identity in the library and in the list box.
            target.Series = proposed.Series;
            target.YTitle = proposed.YTitle;
            target.Y2Title = proposed.Y2Title;
            // Clearing loadedPlot and loadedSeries stops LoadPlot's StorePlotDraft from saving the
            // old control values as a new draft for the target.
            loadedPlot = null;
            loadedSeries = null;
            LoadPlot();
        }

        /// <summary>
        /// Null is ignored. The library holds at most 100 charts, and the whole list including the
        /// new plot is validated before it is added.
        /// </summary>
        public void Add(SavedPlot plot)
        {
            if (plot == null) return;
            if (library.Count >= 100) throw new InvalidOperationException(ResourceStrings.ChartLimitReached());
            PlotChart.Validate(library.Concat(new[] { plot }).ToList());
            library.Add(plot);
            RefreshList();
            // Selecting the new plot raises SelectedIndexChanged, which loads it into the editor.
            list.SelectedItem = plot;
        }

        /// <summary>
        /// Rebuilds the list box from the library, keeping the previous selection if it is still
        /// there, else selecting the first chart. An empty library leaves nothing selected, and
        /// LoadPlot then disables the tabs.
        /// </summary>
        public void RefreshList()
        {
            SavedPlot selected = selection();
            suppressLoad = true;
            try
            {
                list.Items.Clear();
                list.Items.AddRange(library.Cast<object>().ToArray());
                if (library.Count > 0) list.SelectedItem = library.Contains(selected) ? selected : library[0];
            }
            finally
            {
                suppressLoad = false;
            }
            LoadPlot();
        }

        /// <summary>
        /// Clamps doubles beyond the decimal range to decimal.MinValue or decimal.MaxValue before
        /// converting, so an axis bound of 1e30 shows as decimal.MaxValue instead of throwing.
        /// </summary>
        private static decimal ToDecimal(double value)
        {
            if (value >= 7.922816251426434e+28) return decimal.MaxValue;
            if (value <= -7.922816251426434e+28) return decimal.MinValue;
            return (decimal)value;
        }

        /// <summary>
        /// Connects every editable control's change event to MarkDirty. Values are not copied here;
        /// drafts are captured only when the editor leaves a plot or series.
        /// </summary>
        private void TrackDrafts()
        {
            foreach (Control control in new Control[] { display, name, title, x, y, ytwo, notes, font, legend, docking, logx, autox, autoy, xmin, xmax, ymin, ymax, seriesLabel, seriesType, width, markerSize, markerStyle, visible, usesRight })
            {
                TextBox text = control as TextBox;
                CheckBox check = control as CheckBox;
                NumericUpDown number = control as NumericUpDown;
                ComboBox choice = control as ComboBox;
                if (text != null) text.TextChanged += delegate { MarkDirty(); };
                else if (check != null) check.CheckedChanged += delegate { MarkDirty(); };
                else if (number != null) number.ValueChanged += delegate { MarkDirty(); };
                else if (choice != null) choice.SelectedIndexChanged += delegate { MarkDirty(); };
            }
        }

        private void MarkDirty()
        {
            // Programmatic fills (loading true) and edits with no chart loaded do not count as
            // changes.
            if (loading || loadedPlot == null) return;
            dirtyPlots.Add(loadedPlot);
            ShowDirty();
        }

        private void ShowDirty()
        {
            // While busy, the marker is left off so progress messages in the status bar stay
            // visible.
            if (!refreshing && loadedPlot != null && dirtyPlots.Contains(loadedPlot))
            {
                empty.Text = loadedPlot.Name + ResourceStrings.UnsavedMarker();
                SaveStatus(ResourceStrings.UnsavedChanges());
            }
        }

        /// <summary>
        /// A series draft is stored whenever the editor leaves a series, whether or not a value
        /// changed. A later commit therefore clones any chart whose series were visited.
        /// </summary>
        private void StoreSeriesDraft()
        {
            if (loading || loadedSeries == null) return;
            seriesDrafts[loadedSeries] = new SavedPlotSeries
            {
                Label = seriesLabel.Text, Type = (PlotSeriesStyle)seriesType.SelectedItem, Color = draftColor,
                Width = (int)width.Value, MarkerSize = (int)markerSize.Value,
                Marker = (System.Windows.Forms.DataVisualization.Charting.MarkerStyle)markerStyle.SelectedItem,
                Visible = visible.Checked, RightAxis = usesRight.Checked
            };
        }

        /// <summary>
        /// The series draft is stored first, so leaving a chart also captures its open series.
        /// Display index 0 maps to independent scales, 1 to independent stacked and 2 to shared
        /// scales.
        /// </summary>
        private void StorePlotDraft()
        {
            if (loading || loadedPlot == null) return;
            StoreSeriesDraft();
            drafts[loadedPlot] = new SavedPlot
            {
                IndependentScales = display.SelectedIndex != 2, Stacked = display.SelectedIndex == 1,
                Name = name.Text.Trim(), Title = title.Text, XTitle = x.Text, YTitle = y.Text, Y2Title = ytwo.Text, Notes = notes.Text,
                FontSize = (float)font.Value, ShowLegend = legend.Checked,
                LegendPosition = (System.Windows.Forms.DataVisualization.Charting.Docking)docking.SelectedItem,
                LogX = logx.Checked, AutoX = autox.Checked, AutoY = autoy.Checked,
                XMinimum = (double)xmin.Value, XMaximum = (double)xmax.Value, YMinimum = (double)ymin.Value, YMaximum = (double)ymax.Value
            };
        }

        /// <summary>
        /// Order matters: the previous chart's controls are saved as drafts before loadedPlot
        /// moves, and loadedSeries is cleared so the LoadSeries call below does not store the old
        /// series' values under it.
        /// </summary>
        private void LoadPlot()
        {
            if (suppressLoad) return;
            StorePlotDraft();
            SavedPlot plot = selection();
            loadedPlot = plot;
            loadedSeries = null;
            loading = true;
            try
            {
                tabs.Enabled = plot != null;
                chartSeries.Items.Clear();
                if (plot != null)
                {
                    SavedPlot draft;
                    // A pending draft takes priority over the stored plot, so edits survive
                    // switching between charts.
                    SavedPlot shown = drafts.TryGetValue(plot, out draft) ? draft : plot;
                    display.SelectedIndex = shown.DisplayMode;
                    name.Text = shown.Name;
                    title.Text = shown.Title;
                    x.Text = shown.XTitle;
                    y.Text = shown.YTitle;
                    ytwo.Text = shown.Y2Title;
                    notes.Text = shown.Notes;
                    font.Value = ToDecimal(shown.FontSize);
                    legend.Checked = shown.ShowLegend;
                    docking.SelectedItem = shown.LegendPosition;
                    logx.Checked = shown.LogX;
                    autox.Checked = shown.AutoX;
                    autoy.Checked = shown.AutoY;
                    xmin.Value = ToDecimal(shown.XMinimum);
                    xmax.Value = ToDecimal(shown.XMaximum);
                    ymin.Value = ToDecimal(shown.YMinimum);
                    ymax.Value = ToDecimal(shown.YMaximum);
                    // The series list always comes from the stored plot, not the draft. Selecting
                    // index 0 while loading does not reach LoadSeries' body, so it is called
                    // explicitly below.
                    chartSeries.Items.AddRange(plot.Series.Cast<object>().ToArray());
                    if (chartSeries.Items.Count > 0) chartSeries.SelectedIndex = 0;
                }
            }
            finally
            {
                loading = false;
            }
            saveSeries.Enabled = plot != null;
            showTrendButton.Enabled = CanShowTrend();
            UpdateTimeRange();
            LoadSeries();
            UpdatePreview();
            ShowDirty();
            list.Invalidate();
        }

        /// <summary>
        /// Saves the previous series' values as a draft, then fills the series editor from the
        /// selected series or from its draft. Returns at once during LoadPlot's fill.
        /// </summary>
        private void LoadSeries()
        {
            if (loading) return;
            StoreSeriesDraft();
            SavedPlotSeries series = selectedSeries();
            loadedSeries = series;
            applySeries.Enabled = series != null;
            if (series == null) { detail.Text = ResourceStrings.NoSeriesSelected(); return; }
            loading = true;
            try
            {
                SavedPlotSeries draft;
                SavedPlotSeries shown = seriesDrafts.TryGetValue(series, out draft) ? draft : series;
                seriesLabel.Text = shown.Label;
                seriesType.SelectedItem = shown.Type;
                draftColor = shown.Color;
                UiFactory.ColorButton(colour, draftColor);
                width.Value = shown.Width;
                markerSize.Value = shown.MarkerSize;
                markerStyle.SelectedItem = shown.Marker;
                visible.Checked = shown.Visible;
                usesRight.Checked = shown.RightAxis;
                // Source label and unit come from the series itself, since drafts do not carry
                // them.
                detail.Text = (series.SourceLabel ?? ResourceStrings.UnknownSource()) + (string.IsNullOrEmpty(series.Unit) ? ResourceStrings.Blank() : ResourceStrings.UnitSeparator() + series.Unit);
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// Copies only the editable chart settings; series, time range and time-series flags stay
        /// as they are on the target.
        /// </summary>
        private static void CopyPlotSettings(SavedPlot from, SavedPlot to)
        {
            to.IndependentScales = from.IndependentScales;
            to.Stacked = from.Stacked;
            to.Name = from.Name;
            to.Title = from.Title;
            to.XTitle = from.XTitle;
            to.YTitle = from.YTitle;
            to.Y2Title = from.Y2Title;
            to.Notes = from.Notes;
            to.FontSize = from.FontSize;
            to.ShowLegend = from.ShowLegend;
            to.LegendPosition = from.LegendPosition;
            to.LogX = from.LogX;
            to.AutoX = from.AutoX;
            to.AutoY = from.AutoY;
            to.XMinimum = from.XMinimum;
            to.XMaximum = from.XMaximum;
            to.YMinimum = from.YMinimum;
            to.YMaximum = from.YMaximum;
        }

        /// <summary>
        /// Commits every draft in the library as a unit: if any chart fails validation, nothing
        /// changes and the error appears as the status text.
        /// </summary>
        private bool CommitChanges()
        {
            StorePlotDraft();
            // Positions are recorded before the rebuild because edited charts are replaced by new
            // clone objects, so reselecting by object would fail.
            int plotIndex = selection() == null ? -1 : library.IndexOf(selection());
            int seriesIndex = selectedSeries() == null ? -1 : selection().Series.IndexOf(selectedSeries());
            try
            {
                List<SavedPlot> committed = new List<SavedPlot>();
                foreach (SavedPlot plot in library)
                {
                    SavedPlot draft;
                    bool edited = drafts.TryGetValue(plot, out draft);
                    // Charts with no drafts at all are kept as the same object.
                    if (!edited && !plot.Series.Any(series => seriesDrafts.ContainsKey(series)))
                    {
                        committed.Add(plot);
                        continue;
                    }
                    SavedPlot copy = plot.Clone();
                    if (edited) CopyPlotSettings(draft, copy);
                    // Series drafts are applied by position, pairing plot.Series[index] with
                    // copy.Series[index].
                    for (int index = 0; index < plot.Series.Count; index++)
                    {
                        SavedPlotSeries seriesDraft;
                        if (seriesDrafts.TryGetValue(plot.Series[index], out seriesDraft))
                        {
                            SavedPlotSeries target = copy.Series[index];
                            target.Label = seriesDraft.Label;
                            target.Type = seriesDraft.Type;
                            target.Color = seriesDraft.Color;
                            target.Width = seriesDraft.Width;
                            target.MarkerSize = seriesDraft.MarkerSize;
                            target.Marker = seriesDraft.Marker;
                            target.Visible = seriesDraft.Visible;
                            target.RightAxis = seriesDraft.RightAxis;
                        }
                    }
                    // When the display mode changed, SetDisplayMode is called with the copy's mode
                    // so that any further adjustments it makes are applied.
                    if (edited && plot.DisplayMode != copy.DisplayMode) copy.SetDisplayMode(copy.DisplayMode);
                    try
                    {
                        PlotChart.Validate(new List<SavedPlot> { copy });
                    }
                    catch (Exception error)
                    {
                        // The validation error is wrapped with the chart's name so the status
                        // shows which chart failed.
                        throw new InvalidOperationException(ResourceStrings.InvalidChart() + plot.Name + ResourceStrings.InvalidChartSeparator() + error.Message, error);
                    }
                    committed.Add(copy);
                }
                // After each chart passes on its own, the full list is validated together before
                // the library is replaced.
                PlotChart.Validate(committed);
                library.Clear();
                library.AddRange(committed);
                drafts.Clear();
                seriesDrafts.Clear();
                dirtyPlots.Clear();
                // Cleared so RefreshList's LoadPlot does not store the controls' values as new
                // drafts for objects that have just been replaced.
                loadedPlot = null;
                loadedSeries = null;
                RefreshList();
                if (plotIndex >= 0 && plotIndex < library.Count) list.SelectedIndex = plotIndex;
                if (seriesIndex >= 0 && seriesIndex < chartSeries.Items.Count) chartSeries.SelectedIndex = seriesIndex;
                return true;
            }
            catch (Exception error)
            {
                SaveStatus(error.Message);
                return false;
            }
        }

        /// <summary>
        /// A running operation counts as unsaved, so a caller checking this sees the form as busy.
        /// </summary>
        internal bool IsDirty
        {
            get { return refreshing || dirtyPlots.Count > 0; }
        }

        /// <summary>
        /// Sets allowClose so OnFormClosing lets the close go ahead instead of hiding the form.
        /// </summary>
        internal void CloseWithoutPrompt()
        {
            allowClose = true;
            Close();
        }

        /// <summary>
        /// Fails while busy or when a commit is rejected; the form is then shown and activated so
        /// the user sees the status message.
        /// </summary>
        internal bool EnsureSaved()
        {
            bool saved = !refreshing && CommitChanges();
            if (!saved)
            {
                if (!Visible) Show();
                Activate();
                if (refreshing) SaveStatus(ResourceStrings.OperationInProgress());
            }
            return saved;
        }

        /// <summary>
        /// Moves the selected series one step up or down in the library plot's list; moving the
        /// first series up (0 - 1 = -1) is ignored.
        /// </summary>
        private void MoveSelectedSeries(int offset)
        {
            if (selectedSeries() == null) return;
            int index = selection().Series.IndexOf(selectedSeries());
            int target = index + offset;
            if (target < 0 || target >= selection().Series.Count) return;
            SavedPlotSeries moved = selectedSeries();
            selection().Series.RemoveAt(index);
            selection().Series.Insert(target, moved);
            // LoadPlot selects the first series, so the moved series is selected again afterwards.
            LoadPlot();
            chartSeries.SelectedIndex = target;
        }

        /// <summary>
        /// Renders the stored plot, not its drafts, so uncommitted edits do not appear in the
        /// preview. With no chart or no series, the chart surface is cleared instead.
        /// </summary>
        private void UpdatePreview()
        {
            SavedPlot plot = selection();
            if (plot == null)
            {
                viewer.Series.Clear();
                viewer.Titles.Clear();
                empty.Text = ResourceStrings.NoChart();
                SaveStatus(ResourceStrings.SelectOrCreateChart());
                return;
            }
            empty.Text = plot.Name;
            if (plot.Series.Count == 0)
            {
                viewer.Series.Clear();
                viewer.Titles.Clear();
                SaveStatus(ResourceStrings.ChartHasNoSeries());
                return;
            }
            PlotChart.Render(viewer, plot);
            SaveStatus(plot.Series.Count.ToString() + ResourceStrings.SeriesFrom() + plot.FromSeconds.ToString(ResourceStrings.Number()) + ResourceStrings.SecondsUntil() + plot.ToSeconds.ToString(ResourceStrings.Number()) + ResourceStrings.SecondsShown());
        }

        /// <summary>
        /// Fills the time range tab from the current playback selection supplied by the caller.
        /// </summary>
        private void CaptureCurrentTime()
        {
            Tuple<double, double, int> range = timeRange();
            Apply(range.Item1, range.Item2, range.Item3);
        }

        /// <summary>
        /// Converts the boxes from the previous unit to the new one: 2 in a unit of 60 seconds is
        /// 120 s, which shows as 120 in a unit of 1 second.
        /// </summary>
        private void TimeUnitChanged(object sender, EventArgs e)
        {
            if (suppressTimeRequest || timeUnit.SelectedIndex < 0) return;
            double rangeFrom = (double)fromValue.Value * TimeUnit.All[timeUnitIndex].Seconds;
            double rangeTo = (double)toValue.Value * TimeUnit.All[timeUnitIndex].Seconds;
            Apply(rangeFrom, rangeTo, timeUnit.SelectedIndex);
        }

        /// <summary>
        /// New charts are named after the library count plus one and use a fixed horizontal axis in
        /// the playback unit. XMaximum is kept at least 1e-12 above XMinimum, so from = to = 30 s
        /// with a 1-second unit gives 30 to 30.000000000001.
        /// </summary>
        private void AddTimeRangePlot()
        {
            Tuple<double, double, int> range = timeRange();
            Add(new SavedPlot
            {
                Name = ResourceStrings.NewChartName() + (library.Count + 1).ToString(),
                Title = ResourceStrings.RecordingTitle(),
                IsTimeSeries = true,
                Source = ResourceStrings.RecordingTitle(),
                FromSeconds = range.Item1,
                ToSeconds = range.Item2,
                TimeUnitIndex = range.Item3,
                XTitle = ResourceStrings.TimeAxisPrefix() + TimeUnit.All[range.Item3].Symbol + ResourceStrings.TimeAxisSuffix(),
                AutoX = false,
                XMinimum = range.Item1 / TimeUnit.All[range.Item3].Seconds,
                XMaximum = Math.Max(range.Item1 / TimeUnit.All[range.Item3].Seconds + 1e-12, range.Item2 / TimeUnit.All[range.Item3].Seconds),
                FontSize = 10
            });
        }

        /// <summary>
        /// The duplicate goes through Add, so the chart limit and validation apply to it.
        /// </summary>
        private void DuplicatePlot()
        {
            if (selection() != null)
            {
                SavedPlot copy = selection().Clone();
                copy.Name += ResourceStrings.CopySuffix();
                Add(copy);
            }
        }

        /// <summary>
        /// Commits before opening the dialog, so the dialog edits the committed object and its
        /// result replaces that chart at the same position.
        /// </summary>
        private void OnEditPlotClick(object sender, EventArgs e)
        {
            if (selection() == null || !CommitChanges()) return;
            using (PlotEditDialog dialog = new PlotEditDialog(selection(), 0, null))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    int index = library.IndexOf(selection());
                    library[index] = dialog.EditedPlot;
                    RefreshList();
                    list.SelectedIndex = index;
                }
            }
        }

        /// <summary>
        /// The caller receives a clone, so the trend view cannot change the library plot. The
        /// button stays disabled until the call ends, and cancellation ends it silently.
        /// </summary>
        private async void OnTrendClick(object sender, EventArgs e)
        {
            if (!CanShowTrend() || !CommitChanges()) return;
            SavedPlot plot = selection().Clone();
            showTrendButton.Enabled = false;
            try
            {
                await showTrend(plot);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                if (!IsDisposed) SaveStatus(error.Message);
            }
            finally
            {
                if (!IsDisposed) showTrendButton.Enabled = CanShowTrend();
            }
        }

        /// <summary>
        /// Any running operation is cancelled, even when the form only hides. A user close cancels
        /// the closing and hides the form; an owner close is cancelled without hiding. Both keep
        /// the current controls as drafts, and other close reasons let the form close.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (refreshCancellation != null) refreshCancellation.Cancel();
            if (allowClose) return;
            if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.FormOwnerClosing)
            {
                e.Cancel = true;
                StorePlotDraft();
                if (e.CloseReason == CloseReason.UserClosing) Hide();
            }
        }

        /// <summary>
        /// Maps a click on the chart to the matching editor: series go to tab 1, axes to tab 3,
        /// anything else to tab 0. The matching field gets focus, and text fields have their
        /// contents selected.
        /// </summary>
        private void OnPlotHit(object sender, PlotHitEventArgs hit)
        {
            if (selection() == null || refreshing) return;
            tabs.SelectedIndex = hit.Target == PlotElement.Series ? 1 : hit.Target == PlotElement.XAxis || hit.Target == PlotElement.LeftAxis || hit.Target == PlotElement.RightAxis ? 3 : 0;
            if (hit.Target == PlotElement.Series && hit.SeriesIndex >= 0 && hit.SeriesIndex < chartSeries.Items.Count)
                chartSeries.SelectedIndex = hit.SeriesIndex;
            Control field = hit.Target == PlotElement.Series ? seriesLabel
                : hit.Target == PlotElement.Legend ? docking
                : hit.Target == PlotElement.XAxis ? x
                : hit.Target == PlotElement.LeftAxis ? y
                : hit.Target == PlotElement.RightAxis ? ytwo
                : (Control)title;
            field.Focus();
            TextBox text = field as TextBox;
            if (text != null) text.SelectAll();
        }
    }
}
