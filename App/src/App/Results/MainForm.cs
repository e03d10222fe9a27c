/*
 * Builds and maintains the results window's playback header, its time-range controls and its chart
 * tooling, and opens the composition and plot-editor dialogs. BuildLayout replaces an old layout
 * host with a four-row table holding the playback buttons, the start and end bound boxes, the
 * timeline, and the caption and status labels. It routes every button and control event to one
 * PlaybackControls instance. RefreshLayout and SetCollapsed then size those rows from their
 * children, and UpdateRangeControls and PlotData turn the timeline's range in seconds into values
 * in the selected unit. Icons, tooltips and the redraw timer created here go into the shared
 * disposables list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using Timer = System.Windows.Forms.Timer;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        NumericUpDown startUpDown;
        NumericUpDown endUpDown;
        Label unitLabel;
        /// <summary>
        /// Set only while UpdateRangeControls writes the bound boxes; it is cleared in a finally
        /// block, so it cannot stay set if a write throws.
        /// </summary>
        bool isSyncingRange;
        /// <summary>
        /// Created by BuildLayout with an 80 ms interval; its Tick goes to the PlaybackControls
        /// instance, and it is added to disposables.
        /// </summary>
        Timer redrawTimer;
        TableLayoutPanel mainLayout;
        Control rangePanel;
        Button toggleButton;
        /// <summary>
        /// Set by SetCollapsed even before the layout exists, so RefreshLayout later sizes the
        /// range and timeline rows from it.
        /// </summary>
        bool isCollapsed;
        Label viewRangeLabel;
        FlowLayoutPanel playbackPanel;
        /// <summary>
        /// Re-entrancy guard for RefreshLayout, whose PerformLayout calls can raise size events
        /// that lead back into it.
        /// </summary>
        bool isLayouting;
        /// <summary>
        /// Shared with both the composition dialog and the plot editor window, which receive this
        /// same list.
        /// </summary>
        readonly List<SavedPlot> savedPlots;
        /// <summary>
        /// The one plot editor window, created on first use by OpenPlotWindow and reused
        /// afterwards.
        /// </summary>
        PlotEditorForm activeDocument;
        /// <summary>
        /// Stays null until EditComposition sees a composition that differs from the defaults it
        /// builds.
        /// </summary>
        ChartComposition composition2;
        bool isBusy;
        FlowsheetView Diagram;
        DataGridView sampleGrid;
        Label emptyLabel;
        readonly Label selectionLabel;
        readonly TextBox filterBox;
        readonly Label filterLabel;
        readonly ListBox eventList;
        readonly DataGridView manifestGrid;
        readonly Label statusLabel2;
        readonly Label captionLabel;
        readonly TimelineControl timeRange;
        readonly Button playPauseButton;
        readonly Button stepBackButton;
        readonly Button nextButton;
        readonly ComboBox speedBox;
        readonly ComboBox flyoutModeBox;
        readonly ComboBox selectionBox;
        readonly Timer playbackTimer;
        readonly Stopwatch playClock;
        readonly Dictionary<string, PlotOption[]> cachedSeries;
        ResultArchiveReader archiveReader;
        ResultSample currentSample;
        double currentTime;
        bool isPlaying;
        int playbackIndex;
        bool isLoading;
        int decimalPlaces;
        readonly ComboBox timeUnitBox;
        ResultArchive.TrendSeries plotData;
        /// <summary>
        /// Collects the icons, tooltips and timer created while the layout and buttons are built.
        /// </summary>
        readonly List<IDisposable> disposables;
        readonly List<HistogramForm> panelList;
        ResultVariable selectedVariable;
        readonly Chart overviewChart;
        readonly Chart mainChart;
        readonly Label hintLabel;
        string lastKey;
        TabControl chartTabs;
        bool aggregateMode;
        bool sizesInMva;
        ToolStripComboBox sizeUnitBox;
        ToolStripButton componentCurvesButton;
        ToolStripDropDownButton overviewSeriesButton;
        readonly List<Image> legendIcons;
        ToolStripButton collapsePanelsButton;
        ToolStripMenuItem showGridItem;
        ToolStripMenuItem snapItem;
        NumericUpDown gridSizeInput;
        bool isRefreshing;
        ToolStrip toolStrip;
        SplitContainer mainSplit;
        SplitContainer sideSplitter;
        ToolStripMenuItem showAnalysisItem;
        ToolStripButton scriptsButton;
        List<GridRow> activeRows;
        int sortColumn;
        bool sortDescending;
        AnalysisPane inputPane;
        AnalysisPane outputPane;
        AnalysisPane activeGroup;
        TabControl detailTabs;
        ToolStripButton inputPaneButton;
        readonly Dictionary<string, List<ResultEntry>> variablesByOwner;
        readonly Dictionary<string, List<ResultConfiguredInput>> inputsByGroup;
        readonly Dictionary<string, List<SizeEntry>> sizesByGroup;
        readonly Dictionary<string, List<ResultConnection>> connectionsByGroup;
        readonly Dictionary<string, string> labelsByKey;
        ResultArchiveReader loadedArchive;
        ResultSample rowsSample;
        ResultSample previousSample;
        string rowsOwnerId;
        string rowsFilter;
        string chartKey;
        readonly List<SampleValue> overlays;
        readonly List<SampleValue> annotations;
        readonly AccessibleDataGridView gridView;
        readonly AccessibleDataGridView tagValuesGrid;
        readonly Chart detailChart;
        readonly TextBox searchBox;
        readonly Label searchLabel;
        TabPage tagsTab;
        ResultArchive.TrendSeries tagData;
        string loadedTagId;
        CancellationTokenSource loadCancellation;
        bool isRebuildingTagList;
        ResultArchive archiveSession;
        int loadGeneration;
        int seekVersion;
        int currentIndex;
        bool isShuttingDown;
        bool refreshPending;
        bool isTickSeeking;
        int seekCount;
        CancellationTokenSource trendLoadCancellation;
        Point lastMouse;
        string layoutPath;
        string layoutFingerprint;
        bool isConfirmingDiscard;
        bool isOpeningWorkspace;
        bool closeConfirmed;
        Task<bool> pendingSave;
        internal Func<DialogResult> ConfirmResult;
        internal Action<Exception> ReportError;
        internal Action<string> ReportStatus;
        bool isLoadingArchive;
        GraphView graphHost;
        readonly int uiThreadId;
        SavedPlot trendAppearance;
        bool isDraggingRow;
        readonly List<ComparedTrend> plotSeries;
        bool keepComparison;
        ToolStripDropDownButton comparedSeriesButton;
        ToolStripButton clearSeriesButton;
        ToolStripButton stackedLayoutButton;
        bool independentScales;
        readonly StripLine cursorLine;
        readonly CheckBox loopCheck;
        TabPage chartTab;
        Image playIcon;
        Image pauseIcon;
        Panel welcomePanel;
        readonly RecentFiles recentFiles;
        Client controller;
        ExchangeClient serverClient;
        CancellationTokenSource cancellation;
        bool isOnlineBusy;
        ToolStripDropDownButton accountMenu;
        ToolStripButton publishButton;
        ToolStripButton accountButton;
        ToolStripItem manageDevicesItem;
        bool controlsEnabled;
        ToolStripLabel connectionLabel;
        Timer pollTimer;
        void RefreshLayout()
        {
            // Returns before BuildLayout has run (the fields are still null) and when called again
            // from inside a layout pass.
            if (mainLayout == null || playbackPanel == null || isLayouting)
            {
                return;
            }
            isLayouting = true; try
            {
                // The panels are laid out first so that each child's Bottom is current before it
                // is measured.
                playbackPanel.PerformLayout();
                rangePanel.PerformLayout();
                // Each row takes the bottom of its lowest child, with a floor; for example,
                // children ending at 30 px give the playback row 34, and range children ending at
                // 52 px give the range row 52.
                int playbackHeight = Math.Max(34, playbackPanel.Controls.Cast<Control>().Select(c => c.Bottom).DefaultIfEmpty(0).Max());
                int rangeHeight = isCollapsed ? 0 : Math.Max(28, rangePanel.Controls.Cast<Control>().Select(c => c.Bottom).DefaultIfEmpty(0).Max());
                // Collapsing sets the range row and the timeline row to zero height; the playback
                // row always stays visible.
                mainLayout.RowStyles[0].Height = playbackHeight; mainLayout.RowStyles[1].Height = rangeHeight; mainLayout.RowStyles[2].Height = isCollapsed ? 0 : 80;
                // Total height is the three fixed rows plus 44 px for the caption and status
                // labels; with the numbers above that is 34 + 52 + 80 + 44 = 210.
                mainLayout.Height = playbackHeight + rangeHeight + (isCollapsed ? 0 : 80) + 44; mainLayout.PerformLayout();
            }
            finally { isLayouting = false; }
        }
        void SetCollapsed(bool collapsed)
        {
            // The change is computed before the field is overwritten, because the icon must rotate
            // only on a real toggle; a repeated call with the same value would otherwise leave the
            // arrow pointing the wrong way.
            bool changed = isCollapsed != collapsed; isCollapsed = collapsed;
            // Before BuildLayout only the flag is stored; BuildLayout's final RefreshLayout
            // applies it.
            if (mainLayout == null)
            {
                return;
            }
            mainLayout.SuspendLayout();
            rangePanel.Visible = timeRange.Visible = !collapsed;
            toggleButton.Text = collapsed ? StringTable.StringAt355() : StringTable.StringAt354(); if (changed) { toggleButton.Image.RotateFlip(RotateFlipType.Rotate180FlipNone); }
            // Layout resumes before RefreshLayout so that the child bounds it measures reflect the
            // new visibility.
            mainLayout.ResumeLayout(true);
            RefreshLayout();
        }
        void BuildLayout(TableLayoutPanel host, TableLayoutPanel oldHost, FlowLayoutPanel playback)
        {
            // One PlaybackControls object receives every handler wired below and shares this form
            // and the playback panel with them.
            PlaybackControls controls = new PlaybackControls { ChartForm = this, playback = playback };
            // The playback panel is detached from the old host before that host is disposed, so
            // disposing the host does not dispose the panel it is reused from.
            oldHost.Controls.Remove(playback); Controls.Remove(oldHost); oldHost.Dispose(); host.SuspendLayout();
            host.Controls.Clear();
            host.RowStyles.Clear(); host.RowCount = 4; host.Height = 186; host.Padding = new Padding(6, 3, 6, 2); host.BackColor = Color.FromArgb(247, 249, 252);
            statusLabel2.Padding = new Padding(3, 1, 3, 1);
            timeRange.Margin = Padding.Empty;
            // The rows, in order, are playback and header buttons, range inputs, timeline, and
            // labels. The first three are fixed heights that RefreshLayout later overwrites by
            // index, so this order must stay in step with it.
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); host.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 80)); host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The caption label is taken out of the playback flow here and placed in the labels
            // table further down.
            playback.Controls.Remove(captionLabel);
            playback.AutoScroll = false; playback.WrapContents = true; playback.AutoSize = false; playback.Margin = Padding.Empty;
            ControlTheme.StyleControls(playback); StyleButtons(playback);
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(playback, 0, 0); host.Controls.Add(header, 0, 0); FlowLayoutPanel rangeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
            // From here on, RefreshLayout and SetCollapsed act on this new host instead of
            // returning early.
            mainLayout = host; rangePanel = rangeRow; playbackPanel = playback;
            toggleButton = new Button { Text = StringTable.StringAt354(), AutoSize = true, Height = 26, Anchor = AnchorStyles.Right, Margin = new Padding(6, 0, 0, 0), AccessibleName = StringTable.StringAt356() };
            toggleButton.Click += controls.ToggleCollapsed; header.Controls.Add(toggleButton, 1, 0); StyleButton(toggleButton, StringTable.StringAt357());
            rangeRow.Controls.Add(new Label { Text = StringTable.StringAt358(), AutoSize = true, Padding = new Padding(3, 5, 7, 0) });
            // The 8 decimal places are provisional; UpdateRangeControls resets them from the
            // selected unit.
            startUpDown = new NumericUpDown { Width = 106, DecimalPlaces = 8, Maximum = decimal.MaxValue, AccessibleName = StringTable.StringAt359(), Margin = new Padding(3, 1, 3, 0) };
            endUpDown = new NumericUpDown { Width = 106, DecimalPlaces = 8, Maximum = decimal.MaxValue, AccessibleName = StringTable.StringAt360(), Margin = new Padding(3, 1, 3, 0) };
            rangeRow.Controls.Add(startUpDown); rangeRow.Controls.Add(new Label { Text = StringTable.StringAt361(), AutoSize = true, Padding = new Padding(1, 5, 1, 0) });
            rangeRow.Controls.Add(endUpDown); unitLabel = new Label { AutoSize = true, Padding = new Padding(1, 5, 6, 0) }; rangeRow.Controls.Add(unitLabel);
            Button applyButton = new Button { Text = StringTable.StringAt362(), AutoSize = true, Height = 25, Margin = Padding.Empty };
            applyButton.Click += controls.ResetRangeToFull; rangeRow.Controls.Add(applyButton);
            StyleButton(applyButton, StringTable.StringAt363());
            playback.Controls.Add(new Label { Text = StringTable.StringAt364(), AutoSize = true, Padding = new Padding(16, 7, 6, 0), ForeColor = ControlTheme.MutedColor });
            // Each call adds a button to the playback panel through the controls object and binds
            // its action.
            Action<string, string, Action> addButton = controls.AddPlaybackButton;
            addButton(StringTable.StringAt23(), StringTable.StringAt365(), controls.PanLeft);
            addButton(StringTable.StringAt23(), StringTable.StringAt366(), controls.PanRight);
            addButton(StringTable.StringAt367(), StringTable.StringAt368(), controls.ZoomIn);
            addButton(StringTable.StringAt369(), StringTable.StringAt370(), controls.ZoomOut);
            addButton(StringTable.StringAt371(), StringTable.StringAt363(), controls.ShowFullWindow);
            addButton(StringTable.StringAt372(), StringTable.StringAt373(), controls.RestoreWindow);
            addButton(StringTable.StringAt374(), StringTable.StringAt375(), controls.FocusPlayheadCommand);
            viewRangeLabel = new Label { AutoSize = true, Padding = new Padding(8, 5, 0, 0), ForeColor = Color.DimGray }; rangeRow.Controls.Add(viewRangeLabel);
            timeRange.AddWindowChanged(controls.OnWindowChanged);
            rangeRow.Controls.Add(new Label { Text = StringTable.StringAt376(), AutoSize = true, ForeColor = Color.FromArgb(113, 133, 156), Padding = new Padding(12, 5, 0, 0) });
            rangeRow.Controls.Add(new Label { Text = StringTable.StringAt377(), AutoSize = true, ForeColor = Color.FromArgb(19, 139, 111), Padding = new Padding(8, 5, 0, 0) });
            // The bound handlers are attached only after the boxes are built and filled, so none
            // of them fire during construction.
            startUpDown.ValueChanged += controls.OnStartBoundChanged; endUpDown.ValueChanged += controls.OnEndBoundChanged;
            TableLayoutPanel labels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty }; labels.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); labels.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            captionLabel.AutoSize = false; captionLabel.AutoEllipsis = true; captionLabel.Dock = DockStyle.Fill; captionLabel.Padding = statusLabel2.Padding = new Padding(3, 0, 3, 0);
            captionLabel.Margin = statusLabel2.Margin = Padding.Empty; statusLabel2.AutoEllipsis = true;
            labels.Controls.Add(captionLabel, 0, 0); labels.Controls.Add(statusLabel2, 0, 1); host.Controls.Add(rangeRow, 0, 1); host.Controls.Add(timeRange, 0, 2); host.Controls.Add(labels, 0, 3);
            // The timer is created stopped; only its Tick handler is attached here.
            host.ResumeLayout(); redrawTimer = new Timer { Interval = 80 }; disposables.Add(redrawTimer);
            redrawTimer.Tick += controls.OnRedrawTimerTick;
            // The timeline formats times with this form's FormatTime and commits positions through
            // SeekToTime, so its labels and seeks match the rest of the window.
            timeRange.FormatTime = FormatTime; timeRange.AddPositionCommitted(SeekToTime); timeRange.AddRangeChanged(controls.OnRangeChanged);
            // Called once the bound boxes exist so that they, the unit label and the view label
            // start in step with the timeline.
            UpdateRangeControls();
            controls.tip = new ToolTip(); controls.tip.SetToolTip(timeRange, StringTable.StringAt378());
            captionLabel.TextChanged += controls.UpdateCaptionTooltip; statusLabel2.TextChanged += controls.UpdateStatusTooltip;
            disposables.Add(controls.tip);
            playback.SizeChanged += controls.RefreshPanels; rangeRow.SizeChanged += controls.RefreshPanelsOnResize;
            // The final pass sizes the rows from the controls just added and applies any collapse
            // state set earlier.
            RefreshLayout();
        }
        void StyleButton(Button button, string iconName)
        {
            // Each button gets its own bitmap, which is tracked for disposal.
            Bitmap icon = CreateOutlineIcon(iconName);
            disposables.Add(icon);
            button.Image = icon;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = ControlTheme.BorderColor;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 239, 250);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(213, 230, 248);
            button.BackColor = Color.White;
            button.ForeColor = ControlTheme.TextColor;
            button.Padding = new Padding(5, 0, 5, 0);
            button.MinimumSize = new Size(32, 26);
            // Icon-only buttons lose auto-size and get a fixed 32×28 so they are not reduced to
            // the icon's width.
            if (string.IsNullOrEmpty(button.Text))
            {
                button.AutoSize = false;
                button.Size = new Size(32, 28);
            }
            // A button with text uses that text. An icon-only button gets one of two fallback
            // names, chosen by whether its icon is the one matched here. The name also becomes its
            // tooltip.
            button.AccessibleName = string.IsNullOrEmpty(button.Text) ? (iconName == StringTable.StringAt365() ? StringTable.StringAt380() : StringTable.StringAt379()) : button.Text;
            ToolTip tip = new ToolTip();
            tip.SetToolTip(button, button.AccessibleName);
            disposables.Add(tip);
        }
        void UpdateRangeControls()
        {
            // The view-range label is refreshed even when the bound boxes do not exist yet.
            UpdateRangeLabel();
            if (startUpDown == null)
            {
                return;
            }
            isSyncingRange = true;
            try
            {
                // Precision follows the unit's size: a unit of 1 s or less gives 3 places, up to
                // 3600 s gives 6, and larger units give 10; a 60 s unit gives 6.
                startUpDown.DecimalPlaces = endUpDown.DecimalPlaces = SelectedUnitSeconds() <= 1d ? 3 : SelectedUnitSeconds() <= 3600d ? 6 : 10;
                // Seconds are divided by the unit's length and capped at decimal.MaxValue before
                // the cast, so a huge double cannot overflow the decimal conversion; 90 s in a 60
                // s unit shows 1.5.
                startUpDown.Value = (decimal)Math.Min((double)decimal.MaxValue, timeRange.RangeStart / SelectedUnitSeconds());
                endUpDown.Value = (decimal)Math.Min((double)decimal.MaxValue, timeRange.RangeEnd / SelectedUnitSeconds());
                unitLabel.Text = SelectedUnitSymbol();
                timeRange.Invalidate();
            }
            finally { isSyncingRange = false; }
        }
        void UpdateRangeLabel()
        {
            if (viewRangeLabel != null)
            {
                // Shows the timeline's visible window, which can differ from the committed range
                // held in the bound boxes.
                viewRangeLabel.Text = StringTable.StringAt381() + FormatTime(timeRange.ViewStart) + StringTable.StringAt382() + FormatTime(timeRange.ViewEnd);
            }
        }
        void PlotData(Chart chart, ResultArchive.TrendSeries data)
        {
            RangeFilter filter = new RangeFilter { data = data, ChartForm = this };
            // With compared series loaded, the main chart is drawn by RenderPlot instead of from
            // this single series.
            if (chart == mainChart && plotSeries.Count > 0)
            {
                RenderPlot();
                return;
            }
            // A chart without an area or a first series, or a missing series of data, is left
            // untouched.
            if (chart.ChartAreas.Count == 0 || chart.Series.Count == 0 || data == null)
            {
                return;
            }
            filter.from = timeRange.RangeStart;
            filter.to = timeRange.RangeEnd;
            // An empty or inverted range falls back to the whole archive, or to 0–1 s with no
            // archive; for example, a range of 120–120 s with a 600 s archive plots 0–600 s.
            if (filter.to <= filter.from)
            {
                filter.from = 0d;
                filter.to = archiveReader == null ? 1d : archiveReader.Manifest.DurationSeconds;
            }
            // Only samples inside the range are kept; their times are scaled to the selected unit
            // while the values are copied.
            int[] indices = Enumerable.Range(0, data.Times.Length).Where(filter.IsInRange).ToArray();
            CustomChart.SetSeriesPoints(chart.Series[0], indices.Select(filter.GetScaledTime).ToArray(), indices.Select(filter.GetValue).ToArray());
            ChartArea area = chart.ChartAreas[0];
            area.AxisX.ScaleView.ZoomReset(0);
            area.AxisX.Minimum = filter.from / SelectedUnitSeconds();
            // The maximum is kept at least 1e-12 above the minimum so the axis never has zero
            // width; 0–600 s in minutes gives an axis of 0–10.
            area.AxisX.Maximum = Math.Max(area.AxisX.Minimum + 1e-12, filter.to / SelectedUnitSeconds());
            area.AxisX.Title = StringTable.StringAt383() + SelectedUnitSymbol() + StringTable.StringAt384();
            // NaN bounds let the Y axis scale to the filtered values.
            area.AxisY.Minimum = double.NaN;
            area.AxisY.Maximum = double.NaN;
            area.RecalculateAxesScale();
            ((CustomChart)chart).DataChanged();
            chart.Invalidate();
        }
        Chart ActiveChart
        {
            get
            {
                // When tagsTab is absent or is not the selected tab, the chart is chosen by the
                // chartTabs index: index 0 gives the overview chart, and any other index gives the
                // main chart.
                if (tagsTab == null || ((TabControl)tagsTab.Parent).SelectedTab != tagsTab)
                {
                    if (chartTabs.SelectedIndex != 0)
                    {
                        return mainChart;
                    }
                    return overviewChart;
                }
                // The tags tab being selected takes precedence over whichever chart tab is
                // current.
                return detailChart;
            }
        }
        SavedPlot CaptureSavedPlot()
        {
            // The caption uses the current sample's time, or zero when no sample is loaded; the
            // plot keeps the timeline's committed range.
            return SavedPlot.Capture(ActiveChart, StringTable.StringAt385() + FormatTime(currentSample == null ? 0d : currentSample.TimeSeconds), timeRange.RangeStart, timeRange.RangeEnd);
        }
        void WireUpControls()
        {
            FormClosing += HandleFormClosingAsync;
            toolStrip.Items.Add(new ToolStripButton(StringTable.StringAt386(), null, OnSessionChanged));
            toolStrip.Items.Add(new ToolStripButton(StringTable.StringAt387(), null, OnCompositionClicked));
            foreach (Chart chart in new[] { overviewChart, mainChart, detailChart })
            {
                // Each chart gets its own handler object, so menu and toolbar commands act on that
                // chart only.
                ExportHandlers handlers = new ExportHandlers { ChartForm = this };
                ((CustomChart)chart).AddActivated(OnChartActivated);
                handlers.target = chart;
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add(StringTable.StringAt388(), null, handlers.EditTrendChartAsync);
                menu.Items.Add(StringTable.StringAt389(), null, handlers.CaptureTrendPlot);
                menu.Items.Add(StringTable.StringAt390(), null, handlers.ExportImage);
                chart.ContextMenuStrip = menu;
                // Charts other than the main chart also get the three commands on the first tool
                // strip in their tab page; the loop breaks after that strip.
                if (chart.Parent is TabPage tab && chart != mainChart)
                    foreach (Control control in tab.Controls)
                        if (control is ToolStrip bar)
                        {
                            bar.Items.Add(WidgetFactory.CreateToolButton(StringTable.StringAt388(), StringTable.StringAt391(), handlers.EditTagChartAsync));
                            bar.Items.Add(WidgetFactory.CreateToolButton(StringTable.StringAt389(), StringTable.StringAt392(), handlers.CaptureTagPlot));
                            bar.Items.Add(WidgetFactory.CreateToolButton(StringTable.StringAt390(), StringTable.StringAt393(), handlers.ExportTagImage));
                            break;
                        }
            }
        }

        void EditComposition()
        {
            PanelBuilder builder = new PanelBuilder { ChartForm = this };
            // Nothing opens without an archive or while a workspace is opening, a long task is
            // running, or an online operation is busy.
            if (archiveReader == null || isOpeningWorkspace || isBusy || isOnlineBusy)
            {
                return;
            }
            // Playback is reset before the modal dialog so it does not keep advancing behind it.
            ResetPlayback();
            // Titles longer than 200 characters are cut to their first 200.
            string title = archiveReader.Manifest.ProjectName ?? StringTable.StringAt394(); if (title.Length > 200) title = title.Substring(0, 200);
            // A new default composition is built when none is kept, so cancelling leaves nothing
            // stored.
            builder.composition = composition2 ?? new ChartComposition { Title = title };
            builder.manifest = archiveReader.Manifest;
            builder.path = archiveSession.Path;
            using (ChartCompositionForm dialog = new ChartCompositionForm(builder.composition, savedPlots, CaptureSavedPlot, builder.CreatePanel, (owner, panel, token) => PickSeriesAsync(panel, owner, token), builder.manifest.DurationSeconds, builder.ReadPanelDataAsync))
            {
                dialog.ShowDialog(this);
            }
            // A new composition is kept only if something differs from the defaults set up above;
            // once one is stored it is replaced every time.
            if (composition2 != null || builder.composition.Panels.Count != 0 || builder.composition.Bands.Count != 0
                || builder.composition.Title != title || !string.IsNullOrEmpty(builder.composition.Subtitle) || !string.IsNullOrEmpty(builder.composition.Notes)
                || !builder.composition.AlignTime || builder.composition.Layout != CompositionLayout.Stacked || !builder.composition.OverlayAutoColors)
            {
                composition2 = builder.composition;
            }
        }
        void OpenPlotWindow()
        {
            if (archiveReader == null)
            {
                return;
            }
            if (activeDocument == null)
            {
                // The first open passes the shared plot list, the capture and save callbacks, the
                // archive path, the manifest, the time-range accessor and the input pane state;
                // closing is reported to OnPlotWindowClosed.
                activeDocument = new PlotEditorForm(savedPlots, CaptureSavedPlot, SaveInBackground, archiveSession.Path, archiveReader.Manifest, GetTimeRangeState, inputPaneButton.Checked);
                activeDocument.FormClosed += OnPlotWindowClosed;
                activeDocument.Show(this);
                // Show already activates the new window, so the Activate call below is skipped.
                return;
            }
            if (!activeDocument.Visible)
            {
                activeDocument.Show(this);
            }
            activeDocument.Activate();
        }
        void AddSavedPlot(SavedPlot plot)
        {
            try
            {
                OpenPlotWindow();
                // The null check covers the case where no window was opened because no archive is
                // loaded.
                activeDocument?.Add(plot);
            }
            catch (Exception exc)
            {
                // A failure while opening the window or adding the plot is reported rather than
                // thrown to the caller.
                ShowError(exc);
            }
        }

        /// <summary>
        /// Does nothing when no plot window has been created.
        /// </summary>
        void ClosePlotWindow() => activeDocument?.CloseDialog();
    }
}
