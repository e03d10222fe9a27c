/*
 * Lets the user compare several result variables as trends on one chart. CreateDragData packs a
 * variable into a SeriesPayload, and GetDropVariableId unpacks and checks it; mouse handlers on
 * both grids and drop handlers on both charts are wired in WireGridAndChartEvents. The accepted
 * variables live in plotSeries: RenderPlot turns them into a SavedPlot for PlotRenderer, and
 * RebuildComparedSeriesMenu turns them into the per-series drop-down. BuildToolStrip creates
 * comparedSeriesButton, clearSeriesButton and stackedLayoutButton and sets up the chart axes, so
 * it has to run before RenderPlot, which uses stackedLayoutButton without a null check. Removing a
 * series either re-renders or, when none remain, calls ResetPlot; both paths end by moving the
 * cursor marker to currentSample and invalidating both grids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace App.Results
{
    /// <summary>
    /// Results browser window: shows the variables of a result archive and plots them.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns null, so nothing gets dragged, when no archive is open, the variable is null, or
        /// no manifest variable satisfies the matcher built around it. The payload carries the
        /// reader instance itself along with the variable id, so the drop side can tell whether the
        /// drag started on the archive that is still open.
        /// </summary>
        private DataObject CreateDragData(ResultVariable variable)
        {
            ResultVariableMatcher matcher = new ResultVariableMatcher();
            matcher.variable = variable;
            if (archiveReader == null || matcher.variable == null ||
                !archiveReader.Manifest.Variables.Any(matcher.Matches)) { return null; }

            var data = new DataObject();
            data.SetData(typeof(SeriesPayload), new SeriesPayload(){Reader = archiveReader, VariableId = matcher.variable.Id});
            return data;
        }
        /// <summary>
        /// Yields the id to add to the comparison, or null to refuse the drop. A null data object,
        /// or one without a SeriesPayload, gives a null payload. A payload whose reader is not the
        /// same instance as archiveReader is refused, for example when another archive was opened
        /// after the drag began. So is a variable that matches a series already in plotSeries, or
        /// one the manifest no longer lists.
        /// </summary>
        private string GetDropVariableId(IDataObject data)
        {
            PayloadMatcher matcher = new PayloadMatcher();
            matcher.payload = (data?.GetData(typeof(SeriesPayload))) as SeriesPayload;
            if (matcher.payload == null || !ReferenceEquals(matcher.payload.Reader, archiveReader) || archiveReader == null ||
                plotSeries.Any(matcher.MatchesSeries) || !archiveReader.Manifest.Variables.Any(matcher.MatchesVariable))
            { return null; }

            return matcher.payload.VariableId;
        }
        private void WireGridAndChartEvents()
        {
            // Each pane gets its own GridDragHandlers object, so the press point and pending drag
            // state are kept separately for each grid.
            foreach (AnalysisPane pane in new[]{inputPane, outputPane})
            {
                GridDragHandlers gridHandlers = new GridDragHandlers();
                gridHandlers.Editor = this;
                gridHandlers.pane = pane;
                gridHandlers.start = Point.Empty;
                gridHandlers.pending = null;

                gridHandlers.pane.Grid.MouseDown += gridHandlers.OnGridMouseDown;
                gridHandlers.pane.Grid.MouseMove += gridHandlers.OnGridMouseMove;
                gridHandlers.pane.Grid.MouseUp += gridHandlers.OnGridMouseUp;
            }
            foreach (Chart chart in new[]{mainChart, overviewChart})
            {
                ChartDropHandlers dropHandlers = new ChartDropHandlers();
                dropHandlers.Editor = this;
                dropHandlers.chart = chart;
                // A control only raises the drag events below when AllowDrop is true.
                dropHandlers.chart.AllowDrop = true;
                // The same handler serves DragEnter and DragOver, so the drop effect is already
                // decided when the cursor first enters the chart, not only after it moves.
                DragEventHandler onDragOver = dropHandlers.OnDragOver;
                dropHandlers.chart.DragEnter += onDragOver;
                dropHandlers.chart.DragOver += onDragOver;
                dropHandlers.chart.DragLeave += dropHandlers.OnDragLeave;
                dropHandlers.chart.DragDrop += dropHandlers.OnDragDrop;
            }
        }
        private void UpdateSeriesDropDown()
        {
            // Before BuildToolStrip has created the button there is nothing to update;
            // clearSeriesButton is created right after it there, so it is not null-checked
            // separately.
            if (comparedSeriesButton == null) { return; }
            // The caption shows the current number of compared series between a prefix and a
            // suffix from the string table.
            comparedSeriesButton.Text = StringTable.StringAt552() + plotSeries.Count + StringTable.StringAt384();
            // Both buttons are enabled only while at least one series is plotted.
            comparedSeriesButton.Enabled = clearSeriesButton.Enabled = plotSeries.Count > 0;
        }
        private void ClearSeriesMenu()
        {
            // The items are copied to an array first because disposing a ToolStripItem removes it
            // from its owner's collection, which would otherwise change the collection during the
            // loop. Disposal also raises each item's Disposed event, which frees its swatch
            // bitmap.
            foreach (ToolStripItem item in comparedSeriesButton.DropDownItems.Cast<ToolStripItem>().ToArray())
            {
                item.Dispose();
            }
        }
        private void RebuildComparedSeriesMenu()
        {
            // The menu is rebuilt from scratch each time, so its items reflect the current order,
            // labels, visibility and axis side of plotSeries.
            ClearSeriesMenu();
            foreach (ComparedTrend trend in plotSeries)
            {
                // Each item gets its own handler object holding its series, so the four submenu
                // actions act on that series and not on whichever one the loop saw last.
                SeriesMenuHandlers handlers = new SeriesMenuHandlers();
                handlers.Editor = this;
                handlers.series = trend;
                SwatchDisposer disposer = new SwatchDisposer();
                // A 16 by 16 bitmap with a 12 by 4 bar drawn across its middle serves as the
                // colour sample in the menu.
                disposer.swatch = new Bitmap(16, 16);
                // With independent scales the swatch takes the colour ChartComposition gives the
                // series' index. Otherwise it uses the series' own colour, falling back to
                // SteelBlue while that is still empty; RenderPlot fills empty colours in from its
                // palette.
                using (Graphics graphics = Graphics.FromImage(disposer.swatch))
                using (SolidBrush brush = new SolidBrush(independentScales ? ChartComposition.GetSeriesColor(plotSeries.IndexOf(handlers.series))
                    : (handlers.series.Color.IsEmpty ? Color.SteelBlue : handlers.series.Color)))
                {
                    graphics.FillRectangle(brush, 2, 6, 12, 4);
                }
                // The label falls back to the variable id when the series label is blank or
                // whitespace, and a suffix depends on whether the series is currently visible.
                ToolStripMenuItem item = new ToolStripMenuItem(
                    (string.IsNullOrWhiteSpace(handlers.series.Label) ? handlers.series.Variable.Id : handlers.series.Label)
                    + (handlers.series.Visible ? StringTable.StringAt23() : StringTable.StringAt738()), disposer.swatch);
                item.Disposed += disposer.DisposeSwatch; // release the per-item swatch with the item
                item.DropDownItems.Add(StringTable.StringAt739(), null, new EventHandler(handlers.OnEditSeriesClicked));
                // The visibility and axis entries pick their text from the series' current Visible
                // and Right flags, so the menu has to be rebuilt after those change.
                item.DropDownItems.Add(handlers.series.Visible ? StringTable.StringAt741() : StringTable.StringAt740(), null, new EventHandler(handlers.OnToggleVisibleClicked));
                item.DropDownItems.Add(handlers.series.Right ? StringTable.StringAt743() : StringTable.StringAt742(), null, new EventHandler(handlers.OnToggleRightAxisClicked));
                item.DropDownItems.Add(StringTable.StringAt744(), null, new EventHandler(handlers.OnRemoveVariableClicked));
                comparedSeriesButton.DropDownItems.Add(item);
            }
        }
        private void RemoveSeriesById(string id)
        {
            // The matcher captures the id so that RemoveAll drops every series with that id, not
            // only the first.
            SeriesIdMatcher matcher = new SeriesIdMatcher();
            matcher.Id2 = id;
            // Any running trend load is cancelled before the list changes.
            trendLoadCancellation?.Cancel();
            plotSeries.RemoveAll(matcher.Matches);
            // Removing the last series resets the chart completely. RenderPlot would return early
            // on an empty list and leave the old chart contents in place.
            if (plotSeries.Count == 0) { ResetPlot(); return; }
            RenderPlot();
        }
        private void ResetPlot()
        {
            // Clears all comparison state: the series list, the custom chart's independent plot
            // and area bindings, the drawn series and titles, and the selected data.
            trendLoadCancellation?.Cancel();
            plotSeries.Clear();
            ((CustomChart)mainChart).independentPlot = null;
            ((CustomChart)mainChart).areaBindings.Clear();
            mainChart.Series.Clear();
            mainChart.Titles.Clear();
            // A single placeholder title from the string table replaces the old ones.
            mainChart.Titles.Add(StringTable.StringAt526());
            plotData = null;
            selectedVariable = null;
            keepComparison = false;
            // Dropping trendAppearance means the next RenderPlot starts from default titles and
            // layout instead of the user's saved edits.
            trendAppearance = null;
            // With the chart series now cleared, this call removes the cursor line and hides the
            // cursor, provided a current sample exists.
            UpdateCursorStripLine();
            UpdateSeriesDropDown();
            foreach (AnalysisPane pane in new[] { inputPane, outputPane })
            {
                pane.Grid.Invalidate();
            }
        }
        private void BuildToolStrip(ToolStrip toolStrip)
        {
            // One StartupTasks object backs every button and menu item created here, and the chart
            // drop-down is stored in its chart field.
            StartupTasks handlers = new StartupTasks();
            handlers.Editor = this;
            ToolStripButton exportButton = WidgetFactory.CreateToolButton(StringTable.StringAt745(), StringTable.StringAt414(), new EventHandler(handlers.OnAddSeriesClicked));

            // The button starts with a plain caption; UpdateSeriesDropDown at the end of this
            // method replaces it with the series count.
            comparedSeriesButton = new ToolStripDropDownButton(StringTable.StringAt522()) { ToolTipText = StringTable.StringAt746() };
            comparedSeriesButton.DropDownOpening += new EventHandler(handlers.OnSeriesMenuOpening);

            clearSeriesButton = new ToolStripButton(StringTable.StringAt747(), MenuIcons.GetMenuIcon(StringTable.StringAt135()),
                new EventHandler(handlers.OnClearClicked)) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = StringTable.StringAt748() };

            // The chart drop-down shows only its glyph. Its third entry and operationButton share
            // both their text and the OnEditLegendClicked handler, while its second entry and
            // syncButton share only their text.
            handlers.chart = new ToolStripDropDownButton(StringTable.StringAt749(), WidgetFactory.RenderGlyph(StringTable.StringAt391()))
            { DisplayStyle = ToolStripItemDisplayStyle.Image };
            handlers.chart.DropDownItems.Add(StringTable.StringAt750(), null, new EventHandler(handlers.OnEditDocumentClicked));
            handlers.chart.DropDownItems.Add(StringTable.StringAt751(), null, new EventHandler(handlers.OnAppearanceItemClicked));
            handlers.chart.DropDownItems.Add(StringTable.StringAt752(), null, new EventHandler(handlers.OnEditLegendClicked));
            handlers.chart.DropDownItems.Add(new ToolStripSeparator());
            handlers.chart.DropDownItems.Add(StringTable.StringAt753(), null, new EventHandler(handlers.OnCaptureClicked));
            handlers.chart.DropDownItems.Add(StringTable.StringAt390(), null, new EventHandler(handlers.OnExportImageClicked));
            handlers.chart.DropDownOpening += new EventHandler(handlers.OnDropDownOpening);

            ToolStripButton refreshButton = WidgetFactory.CreateToolButton(StringTable.StringAt617(), StringTable.StringAt754(), new EventHandler(handlers.OnRefreshClicked));
            ToolStripButton splitButton = WidgetFactory.CreateToolButton(StringTable.StringAt755(), StringTable.StringAt756(), new EventHandler(handlers.OnToggleSplitClicked));
            ToolStripButton syncButton = WidgetFactory.CreateToolButton(StringTable.StringAt751(), StringTable.StringAt757(), new EventHandler(handlers.OnAppearanceButtonClicked));
            stackedLayoutButton = WidgetFactory.CreateToolButton(StringTable.StringAt758(), StringTable.StringAt759(), new EventHandler(handlers.OnToggleStackedClicked)); stackedLayoutButton.Name = StringTable.StringAt760();
            ToolStripButton operationButton = WidgetFactory.CreateToolButton(StringTable.StringAt752(), StringTable.StringAt761(), new EventHandler(handlers.OnEditLegendClicked));
            ToolStripButton exportSeriesButton = WidgetFactory.CreateToolButton(StringTable.StringAt390(), StringTable.StringAt393(), new EventHandler(handlers.OnExportWithSeriesClicked));

            // The array order is the order the items appear on the toolstrip, with a separator
            // after the clear button.
            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                exportButton,
                comparedSeriesButton,
                clearSeriesButton,
                new ToolStripSeparator(),
                stackedLayoutButton,
                handlers.chart,
                syncButton,
                operationButton,
                exportSeriesButton,
                refreshButton,
                splitButton
            });
            toolStrip.Disposed += new EventHandler(handlers.OnToolStripDisposed);
            // Sets the count caption and disables the series and clear buttons while plotSeries is
            // empty.
            UpdateSeriesDropDown();
            // The cursor strip line starts on the first chart area; UpdateCursorStripLine later
            // moves it to the area of the first enabled series.
            mainChart.ChartAreas[0].AxisX.StripLines.Add(cursorLine);
            // Only the left axis draws major grid lines, so a second Y axis does not add a second
            // grid.
            mainChart.ChartAreas[0].AxisY2.MajorGrid.Enabled = false;
            mainChart.ChartAreas[0].AxisY2.LabelStyle.Format = StringTable.StringAt551();
            // Neither Y axis is forced to include zero, so small variations around a large value
            // are not flattened.
            mainChart.ChartAreas[0].AxisY.IsStartedFromZero = false;
            mainChart.ChartAreas[0].AxisY2.IsStartedFromZero = false;
            mainChart.Palette = ChartColorPalette.BrightPastel;
            // Put the legend below the plot so the plot can use the whole width.
            mainChart.Legends[0].Docking = Docking.Bottom;
            // MaximumAutoSize is a percentage of the chart, capping how much room a long legend
            // can take.
            mainChart.Legends[0].MaximumAutoSize = 28;
        }
        private void RenderPlot() // redraws the preview from the plotted series
        {
            // The range object is shared with every series view below, so all series are cut to
            // the same time window.
            TimeRange range = new TimeRange();
            range.MainWindow = this;
            bool stacked = ((CustomChart)mainChart).stackedLayout;
            // The stacked button state and the series count are refreshed even when nothing is
            // plotted.
            stackedLayoutButton.Checked = stacked;
            stackedLayoutButton.ToolTipText = stackedLayoutButton.AccessibleName = stacked ? StringTable.StringAt763() : StringTable.StringAt762();
            UpdateSeriesDropDown();
            if (plotSeries.Count == 0) { return; }
            // The first series becomes the form's current data and selected variable.
            plotData = plotSeries[0].Data;
            selectedVariable = plotSeries[0].Variable;
            range.from = timeRange.RangeStart;
            range.to = timeRange.RangeEnd;
            // An empty or inverted selection falls back to the whole archive, or to 0 to 1 s
            // without a reader. For example, a selection of 40 to 40 s in a 300 s archive becomes
            // 0 to 300.
            if (range.to <= range.from) { range.from = 0; range.to = archiveReader?.Manifest.DurationSeconds ?? 1; }

            // When no saved appearance exists, a default is used, with the series count in its
            // title, font size 9 and a bottom legend.
            SavedPlot plot = trendAppearance?.Clone() ?? new SavedPlot
            {
                Title = StringTable.StringAt764() + plotSeries.Count + StringTable.StringAt765(),
                FontSize = 9, LegendPosition = Docking.Bottom,
            };
            // Convert the saved tick length to the currently selected time unit.
            if (plot.XFormat != null)
            {
                // The interval was stored in the unit at TimeUnitIndex, so it is rescaled before
                // that index is overwritten below. For example, 2 at a 60 s unit shown in 1 s
                // units becomes 2 × 60 / 1 = 120.
                plot.XFormat.Interval *= TimeUnit.All[plot.TimeUnitIndex].Seconds / SelectedUnitSeconds();
            }
            // The series list is rebuilt from plotSeries on every render.
            plot.Series.Clear();
            plot.IsTimeSeries = true;
            // SelectedIndex is -1 when nothing is selected, which maps to the first unit.
            plot.TimeUnitIndex = Math.Max(0, timeUnitBox.SelectedIndex);
            plot.FromSeconds = range.from; plot.ToSeconds = range.to; plot.IndependentScales = independentScales;
            // The preview time axis is the current time selection, so keep
            // auto-fit off (a stale saved value must not widen the axis past the
            // selection).
            plot.AutoX = false;
            // Axis limits are in the selected unit, and the maximum stays at least 1e-12 above the
            // minimum so the axis never has zero width. For example, 30 to 90 s with a 60 s unit
            // gives 0.5 to 1.5.
            plot.XMinimum = range.from / SelectedUnitSeconds(); plot.XMaximum = Math.Max(plot.XMinimum + 1e-12, range.to / SelectedUnitSeconds());
            if (trendAppearance == null) // default display metadata; comes from the user's edits afterwards
            {
                plot.XTitle = StringTable.StringAt383() + SelectedUnitSymbol() + StringTable.StringAt384();
                // The left and right Y titles join, with a string-table separator, the distinct
                // values DelegateCache selects from the series it assigns to each side.
                plot.YTitle = string.Join(StringTable.StringAt175(), plotSeries.Where(DelegateCache.Instance.IsLeftSide)
                    .Select(DelegateCache.Instance.GetLeftUnit).Distinct());
                plot.Y2Title = string.Join(StringTable.StringAt175(), plotSeries.Where(DelegateCache.Instance.IsRightSide)
                    .Select(DelegateCache.Instance.GetRightUnit).Distinct());
            }
            else if ((plot.XTitle ?? StringTable.StringAt23()).StartsWith(StringTable.StringAt383())) { plot.XTitle = StringTable.StringAt383() + SelectedUnitSymbol() + StringTable.StringAt384(); }

            // Unset colors are assigned by position.
            Color[] palette =
                {
                    Color.FromArgb(65, 140, 240),
                    Color.FromArgb(252, 180, 65),
                    Color.FromArgb(224, 64, 10),
                    Color.FromArgb(5, 100, 146),
                    Color.FromArgb(191, 191, 191),
                    Color.FromArgb(26, 59, 105),
                    Color.FromArgb(255, 227, 130),
                    Color.FromArgb(18, 156, 221)
                };
            foreach (ComparedTrend trend in plotSeries)
            {
                TrendSeriesView view = new TrendSeriesView();
                view.Range = range;
                view.item = trend;
                SeriesValueReader reader = new SeriesValueReader();
                reader.Series = view;

                // The position is the number of series already added, wrapping after eight. The
                // colour is written back to the compared trend, so it stays the same on later
                // renders and in the menu swatch.
                if (reader.Series.item.Color.IsEmpty) { reader.Series.item.Color = palette[plot.Series.Count % palette.Length]; }

                // Only samples the view accepts as inside the shared range are kept. The same
                // index list feeds the X values, the Y values and the empty flags, so the three
                // arrays line up.
                int[] indices = Enumerable.Range(0, reader.Series.item.Data.Times.Length)
                    .Where(reader.Series.IsInRange).ToArray();
                reader.empty = indices.Select(reader.Series.IsInvalid).ToArray();
                // The series style is converted by name, so the trend style and PlotSeriesStyle
                // must share member names; Enum.Parse throws on a name missing from
                // PlotSeriesStyle.
                plot.Series.Add(new SavedPlotSeries
                {
                    VariableId = reader.Series.item.Variable.Id,
                    Unit = reader.Series.item.Variable.Unit,
                    Label = reader.Series.item.Label, Type = (PlotSeriesStyle)Enum.Parse(typeof(PlotSeriesStyle), reader.Series.item.Style.ToString()),
                    Width = reader.Series.item.Width, Dash = reader.Series.item.Dash,
                    ShowValues = reader.Series.item.ShowValues,
                    Trendline = reader.Series.item.Trendline, MovingAveragePeriod = reader.Series.item.MovingAveragePeriod,
                    Marker = reader.Series.item.Marker, MarkerSize = reader.Series.item.MarkerSize,
                    RightAxis = reader.Series.item.Right, Visible = reader.Series.item.Visible, Color = reader.Series.item.Color,
                    X = indices.Select(reader.Series.GetScaledTime).ToArray(),
                    Y = indices.Select(reader.GetValue).ToArray(),
                    Empty = reader.empty
                });
            }

            // RenderIndependent takes the chart as a CustomChart; the shared-scale renderer takes
            // the plain chart.
            if (independentScales) { PlotRenderer.RenderIndependent((CustomChart)mainChart, plot); } else { PlotRenderer.Render(mainChart, plot); }
            // The cursor is placed again after rendering so it follows the new first enabled
            // series.
            UpdateCursorStripLine();
            foreach (AnalysisPane pane in new[] { inputPane, outputPane })
            {
                pane.Grid.Invalidate();
            }
        }
        private void UpdateCursorStripLine() // marks the current sample on the time axis
        {
            // Without a current sample or any chart area, the cursor is left as it is.
            if (currentSample == null || mainChart.ChartAreas.Count == 0) { return; }
            if (mainChart.Series.Count == 0) // nothing left to plot: drop the cursor
            {
                // The strip line is removed only if present, and a CursorX position of NaN hides
                // the cursor.
                if (mainChart.ChartAreas[0].AxisX.StripLines.Cast<StripLine>().Contains(cursorLine))
                {
                    mainChart.ChartAreas[0].AxisX.StripLines.Remove(cursorLine);
                }
                mainChart.ChartAreas[0].CursorX.Position = double.NaN;
                return;
            }
            // Sample times are in seconds, while the axis uses the selected unit. For example, a
            // sample at 90 s with a 60 s unit sits at 1.5.
            cursorLine.IntervalOffset = currentSample.TimeSeconds / SelectedUnitSeconds();
            // The first series the DelegateCache predicate accepts decides the area; if there is
            // none, the first area is used.
            Series firstSeries = mainChart.Series.Cast<Series>().FirstOrDefault(DelegateCache.Instance.IsSeriesEnabled);
            ChartArea cursorArea = firstSeries == null ? mainChart.ChartAreas[0] : mainChart.ChartAreas[firstSeries.ChartArea]; // the cursor line lives on one area only
            // Every other area loses the strip line and its cursor, so in a layout with several
            // areas only one marker shows.
            foreach (ChartArea area in mainChart.ChartAreas)
            {
                if (!ReferenceEquals(area, cursorArea))
                {
                    if (area.AxisX.StripLines.Cast<StripLine>().Contains(cursorLine)) { area.AxisX.StripLines.Remove(cursorLine); }
                    area.CursorX.Position = double.NaN;
                }
            }
            // Adding only when absent keeps the same StripLine object from appearing twice in the
            // collection.
            if (!cursorArea.AxisX.StripLines.Cast<StripLine>().Contains(cursorLine))
            {
                cursorArea.AxisX.StripLines.Add(cursorLine);
            }
            cursorArea.CursorX.Position = currentSample.TimeSeconds / SelectedUnitSeconds();
            // The cursor takes the strip line's border colour so the two markers look the same.
            cursorArea.CursorX.LineColor = cursorLine.BorderColor;
            if (mainChart.Visible) { mainChart.Invalidate(); }
        }
        private void StyleButtons(FlowLayoutPanel panel)
        {
            // Applies one flat look to every Button in the panel. loopCheck is a CheckBox rather
            // than a Button, so both loops skip it and it is styled separately below.
            foreach (Button button in panel.Controls.OfType<Button>())
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.FromArgb(208, 219, 230);
                button.BackColor = Color.White;
                button.ForeColor = Color.FromArgb(42, 67, 91);
                button.Height = 28;
                button.Margin = new Padding(2);
                button.Padding = new Padding(5, 0, 5, 0);
                // stepBackButton, nextButton and buttons whose text contains a given string-table
                // entry get an icon name. For the latter, text starting with that entry gets one
                // end icon and other matches get the other; buttons with no icon keep their text
                // and normal width.
                string icon = button == stepBackButton ? StringTable.StringAt365() : (button == nextButton ? StringTable.StringAt366()
                    : (button.Text.Contains(StringTable.StringAt766()) ? (button.Text.StartsWith(StringTable.StringAt766())
                        ? StringTable.StringAt768() : StringTable.StringAt767()) : null));
                if (icon == null) { continue; }

                // Icon buttons lose their text and get a fixed 34 px width. Their accessible name
                // becomes the icon name plus a suffix, which the tooltip loop below reuses; each
                // bitmap is tracked in disposables.
                Bitmap image = CreateFilledIcon(icon);
                disposables.Add(image);
                button.Image = image;
                button.Text = StringTable.StringAt23();
                button.AutoSize = false;
                button.Width = 34;
                button.AccessibleName = icon + StringTable.StringAt769();
            }
            // The play and pause bitmaps are built once here; UpdatePlayImage only swaps between
            // them.
            playIcon = CreateFilledIcon(StringTable.StringAt770()); pauseIcon = CreateFilledIcon(StringTable.StringAt771());
            disposables.Add(playIcon); disposables.Add(pauseIcon);
            playPauseButton.TextImageRelation = TextImageRelation.ImageBeforeText; playPauseButton.AutoSize = false; playPauseButton.Width = 96;
            // The green background with white foreground matches CreateFilledIcon, which draws the
            // play and pause shapes in white.
            playPauseButton.BackColor = Color.FromArgb(24, 126, 102); playPauseButton.ForeColor = Color.White; playPauseButton.FlatAppearance.BorderSize = 0;
            loopCheck.FlatStyle = FlatStyle.Flat; loopCheck.FlatAppearance.BorderColor = Color.FromArgb(208, 219, 230);
            loopCheck.FlatAppearance.CheckedBackColor = Color.FromArgb(207, 238, 228); loopCheck.BackColor = Color.White; loopCheck.Height = 28;
            Bitmap gridImage = CreateOutlineIcon(StringTable.StringAt772());
            disposables.Add(gridImage);
            loopCheck.Image = gridImage;
            loopCheck.TextImageRelation = TextImageRelation.ImageBeforeText;
            // The loop toggle is inserted at position 5, or last when the panel has fewer
            // controls; after the Add, Count - 1 is at least zero.
            panel.Controls.Add(loopCheck); panel.Controls.SetChildIndex(loopCheck, Math.Min(5, panel.Controls.Count - 1));
            // Shows play or pause according to isPlaying right away.
            UpdatePlayImage();
            ToolTip toolTip = new ToolTip(); toolTip.SetToolTip(loopCheck, StringTable.StringAt773());
            foreach (Button button in panel.Controls.OfType<Button>())
            {
                // The play/pause button gets its own tooltip. Other buttons show their accessible
                // name, which this method sets only for icon buttons.
                toolTip.SetToolTip(button, button == playPauseButton ? StringTable.StringAt774() : button.AccessibleName);
            }
            // The tooltip component is tracked in disposables like the bitmaps.
            disposables.Add(toolTip);
        }
        private static Bitmap CreateOutlineIcon(string name)
        {
            // The two step icon names are drawn by CreateFilledIcon, so both factories return the
            // same filled shape for them.
            if (name == StringTable.StringAt365() || name == StringTable.StringAt366()) { return CreateFilledIcon(name); }
            // A 20 by 20 bitmap drawn with a 1.6 px antialiased pen with round caps, in the same
            // dark blue-grey as the button text.
            Bitmap bitmap = new Bitmap(20, 20);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Color.FromArgb(42, 67, 91), 1.6f))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                // A circle with a diagonal handle and a horizontal bar; the first of the two names
                // adds a vertical stroke, turning the bar into a plus.
                if (name == StringTable.StringAt368() || name == StringTable.StringAt370())
                {
                    graphics.DrawEllipse(pen, 3, 2, 11, 11); graphics.DrawLine(pen, 12, 12, 17, 17); graphics.DrawLine(pen, 6, 7.5f, 11, 7.5f);
                    if (name == StringTable.StringAt368()) { graphics.DrawLine(pen, 8.5f, 5, 8.5f, 10); }
                }
                else if (name == StringTable.StringAt357())
                {
                    // An upward chevron.
                    graphics.DrawLines(pen, new Point[]
                    {
                        new Point(5, 12),
                        new Point(10, 7),
                        new Point(15, 12)
                    });
                }
                else if (name == StringTable.StringAt375())
                {
                    // A vertical centre line with a chevron on each side pointing toward it.
                    graphics.DrawLine(pen, 10, 3, 10, 17);
                    graphics.DrawLines(pen, new Point[]
                    {
                        new Point(3, 7),
                        new Point(6, 10),
                        new Point(3, 13)
                    });
                    graphics.DrawLines(pen, new Point[]
                    {
                        new Point(17, 7),
                        new Point(14, 10),
                        new Point(17, 13)
                    });
                }
                else if (name == StringTable.StringAt772())
                {
                    // Two 130° arcs of one ellipse, each ending in a small arrowhead, form a
                    // circular pair of arrows; StyleButtons uses this shape for loopCheck.
                    graphics.DrawArc(pen, 3, 4, 14, 12, 205, 130);
                    graphics.DrawArc(pen, 3, 4, 14, 12, 25, 130);
                    graphics.DrawLines(pen, new Point[]
                    {
                        new Point(12, 3),
                        new Point(17, 6),
                        new Point(17, 2)
                    });
                    graphics.DrawLines(pen, new Point[]
                    {
                        new Point(8, 17),
                        new Point(3, 14),
                        new Point(3, 18)
                    });
                }
                else
                {
                    // Any other name gets a bracket on each side and a horizontal bar; one name
                    // also fills a blue 4 by 8 block in the middle.
                    graphics.DrawLines(pen, new Point[]
                    {
                        new Point(6, 4),
                        new Point(3, 4),
                        new Point(3, 16),
                        new Point(6, 16)
                    });
                    graphics.DrawLines(pen, new Point[]
                    {
                        new Point(14, 4),
                        new Point(17, 4),
                        new Point(17, 16),
                        new Point(14, 16)
                    });
                    graphics.DrawLine(pen, 7, 10, 13, 10);
                    if (name == StringTable.StringAt373()) { using (SolidBrush brush = new SolidBrush(Color.FromArgb(35, 104, 181))) { graphics.FillRectangle(brush, 8, 6, 4, 8); } }
                }
            }
            return bitmap;
        }
        private static Bitmap CreateFilledIcon(string name)
        {
            // Play and pause are drawn in white because the play button has a dark green
            // background; every other icon uses the text colour.
            Bitmap bitmap = new Bitmap(20, 20);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush brush = new SolidBrush(name == StringTable.StringAt770() || name == StringTable.StringAt771() ?
                Color.White : Color.FromArgb(42, 67, 91)))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (name == StringTable.StringAt771()) // Pause: two solid bars.
                {
                    graphics.FillRectangle(brush, 5, 4, 4, 12); graphics.FillRectangle(brush, 12, 4, 4, 12);
                }
                else if (name == StringTable.StringAt770()) // Play: a right-pointing triangle.
                {
                    graphics.FillPolygon(brush, new Point[] { new Point(6, 3), new Point(16, 10), new Point(6, 17) });
                }
                else // Step buttons: a left- or right-pointing triangle, plus a bar for the end buttons.
                {
                    // The stepBackButton icon and one end icon point left; every other name,
                    // including unknown ones, gets a right-pointing triangle.
                    bool pointsLeft = name == StringTable.StringAt365() || name == StringTable.StringAt768();
                    graphics.FillPolygon(brush, pointsLeft ? new Point[]
                    {
                        new Point(14, 4),
                        new Point(6, 10),
                        new Point(14, 16)
                    } : new Point[]
                    {
                        new Point(6, 4),
                        new Point(14, 10),
                        new Point(6, 16)
                    });
                    // The two end icons add a 2 px bar on the side the triangle points to, at x 3
                    // when pointing left and x 16 when pointing right.
                    if (name == StringTable.StringAt768() || name == StringTable.StringAt767()) { graphics.FillRectangle(brush, pointsLeft ? 3 : 16, 4, 2, 12); }
                }
            }
            return bitmap;
        }
        private void UpdatePlayImage() // while playing show the pause bars, otherwise the play triangle
        {
            // Before StyleButtons has built the icons, this does nothing.
            if (playIcon != null) { playPauseButton.Image = isPlaying ? pauseIcon : playIcon; }
        }
    }
}
