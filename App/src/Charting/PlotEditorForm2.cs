/*
 * Edits a cloned saved plot in a dialog that shows a live chart preview. The constructor builds
 * the controls on five tabs, fills them from the clone while the loading flag is set, and then
 * attaches change handlers. Most field edits call ScheduleRender, which restarts a 100 ms timer;
 * its tick calls Commit, which copies the form into Plot (the selected series through
 * CommitSeries) and re-renders the preview. Colour pickers and list actions call Commit directly.
 * While loading is set, ScheduleRender, CommitSeries, Commit and the list-selection handler all do
 * nothing, so filling controls from code never writes back into Plot.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Results;
using FENTEVIK.Player;

namespace Charting
{
    // Plot editor: preview at left; tabs at right for document, data, appearance, legend and axes.
    sealed class PlotEditorForm2 : Form
    {
        /// <summary>
        /// All editing writes to the value returned by plot.Clone(), and callers read the edited
        /// plot from here once the dialog closes with OK.
        /// </summary>
        internal readonly SavedPlot Plot;
        readonly CustomChart Preview;
        readonly ListBox SeriesList;
        readonly Label SeriesSubtitle;
        readonly TextBox SeriesLabel;
        readonly TextBox Title;
        readonly TextBox XTitle;
        readonly TextBox YTitle;
        readonly TextBox Y2Title;
        readonly ComboBox SeriesAxis;
        readonly ComboBox SeriesType;
        readonly ComboBox Marker;
        readonly ComboBox LegendPosition;
        readonly TabControl RightTabs;
        readonly ComboBox Trendline;
        readonly NumericUpDown MovingAverage;
        readonly ComboBox Dash;
        readonly CheckBox Values;
        readonly CheckBox ShowTitle;
        readonly CheckBox LogX;
        readonly CheckBox AutoX;
        readonly NumericUpDown XMinimum;
        readonly NumericUpDown XMaximum;
        readonly CheckBox ShowLegend;
        readonly CheckBox LegendInside;
        readonly CheckBox AutoY;
        readonly CheckBox AutoY2;
        readonly NumericUpDown YMinimum;
        readonly NumericUpDown YMaximum;
        readonly NumericUpDown Y2Minimum;
        readonly NumericUpDown Y2Maximum;
        readonly NumericUpDown LineWidth;
        readonly NumericUpDown MarkerSize;
        readonly NumericUpDown FontSize;
        readonly CheckBox SeriesVisible;
        readonly Button SeriesColor;
        readonly Button Apply;
        readonly Label Message;
        /// <summary>
        /// The series whose values are shown in the Data tab and that CommitSeries writes into. It
        /// is null when the list is empty, and it is cleared on purpose before remove and move
        /// reload the list.
        /// </summary>
        SavedPlotSeries selected;
        /// <summary>
        /// Set while code fills controls, so the change events this raises are not treated as user
        /// edits.
        /// </summary>
        bool loading;
        /// <summary>
        /// Debounce timer: each edit restarts it, so one Commit runs 100 ms after the last change
        /// in a burst instead of once per keystroke.
        /// </summary>
        readonly Timer timer;

        /// <summary>
        /// tab picks the starting page and is clamped to 0..3; request, if given, names a chart
        /// element to focus once the form is shown.
        /// </summary>
        internal PlotEditorForm2(SavedPlot plot, int tab = 0, ChartElementEventArgs request = null)
        {
            // Cloning comes first because later steps, such as the default axis formats below,
            // write into Plot.
            Plot = plot.Clone();
            Text = TextTranslator.Translate("Configure graph");
            Font = new Font(TextTranslator.Translate("ﺵﻮﻣ"), 9F);
            ClientSize = new Size(1380, 820);
            MinimumSize = new Size(1120, 680);
            StartPosition = FormStartPosition.CenterParent;
            Preview = new CustomChart { Dock = DockStyle.Fill };
            SeriesList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, DisplayMember = TextTranslator.Translate("Label"), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 48, BorderStyle = BorderStyle.None, AccessibleName = TextTranslator.Translate("Plot series") };
            SeriesSubtitle = new Label { AutoSize = true, ForeColor = WidgetFactory.Muted, Margin = new Padding(0, 8, 0, 6) };
            SeriesLabel = new TextBox();
            Title = new TextBox();
            XTitle = new TextBox();
            YTitle = new TextBox();
            Y2Title = new TextBox();
            SeriesAxis = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            SeriesType = WidgetFactory.Options(typeof(PlotSeriesStyle));
            LegendPosition = WidgetFactory.Options(typeof(Docking));
            Marker = WidgetFactory.Options(typeof(MarkerStyle));
            Trendline = WidgetFactory.Options(typeof(PlotTrendline));
            MovingAverage = WidgetFactory.Number(new decimal(2), new decimal(1000));
            Dash = WidgetFactory.Options(typeof(ChartDashStyle));
            Values = new CheckBox { Text = TextTranslator.Translate("Show values"), AutoSize = true };
            ShowTitle = new CheckBox { Text = TextTranslator.Translate("Title"), AutoSize = true };
            LogX = new CheckBox { Text = TextTranslator.Translate("Log x-axis"), AutoSize = true };
            AutoX = new CheckBox { Text = TextTranslator.Translate("Auto-scale X"), AutoSize = true };
            XMinimum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 9);
            XMaximum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 9);
            LineWidth = WidgetFactory.Number(new decimal(1), new decimal(12));
            FontSize = WidgetFactory.Number(new decimal(6), new decimal(48));
            MarkerSize = WidgetFactory.Number(decimal.Zero, new decimal(30));
            SeriesVisible = new CheckBox { Text = TextTranslator.Translate("Visible"), AutoSize = true };
            ShowLegend = new CheckBox { Text = TextTranslator.Translate("Legend"), AutoSize = true };
            LegendInside = new CheckBox { Text = TextTranslator.Translate("Region"), AutoSize = true };
            AutoY = new CheckBox { Text = TextTranslator.Translate("Auto-scale"), AutoSize = true };
            AutoY2 = new CheckBox { Text = TextTranslator.Translate("Auto-scale"), AutoSize = true };
            YMinimum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
            YMaximum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
            Y2Minimum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
            Y2Maximum = WidgetFactory.Number(decimal.MinValue, decimal.MaxValue, 6);
            SeriesColor = WidgetFactory.Button(TextTranslator.Translate("Pick"), false);
            Apply = WidgetFactory.Button(TextTranslator.Translate("OK"), true);
            Message = new Label { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(12), ForeColor = WidgetFactory.Muted };
            // The tick stops the timer before committing, so each burst of edits renders once and
            // the timer does not keep firing.
            timer = new Timer { Interval = 100 };
            timer.Tick += (_, __) => { timer.Stop(); Commit(); };
            Disposed += (_, __) => timer.Dispose();
            // FixedPanel.Panel2 keeps the tab side at its width when the form is resized; the
            // preview on the left takes up the change.
            var split = new SplitContainer { Dock = DockStyle.Fill, Size = ClientSize, SplitterDistance = 680, Panel1MinSize = 400, Panel2MinSize = 620, FixedPanel = FixedPanel.Panel2 };
            // The Fill preview is added before the Bottom message and the Top caption. WinForms
            // docks later-added controls first, so the preview gets the space they leave.
            split.Panel1.Controls.Add(Preview);
            split.Panel1.Controls.Add(Message);
            split.Panel1.Controls.Add(new Label { Text = TextTranslator.Translate("Preview"), Dock = DockStyle.Top, Height = 64, Padding = new Padding(16), ForeColor = WidgetFactory.Ink });
            RightTabs = new TabControl { Dock = DockStyle.Fill };
            TabPage document = new TabPage(TextTranslator.Translate("Document")), data = new TabPage(TextTranslator.Translate("Data")), appearance = new TabPage(TextTranslator.Translate("Appearance")), legend = new TabPage(TextTranslator.Translate("Legend"));
            // The Axes page is appended further down, so these four pages take indices 0 to 3.
            RightTabs.TabPages.AddRange(new[] { document, data, appearance, legend });
            var documentFields = WidgetFactory.Stack();
            documentFields.Controls.Add(WidgetFactory.Section(TextTranslator.Translate("Document")));
            documentFields.Controls.Add(ShowTitle);
            WidgetFactory.Field(documentFields, TextTranslator.Translate("Title"), Title);
            WidgetFactory.Field(documentFields, TextTranslator.Translate("Font Size"), FontSize);
            documentFields.Controls.Add(WidgetFactory.Section(TextTranslator.Translate("Colors")));
            AddColorButton(documentFields, TextTranslator.Translate("Marker"), () => Plot.TitleColor, value => Plot.TitleColor = value, Color.Black);
            AddColorButton(documentFields, TextTranslator.Translate("Mark"), () => Plot.ChartFill, value => Plot.ChartFill = value, Color.White);
            AddColorButton(documentFields, TextTranslator.Translate("Marker"), () => Plot.PlotFill, value => Plot.PlotFill = value, Color.White);
            document.Controls.Add(documentFields);
            var legendFields = WidgetFactory.Stack();
            legendFields.Controls.Add(ShowLegend);
            legendFields.Controls.Add(LegendInside);
            AddColorButton(legendFields, TextTranslator.Translate("Color"), () => Plot.LegendFill, value => Plot.LegendFill = value, Color.White);
            WidgetFactory.Field(legendFields, TextTranslator.Translate("Position"), LegendPosition);
            legendFields.Controls.Add(new Label { Text = TextTranslator.Translate("Legend settings apply to the saved plot."), AutoSize = true, ForeColor = WidgetFactory.Muted });
            legend.Controls.Add(legendFields);
            var dataSplit = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(680, 700), SplitterDistance = 220, Panel1MinSize = 200, Panel2MinSize = 300, FixedPanel = FixedPanel.Panel1 };
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44 };
            var remove = WidgetFactory.Button(TextTranslator.Translate("Remove"), false);
            // Pending edits go into the outgoing series before it is removed. Reload then selects
            // the first remaining series, and Commit re-renders. If the list becomes empty, Commit
            // shows the "Add at least one data series" message and disables OK.
            remove.Click += (_, __) => { CommitSeries(); if (selected != null) { Plot.Series.Remove(selected); selected = null; Reload(); Commit(); } };
            toolbar.Controls.Add(remove);
            // Builds the Up (-1) and Down (+1) buttons. direction is declared inside the loop, so
            // each click handler captures its own value.
            for (var m = 0; m < 2; m++)
            {
                var direction = m == 0 ? -1 : 1;
                var move = WidgetFactory.Button(direction < 0 ? TextTranslator.Translate("Up") : TextTranslator.Translate("Down"), false);
                move.Width = 36; move.AccessibleName = direction < 0 ? TextTranslator.Translate("Move selected series up") : TextTranslator.Translate("Move selected series down");
                move.Click += (_, __) => MoveSelected(direction); toolbar.Controls.Add(move);
            }
            // As in the preview panel, the Fill list is added before the docked toolbar and
            // caption, so it fills the space between them.
            dataSplit.Panel1.Controls.Add(SeriesList); dataSplit.Panel1.Controls.Add(toolbar); dataSplit.Panel1.Controls.Add(new Label { Text = TextTranslator.Translate("Data"), Dock = DockStyle.Top, Height = 32, Padding = new Padding(6) });
            var panel = WidgetFactory.Stack(); panel.Controls.Add(SeriesSubtitle); WidgetFactory.Field(panel, TextTranslator.Translate("Name"), SeriesLabel); SeriesAxis.Items.AddRange(new object[] { TextTranslator.Translate("Left"), TextTranslator.Translate("Right") }); WidgetFactory.Field(panel, TextTranslator.Translate("Axis"), SeriesAxis); panel.Controls.Add(SeriesVisible); WidgetFactory.Field(panel, TextTranslator.Translate("Type"), SeriesType); WidgetFactory.Field(panel, TextTranslator.Translate("Color"), SeriesColor); WidgetFactory.Field(panel, TextTranslator.Translate("Thickness"), LineWidth); WidgetFactory.Field(panel, TextTranslator.Translate("Marker"), Marker); WidgetFactory.Field(panel, TextTranslator.Translate("Marker Size"), MarkerSize); WidgetFactory.Field(panel, TextTranslator.Translate("Line"), Dash); panel.Controls.Add(Values); WidgetFactory.Field(panel, TextTranslator.Translate("Trend"), Trendline); WidgetFactory.Field(panel, TextTranslator.Translate("Marker"), MovingAverage); dataSplit.Panel2.Controls.Add(panel);
            data.Controls.Add(dataSplit);
            // Two-column table: row 0 is an 85-pixel header that spans both columns and holds the
            // X title box, and row 1 holds the left and right Y-axis cards.
            var statistics = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            statistics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            statistics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            statistics.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
            statistics.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var statisticsHeader = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
            statisticsHeader.Controls.Add(new Label { Text = Plot.IsTimeSeries ? TextTranslator.Translate("These statistics update automatically with the active plot bounds.") : TextTranslator.Translate("These statistics update with the plot bounds.") , AutoSize = true });
            XTitle.Width = 500;
            statisticsHeader.Controls.Add(XTitle);
            statistics.Controls.Add(statisticsHeader, 0, 0);
            statistics.SetColumnSpan(statisticsHeader, 2);
            // false builds the left card (YTitle, AutoY, YMinimum/YMaximum) in column 0, and true
            // builds the right card (the Y2 fields) in column 1.
            foreach (var isRight in new[] { false, true }) {
                var card = WidgetFactory.Stack();
                card.Controls.Add(WidgetFactory.Section(isRight ? TextTranslator.Translate("Right") : TextTranslator.Translate("Left")));
                WidgetFactory.Field(card, TextTranslator.Translate("Title"), isRight ? Y2Title : YTitle);
                card.Controls.Add(isRight ? AutoY2 : AutoY);
                WidgetFactory.Field(card, TextTranslator.Translate("Minimum"), isRight ? Y2Minimum : YMinimum);
                WidgetFactory.Field(card, TextTranslator.Translate("Maximum"), isRight ? Y2Maximum : YMaximum);
                statistics.Controls.Add(card, isRight ? 1 : 0, 1);
            }
            appearance.Controls.Add(statistics);
            split.Panel2.Controls.Add(RightTabs);
            Controls.Add(split);
            var cancel = WidgetFactory.Button(TextTranslator.Translate("Cancel"), false);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(WidgetFactory.Footer(Apply, cancel, TextTranslator.Translate("Changes update the preview immediately.")));
            // Escape presses cancel, whose DialogResult.Cancel closes the dialog without running
            // Commit.
            CancelButton = cancel;
            var axes = new TabPage(TextTranslator.Translate("Axes")); var axesHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            for (var i = 0; i < 3; i++) axesHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 3));
            // Missing formats are created and stored in Plot before AxisControl runs. Its handlers
            // capture these instances, so edits land in the objects the plot keeps.
            Plot.XFormat = Plot.XFormat ?? new PlotAxisFormat(); Plot.YFormat = Plot.YFormat ?? new PlotAxisFormat(); Plot.Y2Format = Plot.Y2Format ?? new PlotAxisFormat { MajorGrid = false, NumberFormat = TextTranslator.Translate("") };
            // Each axis column binds to its own format object; only the X column also receives the
            // shared LogX, AutoX and X range fields.
            axesHost.Controls.Add(AxisControl(TextTranslator.Translate("X"), Plot.XFormat, true), 0, 0); axesHost.Controls.Add(AxisControl(TextTranslator.Translate("Left"), Plot.YFormat, false), 1, 0); axesHost.Controls.Add(AxisControl(TextTranslator.Translate("Right"), Plot.Y2Format, false), 2, 0); axes.Controls.Add(axesHost); RightTabs.TabPages.Add(axes);
            // The value handlers are attached further down, but the flag still keeps Commit and
            // ScheduleRender inert during this fill.
            loading = true;
            Title.Text = Plot.Title;
            ShowTitle.Checked = Plot.ShowTitle;
            XTitle.Text = Plot.XTitle;
            YTitle.Text = Plot.YTitle;
            Y2Title.Text = Plot.Y2Title;
            FontSize.Value = (decimal)Plot.FontSize;
            ShowLegend.Checked = Plot.ShowLegend;
            LegendInside.Checked = Plot.LegendInside;
            LogX.Checked = Plot.LogX;
            AutoX.Checked = Plot.AutoX;
            // The X range passes through ToDecimalClamped; the Y values below are cast directly.
            XMinimum.Value = ToDecimalClamped(Plot.XMinimum);
            XMaximum.Value = ToDecimalClamped(Plot.XMaximum);
            LegendPosition.SelectedItem = Plot.LegendPosition;
            AutoY.Checked = Plot.AutoY;
            AutoY2.Checked = Plot.AutoY2;
            YMinimum.Value = (decimal)Plot.YMinimum;
            YMaximum.Value = (decimal)Plot.YMaximum;
            Y2Minimum.Value = (decimal)Plot.Y2Minimum;
            Y2Maximum.Value = (decimal)Plot.Y2Maximum;
            loading = false;
            // Ignored while Reload swaps the items. Otherwise the outgoing series first gets the
            // current field values, then the new selection's values are loaded into the fields.
            SeriesList.SelectedIndexChanged += (_, __) => { if (loading) return; CommitSeries(); selected = SeriesList.SelectedItem as SavedPlotSeries; LoadSelectedSeries(); };
            SeriesList.DrawItem += (_, e) =>
            {
                // A negative index is drawn for an empty list; there is no item to paint then.
                if (e.Index < 0) return;
                var item = (SavedPlotSeries)SeriesList.Items[e.Index];
                // Each 48-pixel row paints its own background: light blue when selected, white
                // otherwise.
                using (var background = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(221, 235, 251) : Color.White)) e.Graphics.FillRectangle(background, e.Bounds);
                // A short stroke in the series colour acts as a swatch, 7 to 21 pixels from the
                // left edge at 17 pixels down.
                using (var stroke = new Pen(item.Color, 3)) e.Graphics.DrawLine(stroke, e.Bounds.Left + 7, e.Bounds.Top + 17, e.Bounds.Left + 21, e.Bounds.Top + 17);
                // The first text line starts 28 pixels in, beside the swatch, and is 21 pixels
                // high. Math.Max keeps the width at least 1 when the list is narrower than 32
                // pixels.
                var primary = new Rectangle(e.Bounds.Left + 28, e.Bounds.Top + 5, Math.Max(1, e.Bounds.Width - 32), 21);
                TextRenderer.DrawText(e.Graphics, item.Label ?? TextTranslator.Translate("Data"), SeriesList.Font, primary, WidgetFactory.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                // Moves the same rectangle down one line (top + 26) for the secondary text: axis
                // side, unit or "values", and a hidden marker for series that are not visible.
                primary.Y += 21;
                TextRenderer.DrawText(e.Graphics, (item.RightAxis ? TextTranslator.Translate("Right") : TextTranslator.Translate("Left")) + TextTranslator.Translate(" · ") + (string.IsNullOrEmpty(item.Unit) ? TextTranslator.Translate("values") : item.Unit) + (item.Visible ? TextTranslator.Translate("") : TextTranslator.Translate(" · hidden")), SeriesList.Font, primary, WidgetFactory.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                e.DrawFocusRectangle();
            };
            // Writes the picked colour straight into the selected series and commits at once
            // instead of going through the timer; a cancelled dialog changes nothing.
            SeriesColor.Click += (_, __) => { if (selected == null) return; using (var dialog = new ColorDialog { Color = selected.Color, FullOpen = true }) { if (dialog.ShowDialog(this) == DialogResult.OK) { selected.Color = dialog.Color; WidgetFactory.ColorButton(SeriesColor, dialog.Color); Commit(); } } };
            var changed = new EventHandler((_, __) => ScheduleRender());
            // Every plain value field shares one handler that schedules a render. The event is
            // picked by control type, and controls matching none of the four types get no handler.
            foreach (Control control in new Control[] { Trendline, MovingAverage, Dash, Values, ShowTitle, LogX, AutoX, XMinimum, XMaximum, Title, XTitle, YTitle, Y2Title, SeriesLabel, FontSize, ShowLegend, LegendPosition, AutoY, SeriesAxis, SeriesType, Marker, LineWidth, MarkerSize, SeriesVisible, LegendInside, AutoY2, YMinimum, YMaximum, Y2Minimum, Y2Maximum })
            {
                var text = control as TextBox; var number = control as NumericUpDown; var check = control as CheckBox; var combo = control as ComboBox;
                if (text != null) text.TextChanged += changed; else if (number != null) number.ValueChanged += changed; else if (check != null) check.CheckedChanged += changed; else if (combo != null) combo.SelectedIndexChanged += changed;
            }
            // The dialog closes only if a final Commit succeeds; when rendering fails, the form
            // stays open with the error shown.
            Apply.Click += (_, __) => { if (Commit()) DialogResult = DialogResult.OK; };
            // Reload selects the first series. The selection handler runs with loading false, so
            // the series fields are filled from it.
            Reload();
            // The clamp keeps the index on the first four pages even when tab is out of range.
            RightTabs.SelectedIndex = Math.Max(0, Math.Min(3, tab));
            // The first render of the preview, which also sets whether OK is enabled.
            Commit();
            WidgetFactory.Polish(this);
            // Clicking an element in the preview jumps to the page and field that edit it.
            Preview.AddActivated((_, e) => ApplyRequest(e));
            // Focus is only meaningful once the form is visible, hence Shown. Without a request,
            // tab is turned into an element: 1 is Series, 2 is LeftAxis, 3 is Legend, and anything
            // else is Title.
            Shown += (_, __) => { if (request != null) ApplyRequest(request); else ApplyRequest(new ChartElementEventArgs { Element = tab == 1 ? ChartElement.Series : tab == 2 ? ChartElement.LeftAxis : tab == 3 ? ChartElement.Legend : ChartElement.Title }); };
        }

        internal void ApplyRequest(ChartElementEventArgs request)
        {
            // Switches to the page that GetElementOrder reports for the element.
            RightTabs.SelectedIndex = request.GetElementOrder();
            // A series index is applied only when it is in range. For example, ElementIndex 2 with
            // three series selects the third row, which loads its fields through the selection
            // handler.
            if (request.Element == ChartElement.Series && request.ElementIndex >= 0 && request.ElementIndex < SeriesList.Items.Count) SeriesList.SelectedIndex = request.ElementIndex;
            // Maps the element to the field that edits it, falling back to the plot title for any
            // other element.
            var control = request.Element == ChartElement.Series ? (Control)SeriesLabel : request.Element == ChartElement.Legend ? LegendPosition : request.Element == ChartElement.XAxis ? XTitle : request.Element == ChartElement.LeftAxis ? YTitle : request.Element == ChartElement.RightAxis ? Y2Title : Title;
            control.Focus();
            var text = control as TextBox;
            // Selecting the whole text lets typing replace the old value at once.
            if (text != null) text.SelectAll();
        }

        void Reload()
        {
            // Items are replaced under loading, so the selection changes caused by Clear and
            // AddRange reach neither CommitSeries nor LoadSelectedSeries.
            loading = true; SeriesList.Items.Clear(); SeriesList.Items.AddRange(Plot.Series.Cast<object>().ToArray()); loading = false;
            // Selecting index 0 after the flag is cleared fires the selection handler, which loads
            // the first series. With no series, the selection is cleared and OK is disabled.
            if (SeriesList.Items.Count > 0) SeriesList.SelectedIndex = 0; else { selected = null; Apply.Enabled = false; }
        }

        /// <summary>
        /// LoadSelectedSeries runs with loading set, so filling the fields does not trigger
        /// ScheduleRender or CommitSeries. The finally block clears the flag on the early return as well.
        /// </summary>
        void LoadSelectedSeries()
        {
            loading = true;
            try
            {
                if (selected == null) return;
                SeriesSubtitle.Text = TextTranslator.Translate("Data · ") + (String.IsNullOrEmpty(selected.Unit) ? TextTranslator.Translate("values") : selected.Unit);
                SeriesLabel.Text = selected.Label;
                SeriesAxis.SelectedIndex = selected.RightAxis ? 1 : 0;
                SeriesType.SelectedItem = selected.Type;
                Marker.SelectedItem = selected.Marker;
                LineWidth.Value = selected.Width;
                MarkerSize.Value = selected.MarkerSize;
                SeriesVisible.Checked = selected.Visible;
                Dash.SelectedItem = selected.Dash;
                Values.Checked = selected.ShowValues;
                Trendline.SelectedItem = selected.Trendline;
                MovingAverage.Value = selected.MovingAveragePeriod;
                MovingAverage.Enabled = selected.Trendline == PlotTrendline.MovingAverage;
                WidgetFactory.ColorButton(SeriesColor, selected.Color);
            }
            finally { loading = false; }
        }

        void CommitSeries()
        {
            // Skipped while fields are being filled, so values from a half-loaded series cannot be
            // written into it.
            if (loading || selected == null) return;
            selected.Label = SeriesLabel.Text;
            selected.RightAxis = SeriesAxis.SelectedIndex == 1;
            // The combo boxes hold the enum values themselves, so SelectedItem is unboxed straight
            // back to the enum type.
            selected.Type = (PlotSeriesStyle)SeriesType.SelectedItem;
            selected.Marker = (MarkerStyle)Marker.SelectedItem;
            selected.Width = (int)LineWidth.Value;
            selected.MarkerSize = (int)MarkerSize.Value;
            selected.Visible = SeriesVisible.Checked;
            selected.Dash = (ChartDashStyle)Dash.SelectedItem;
            selected.ShowValues = Values.Checked;
            selected.Trendline = (PlotTrendline)Trendline.SelectedItem;
            selected.MovingAveragePeriod = (int)MovingAverage.Value;
            // The period box is enabled only for the moving-average trendline; this is updated
            // here as well as on load so it follows edits.
            MovingAverage.Enabled = selected.Trendline == PlotTrendline.MovingAverage;
        }

        /// <summary>
        /// ToDecimalClamped converts a double for a NumericUpDown. Casting a double outside the decimal range
        /// throws, so such values are clamped instead; for example, 1e30 becomes Decimal.MaxValue.
        /// </summary>
        static decimal ToDecimalClamped(double value)
        {
            if (value >= (double)Decimal.MaxValue) return Decimal.MaxValue;
            if (value <= (double)Decimal.MinValue) return Decimal.MinValue;
            return (decimal)value;
        }

        void MoveSelected(int direction)
        {
            // For example, with three series, index 2 and direction +1 gives destination 3, which
            // is out of range and returns. Index 1 and direction -1 gives 0, so the item is
            // removed at 1 and inserted at 0.
            var index = SeriesList.SelectedIndex; var destination = index + direction;
            if (index < 0 || destination < 0 || destination >= Plot.Series.Count) return;
            // Pending edits are stored before the list is rearranged, since Reload refills the
            // fields from the plot.
            CommitSeries(); var item = Plot.Series[index]; Plot.Series.RemoveAt(index); Plot.Series.Insert(destination, item);
            // selected is cleared first, so the selection changes inside Reload find no stale
            // series to commit into. The moved series is then reselected at its new index and the
            // preview is re-rendered.
            selected = null; Reload(); SeriesList.SelectedIndex = destination; Commit();
        }

        /// <summary>
        /// AddColorButton adds a colour button bound to an ARGB int. A null stored colour opens the picker on
        /// the fallback colour. Choosing a colour writes it and commits immediately, bypassing the
        /// debounce timer.
        /// </summary>
        void AddColorButton(FlowLayoutPanel host, string text, Func<int?> read, Action<int> write, Color fallback)
        {
            var button = WidgetFactory.Button(text, false);
            button.Click += (_, __) => { using (var dialog = new ColorDialog { Color = Color.FromArgb(read() ?? fallback.ToArgb()), FullOpen = true }) { if (dialog.ShowDialog(this) == DialogResult.OK) { write(dialog.Color.ToArgb()); Commit(); } } };
            host.Controls.Add(button);
        }

        Control AxisControl(string title, PlotAxisFormat format, bool isX)
        {
            // Builds one axis column whose controls write straight into format and then schedule a
            // render. Commit does not read these controls; it relies on the values they already
            // stored.
            var fields = WidgetFactory.Stack();
            fields.Controls.Add(WidgetFactory.Section(title));
            ShowCheck(fields, TextTranslator.Translate("Labels"), format.ShowLabels, value => format.ShowLabels = value);
            ShowCheck(fields, TextTranslator.Translate("Major grid"), format.MajorGrid, value => format.MajorGrid = value);
            ShowCheck(fields, TextTranslator.Translate("Minor"), format.MinorGrid, value => format.MinorGrid = value);
            ShowCheck(fields, TextTranslator.Translate("Reverse"), format.Reversed, value => format.Reversed = value);
            // The interval box starts at 0 and has no upper bound of its own; the stored double is
            // clamped so it fits the decimal range.
            var step = WidgetFactory.Number(Decimal.Zero, Decimal.MaxValue, 9); step.Value = ToDecimalClamped(format.Interval);
            step.ValueChanged += (_, __) => { format.Interval = (double)step.Value; ScheduleRender(); };
            WidgetFactory.Field(fields, TextTranslator.Translate("Interval"), step);
            // An editable combo: the presets can be picked or any text up to 40 characters typed,
            // and each change is stored as the axis format.
            var numberFormat = new ComboBox { MaxLength = 40 };
            numberFormat.Items.AddRange(new object[] { TextTranslator.Translate("0.###"), TextTranslator.Translate("0.0"), TextTranslator.Translate("0"), TextTranslator.Translate("0.00E+00"), TextTranslator.Translate("HH:mm"), TextTranslator.Translate("MM-dd") });
            numberFormat.Text = format.NumberFormat ?? TextTranslator.Translate("");
            numberFormat.TextChanged += (_, __) => { format.NumberFormat = numberFormat.Text; ScheduleRender(); };
            WidgetFactory.Field(fields, TextTranslator.Translate("Format"), numberFormat);
            // The X range fields are placed only on non-time-series plots, matching the case in
            // which Commit reads them.
            if (isX && !Plot.IsTimeSeries) { fields.Controls.Add(LogX); fields.Controls.Add(AutoX); WidgetFactory.Field(fields, TextTranslator.Translate("Minimum"), XMinimum); WidgetFactory.Field(fields, TextTranslator.Translate("Maximum"), XMaximum); }
            return fields;
        }

        void ShowCheck(FlowLayoutPanel fields, string text, bool value, Action<bool> update)
        {
            // Starts from the current stored value, so the check box and the format agree before
            // any edit.
            var check = new CheckBox { Text = text, Checked = value, AutoSize = true };
            check.CheckedChanged += (_, __) => { update(check.Checked); ScheduleRender(); };
            fields.Controls.Add(check);
        }

        /// <summary>
        /// ScheduleRender restarts the debounce timer. It is ignored during loading, so programmatic field
        /// updates do not schedule a render.
        /// </summary>
        void ScheduleRender()
        {
            if (loading) return;
            timer.Stop();
            timer.Start();
        }

        /// <summary>
        /// Returns false and does nothing while loading. Otherwise it copies the series fields,
        /// then the plot-wide fields, updates which range fields are enabled, and renders.
        /// </summary>
        bool Commit()
        {
            if (loading) return false;
            CommitSeries();
            Plot.Title = Title.Text; Plot.ShowTitle = ShowTitle.Checked; Plot.XTitle = XTitle.Text; Plot.YTitle = YTitle.Text; Plot.Y2Title = Y2Title.Text; Plot.FontSize = (float)FontSize.Value;
            Plot.ShowLegend = ShowLegend.Checked; Plot.LegendPosition = (Docking)LegendPosition.SelectedItem;
            Plot.AutoY = AutoY.Checked; Plot.AutoY2 = AutoY2.Checked; Plot.YMinimum = (double)YMinimum.Value; Plot.YMaximum = (double)YMaximum.Value; Plot.Y2Minimum = (double)Y2Minimum.Value; Plot.Y2Maximum = (double)Y2Maximum.Value;
            Plot.LegendInside = LegendInside.Checked;
            // The X scale fields are read only for non-time-series plots, which are the only ones
            // that show them.
            if (!Plot.IsTimeSeries)
            {
                // The manual X range fields are disabled while auto-scaling is on.
                Plot.LogX = LogX.Checked; Plot.AutoX = AutoX.Checked; Plot.XMinimum = (double)XMinimum.Value; Plot.XMaximum = (double)XMaximum.Value; XMaximum.Enabled = XMinimum.Enabled = !AutoX.Checked;
            }
            // The Y and Y2 minimum and maximum fields are editable only when the matching
            // auto-scale box is unchecked.
            YMaximum.Enabled = YMinimum.Enabled = !AutoY.Checked; Y2Maximum.Enabled = Y2Minimum.Enabled = !AutoY2.Checked;
            // An empty series list is thrown as an error, so it uses the same path as a rendering
            // failure. On success, OK is enabled and the list is repainted so its rows show new
            // labels, colours and hidden state.
            try { if (Plot.Series.Count == 0) throw new InvalidOperationException(TextTranslator.Translate("Add at least one data series.")); PlotRenderer.Render(Preview, Plot); Apply.Enabled = true; Message.Text = TextTranslator.Translate("The preview matches the plot when it is saved."); SeriesList.Invalidate(); return true; }
            catch (Exception ex) { Apply.Enabled = false; Message.Text = ex.Message; return false; }
        }
    }
}
