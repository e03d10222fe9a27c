/*
 * Builds and drives the analysis area of the results window: the overview and trend chart tabs,
 * the two analysis panes with their section tabs, component grids and splitters, and the plot
 * windows opened from those grids. RefreshResults redraws captions, charts, grid headers and the
 * event list from archiveReader's manifest and currentSample. Every time shown goes through the
 * unit picked in timeUnitBox. UpdateSections picks a set of section tabs by whether the selected
 * id is one of the manifest's connections, and SectionMatches and FillComponentGrid filter
 * variable ids for the active section and lay them out as a size-by-group table. BuildAnalysisTabs
 * creates the panes' splits, grids and tab controls, so it has to run before the other pane
 * methods touch them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Charting;
using App.Strings;
using FENTEVIK.Player;
using FENTEVIK.Exchange;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        private void ResetPlayback()
        {
            // Stops both the timer and the play clock and clears isPlaying; playbackIndex is
            // incremented on every reset, and the play button's text and image are restored
            // afterwards.
            playbackIndex++; isPlaying = false; playbackTimer.Stop();
            playClock.Stop(); playPauseButton.Text = StringTable.StringAt397(); UpdatePlayImage();
        }
        /// <summary>ノード名・コンポーネント名を照合用に正規化する。</summary>
        private static string CanonicalName(string ay) { return KindNames.Canonical(ay); }

        /// <summary>フィルタ文字列がいずれかの名称に含まれるか。</summary>
        private static bool MatchesSearch(string ay, string az, string ba, string bb)
        {
            // An empty filter matches every row. Null names are replaced by a fallback string so
            // IndexOf is never called on null. The match is ordinal and case-insensitive, so the
            // filter may appear anywhere in any of the three names.
            if (ay.Length == 0) return true;
            return (az ?? StringTable.StringAt23()).IndexOf(ay, StringComparison.OrdinalIgnoreCase) >= 0
                || (ba ?? StringTable.StringAt23()).IndexOf(ay, StringComparison.OrdinalIgnoreCase) >= 0
                || (bb ?? StringTable.StringAt23()).IndexOf(ay, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>数値文字列を指定の桁数で整形する。数値でなければそのまま返す。</summary>
        private string FormatNumber(string ay)
        {
            // Null input gives a fixed placeholder instead of an exception.
            if (ay == null) return StringTable.StringAt474();
            double az;
            // Parsing uses the invariant culture with NumberStyles.Float, so "1.5e3" parses, but
            // "1,5" fails and is returned unchanged; NaN and infinities are also returned as their
            // original text.
            if (!double.TryParse(ay, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out az)
                || double.IsNaN(az) || double.IsInfinity(az)) return ay;
            // The format string is a table prefix followed by decimalPlaces, so the number of
            // digits follows that field.
            return az.ToString(StringTable.StringAt485() + decimalPlaces.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string NormalizeChoice(string ay)
        {
            // Two inputs map to themselves, two are mapped to other table entries, the placeholder
            // maps to itself, and anything else, null included, falls through to the default
            // entry.
            if (ay == StringTable.StringAt486()) return StringTable.StringAt486();
            if (ay == StringTable.StringAt487()) return StringTable.StringAt487();
            if (ay == StringTable.StringAt488()) return StringTable.StringAt490();
            if (ay == StringTable.StringAt489()) return StringTable.StringAt491();
            if (ay == StringTable.StringAt474()) return StringTable.StringAt474();
            return StringTable.StringAt492();
        }

        private void SetControlsEnabled(bool ay)
        {
            // The flag is stored before UpdateButtonStates and UpdateScriptsState are called.
            controlsEnabled = ay; UpdateButtonStates(); UpdateScriptsState(ay);
            // The welcome panel depends only on whether an archive is open, not on the enabled
            // flag.
            if (welcomePanel != null) welcomePanel.Visible = archiveReader == null;
            selectionBox.Enabled = playPauseButton.Enabled = nextButton.Enabled = speedBox.Enabled = timeRange.Enabled = ay;
            // The null check on startUpDown also guards endUpDown, so the range up-downs are only
            // touched when the first one exists.
            stepBackButton.Enabled = ay; if (startUpDown != null) startUpDown.Enabled = endUpDown.Enabled = ay;
        }

        private void ShowError(Exception ay)
        {
            // Playback is reset before the modal message box so it does not keep running behind
            // the dialog.
            ResetPlayback();
            MessageBox.Show(this, ay.Message, StringTable.StringAt410(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private double SelectedUnitSeconds()
        {
            // Index -1 (no selection) falls back to one second per unit; the index matches
            // TimeUnit.All because BuildUnitSelector fills the combo from that array in order.
            return timeUnitBox.SelectedIndex >= 0 ? TimeUnit.All[timeUnitBox.SelectedIndex].Seconds : 1.0;
        }

        private string SelectedUnitSymbol()
        {
            return timeUnitBox.SelectedIndex >= 0 ? TimeUnit.All[timeUnitBox.SelectedIndex].Symbol : StringTable.StringAt493();
        }

        private void BuildUnitSelector(FlowLayoutPanel ay)
        {
            timeUnitBox.Items.AddRange(TimeUnit.All);
            // The first entry is selected before the handler is attached on the last line, so this
            // initial selection does not trigger a refresh.
            timeUnitBox.SelectedIndex = 0;
            ay.Controls.Add(new Label { Text = StringTable.StringAt494(), AutoSize = true, Padding = new Padding(6, 6, 0, 0) });
            ay.Controls.Add(timeUnitBox);
            ToolTip az = new ToolTip();
            az.SetToolTip(timeUnitBox, StringTable.StringAt495());
            disposables.Add(az);
            // Changing the unit reruns the refresh handler so every formatted time, axis and
            // header is recomputed in the new unit.
            timeUnitBox.SelectedIndexChanged += OnRefreshClicked;
        }

        /// <summary>
        /// Seconds are divided by the unit length, then the separator and unit symbol are appended;
        /// for example, 7200 seconds with a 3600-second unit formats the value 2.
        /// </summary>
        private string FormatTime(double ay) { return (ay / SelectedUnitSeconds()).ToString(StringTable.StringAt496(), CultureInfo.InvariantCulture) + StringTable.StringAt497() + SelectedUnitSymbol(); }

        private void UpdateSummaryLabel()
        {
            if (archiveReader == null) return;
            string ay = ComponentsEnabledByDefault() ? StringTable.StringAt501() : StringTable.StringAt498() + (inputPaneButton.Enabled ? StringTable.StringAt500() : StringTable.StringAt499());
            // 30.4375 * 86400 is 2,629,800 seconds (365.25 / 12 days), so the extra suffix is only
            // added when the selected unit is at least that long.
            statusLabel2.Text = StringTable.StringAt502() + FormatTime(archiveReader.Manifest.SampleIntervalSeconds) + StringTable.StringAt503() + ay + StringTable.StringAt504()
                + (SelectedUnitSeconds() >= 30.4375 * 86400.0 ? StringTable.StringAt505() : StringTable.StringAt23());
        }

        private void RefreshResults()
        {
            // Range controls are updated before the null check, so they change even when no
            // archive or sample is loaded.
            UpdateRangeControls();
            if (archiveReader == null || currentSample == null) return;
            // The sample position is shown 1-based: currentIndex 0 in a 500-sample manifest reads
            // as 1 of 500.
            captionLabel.Text = StringTable.StringAt506() + FormatTime(currentSample.TimeSeconds) + StringTable.StringAt175() + FormatTime(archiveReader.Manifest.DurationSeconds)
                + StringTable.StringAt507() + (currentIndex + 1) + StringTable.StringAt223() + archiveReader.Manifest.SampleCount + StringTable.StringAt384();
            if (plotData != null && mainChart.Series.Count > 0)
            {
                // The X maximum is clamped to at least 1e-12, so an archive with zero duration
                // still gets a positive axis limit.
                CustomChart.SetSeriesPoints(mainChart.Series[0], plotData.Times.Select(ScaleToTime).ToArray(), plotData.Values); mainChart.ChartAreas[0].AxisX.Maximum = Math.Max(1e-12, archiveReader.Manifest.DurationSeconds / SelectedUnitSeconds()); mainChart.ChartAreas[0].AxisX.Title = StringTable.StringAt383() + SelectedUnitSymbol() + StringTable.StringAt384(); ((CustomChart)mainChart).DataChanged();
            }
            if (tagData != null && detailChart.Series.Count > 0)
            {
                // The detail chart's cursor is moved to the current sample time converted to the
                // selected unit.
                CustomChart.SetSeriesPoints(detailChart.Series[0], tagData.Times.Select(ScaleToPixels).ToArray(), tagData.Values); detailChart.ChartAreas[0].AxisX.Maximum = Math.Max(1e-12, archiveReader.Manifest.DurationSeconds / SelectedUnitSeconds()); detailChart.ChartAreas[0].AxisX.Title = StringTable.StringAt383() + SelectedUnitSymbol() + StringTable.StringAt384(); detailChart.ChartAreas[0].CursorX.Position = currentSample.TimeSeconds / SelectedUnitSeconds(); ((CustomChart)detailChart).DataChanged();
            }
            PlotData(mainChart, plotData); PlotData(detailChart, tagData);
            UpdateCursorStripLine();
            tagValuesGrid.Columns[0].HeaderText = StringTable.StringAt383() + SelectedUnitSymbol() + StringTable.StringAt384(); tagValuesGrid.Invalidate();
            // The hint is rewritten only if it contains the marker text: everything from the
            // marker onward is kept and the prefix is rebuilt with the current time.
            int ay = hintLabel.Text.IndexOf(StringTable.StringAt508(), StringComparison.Ordinal);
            if (ay >= 0) hintLabel.Text = (activeGroup.Kind == StringTable.StringAt509() ? StringTable.StringAt511() : StringTable.StringAt510()) + StringTable.StringAt512() + FormatTime(currentSample.TimeSeconds) + hintLabel.Text.Substring(ay);
            UpdateSummaryLabel();
            // The list is rebuilt from scratch: warnings come first with a null time, then events
            // sorted by ascending time, each carrying its time in seconds.
            eventList.Items.Clear();
            foreach (var bb in archiveReader.Manifest.Warnings) eventList.Items.Add(new TimeItem(StringTable.StringAt448() + bb, null));
            foreach (var be in archiveReader.Manifest.Events.OrderBy(bf => bf.TimeSeconds)) eventList.Items.Add(new TimeItem(FormatTime(be.TimeSeconds) + StringTable.StringAt449() + be.Severity + StringTable.StringAt450() + be.Message, be.TimeSeconds));
        }

        /// <summary>
        /// 「別ウィンドウで保存済みプロットを表示」の共通入口。引数なしなら今開いている表
        /// から最も自然な1変数を選んで表示する。
        /// 変数が取れなくてもウィンドウ自体は成分の全保存済みプロットを見る用に開く。
        /// </summary>
        private void OpenPlotWindow(FENTEVIK.Exchange.ResultVariable ay = null)
        {
            // Both an open reader and a session are required; without them no window opens.
            if (archiveReader == null || archiveSession == null) return;
            if (ay == null)
            {
                // When no variable is passed, the choice follows the context: the tags tab's
                // current row, then the active group's component grid in its component section,
                // then the sample grid. Each row index is checked against its backing list before
                // indexing.
                if (tagsTab != null && ReferenceEquals(((TabControl)tagsTab.Parent).SelectedTab, tagsTab) && gridView.CurrentCell != null && gridView.CurrentCell.RowIndex < annotations.Count)
                    ay = annotations[gridView.CurrentCell.RowIndex].Variable;
                else if (activeGroup.Section == StringTable.StringAt513() && activeGroup.Components.CurrentCell != null)
                {
                    var cell = activeGroup.Components.CurrentCell;
                    double aperture;
                    List<ResultEntry> entries;
                    List<SizeEntry> regs;
                    // Column 0 holds the size text written by FillComponentGrid, so only columns
                    // above 0 are variable cells, and the size is parsed back with the invariant
                    // culture.
                    if (cell.ColumnIndex > 0 && cell.RowIndex < activeGroup.ComponentRows.Count
                        && double.TryParse(Convert.ToString(activeGroup.ComponentRows[cell.RowIndex][0]), NumberStyles.Float, CultureInfo.InvariantCulture, out aperture)
                        && variablesByOwner.TryGetValue(Diagram.SelectedId, out entries) && sizesByGroup.TryGetValue(activeGroup.Kind + StringTable.StringAt514() + Diagram.SelectedId, out regs))
                    {
                        // 「開度」列の数値と一致するレジスタを特定する
                        SizeEntry reg = regs.FirstOrDefault(q => Math.Abs(q.Size - aperture) < 0.000005);
                        // Entries are grouped by the fourth slash-separated segment of their id
                        // and ordered numerically, which is the order FillComponentGrid uses for
                        // its columns, so column c maps to groups[c - 1].
                        var groups = entries.Where(e => MatchesSectionKind(e)).GroupBy(e => e.Variable.Id.Split('/')[3]).OrderBy(g => int.Parse(g.Key, CultureInfo.InvariantCulture)).ToArray();
                        // ColumnIndex <= groups.Length keeps groups[ColumnIndex - 1] in range.
                        if (reg != null && cell.ColumnIndex <= groups.Length)
                        {
                            // The register's own id supplies the bin in segment 3, and the cell's
                            // variable is the group entry whose segment 5 equals that bin; ids
                            // with fewer than six segments are skipped.
                            var bin = archiveReader.Manifest.Variables[reg.Index].Id.Split('/')[3];
                            ay = groups[cell.ColumnIndex - 1].FirstOrDefault(e => { var tokens = e.Variable.Id.Split('/'); return tokens.Length > 5 && tokens[5] == bin; })?.Variable;
                        }
                    }
                }
                else if (sampleGrid.CurrentCell != null && sampleGrid.CurrentCell.RowIndex < activeRows.Count)
                {
                    var row = activeRows[sampleGrid.CurrentCell.RowIndex];
                    // In that section column 3 shows the row's secondary variable, falling back to
                    // the primary one when it is null.
                    ay = activeGroup.Section == StringTable.StringAt293() && sampleGrid.CurrentCell.ColumnIndex == 3
                        ? row.SecondaryVariable ?? row.Variable : row.Variable;
                }
            }
            // With no variable chosen, the owner falls back to the diagram's selected id and the
            // window opens with a null variable id.
            var ownerId = (ay != null ? ay.OwnerId : null) ?? Diagram.SelectedId;
            var window = new HistogramForm(archiveSession.Path, archiveReader.Manifest, ay?.Id, ownerId, inputPaneButton.Checked, timeUnitBox.SelectedIndex);
            // 表示期間を本体の時間範囲と揃える。
            window.SetTimeRange(timeRange.RangeStart, timeRange.RangeEnd);
            // Plots saved in the window are forwarded to AddSavedPlot.
            window.PlotSaved += m => AddSavedPlot(m);
            // panelList holds only open windows: each one removes itself on FormClosed.
            panelList.Add(window);
            window.FormClosed += (bb, be) => panelList.Remove(window);
            // 保存済みプロット画面はモーダルにせず並行表示する。
            window.Show(this);
        }

        private void CloseAllPlots()
        {
            // A copy is iterated because closing a window raises FormClosed, which removes it from
            // panelList during the loop.
            foreach (var ba in panelList.ToArray())
                ba.Close();
        }

        /// <summary>
        /// テーブル系DataGridViewに「クリップボードへコピー」のコンテキストメニューを加える。
        /// </summary>
        private void AttachGridContextMenu(DataGridView ay)
        {
            ContextMenuStrip az = new ContextMenuStrip();
            // GetClipboardContent returns null when nothing is selected, so the clipboard is only
            // replaced when there is content.
            az.Items.Add(StringTable.StringAt515(), null, (bb, be) => { var content = ay.GetClipboardContent(); if (content != null) Clipboard.SetDataObject(content); });
            // The menu is suppressed for a grid with no columns and at most one row.
            az.Opening += (bb, be) => { if (ay.Columns.Count == 0 && ay.RowCount <= 1) be.Cancel = true; };
            ay.ContextMenuStrip = az;
        }

        /// <summary>
        /// 分割ペインの最小サイズと分割位置をペインの高さに合わせて制限する。
        /// </summary>
        private static void EnforceSplitMinimums(SplitContainer ay)
        {
            // Usable height is the client height minus the splitter bar.
            int az = ay.ClientSize.Height - ay.SplitterWidth;
            // Panes under 3 pixels, or with either panel collapsed, are left unchanged.
            if (az < 3 || ay.Panel1Collapsed || ay.Panel2Collapsed) return;
            // 小さいペインで負の値や不正な値が入らないようにする
            int ba = Math.Min(120, az / 3);
            // The minimum is a third of the height, capped at 120: a 300-pixel pane gets 100 and a
            // 600-pixel pane gets 120.
            ay.Panel1MinSize = ba; ay.Panel2MinSize = ba;
            if (ay.SplitterDistance < ba || ay.SplitterDistance > az - ba)
            {
                // An out-of-range splitter is moved to 40% of the height within the limits; for
                // 600 pixels, with a minimum of 120, it lands at 240.
                ay.SplitterDistance = Math.Max(ba, Math.Min(az - ba, (int)(az * 0.4)));
            }
        }

        /// <summary>
        /// 2つの分析ペインの上側の表示/非表示を連動して切り替える。
        /// </summary>
        private void SetPanelsCollapsed(bool ay)
        {
            foreach (AnalysisPane pane in new[] { inputPane, outputPane })
            {
                pane.Split.Panel1Collapsed = ay;
                // EnforceSplitMinimums returns early while a panel is collapsed, so it is rerun on
                // expanding to fit the size the pane has now.
                if (!ay) EnforceSplitMinimums(pane.Split);
            }
            if (collapsePanelsButton != null)
            {
                collapsePanelsButton.Checked = ay;
                // The button's text, tooltip and accessible name all get the same string for the
                // current state.
                collapsePanelsButton.ToolTipText = collapsePanelsButton.AccessibleName = collapsePanelsButton.Text = ay ? StringTable.StringAt517() : StringTable.StringAt516();
            }
        }

        private void BuildAnalysisTabs(TabPage ay, FlowLayoutPanel az)
        {
            // Sets up, in order, the overview tab with its toolbar, the trend tab, each pane's
            // grids and splitter, and then the grid and chart events.
            Diagram.CanMoveUnits = true;
            BuildAnalysisPanes();
            // The tab control is also stored in chartTabs.
            TabControl analyses = chartTabs = new TabControl { Dock = DockStyle.Fill };
            TabPage ba = new TabPage(StringTable.StringAt518());
            ba.Controls.Add(overviewChart); ba.Controls.Add(hintLabel);
            ToolStrip bc = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
            collapsePanelsButton = WidgetFactory.CreateToolButton(StringTable.StringAt516(), StringTable.StringAt519(), (be, bb) => SetPanelsCollapsed(collapsePanelsButton.Checked)); collapsePanelsButton.CheckOnClick = true;
            bc.Items.Add(collapsePanelsButton);
            ToolStripComboBox units = sizeUnitBox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 110 };
            units.Items.AddRange(new object[] { StringTable.StringAt306(), StringTable.StringAt308() }); units.SelectedIndex = 0;
            ToolStripButton components = componentCurvesButton = WidgetFactory.CreateToolButton(StringTable.StringAt513(), StringTable.StringAt520(), null); components.CheckOnClick = true;
            components.ToolTipText = StringTable.StringAt521();
            // The units combo switches the size axis (sizesInMva) and the toggle the component curves
            // (aggregateMode); both are saved in the layout as SizesInMillimeters and ComponentCurves.
            AnalysisHandlers handlers = new AnalysisHandlers { mainForm = this, units = units, components = components, analyses = analyses };
            // The same handlers object serves the unit combo, the component toggle and every
            // pane's section tabs.
            units.SelectedIndexChanged += handlers.OnUnitsChanged;
            components.CheckedChanged += handlers.OnComponentsToggled;
            bc.Items.Add(units); bc.Items.Add(components);
            overviewSeriesButton = new ToolStripDropDownButton(StringTable.StringAt522()) { Enabled = false, ToolTipText = StringTable.StringAt523() };
            // Images on the dropdown items are disposed together with the button.
            overviewSeriesButton.Disposed += (be, bb) => { foreach (ToolStripItem item in overviewSeriesButton.DropDownItems) if (item.Image != null) item.Image.Dispose(); };
            bc.Items.Add(overviewSeriesButton);
            ba.Controls.Add(bc);
            TabPage trendTab = new TabPage(StringTable.StringAt524());
            trendTab.Controls.Add(mainChart);
            ToolStrip bd = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            trendTab.Controls.Add(bd);
            BuildToolStrip(bd);
            analyses.TabPages.Add(ba); analyses.TabPages.Add(trendTab);
            foreach (AnalysisPane pane in new[] { inputPane, outputPane })
            {
                pane.TableHost = new Panel { Dock = DockStyle.Fill };
                pane.TableHost.Controls.Add(pane.Grid); pane.TableHost.Controls.Add(pane.Empty);
                // The component grid runs in virtual mode: values come from pane.ComponentRows on
                // demand, and FillComponentGrid sets RowCount to match.
                pane.Components = new AccessibleDataGridView { Dock = DockStyle.Fill, ReadOnly = true, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, Visible = false, AccessibleName = pane.Kind + StringTable.StringAt525() };
                pane.Components.RowTemplate.Height = 22;
                pane.Components.DefaultCellStyle.BackColor = pane.Kind == StringTable.StringAt462() ? Color.LightBlue : Color.White;
                // CellValueGetter returns the string form of the same cell that CellValueNeeded
                // supplies.
                pane.Components.CellValueGetter = (r, c) => Convert.ToString(pane.ComponentRows[r][c]);
                pane.Components.CellValueNeeded += (s, e) => { e.Value = pane.ComponentRows[e.RowIndex][e.ColumnIndex]; };
                AttachGridContextMenu(pane.Components);
                pane.TableHost.Controls.Add(pane.Components);
                pane.Sections = new TabControl { Dock = DockStyle.Fill };
                // Tag holds the untranslated section key, and the tab text is used only when Tag
                // is absent. The shared table host moves into the selected tab and the rows are
                // rebuilt for the new section.
                pane.Sections.SelectedIndexChanged += new ComponentGridSource { pane = pane, Form = handlers }.OnTabSelected;
                // The splitter starts at 300 of 600 pixels with 120-pixel minimums; SizeChanged
                // re-clamps these whenever the pane is resized.
                pane.Split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Size = new System.Drawing.Size(480, 600), SplitterDistance = 300, Panel1MinSize = 120, Panel2MinSize = 120 };
                pane.Split.SizeChanged += (s, e) => EnforceSplitMinimums(pane.Split);
                pane.Split.Panel1.Controls.Add(pane.Sections);
                pane.ChartHost = new Panel { Dock = DockStyle.Fill };
                pane.Split.Panel2.Controls.Add(pane.ChartHost);
                pane.Page.Controls.Add(pane.Split);
            }
            // The chart tabs are placed in the active group's chart host, and that group's split
            // becomes sideSplitter.
            activeGroup.ChartHost.Controls.Add(analyses); sideSplitter = activeGroup.Split;
            foreach (AnalysisPane pane in new[] { inputPane, outputPane })
            {
                // Double-clicks on the header row (index -1) are ignored; data rows open a plot
                // window for the variable chosen from the context.
                pane.Grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenPlotWindow(null as ResultVariable); };
            }
            WireGridAndChartEvents();
            mainChart.Titles.Add(StringTable.StringAt526());
        }

        private void FillComponentGrid(AnalysisPane ay, string az, string ba)
        {
            // Rows are cleared first, so missing owner or size data leaves an empty grid with
            // RowCount 0.
            ay.ComponentRows.Clear();
            List<ResultEntry> entries;
            List<SizeEntry> sizes;
            if (!variablesByOwner.TryGetValue(az, out entries) || !sizesByGroup.TryGetValue(ay.Kind + StringTable.StringAt514() + az, out sizes)) { ay.Components.RowCount = 0; return; }
            // Only ids in the current section with exactly seven segments are kept, grouped by
            // segment 3 and ordered numerically. For example, an id a/b/c/2/X/15/v falls in group
            // 2, names column X and holds bin 15.
            var groups = entries.Where(q => SectionMatches(ay.Section, q.Variable.Id))
                .Select(q => new { E = q, Tokens = q.Variable.Id.Split('/') })
                .Where(x => x.Tokens.Length == 7)
                .GroupBy(x => x.Tokens[3])
                .OrderBy(g => int.Parse(g.Key, CultureInfo.InvariantCulture)).ToArray();
            var cols = new List<string> { StringTable.StringAt306() };   // 開度列
            // Each header is the group's name plus the current value of the entry with that name,
            // or a fallback suffix when no such entry exists.
            foreach (var g in groups) { var name = g.First().Tokens[4]; var entry = entries.FirstOrDefault(q => q.Variable.Name == name && SectionMatches(ay.Section, q.Variable.Id)); cols.Add(name + (entry == null ? StringTable.StringAt529() : StringTable.StringAt527() + FormatPercent(currentSample.Values[entry.Index]) + StringTable.StringAt528())); }
            var grid = ay.Components;
            // Columns are recreated only when their count changes; otherwise only headers and sort
            // mode are updated in place.
            if (grid.Columns.Count != cols.Count) { grid.RowCount = 0; grid.Columns.Clear(); for (int i = 0; i < cols.Count; i++) grid.Columns.Add(StringTable.StringAt351() + i, cols[i]); }
            for (int i = 0; i < cols.Count; i++) { grid.Columns[i].HeaderText = cols[i]; grid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable; }
            // Each group becomes a lookup from the segment 5 bin to its entry; ToDictionary throws
            // if one group holds two ids with the same bin.
            var at = groups.Select(g => g.ToDictionary(x => int.Parse(x.Tokens[5], CultureInfo.InvariantCulture), x => x.E)).ToArray();
            // Rows run from the largest size down, one per size register, with each register's bin
            // taken from segment 3 of its variable id.
            foreach (var reg in sizes.OrderByDescending(q => q.Size))
            {
                var bin = int.Parse(archiveReader.Manifest.Variables[reg.Index].Id.Split('/')[3], CultureInfo.InvariantCulture);
                var size = reg.Size.ToString(StringTable.StringAt530(), CultureInfo.InvariantCulture);
                // The filter is tested against the size text and all column headers joined, so a
                // filter that matches any header keeps every row.
                if (!MatchesSearch(ba, size, string.Join(StringTable.StringAt497(), cols), StringTable.StringAt531())) continue;
                var row = new object[cols.Count]; row[0] = size;
                // Groups without the row's bin show the placeholder.
                for (int c = 0; c < at.Length; c++) { ResultEntry found; row[c + 1] = at[c].TryGetValue(bin, out found) ? FormatPercent(currentSample.Values[found.Index]) : StringTable.StringAt474(); }
                ay.ComponentRows.Add(row);
            }
            // RowCount is set only after the rows exist, so CellValueNeeded never indexes past
            // ComponentRows.
            grid.RowCount = ay.ComponentRows.Count; grid.Invalidate();
        }

        private void UpdateSections(AnalysisPane ay, string az)
        {
            // An id found among the manifest's connections gets the station set of four tabs; any
            // other id gets the other set.
            bool aStation = archiveReader.Manifest.Connections.Any(k => k.Id == az);
            string sections = aStation ? StringTable.StringAt533() : StringTable.StringAt532();
            // If the same set is already shown, the tabs and their selection are kept.
            if (ay.SectionOwner == sections) return;
            ay.SectionOwner = sections; ay.Sections.TabPages.Clear();
            foreach (string cs in aStation ? new[] { StringTable.StringAt537(), StringTable.StringAt293(), StringTable.StringAt513(), StringTable.StringAt538() } : new[] { StringTable.StringAt534(), StringTable.StringAt318(), StringTable.StringAt535(), StringTable.StringAt536() })
                ay.Sections.TabPages.Add(new TabPage(TextTranslator.Translate(cs)) { Tag = cs });
            // The active section key comes from Tag, or from the tab text if Tag is missing, and
            // the shared table host moves into the first tab.
            ay.Sections.SelectedIndex = 0; ay.Section = ay.Sections.TabPages[0].Tag as string ?? ay.Sections.TabPages[0].Text;
            ay.Sections.TabPages[0].Controls.Add(ay.TableHost);
            ay.Grid.Columns[StringTable.StringAt432()].HeaderText = StringTable.StringAt539(); ay.Grid.Columns[StringTable.StringAt435()].HeaderText = ay.Kind == StringTable.StringAt509() ? StringTable.StringAt540() : StringTable.StringAt315();
        }

        private static bool SectionMatches(string ay, string az)
        {
            // Sections are recognised by substrings of the variable id, tested in order with the
            // first match winning; two of the tests ignore case, and any unknown section falls
            // through to the last test.
            if (ay == StringTable.StringAt537()) return az.Contains(StringTable.StringAt291());
            if (ay == StringTable.StringAt293()) return az.Contains(StringTable.StringAt541());
            if (ay == StringTable.StringAt513()) return az.Contains(StringTable.StringAt542()) || az.Contains(StringTable.StringAt543());
            if (ay == StringTable.StringAt538()) return az.Contains(StringTable.StringAt544());
            if (ay == StringTable.StringAt318()) return az.Contains(StringTable.StringAt545());
            if (ay == StringTable.StringAt535()) return az.Contains(StringTable.StringAt546()) || az.IndexOf(StringTable.StringAt547(), StringComparison.OrdinalIgnoreCase) >= 0
                || az.IndexOf(StringTable.StringAt548(), StringComparison.OrdinalIgnoreCase) >= 0;
            if (ay == StringTable.StringAt536()) return az.Contains(StringTable.StringAt549());
            return az.Contains(StringTable.StringAt283());
        }

        private void SyncGridControls()
        {
            // isRefreshing is set while the controls are written, and the method returns at once
            // if it is already set, so re-entry from their change events ends immediately.
            if (showGridItem == null || isRefreshing) return;
            isRefreshing = true;
            try
            {
                showGridItem.Checked = Diagram.ShowGrid;
                snapItem.Checked = Diagram.Snap;
                // The grid size is clamped to the input's range because NumericUpDown.Value throws
                // outside Minimum to Maximum.
                gridSizeInput.Value = Math.Max(gridSizeInput.Minimum, Math.Min(gridSizeInput.Maximum, (decimal)Diagram.GridSize));
                // The text is rewritten in the current culture to match the clamped value.
                gridSizeInput.Text = gridSizeInput.Value.ToString(CultureInfo.CurrentCulture);
            }
            finally { isRefreshing = false; }
        }

        private static System.Windows.Forms.DataVisualization.Charting.Chart CreateTrendChart(string ay, string az, bool ba)
        {
            var chart = new CustomChart { Dock = DockStyle.Fill, BackColor = Color.White, AccessibleName = ba ? StringTable.StringAt293() : StringTable.StringAt524() };
            var area = new ChartArea(StringTable.StringAt550()); area.AxisX.Title = ay; area.AxisY.Title = az;
            area.AxisX.IsLogarithmic = false; area.AxisX.MajorGrid.LineColor = area.AxisY.MajorGrid.LineColor = System.Drawing.Color.Gainsboro;
            area.AxisX.LabelStyle.Format = area.AxisY.LabelStyle.Format = StringTable.StringAt551();
            // With ba set, the axes are fixed at 1 to 1e6 on X and 0 to 100 on Y.
            if (ba) { area.AxisX.Minimum = 1; area.AxisX.Maximum = 1e6; area.AxisY.Minimum = 0; area.AxisY.Maximum = 100; }
            area.AxisX.TitleFont = area.AxisY.TitleFont = new System.Drawing.Font(StringTable.StringAt121(), 8.0F); area.AxisX.LabelStyle.Font = area.AxisY.LabelStyle.Font = new System.Drawing.Font(StringTable.StringAt121(), 8.0F);
            chart.Padding = new Padding(2); chart.ChartAreas.Add(area);
            chart.Legends.Add(new Legend { Docking = Docking.Top, Font = new System.Drawing.Font(StringTable.StringAt121(), 8.0F), MaximumAutoSize = 18 });
            // In that mode the Y title is hidden while the chart is under 120 pixels high and
            // restored once it is taller.
            if (ba) chart.Resize += delegate { area.AxisY.Title = chart.ClientSize.Height < 120 ? string.Empty : az; };
            return chart;
        }
    }
}
