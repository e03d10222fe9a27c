/*
 * The form keeps a list of saved plots on the left, previews the selected one in a chart, and
 * edits its look, curves, axes and time range in tabs. Field changes are not written to the plots
 * at once. They are captured into PlotEdits and SeriesEdits, keyed by the original objects, and
 * the plot is marked in Dirty. SavePlotEdits later builds edited clones, validates the whole list
 * with PlotRenderer.Validate, and only then replaces the library contents. Reading data for a new
 * range or for added curves runs asynchronously, while SetBusy locks the UI and shows a cancel
 * button. The applying, refreshing and settingRange flags mute event handlers while code writes
 * into controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms;
using App.Results;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace Charting
{
    /// <summary>
    /// The caller's library list is changed in place by index assignment, Clear/AddRange, Add and
    /// Remove, so the caller sees every applied change through its own reference.
    /// </summary>
    sealed class PlotEditorForm : Form
    {
        /// <summary>
        /// Items shows this list in the same order, so a list index and a library index are used
        /// interchangeably, for example in OpenEditor and SavePlotEdits.
        /// </summary>
        readonly List<SavedPlot> Library;
        /// <summary>
        /// The fixed item height of 54 fits what DrawPlot paints: the name at y+8 (20 high) and the
        /// summary line at y+29 (18 high).
        /// </summary>
        readonly ListBox Items = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 54,
            AccessibleName = "列表 已保存曲线"
        };
        readonly CustomChart Preview = new CustomChart { Dock = DockStyle.Fill, AccessibleName = "预览 曲线" };
        readonly Label Status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            Padding = new Padding(10),
            AutoEllipsis = true,
            ForeColor = WidgetFactory.Muted,
            BackColor = WidgetFactory.Surface
        };
        readonly Label Heading = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(14, 10, 0, 0),
            Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold),
            ForeColor = WidgetFactory.Ink
        };
        readonly TextBox PlotName = new TextBox();
        readonly TextBox Title = new TextBox();
        readonly TextBox XTitle = new TextBox();
        readonly TextBox YTitle = new TextBox();
        readonly TextBox Y2Title = new TextBox();
        readonly TextBox Notes = new TextBox { Multiline = true, Height = 70 };
        readonly CheckBox Legend = new CheckBox { Text = "显示图例", AutoSize = true };
        readonly CheckBox LogX = new CheckBox { Text = "X 轴使用对数刻度", AutoSize = true };
        readonly CheckBox AutoX = new CheckBox { Text = "X 范围自动", AutoSize = true };
        readonly CheckBox AutoY = new CheckBox { Text = "Y 范围自动", AutoSize = true };
        readonly ComboBox LegendPosition = WidgetFactory.Options(typeof(Docking));
        readonly NumericUpDown FontSize = WidgetFactory.Number(6, 48, 0);
        readonly NumericUpDown XMinimum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
        readonly NumericUpDown XMaximum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
        readonly NumericUpDown YMinimum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
        readonly NumericUpDown YMaximum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
        /// <summary>
        /// Pending appearance edits, keyed by the original plot reference. Each value is a detached
        /// SavedPlot that holds only the fields CapturePlotEdit fills. CopyEdit moves them onto a
        /// clone when saving.
        /// </summary>
        readonly Dictionary<SavedPlot, SavedPlot> PlotEdits = new Dictionary<SavedPlot, SavedPlot>();
        /// <summary>
        /// Pending style edits, keyed by the original series object. Each value holds only style
        /// fields, and SavePlotEdits pairs it with the clone's series at the same position.
        /// </summary>
        readonly Dictionary<SavedPlotSeries, SavedPlotSeries> SeriesEdits = new Dictionary<SavedPlotSeries, SavedPlotSeries>();
        /// <summary>
        /// Plots with edits not yet applied. This set drives the "not applied" heading and
        /// HasUnsavedEdits, and SavePlotEdits empties it once everything is committed.
        /// </summary>
        readonly HashSet<SavedPlot> Dirty = new HashSet<SavedPlot>();
        readonly ListBox CurveList = new ListBox { Width = 258, Height = 135, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        readonly TextBox CurveLabel = new TextBox();
        readonly ComboBox Type = WidgetFactory.Options(typeof(PlotSeriesStyle));
        readonly ComboBox Marker = WidgetFactory.Options(typeof(MarkerStyle));
        readonly CheckBox ShowCurve = new CheckBox { Text = "显示曲线", AutoSize = true };
        readonly CheckBox RightAxis = new CheckBox { Text = "使用右侧 Y 轴", AutoSize = true };
        readonly NumericUpDown LineWidth = WidgetFactory.Number(1, 12, 0);
        readonly NumericUpDown MarkerSize = WidgetFactory.Number(0, 30, 0);
        readonly Button CurveColor = WidgetFactory.Button("颜色 曲线颜色", false);
        readonly Label SourceInfo = new Label { Width = 258, Height = 48, AutoEllipsis = true, ForeColor = WidgetFactory.Muted };
        readonly ToolStrip Tools = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8), BackColor = Color.White };
        readonly Button ApplyAppearance = WidgetFactory.Button("应用外观", true);
        readonly Button ApplyCurve = WidgetFactory.Button("应用曲线", true);
        readonly NumericUpDown FromTime = WidgetFactory.Number(0, decimal.MaxValue, 9);
        readonly NumericUpDown ToTime = WidgetFactory.Number(0, decimal.MaxValue, 9);
        readonly ComboBox TimeUnits = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Label Range = new Label { Width = 258, Height = 70, ForeColor = WidgetFactory.Muted, AutoEllipsis = true };
        readonly Button ApplyRange = WidgetFactory.Button("应用范围", true);
        readonly string RecordingPath;
        readonly ResultManifest Source;
        /// <summary>
        /// Returns the current page's range as (from seconds, to seconds, index into TimeUnit.All).
        /// UseCurrentRange and NewFromTimeRange use it.
        /// </summary>
        readonly Func<Tuple<double, double, int>> TimeRange;
        readonly bool IncludeExp;
        /// <summary>
        /// Builds a plot from the current page. Generate passes the result to Add, which ignores
        /// null.
        /// </summary>
        readonly Func<SavedPlot> CurrentRecording;
        readonly Action SaveRecording;
        TabControl Tabs;
        /// <summary>
        /// True while the code itself loads values into the editors, so the events this raises
        /// neither mark a plot dirty nor capture half-loaded values.
        /// </summary>
        bool applying;
        SavedPlot selectedPlot => Items.SelectedItem as SavedPlot;
        SavedPlotSeries selectedSeries => CurveList.SelectedItem as SavedPlotSeries;
        /// <summary>
        /// True inside UseRange, so OnTimeUnitChanged ignores the unit index change that UseRange
        /// makes itself.
        /// </summary>
        bool settingRange;
        /// <summary>
        /// True between SetBusy(true) and SetBusy(false). While set, it blocks a second read, chart
        /// clicks and ShowPending, and it counts as unsaved work in HasUnsavedEdits.
        /// </summary>
        bool reading;
        /// <summary>
        /// The unit that FromTime and ToTime are currently shown in. OnTimeUnitChanged needs it to turn
        /// the shown numbers back into seconds before converting them.
        /// </summary>
        int editedUnit;
        /// <summary>
        /// Set while RefreshList refills Items, so the selection changes this causes do not each
        /// run EditSelected. EditSelected runs once at the end instead.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// The colour shown on the CurveColor button. A button has no colour value to read back, so
        /// CaptureSeriesEdit reads it from this field.
        /// </summary>
        Color selectedColor;
        /// <summary>
        /// Exists only while a read runs. SetBusy(false) disposes it and sets it to null.
        /// </summary>
        CancellationTokenSource refreshCancellation;
        /// <summary>
        /// Set only by CloseDialog, so CheckClose lets that close go through instead of cancelling
        /// and hiding.
        /// </summary>
        bool closing;
        /// <summary>
        /// The plot and series whose values are currently loaded into the editors. Captures are
        /// stored under these keys, so the old values must be captured before the keys are
        /// switched.
        /// </summary>
        SavedPlot editTarget;
        SavedPlotSeries editSeries;
        /// <summary>
        /// The constructor stores the callbacks, builds the toolbar, the nested split panels and
        /// four tabs, and wires events. It then loads the list before attaching edit handlers, so
        /// that first load marks nothing dirty.
        /// </summary>
        public PlotEditorForm(List<SavedPlot> library, Func<SavedPlot> current, Action saveRecording, string recordingPath,
                         ResultManifest source, Func<Tuple<double, double, int>> timeRange, bool showExp)
        {
            // Restores the time-series flags from the X title. If XTitle equals the title built
            // for TimeUnit.All[u], the plot gets IsTimeSeries = true and TimeUnitIndex = u. Plots
            // whose title matches no unit keep their flags as they are.
            Library = library; foreach (SavedPlot stored in Library)
            { int u = Array.FindIndex(TimeUnit.All, o => stored.XTitle == "时间 (" + o.Symbol + ")"); if (u >= 0) { stored.IsTimeSeries = true; stored.TimeUnitIndex = u; } }
            CurrentRecording = current; SaveRecording = saveRecording; RecordingPath = recordingPath;
            Source = source; TimeRange = timeRange; IncludeExp = showExp;
            Text = "绘图工具"; Font = new Font("Microsoft YaHei UI", 9); Size = new Size(1380, 860);
            MinimumSize = new Size(1100, 680); StartPosition = FormStartPosition.CenterParent; BackColor = Color.White;
            Tools.Items.Add("新建", null, Create); Tools.Items.Add("添加实验数据", null, ImportSeries);
            Tools.Items.Add(new ToolStripSeparator()); Tools.Items.Add("编辑", null, OpenEditor);
            var add = new ToolStripDropDownButton("曲线");
            add.DropDownItems.Add("从当前页生成", null, Generate); add.DropDownItems.Add("复制当前曲线", null, DuplicatePlot);
            add.DropDownItems.Add("删除", null, Remove); Tools.Items.Add(add);
            Tools.Items.Add("数据范围", null, ShowRangeTab); Tools.Items.Add("导出图片", null, ExportImage);
            Tools.Items.Add("保存", null, SaveNow);
            // This must stay the last tool item. SetBusy(bool) shows and hides it by position
            // and keeps it enabled by its text.
            Tools.Items.Add(new ToolStripButton("停止读取", null, CancelCurrent) { Visible = false });
            // The outer split fixes the plot list at 220 pixels on the left, so resizing the form
            // only widens the editor side.
            var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1360, 720), SplitterDistance = 220,
                Panel1MinSize = 180, Panel2MinSize = 740, FixedPanel = FixedPanel.Panel1, BackColor = WidgetFactory.Surface, SplitterWidth = 5 };
            split.Panel1.BackColor = WidgetFactory.Surface;
            Items.BackColor = WidgetFactory.Surface;
            split.Panel1.Controls.Add(Items);
            split.Panel1.Controls.Add(new Label { Text = "已保存曲线", Dock = DockStyle.Top, Height = 38, Padding = new Padding(12), ForeColor = WidgetFactory.Muted });
            // The inner split fixes the tab panel on the right, so extra width goes to the preview
            // chart.
            var editor = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1130, 720), SplitterDistance = 770,
                Panel1MinSize = 360, Panel2MinSize = 330, FixedPanel = FixedPanel.Panel2, SplitterWidth = 5 };
            editor.Panel1.BackColor = Color.White;
            // Preview is added first, so it fills whatever space is left after the Top heading and
            // the Bottom status label are docked.
            editor.Panel1.Controls.Add(Preview); editor.Panel1.Controls.Add(Status); editor.Panel1.Controls.Add(Heading);
            Tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 7) };
            var plotTab = new TabPage("曲线"); var curveTab = new TabPage("曲线外观");
            plotTab.Controls.Add(Plot()); curveTab.Controls.Add(Curve());
            plotTab.Controls.Add(WidgetFactory.Footer(ApplyAppearance, null, null)); curveTab.Controls.Add(WidgetFactory.Footer(ApplyCurve, null, null));
            Tabs.TabPages.Add(plotTab); Tabs.TabPages.Add(curveTab);
            // The tabs end up in this order: 0 appearance, 1 curves, 2 range, 3 axes. ShowRangeTab
            // and SelectSeries select tabs by these indices.
            var rangeTab = new TabPage("数据范围"); rangeTab.Controls.Add(CreateRangePage());
            rangeTab.Controls.Add(WidgetFactory.Footer(ApplyRange, null, null)); Tabs.TabPages.Add(rangeTab);
            var axisTab = new TabPage("坐标轴"); axisTab.Controls.Add(Axis());
            // The axis tab has its own apply button. It calls the same ApplyPlot and mirrors
            // ApplyAppearance's Enabled state, so both are off when no plot is selected.
            var applyAxes = WidgetFactory.Button("应用外观", true); applyAxes.Click += (o, p) => ApplyPlot();
            ApplyAppearance.EnabledChanged += (o, p) => applyAxes.Enabled = ApplyAppearance.Enabled;
            axisTab.Controls.Add(WidgetFactory.Footer(applyAxes, null, null)); Tabs.TabPages.Add(axisTab);
            editor.Panel2.Controls.Add(Tabs);
            split.Panel2.Controls.Add(editor); Controls.Add(split); Controls.Add(Tools);
            WidgetFactory.Polish(this);
            // Selecting a plot in the list loads it into the editors, except while RefreshList is
            // refilling the list.
            Items.DrawItem += DrawPlot; Items.SelectedIndexChanged += (o, p) => { if (!refreshing) EditSelected(); };
            CurveList.SelectedIndexChanged += (o, p) => SelectedCurve();
            ApplyAppearance.Click += (o, p) => ApplyPlot(); ApplyCurve.Click += (o, p) => ApplySelectedCurve();
            ApplyRange.Click += RefreshRange;
            AutoX.CheckedChanged += ToggleAutoX; AutoY.CheckedChanged += ToggleAutoY;
            CurveColor.Click += ChooseColor; FormClosing += CheckClose;
            // The first load fills the editors before WireEditHandlers attaches OnFieldEdited, so
            // no plot starts out dirty.
            RefreshList();
            WireEditHandlers();
            // Clicks on parts of the preview chart go to SelectSeries, which opens the matching
            // tab and control.
            Preview.AddActivated(SelectSeries);
        }
        /// <summary>
        /// Builds the first tab: name, title, font size, legend and notes fields, stacked by
        /// WidgetFactory.
        /// </summary>
        Control Plot()
        {
            var page = WidgetFactory.Stack();
            page.Controls.Add(WidgetFactory.Section("曲线元素"));
            WidgetFactory.Field(page, "名称", PlotName);
            WidgetFactory.Field(page, "标题", Title);
            WidgetFactory.Field(page, "字号", FontSize);
            page.Controls.Add(Legend);
            WidgetFactory.Field(page, "图例", LegendPosition);
            page.Controls.Add(WidgetFactory.Section("备注与数据来源"));
            WidgetFactory.Field(page, "备注", Notes);
            return page;
        }
        /// <summary>
        /// Builds the axis tab, reached as tab index 3: the three axis titles, log scale, and the
        /// auto or manual X and Y limits.
        /// </summary>
        Control Axis()
        {
            var page = WidgetFactory.Stack();
            page.Controls.Add(WidgetFactory.Section("坐标轴标题"));
            WidgetFactory.Field(page, "横轴标题", XTitle); WidgetFactory.Field(page, "左侧纵轴标题", YTitle); WidgetFactory.Field(page, "右侧纵轴标题", Y2Title);
            page.Controls.Add(WidgetFactory.Section("坐标范围")); page.Controls.Add(LogX); page.Controls.Add(AutoX);
            WidgetFactory.Field(page, "横轴最小值", XMinimum); WidgetFactory.Field(page, "横轴最大值", XMaximum);
            page.Controls.Add(WidgetFactory.Section("纵轴范围"));
            page.Controls.Add(AutoY); WidgetFactory.Field(page, "纵轴最小值", YMinimum); WidgetFactory.Field(page, "纵轴最大值", YMaximum);
            return page;
        }
        /// <summary>
        /// TimeUnits is filled from TimeUnit.All, so a combo index is also a unit index for
        /// UseRange and the readers. The full-time button uses 0 to Source.DurationSeconds, and
        /// Math.Max turns a missing selection (-1) into unit 0.
        /// </summary>
        Control CreateRangePage()
        {
            var page = WidgetFactory.Stack(); page.Controls.Add(WidgetFactory.Section("数据范围"));
            page.Controls.Add(new Label { Text = "选择要读取的时间范围和显示单位。", Width = 258, Height = 65, ForeColor = WidgetFactory.Muted });
            var units = TimeUnits.Items; units.AddRange(TimeUnit.All); TimeUnits.SelectedIndex = 0;
            WidgetFactory.Field(page, "单位", TimeUnits); WidgetFactory.Field(page, "起始时间", FromTime); WidgetFactory.Field(page, "结束时间", ToTime);
            Button usePage = WidgetFactory.Button("使用当前时间范围", false); usePage.Click += UseCurrentRange; page.Controls.Add(usePage);
            Button full = WidgetFactory.Button("完整仿真时间", false); full.Click += (o, p) => UseRange(0, Source.DurationSeconds, Math.Max(0, TimeUnits.SelectedIndex)); page.Controls.Add(full);
            page.Controls.Add(Range);
            page.Controls.Add(new Label { Text = "更改范围后将重新读取绑定运行记录。范围越长，软件可能越慢。", Width = 258, Height = 65, ForeColor = WidgetFactory.Muted });
            // Attached only after SelectedIndex is set to 0, so that first selection triggers no
            // conversion.
            TimeUnits.SelectedIndexChanged += OnTimeUnitChanged;
            return page;
        }
        /// <summary>
        /// Loads the selected plot's stored range into the range boxes in its own unit. Apply is
        /// enabled only for time-series plots, since the other plots have no time range to read
        /// again.
        /// </summary>
        void ShowSelectedRange()
        {
            SavedPlot plot = selectedPlot; ApplyRange.Enabled = plot != null && plot.IsTimeSeries;
            if (plot == null) { Range.Text = "请先选择一条曲线。"; return; }
            UseRange(plot.FromSeconds, plot.ToSeconds, Math.Max(0, plot.TimeUnitIndex));
            Range.Text = plot.IsTimeSeries ? "当前时间范围：" + plot.FromSeconds.ToString("0.######") + " - " + plot.ToSeconds.ToString("0.######") + " 秒；仿真总时长：" + Source.DurationSeconds.ToString("0.######") + " 秒。" : "范围只对时间数据有效。";
        }
        Control Curve()
        {
            // Builds the curve tab. The up, down and delete buttons change the selected plot's
            // series list at once, without going through pending edits.
            var page = WidgetFactory.Stack(); page.Controls.Add(WidgetFactory.Section("已添加曲线")); page.Controls.Add(CurveList);
            var order = new FlowLayoutPanel { Width = 258, Height = 42, WrapContents = false, Margin = Padding.Empty };
            Button up = WidgetFactory.Button("上移", false), down = WidgetFactory.Button("下移", false), delete = WidgetFactory.Button("删除", false);
            up.Click += (o, p) => MoveSeries(-1); down.Click += (o, p) => MoveSeries(1); delete.Click += (o, p) => DeleteSeries();
            order.Controls.AddRange(new Control[] { up, down, delete }); page.Controls.Add(order);
            page.Controls.Add(SourceInfo);
            WidgetFactory.Field(page, "曲线名称", CurveLabel);
            WidgetFactory.Field(page, "样式", Type);
            WidgetFactory.Field(page, "颜色", CurveColor);
            WidgetFactory.Field(page, "线宽", LineWidth);
            WidgetFactory.Field(page, "点样式", Marker);
            WidgetFactory.Field(page, "点大小", MarkerSize);
            page.Controls.Add(ShowCurve);
            page.Controls.Add(RightAxis);
            return page;
        }
        /// <summary>
        /// Writes the range into the boxes in the given unit. settingRange keeps OnTimeUnitChanged from
        /// reacting to the index change made here. For example, 0.5 s shown in a unit of 0.001 s
        /// appears as 500.
        /// </summary>
        void UseRange(double lower, double upper, int unit)
        {
            settingRange = true;
            try
            {
                editedUnit = unit; TimeUnits.SelectedIndex = unit;
                // Clamp limits the quotient to the decimal range before it is assigned. For
                // example, 1e30 becomes decimal.MaxValue instead of failing in the cast.
                FromTime.Value = Clamp(lower / TimeUnit.All[unit].Seconds);
                ToTime.Value = Clamp(upper / TimeUnit.All[unit].Seconds);
            }
            finally { settingRange = false; }
        }
        /// <summary>
        /// Starting a read creates a new token source, disables the tabs, the list and every tool
        /// item except the stop button, and shows that button. Finishing reverses this and disposes
        /// the source. The IsDisposed check lets the finally blocks of a read call this after the
        /// form has been disposed.
        /// </summary>
        void SetBusy(bool value)
        {
            reading = value;
            if (value)
                refreshCancellation = new CancellationTokenSource();
            if (!IsDisposed)
            {
                Tabs.Enabled = !value; Items.Enabled = !value;
                foreach (ToolStripItem item in Tools.Items) item.Enabled = !value || item.Text == "停止读取";
                Tools.Items[Tools.Items.Count - 1].Visible = value;
            }
            if (!value)
            { refreshCancellation?.Dispose(); refreshCancellation = null; }
        }
        /// <summary>
        /// Converts the boxes to seconds with the chosen unit. For example, 500 in a unit of 0.001
        /// s gives 0.5 s. Pending edits are committed first, and the read stops if that fails. The
        /// new plot replaces the old one only if the whole library still validates with it and the
        /// old plot is still in the library. On cancel or error the library is left unchanged and
        /// only the status text reports it.
        /// </summary>
        async Task RefreshRangeAsync()
        {
            if (reading || selectedPlot == null) return;
            SavedPlot target = selectedPlot;
            double lower = (double)FromTime.Value * TimeUnit.All[TimeUnits.SelectedIndex].Seconds,
                   upper = (double)ToTime.Value * TimeUnit.All[TimeUnits.SelectedIndex].Seconds;
            int unit = TimeUnits.SelectedIndex;
            if (!SavePlotEdits()) return;
            // Target is read again because SavePlotEdits may have replaced the selected plot with
            // an edited clone and reselected it.
            target = selectedPlot; SetBusy(true); SaveStatus("正在重新读取指定时间范围内的 " + target.Series.Count + " 条曲线，同时响应界面和仿真调度任务。");
            // A local copy is needed because SetBusy(false) disposes the field and sets it to
            // null.
            CancellationTokenSource token = refreshCancellation;
            try
            {
                PlotLoadResult refreshed = await PlotReader.ReadAsync(
                    RecordingPath, Source, target, lower, upper, unit, token.Token).ConfigureAwait(true);
                if (IsDisposed) return;
                // Validate throws if it rejects the list. The catch below then reports the
                // message, and Library stays as it was.
                PlotRenderer.Validate(Library.Select(o => o == target ? refreshed.Plot : o).ToList());
                // An index below 0 means the target was removed or replaced while the read ran, so
                // the result is dropped.
                int index = Library.IndexOf(target); if (index < 0) return;
                Library[index] = refreshed.Plot; RefreshList(); Items.SelectedItem = refreshed.Plot;
                SaveStatus("已读取 " + refreshed.Plot.Series.Count + " 条曲线。" + (refreshed.EmptySeries > 0
                    ? refreshed.EmptySeries + " 条曲线在所选范围中没有可用数据。" : string.Empty) + "当前正式记录未被修改。");
            }
            catch (OperationCanceledException) { if (!IsDisposed) SaveStatus("已停止读取时间范围。"); }
            catch (Exception ex) { if (!IsDisposed) SaveStatus(ex.Message); }
            finally { SetBusy(false); }
        }
        /// <summary>
        /// The index is -1 when there is nothing to draw. Each row shows the plot name in bold,
        /// then the series count and whether the plot holds time data.
        /// </summary>
        void DrawPlot(object o, DrawItemEventArgs p)
        {
            if (p.Index < 0) return;
            using (var background = new SolidBrush((p.State & DrawItemState.Selected) != 0 ? Color.FromArgb(218, 233, 250) : WidgetFactory.Surface))
                p.Graphics.FillRectangle(background, p.Bounds);
            SavedPlot plot = (SavedPlot)Items.Items[p.Index];
            using (var bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(p.Graphics, plot.Name, bold, new Rectangle(p.Bounds.X + 12, p.Bounds.Y + 8, p.Bounds.Width - 20, 20), WidgetFactory.Ink, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(p.Graphics, plot.Series.Count + " 条曲线 · " + (plot.IsTimeSeries ? "时间数据" : "其他数据"), Font,
                new Rectangle(p.Bounds.X + 12, p.Bounds.Y + 29, p.Bounds.Width - 20, 18), WidgetFactory.Muted, TextFormatFlags.EndEllipsis);
        }
        /// <summary>
        /// Toolbar actions go through here, so an exception from validation or a limit check
        /// becomes status text instead of leaving the handler.
        /// </summary>
        void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { SaveStatus(ex.Message); }
        }
        public void SaveStatus(string message) { Status.Text = message; }
        void CreateFromTimeRange() { Run(NewFromTimeRange); }
        /// <summary>
        /// Adds curves to the selected time-series plot, first creating a plot from the page range
        /// if none is selected. Variables already in the plot are left out of the candidates, and
        /// the plot may hold at most 64 series. The picked curves are read over the plot's own
        /// range and unit, then merged.
        /// </summary>
        async Task ImportSeriesAsync()
        {
            if (reading) return;
            if (selectedPlot == null) CreateFromTimeRange();
            if (!SavePlotEdits()) return;
            SavedPlot target = selectedPlot; if (target == null) return;
            if (!target.IsTimeSeries) { SaveStatus("只能为时间数据添加曲线。"); return; }
            var existingIds = new HashSet<string>(target.Series.Select(s => s.VariableId), StringComparer.Ordinal);
            List<SeriesCandidate> candidates = ResultLabeling.Create(Source).Where(c => !existingIds.Contains(c.Variable.Id)).ToList();
            // For example, a plot that already has 64 series stops here, whatever is offered.
            if (target.Series.Count >= 64 || candidates.Count == 0) { SaveStatus("没有可添加的曲线，或曲线数量已达到 64 条的上限。"); return; }
            List<SeriesCandidate> selection;
            using (var dialog = new SelectionDialog(candidates, IncludeExp, target.FromSeconds, target.ToSeconds, target.TimeUnitIndex))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selection = dialog.Selection;
            }
            // The selection is filtered again, so duplicates are dropped even if the dialog
            // offered them. For example, with 60 series present, picking 5 new ones fails the
            // check below (65 > 64).
            selection = selection.Where(c => !target.Series.Any(s => s.VariableId == c.Variable.Id)).ToList();
            if (selection.Count == 0) { SaveStatus("所选曲线都已在图中。"); return; }
            if (target.Series.Count + selection.Count > 64) { SaveStatus("添加后曲线数量将超过 64 条的上限。"); return; }
            SetBusy(true); SaveStatus("正在读取 " + selection.Count + " 条曲线，同时响应界面和仿真调度任务。");
            try
            {
                ReadBatch batch = await SeriesReader.ReadAsync(RecordingPath, Source.RunId, selection, target.FromSeconds, target.ToSeconds,
                    target.TimeUnitIndex, refreshCancellation.Token);
                if (IsDisposed) return;
                MergeSeries(target, batch);
                SaveStatus("已添加 " + batch.Series.Count + " 条曲线" + (batch.Stride == 1 ? "。" : "（数据已抽稀）。")
                    + (batch.Unavailable.Count > 0 ? "另有 " + batch.Unavailable.Count + " 条曲线没有可用数据。" : ""));
            }
            catch (OperationCanceledException) { if (!IsDisposed) SaveStatus("已停止添加曲线。"); }
            catch (Exception ex) { if (!IsDisposed) SaveStatus(ex.Message); }
            finally { SetBusy(false); }
        }
        /// <summary>
        /// Each new series goes on the axis that already shows its unit, with the left axis checked
        /// first. Failing that, it goes on an empty axis, left first, and fills that axis title if
        /// it is blank. If both axes show other units, it throws. For example, with "m" on the left
        /// and nothing on the right, "m" goes left, "s" goes right, and a third unit throws. The
        /// work is done on a clone, so a throw leaves the target untouched.
        /// </summary>
        void MergeSeries(SavedPlot target, ReadBatch batch)
        {
            SavedPlot proposed = target.Clone();
            foreach (SavedPlotSeries series in batch.Series)
            {
                string unit = ResultLabeling.UnitName(series.Unit);
                // The axis units are recomputed for each series, so a series added earlier in the
                // same batch already claims its axis.
                string[] left = proposed.Series.Where(s => !s.RightAxis).Select(s => ResultLabeling.UnitName(s.Unit)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                string[] right = proposed.Series.Where(s => s.RightAxis).Select(s => ResultLabeling.UnitName(s.Unit)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (left.Contains(unit, StringComparer.OrdinalIgnoreCase)) series.RightAxis = false;
                else if (right.Contains(unit, StringComparer.OrdinalIgnoreCase)) series.RightAxis = true;
                else if (left.Length == 0) { series.RightAxis = false; if (string.IsNullOrEmpty(proposed.YTitle)) proposed.YTitle = series.Unit; }
                else if (right.Length == 0) { series.RightAxis = true; if (string.IsNullOrEmpty(proposed.Y2Title)) proposed.Y2Title = series.Unit; }
                else throw new InvalidOperationException("两侧纵轴都已使用其他单位，无法添加这条曲线。");
                // The colour comes from the palette by the series' position in the growing list.
                series.Color = SeriesReader.PaletteColor(proposed.Series.Count);
                proposed.Series.Add(series);
            }
            PlotRenderer.Validate(Library.Select(o => o == target ? proposed : o).ToList());
            // Pending edits for this plot and its old series are dropped, so a later save cannot
            // overwrite the merged series and titles with stale values.
            PlotEdits.Remove(target); Dirty.Remove(target);
            foreach (SavedPlotSeries series in target.Series) SeriesEdits.Remove(series);
            target.Series = proposed.Series; target.YTitle = proposed.YTitle; target.Y2Title = proposed.Y2Title;
            // Clearing the edit keys makes the CapturePlotEdit inside EditSelected return at once,
            // instead of recording the controls' old values again.
            editTarget = null; editSeries = null;
            EditSelected();
        }
        /// <summary>
        /// Null is ignored. The library may hold at most 100 plots, and the whole list must
        /// validate with the new plot before it is added and selected.
        /// </summary>
        public void Add(SavedPlot plot)
        {
            if (plot == null) return;
            if (Library.Count >= 100) throw new InvalidOperationException("自定义曲线数量已达到 100 条的上限。");
            PlotRenderer.Validate(Library.Concat(new[] { plot }).ToList());
            Library.Add(plot); RefreshList(); Items.SelectedItem = plot;
        }
        /// <summary>
        /// Keeps the current selection if that plot is still in the library, and otherwise selects
        /// the first plot. EditSelected then runs once after the refreshing flag is cleared.
        /// </summary>
        public void RefreshList()
        {
            SavedPlot selected = selectedPlot; refreshing = true;
            try { Items.Items.Clear(); Items.Items.AddRange(Library.Cast<object>().ToArray()); if (Library.Count > 0) Items.SelectedItem = Library.Contains(selected) ? selected : Library[0]; }
            finally { refreshing = false; } EditSelected();
        }
        /// <summary>
        /// Limits a double to the decimal range. For example, -1e40 becomes decimal.MinValue, and
        /// 2.5 stays 2.5.
        /// </summary>
        static decimal Clamp(double value) { return value >= (double)decimal.MaxValue ? decimal.MaxValue : value <= (double)decimal.MinValue ? decimal.MinValue : (decimal)value; }
        /// <summary>
        /// Every editor field gets the same change handler. The colour button is not in this list,
        /// so ChooseColor calls EditedCurve itself.
        /// </summary>
        void WireEditHandlers() { foreach (Control control in new Control[] { PlotName, Title, XTitle, YTitle, Y2Title, Notes, FontSize, Legend, LegendPosition, LogX, AutoX, AutoY, XMinimum, XMaximum, YMinimum, YMaximum, CurveLabel, Type, LineWidth, MarkerSize, Marker, ShowCurve, RightAxis })
            { TextBox text = control as TextBox; CheckBox check = control as CheckBox; NumericUpDown number = control as NumericUpDown; ComboBox box = control as ComboBox;
                if (text != null) text.TextChanged += OnFieldEdited; else if (check != null) check.CheckedChanged += OnFieldEdited; else if (number != null) number.ValueChanged += OnFieldEdited; else if (box != null) box.SelectedIndexChanged += OnFieldEdited; } }
        /// <summary>
        /// Only marks the loaded plot dirty. The values themselves are captured later, when the
        /// selection changes, on save, or on a hide-close.
        /// </summary>
        void EditedCurve() { if (applying || editTarget == null) return; Dirty.Add(editTarget); ShowPending(); }
        /// <summary>
        /// Shows the unapplied marker only when no read is running and the loaded plot is dirty.
        /// </summary>
        void ShowPending() { if (!reading && editTarget != null && Dirty.Contains(editTarget)) { Heading.Text = editTarget.Name + "（未应用）"; SaveStatus("当前范围内的曲线设置尚未应用。"); } }
        /// <summary>
        /// Takes a snapshot of the curve editors into a new series object keyed by the loaded
        /// series. Only style fields are set, which matches what SavePlotEdits copies.
        /// </summary>
        void CaptureSeriesEdit()
        {
            if (applying || editSeries == null) return;
            SeriesEdits[editSeries] = new SavedPlotSeries { Label = CurveLabel.Text, Type = (PlotSeriesStyle)Type.SelectedItem, Color = selectedColor, Width = (int)LineWidth.Value,
                MarkerSize = (int)MarkerSize.Value, Marker = (MarkerStyle)Marker.SelectedItem, Visible = ShowCurve.Checked, RightAxis = RightAxis.Checked };
        }
        /// <summary>
        /// Captures the curve editors too, then the plot-level fields, with the name trimmed.
        /// </summary>
        void CapturePlotEdit()
        {
            if (applying || editTarget == null) return;
            CaptureSeriesEdit();
            PlotEdits[editTarget] = new SavedPlot { Name = PlotName.Text.Trim(), Title = Title.Text, XTitle = XTitle.Text, YTitle = YTitle.Text, Y2Title = Y2Title.Text, Notes = Notes.Text,
                FontSize = (float)FontSize.Value, ShowLegend = Legend.Checked, LegendPosition = (Docking)LegendPosition.SelectedItem, LogX = LogX.Checked, AutoX = AutoX.Checked, AutoY = AutoY.Checked,
                XMinimum = (double)XMinimum.Value, XMaximum = (double)XMaximum.Value, YMinimum = (double)YMinimum.Value, YMaximum = (double)YMaximum.Value };
        }
        /// <summary>
        /// Captures the editors for the previous plot before switching to the new one. The editors
        /// then show that plot's pending edit if one exists, or else the plot itself. The curve
        /// list always comes from the plot's real series. The preview draws the stored plot, not
        /// the pending edit.
        /// </summary>
        void EditSelected() { if (refreshing) return; CapturePlotEdit(); SavedPlot plot = selectedPlot; editTarget = plot; editSeries = null; applying = true;
            try { Tabs.Enabled = plot != null; CurveList.Items.Clear();
                if (plot != null) { SavedPlot stored = PlotEdits.TryGetValue(plot, out stored) ? stored : plot;
                    PlotName.Text = stored.Name; Title.Text = stored.Title; XTitle.Text = stored.XTitle; YTitle.Text = stored.YTitle;
                    Y2Title.Text = stored.Y2Title; Notes.Text = stored.Notes; FontSize.Value = Clamp(stored.FontSize); Legend.Checked = stored.ShowLegend;
                    LegendPosition.SelectedItem = stored.LegendPosition; LogX.Checked = stored.LogX; AutoX.Checked = stored.AutoX; AutoY.Checked = stored.AutoY;
                    XMinimum.Value = Clamp(stored.XMinimum); XMaximum.Value = Clamp(stored.XMaximum);
                    YMinimum.Value = Clamp(stored.YMinimum); YMaximum.Value = Clamp(stored.YMaximum);
                    CurveList.Items.AddRange(plot.Series.Cast<object>().ToArray());
                    // This selection change happens while applying is set, so SelectedCurve
                    // ignores it. The SelectedCurve call after the finally block loads the first
                    // curve instead.
                    if (CurveList.Items.Count > 0) CurveList.SelectedIndex = 0; }
            } finally { applying = false; } ApplyAppearance.Enabled = plot != null; ShowSelectedRange(); SelectedCurve(); RefreshPreview(); ShowPending(); Items.Invalidate(); }
        /// <summary>
        /// Captures the previously loaded curve, then loads the newly selected one from its pending
        /// edit if one exists, or else from the series. The source label and unit always come from
        /// the real series.
        /// </summary>
        void SelectedCurve()
        {
            if (applying) return;
            CaptureSeriesEdit(); SavedPlotSeries value = selectedSeries; editSeries = value;
            ApplyCurve.Enabled = value != null;
            if (value == null) { SourceInfo.Text = "选择一条曲线后再显示样式。"; return; }
            applying = true; try
            {
                SavedPlotSeries stored; SavedPlotSeries output = SeriesEdits.TryGetValue(value, out stored) ? stored : value;
                CurveLabel.Text = output.Label; Type.SelectedItem = output.Type; selectedColor = output.Color; WidgetFactory.ColorButton(CurveColor, selectedColor);
                LineWidth.Value = output.Width; MarkerSize.Value = output.MarkerSize; Marker.SelectedItem = output.Marker;
                ShowCurve.Checked = output.Visible; RightAxis.Checked = output.RightAxis;
                SourceInfo.Text = (value.SourceLabel ?? "自定义曲线") + (string.IsNullOrEmpty(value.Unit) ? "" : "，单位：" + value.Unit);
            }
            finally { applying = false; }
        }
        /// <summary>
        /// Copies only plot-level appearance fields. Series, time range and source are left as they
        /// are on the target.
        /// </summary>
        static void CopyEdit(SavedPlot from, SavedPlot to)
        { to.Name = from.Name; to.Title = from.Title; to.XTitle = from.XTitle; to.YTitle = from.YTitle; to.Y2Title = from.Y2Title;
            to.Notes = from.Notes; to.FontSize = from.FontSize; to.ShowLegend = from.ShowLegend; to.LegendPosition = from.LegendPosition; to.LogX = from.LogX;
            to.AutoX = from.AutoX; to.AutoY = from.AutoY; to.XMinimum = from.XMinimum; to.XMaximum = from.XMaximum; to.YMinimum = from.YMinimum; to.YMaximum = from.YMaximum; }
        /// <summary>
        /// Builds a proposed library in which untouched plots are reused and edited plots are
        /// clones with their edits applied. Each clone is validated alone, so the error can name
        /// the plot, and then the whole list is validated. Library is replaced only if every check
        /// passes. On failure, pending edits stay, the message is shown, and false is returned.
        /// </summary>
        bool SavePlotEdits()
        {
            CapturePlotEdit();
            // The positions are recorded first because the selected objects may be replaced by
            // clones, so selection is restored by index afterwards.
            int selectedIndex = selectedPlot == null ? -1 : Library.IndexOf(selectedPlot);
            int curveIndex = selectedSeries == null ? -1 : selectedPlot.Series.IndexOf(selectedSeries);
            try
            {
                var proposed = new List<SavedPlot>();
                foreach (SavedPlot item in Library)
                {
                    SavedPlot edit;
                    bool changed = PlotEdits.TryGetValue(item, out edit);
                    if (!changed && !item.Series.Any(CurveHasEdit)) { proposed.Add(item); continue; }
                    SavedPlot clone = item.Clone(); if (changed) CopyEdit(edit, clone);
                    // Series edits are paired by position, so an edit for item.Series[i] is
                    // written onto clone.Series[i].
                    for (int i = 0; i < item.Series.Count; i++)
                        if (SeriesEdits.TryGetValue(item.Series[i], out SavedPlotSeries edited))
                        { SavedPlotSeries copy = clone.Series[i]; copy.Label = edited.Label; copy.Type = edited.Type; copy.Color = edited.Color; copy.Width = edited.Width; copy.MarkerSize = edited.MarkerSize; copy.Marker = edited.Marker; copy.Visible = edited.Visible; copy.RightAxis = edited.RightAxis; }
                    try { PlotRenderer.Validate(new List<SavedPlot> { clone }); }
                    catch (Exception ex) { throw new InvalidOperationException("“" + item.Name + "”的编辑无法保存：" + ex.Message, ex); }
                    proposed.Add(clone);
                }
                PlotRenderer.Validate(proposed); Library.Clear(); Library.AddRange(proposed); PlotEdits.Clear(); SeriesEdits.Clear(); Dirty.Clear(); editTarget = null; editSeries = null; RefreshList();
                if (selectedIndex >= 0 && selectedIndex < Library.Count) Items.SelectedIndex = selectedIndex;
                if (curveIndex >= 0 && curveIndex < CurveList.Items.Count) CurveList.SelectedIndex = curveIndex;
                return true;
            }
            catch (Exception ex) { SaveStatus(ex.Message); return false; }
        }
        /// <summary>
        /// Both apply buttons commit every pending edit of every plot, not only the fields on the
        /// current tab.
        /// </summary>
        void ApplyPlot() { SavePlotEdits(); }
        void ApplySelectedCurve() { SavePlotEdits(); }
        /// <summary>
        /// A read in progress counts as unsaved, so the owner does not treat the form as settled
        /// while data is loading.
        /// </summary>
        internal bool HasUnsavedEdits() { return reading || Dirty.Count > 0; }
        internal void CloseDialog() { closing = true; Close(); }
        /// <summary>
        /// Fails while a read runs or when pending edits do not validate. In that case the form is
        /// shown and activated so the user sees the reason.
        /// </summary>
        internal bool ValidateForSave() { bool value = !reading && SavePlotEdits(); if (!value) { if (!Visible) Show(); Activate(); if (reading) SaveStatus("请先等待当前时间范围读取完成或点击停止读取。"); } return value; }
        /// <summary>
        /// Moves the selected curve one place up (-1) or down (+1) in the plot's own list, right
        /// away. For example, the first curve with -1 is ignored. Pending style edits follow the
        /// object, since they are keyed by reference.
        /// </summary>
        void MoveSeries(int direction)
        {
            if (selectedSeries == null) return;
            int index = selectedPlot.Series.IndexOf(selectedSeries), next = index + direction;
            if (next < 0 || next >= selectedPlot.Series.Count) return;
            SavedPlotSeries item = selectedSeries; selectedPlot.Series.RemoveAt(index); selectedPlot.Series.Insert(next, item);
            EditSelected(); CurveList.SelectedIndex = next;
        }
        /// <summary>
        /// Clears the chart when there is no plot or the plot has no series. Otherwise it renders
        /// the plot and reports its series count and range.
        /// </summary>
        void RefreshPreview()
        {
            SavedPlot plot = selectedPlot;
            if (plot == null) { Preview.Series.Clear(); Preview.Titles.Clear(); Heading.Text="没有绘图"; SaveStatus("新建一条曲线后开始设置。"); return; }
            Heading.Text=plot.Name;
            if (plot.Series.Count==0) { Preview.Series.Clear(); Preview.Titles.Clear(); SaveStatus("在数据范围中添加曲线；曲线外观会显示原始值区间和当前范围内的变化。"); return; }
            PlotRenderer.Render(Preview, plot);
            SaveStatus(plot.Series.Count + " 条曲线；数据范围 " + plot.FromSeconds.ToString("0.######") + " - " + plot.ToSeconds.ToString("0.######") + " 秒。");
        }
        void Create(object o, EventArgs p) { CreateFromTimeRange(); }
        async void ImportSeries(object o, EventArgs p) { await ImportSeriesAsync(); }
        /// <summary>
        /// Pending edits are committed first. The second editor's result then replaces the plot at
        /// the same library index.
        /// </summary>
        void OpenEditor(object o, EventArgs p)
        {
            if (selectedPlot == null || !SavePlotEdits()) return;
            using (var editor = new PlotEditorForm2(selectedPlot, 0, null))
            {
                if (editor.ShowDialog(this) == DialogResult.OK)
                { int index = Library.IndexOf(selectedPlot); Library[index] = editor.Plot; RefreshList(); Items.SelectedIndex = index; }
            }
        }
        void Generate(object o, EventArgs p) { Run(() => Add(CurrentRecording())); }
        /// <summary>
        /// The copy goes through Add, so the 100-plot limit and validation apply to it as well.
        /// </summary>
        void DuplicatePlot(object o, EventArgs p)
        {
            Run(() =>
            {
                if (selectedPlot == null) return;
                SavedPlot copy = selectedPlot.Clone(); copy.Name += " 副本"; Add(copy);
            });
        }
        /// <summary>
        /// Removes the plot at once. Pending edits keyed to it remain, but SavePlotEdits only walks
        /// Library and clears them on its next success.
        /// </summary>
        void Remove(object o, EventArgs p) { if (selectedPlot != null) { Library.Remove(selectedPlot); RefreshList(); } }
        /// <summary>
        /// Index 2 is the range tab.
        /// </summary>
        void ShowRangeTab(object o, EventArgs p) { Tabs.SelectedIndex = 2; }
        void ExportImage(object o, EventArgs p) { Run(() => PlotRenderer.ExportImage(this, Preview)); }
        void SaveNow(object o, EventArgs p) { if (SavePlotEdits()) SaveRecording(); }
        /// <summary>
        /// Requests cancellation only. The running read's finally block resets the busy state.
        /// </summary>
        void CancelCurrent(object o, EventArgs p) { refreshCancellation?.Cancel(); }
        async void RefreshRange(object o, EventArgs p) { await RefreshRangeAsync(); }
        void ToggleAutoX(object o, EventArgs p) { XMinimum.Enabled = XMaximum.Enabled = !AutoX.Checked; }
        void ToggleAutoY(object o, EventArgs p) { YMinimum.Enabled = YMaximum.Enabled = !AutoY.Checked; }
        void ChooseColor(object o, EventArgs p)
        {
            using (var dialog = new ColorDialog { Color = selectedColor, FullOpen = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selectedColor = dialog.Color; WidgetFactory.ColorButton(CurveColor, selectedColor); EditedCurve();
            }
        }
        /// <summary>
        /// Every close attempt cancels a running read. Unless CloseDialog is closing the form, a
        /// user close or an owner close is cancelled and pending editor values are captured. A user
        /// close also hides the form, so the edits survive until it is shown again.
        /// </summary>
        void CheckClose(object o, FormClosingEventArgs p)
        {
            if (refreshCancellation != null) refreshCancellation.Cancel();
            if (closing) return;
            if (p.CloseReason == CloseReason.UserClosing || p.CloseReason == CloseReason.FormOwnerClosing)
            { p.Cancel = true; CapturePlotEdit(); if (p.CloseReason == CloseReason.UserClosing) Hide(); }
        }
        /// <summary>
        /// A clicked chart element opens a tab and focuses a field. A series opens the curve tab
        /// and selects that curve if its index is in range. An axis opens the axis tab. Anything
        /// else opens the first tab. Text fields get their contents selected for retyping.
        /// </summary>
        void SelectSeries(object o, ChartElementEventArgs p)
        {
            if (selectedPlot == null || reading) return;
            Tabs.SelectedIndex = p.Element == ChartElement.Series ? 1 : p.Element == ChartElement.XAxis || p.Element == ChartElement.LeftAxis || p.Element == ChartElement.RightAxis ? 3 : 0;
            if (p.Element == ChartElement.Series && p.ElementIndex >= 0 && p.ElementIndex < CurveList.Items.Count) CurveList.SelectedIndex = p.ElementIndex;
            Control focus = p.Element == ChartElement.Series ? CurveLabel : p.Element == ChartElement.Legend ? (Control)LegendPosition
                : p.Element == ChartElement.XAxis ? XTitle : p.Element == ChartElement.LeftAxis ? YTitle : p.Element == ChartElement.RightAxis ? Y2Title : Title;
            focus.Focus();
            TextBox text = focus as TextBox; if (text != null) text.SelectAll();
        }
        /// <summary>
        /// Removes the series from the plot at once. EditSelected then reloads the curve list.
        /// </summary>
        void DeleteSeries() { if (selectedSeries != null) { selectedPlot.Series.Remove(selectedSeries); EditSelected(); } }
        /// <summary>
        /// Fills the range boxes from the page's current range and unit. Nothing is read until the
        /// range is applied.
        /// </summary>
        void UseCurrentRange(object o, EventArgs p) { Tuple<double, double, int> range = TimeRange(); UseRange(range.Item1, range.Item2, range.Item3); }
        /// <summary>
        /// Converts the shown numbers from the previous unit to seconds, then into the new one. For
        /// example, 500 in a unit of 0.001 s, switched to a unit of 1 s, becomes 0.5 s and is shown
        /// as 0.5.
        /// </summary>
        void OnTimeUnitChanged(object o, EventArgs p)
        {
            if (settingRange || TimeUnits.SelectedIndex < 0) return;
            double lower = (double)FromTime.Value * TimeUnit.All[editedUnit].Seconds, upper = (double)ToTime.Value * TimeUnit.All[editedUnit].Seconds;
            UseRange(lower, upper, TimeUnits.SelectedIndex);
        }
        /// <summary>
        /// The X title uses the same pattern the constructor matches, so the unit can be recovered
        /// later. The X maximum is at least the minimum plus 1e-12, so a range of 2 to 2 s in a 1 s
        /// unit gives limits of 2 and 2.000000000001.
        /// </summary>
        void NewFromTimeRange()
        {
            Tuple<double, double, int> range = TimeRange(); TimeUnit unit = TimeUnit.All[range.Item3];
            Add(new SavedPlot { Name = "曲线 " + (Library.Count + 1), Title = "仿真结果", IsTimeSeries = true, Source = "仿真结果",
                FromSeconds = range.Item1, ToSeconds = range.Item2, TimeUnitIndex = range.Item3, XTitle = "时间 (" + unit.Symbol + ")", AutoX = false,
                XMinimum = range.Item1 / unit.Seconds, XMaximum = Math.Max(range.Item1 / unit.Seconds + 1e-12, range.Item2 / unit.Seconds), FontSize = 10f });
        }
        void OnFieldEdited(object o, EventArgs p)
        { EditedCurve(); }
        /// <summary>
        /// Lets SavePlotEdits skip cloning plots that have no pending series edit.
        /// </summary>
        bool CurveHasEdit(SavedPlotSeries o) { return SeriesEdits.ContainsKey(o); }
    }
}
