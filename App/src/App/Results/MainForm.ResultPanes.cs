/*
 * Builds and drives two switchable analysis panes (an input pane and an output pane) that share
 * one set of form fields, plus a tag inspector with a chart and a values grid. BuildAnalysisPanes
 * and ConfigurePane create the panes. SwitchPane copies the active pane's row list, sort and cache
 * stamps into the shared fields (sampleGrid, activeRows, rowsSample and so on), and stores them
 * back when the user leaves. RebuildIndexes turns the archive manifest into lookup maps keyed by
 * owner, group and id, and RefreshRows reads those maps to fill the active virtual-mode grid.
 * LoadTags and ApplyTagFilter rebuild the tag list, and UpdateCursor follows the current sample.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        private void BuildAnalysisPanes()
        {
            // The new tab control is added to the grid's original parent, and both panes' grids
            // end up inside tab pages rather than directly on that host.
            Control host = sampleGrid.Parent;
            // The second grid copies the first grid's look: colors, cloned cell styles and cloned
            // columns. Both panes therefore have the same column names, which ConfigurePane and
            // RefreshRows index by name.
            var diagrams = new AccessibleDataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = sampleGrid.BackgroundColor,
                GridColor = sampleGrid.GridColor,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = sampleGrid.ColumnHeadersDefaultCellStyle.Clone(),
                DefaultCellStyle = sampleGrid.DefaultCellStyle.Clone(),
                AlternatingRowsDefaultCellStyle = sampleGrid.AlternatingRowsDefaultCellStyle.Clone()
            };
            // Columns are cloned, not shared, because a DataGridViewColumn can belong to only one
            // grid.
            foreach (DataGridViewColumn column in sampleGrid.Columns)
                diagrams.Columns.Add((DataGridViewColumn)column.Clone());
            // The input pane takes over the existing grid and empty label. The output pane gets
            // the clone and a new label.
            inputPane = new AnalysisPane
            {
                Kind = StringTable.StringAt509(),
                Grid = (AccessibleDataGridView)sampleGrid,
                Empty = emptyLabel
            };
            outputPane = new AnalysisPane
            {
                Kind = StringTable.StringAt462(),
                Grid = diagrams,
                Empty = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.White,
                    ForeColor = Color.DimGray,
                    Visible = false
                }
            };
            detailTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                ShowToolTips = true,
                AccessibleName = StringTable.StringAt594()
            };
            // Each pane is configured and given a page, but only the output page goes into the tab
            // control here. The input page is added or removed later by SetComponentsVisible.
            foreach (var pane in new[] { inputPane, outputPane })
            {
                ConfigurePane(pane);
                var target = pane;
                var page = new TabPage(pane.Kind == StringTable.StringAt509()
                    ? StringTable.StringAt511()
                    : StringTable.StringAt510())
                {
                    ToolTipText = pane.Kind == StringTable.StringAt509()
                        ? StringTable.StringAt596()
                        : StringTable.StringAt595()
                };
                target.Page = page;
                page.Controls.Add(pane.Grid);
                page.Controls.Add(pane.Empty);
                if (pane == outputPane) detailTabs.TabPages.Add(page);
            }
            host.Controls.Add(detailTabs);
            // activeGroup is set to inputPane before the first SwitchPane so that the shared
            // fields, which still describe the original grid, are saved into the pane that owns
            // that grid.
            activeGroup = inputPane;
            detailTabs.SelectedIndexChanged += OnPaneTabChanged;
            detailTabs.SelectedIndex = 0;
            // Only the output page exists at this point, so the selected tab cannot be the input
            // page and SwitchPane makes outputPane active.
            SwitchPane();
        }

        /// <summary>
        /// Saves the shared fields into the pane being left, then loads them from the pane that
        /// matches the selected tab. Each pane keeps its own rows, filter, sort and cache stamps
        /// across switches.
        /// </summary>
        private void SwitchPane()
        {
            if (activeGroup != null)
            {
                activeGroup.Rows = activeRows;
                activeGroup.Sample = rowsSample;
                activeGroup.Owner = rowsOwnerId;
                activeGroup.Filter = rowsFilter;
                activeGroup.SortColumn = sortColumn;
                activeGroup.Descending = sortDescending;
            }
            // Any selected tab other than the input page, including none, selects outputPane.
            activeGroup = (Equals(detailTabs.SelectedTab, inputPane.Page)) ? inputPane : outputPane;
            sampleGrid = activeGroup.Grid;
            emptyLabel = activeGroup.Empty;
            activeRows = activeGroup.Rows;
            rowsSample = activeGroup.Sample;
            rowsOwnerId = activeGroup.Owner;
            rowsFilter = activeGroup.Filter;
            sortColumn = activeGroup.SortColumn;
            sortDescending = activeGroup.Descending;
            // Adding chartTabs to another host moves it there, since a WinForms control has only
            // one parent. A single chart set follows whichever pane is active.
            if (chartTabs != null)
            {
                activeGroup.ChartHost.Controls.Add(chartTabs);
                sideSplitter = activeGroup.Split;
            }
            // Clearing previousSample makes the next RefreshRows see a changed sample and redraw
            // the chart for the new pane.
            previousSample = null;
            lastKey = null;
            UpdateSectionTitle();
            if (trendLoadCancellation != null) trendLoadCancellation.Cancel();
            if (archiveReader != null && currentSample != null) RequestRedraw();
        }

        /// <summary>
        /// Shows or hides the input page. When only the output page remains, the tab headers shrink
        /// to 1x1 pixels, so the strip is effectively hidden.
        /// </summary>
        private void SetComponentsVisible(bool visible)
        {
            if (!visible)
            {
                // The output page is selected before the input page is removed, so removal never
                // leaves the input page as the selection.
                detailTabs.SelectedTab = outputPane.Page;
                if (detailTabs.TabPages.Contains(inputPane.Page))
                    detailTabs.TabPages.Remove(inputPane.Page);
            }
            else if (!detailTabs.TabPages.Contains(inputPane.Page))
            {
                detailTabs.TabPages.Add(inputPane.Page);
            }
            // After a hide, the shared fields must stop pointing at the input grid, so the pane is
            // switched if it is still active.
            if (!ReferenceEquals(activeGroup, outputPane) && !visible) SwitchPane();
            detailTabs.Appearance = TabAppearance.FlatButtons;
            detailTabs.SizeMode = TabSizeMode.Fixed;
            detailTabs.ItemSize = visible ? new Size(75, 24) : new Size(1, 1);
            UpdateSectionTitle();
        }

        /// <summary>
        /// Requires archiveReader to be non-null, because its manifest is read without a check.
        /// </summary>
        private void UpdateComponentsToggle()
        {
            bool hasVariables = archiveReader.Manifest.Variables.Any(DelegateCache.Instance.IsFirstKind)
                || archiveReader.Manifest.ConfiguredInputs.Count > 0;
            // Enabled is set before ComponentsEnabledByDefault runs, because that method reads it.
            // Reversing the two lines would use the previous archive's state.
            inputPaneButton.Enabled = hasVariables;
            bool show = ComponentsEnabledByDefault();
            inputPaneButton.Checked = show;
            SetComponentsVisible(show);
            detailTabs.SelectedTab = show ? inputPane.Page : outputPane.Page;
            inputPaneButton.ToolTipText = hasVariables
                ? StringTable.StringAt598()
                : StringTable.StringAt597();
        }

        /// <summary>
        /// Returns false with no archive or a disabled toggle. Otherwise it returns true only when
        /// no manifest variable passes IsSecondKind.
        /// </summary>
        private bool ComponentsEnabledByDefault()
        {
            if (archiveReader == null || !inputPaneButton.Enabled) return false;
            return !archiveReader.Manifest.Variables.Any(DelegateCache.Instance.IsSecondKind);
        }

        /// <summary>
        /// Wires one pane's grid for virtual mode. A GridHandlers2 instance holds the pane, form
        /// and grid so its event handlers know which pane they serve.
        /// </summary>
        private void ConfigurePane(AnalysisPane target)
        {
            var handlers = new GridHandlers2();
            handlers.pane = target;
            handlers.Form = this;
            handlers.grid = handlers.pane.Grid;
            var grid = handlers.grid;
            grid.AccessibleName = target.Kind + StringTable.StringAt599();
            // AttachGridContextMenu must leave a ContextMenuStrip on the grid, because the next
            // line adds to it without a null check.
            AttachGridContextMenu(grid);
            grid.ContextMenuStrip.Items.Add(StringTable.StringAt600(), null, handlers.OnCopyClicked);
            grid.VirtualMode = true;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            // An extra narrow column, 48 pixels wide with centered SeaGreen text, is inserted and
            // displayed first, ahead of the cloned columns.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = StringTable.StringAt601(),
                HeaderText = StringTable.StringAt602(),
                Width = 48,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                DisplayIndex = 0,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    ForeColor = Color.SeaGreen,
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                }
            });
            AddContextMenuItems(target);
            grid.AllowUserToResizeRows = false;
            grid.RowTemplate.Height = 22;
            // These three columns are hidden by name, so the cloned column set must contain them
            // or the indexer throws.
            grid.Columns[StringTable.StringAt196()].Visible = false;
            grid.Columns[StringTable.StringAt436()].Visible = false;
            grid.Columns[StringTable.StringAt438()].Visible = false;
            grid.CellValueGetter = handlers.GetCellText;
            // This runs after the extra column is added, so every column, including the new one,
            // sorts only in code. Header clicks go to OnHeaderClicked instead of sorting
            // automatically.
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.Programmatic;
            grid.CellValueNeeded += handlers.OnCellValueNeeded;
            grid.CellToolTipTextNeeded += handlers.OnToolTipNeeded;
            grid.ColumnHeaderMouseClick += handlers.OnHeaderClicked;
        }

        /// <summary>
        /// Sorts activeRows in place by sortColumn and marks only that column's header with the
        /// direction glyph. With no sort column (a negative value) it returns early, leaving row
        /// order and glyphs unchanged.
        /// </summary>
        private void SortRows()
        {
            var comparer = new ColumnComparer();
            comparer.Form = this;
            if (sortColumn < 0) return;
            comparer.column = sortColumn;
            activeRows.Sort(comparer.Compare);
            foreach (DataGridViewColumn header in sampleGrid.Columns)
                header.HeaderCell.SortGlyphDirection = header.Index != sortColumn
                    ? SortOrder.None
                    : (sortDescending ? SortOrder.Descending : SortOrder.Ascending);
        }

        /// <summary>
        /// A reference comparison is used, so the indexes are rebuilt only when a different reader
        /// object is loaded, not when the same reader's contents change.
        /// </summary>
        private void RefreshIfResultChanged()
        {
            if (!ReferenceEquals(archiveReader, loadedArchive)) RebuildIndexes();
        }

        /// <summary>
        /// Builds every lookup RefreshRows and the connection helpers rely on. It clears all maps
        /// first, so a null archive leaves them empty.
        /// </summary>
        private void RebuildIndexes()
        {
            variablesByOwner.Clear();
            inputsByGroup.Clear();
            sizesByGroup.Clear();
            connectionsByGroup.Clear();
            labelsByKey.Clear();
            loadedArchive = archiveReader;
            // Clearing the cache stamps makes the next RefreshRows rebuild rows instead of
            // returning early with stale data.
            rowsSample = null;
            previousSample = null;
            if (archiveReader == null) return;
            ResultManifest manifest = archiveReader.Manifest;
            // Ordinal set of all variable ids. It is used later to drop configured inputs that
            // also exist as variables, so they are not listed twice.
            var variableIds = new HashSet<string>(manifest.Variables.Select(DelegateCache.Instance.GetVariableId), StringComparer.Ordinal);
            for (int i = 0; i < manifest.Variables.Count; i++)
            {
                ResultVariable variable = manifest.Variables[i];
                List<ResultEntry> entries;
                if (!variablesByOwner.TryGetValue(variable.OwnerId, out entries))
                    variablesByOwner.Add(variable.OwnerId, entries = new List<ResultEntry>());
                // Index is the variable's position in manifest.Variables, which is also its
                // position in currentSample.Values.
                entries.Add(new ResultEntry { Index = i, Variable = variable });
                int marker = variable.Id.IndexOf(StringTable.StringAt603(), StringComparison.Ordinal);
                string[] parts = variable.Id.Split('/');
                // An id counts as exact when it has exactly seven slash-separated parts with fixed
                // texts at parts 2 and 5, and then part 4 is the size. Otherwise the size is the
                // text after the StringAt603 marker, up to the next slash. For example, "a/bM4/c"
                // with marker M gives "4".
                bool exact = parts.Length == 7 && parts[2] == StringTable.StringAt604() && parts[5] == StringTable.StringAt605();
                string sizeText = exact
                    ? parts[4]
                    : marker >= 0 ? variable.Id.Substring(marker + StringTable.StringAt603().Length).Split('/')[0] : null;
                double size;
                // Only finite positive sizes are kept; ids whose size does not parse are left out
                // of the size groups but still appear in variablesByOwner.
                if (double.TryParse(sizeText, NumberStyles.Float, CultureInfo.InvariantCulture, out size) &&
                    size > 0 && !double.IsInfinity(size))
                {
                    // The key is the canonical kind plus separator plus owner. RefreshRows builds
                    // the same key from the pane Kind, so pane kinds must equal CanonicalName
                    // output for lookups to succeed.
                    string key = CanonicalName(variable.Kind) + StringTable.StringAt514() + variable.OwnerId;
                    List<SizeEntry> sizes;
                    if (!sizesByGroup.TryGetValue(key, out sizes))
                        sizesByGroup.Add(key, sizes = new List<SizeEntry>());
                    sizes.Add(new SizeEntry { Index = i, Size = size, Exact = exact });
                }
            }
            foreach (List<SizeEntry> sizes in sizesByGroup.Values)
            {
                // In a group where any entry passes IsExactMatch, entries passing IsNotExactMatch
                // are removed. Exact ids then take over the group, and groups without them keep
                // marker-derived sizes.
                if (sizes.Any(DelegateCache.Instance.IsExactMatch))
                    sizes.RemoveAll(DelegateCache.Instance.IsNotExactMatch);
                sizes.Sort(DelegateCache.Instance.CompareSizes);
            }
            // Both panes hold their own copy of the row cache stamp, so both are cleared.
            // Otherwise SwitchPane would restore a stamp that still matches and skip the rebuild.
            inputPane.Sample = null;
            outputPane.Sample = null;
            foreach (ResultConfiguredInput input in manifest.ConfiguredInputs)
            {
                if (!variableIds.Contains(input.Id))
                {
                    List<ResultConfiguredInput> inputs;
                    if (!inputsByGroup.TryGetValue(input.OwnerId, out inputs))
                        inputsByGroup.Add(input.OwnerId, inputs = new List<ResultConfiguredInput>());
                    inputs.Add(input);
                }
            }
            foreach (ResultUnit unit in manifest.Units)
                labelsByKey[unit.Id] = StringTable.StringAt454() + (unit.Name ?? unit.ModelKey ?? unit.Id);
            foreach (ResultConnection connection in manifest.Connections)
            {
                labelsByKey[connection.Id] = StringTable.StringAt455() + (connection.Name ?? connection.Id);
                // Each connection is indexed under its own id and under both end units. Selecting
                // either end unit or the connection itself finds it. Distinct keeps a connection
                // whose ends are the same unit from being added twice under that id.
                var ends = new[] { connection.Id, connection.FromUnitId, connection.ToUnitId };
                foreach (string id in ends.Where(DelegateCache.Instance.IsNotNullOrEmpty).Distinct())
                {
                    List<ResultConnection> connections;
                    if (!connectionsByGroup.TryGetValue(id, out connections))
                        connectionsByGroup.Add(id, connections = new List<ResultConnection>());
                    connections.Add(connection);
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, or an empty sequence when nothing is
        /// selected or indexed.
        /// </summary>
        private IEnumerable<ResultConnection> GetConnectionsForSelection()
        {
            List<ResultConnection> connections;
            if (Diagram.SelectedId == null || !connectionsByGroup.TryGetValue(Diagram.SelectedId, out connections))
                return Enumerable.Empty<ResultConnection>();
            return connections;
        }

        /// <summary>
        /// For the selected unit, it lists the port names it uses on this connection: the ToPort
        /// first when the unit is the target, then the FromPort when it is the source. A unit at
        /// both ends gets both ports joined by the StringAt175 separator. A selected connection or
        /// no usable ports gives the StringAt23 text.
        /// </summary>
        private string DescribeConnection(ResultConnection connection)
        {
            if (connection.Id == Diagram.SelectedId) return StringTable.StringAt23();
            var ports = new List<string>();
            if (connection.ToUnitId == Diagram.SelectedId && !string.IsNullOrWhiteSpace(connection.ToPort))
                ports.Add(connection.ToPort);
            if (connection.FromUnitId == Diagram.SelectedId && !string.IsNullOrWhiteSpace(connection.FromPort))
                ports.Add(connection.FromPort);
            if (ports.Count != 0)
                return string.Join(StringTable.StringAt175(), ports) + StringTable.StringAt508();
            return StringTable.StringAt23();
        }

        /// <summary>
        /// Fills the active grid for the current sample, selection and filter text. The chart is
        /// checked first, then a cache stamp can skip the row rebuild, and otherwise rows are built
        /// from the index maps, sorted and shown.
        /// </summary>
        private void RefreshRows()
        {
            if (archiveReader == null || currentSample == null) return;
            RefreshIfResultChanged();
            // With nothing selected, the StringAt23 text stands in as the owner id for every
            // lookup and for the cache stamp.
            string selectedId = Diagram.SelectedId ?? StringTable.StringAt23();
            string text = filterBox.Text.Trim();
            UpdateSections(activeGroup, selectedId);
            // The chart check runs before the row cache check, so a new sample or a pane or
            // selection change redraws the chart even when the rows are unchanged.
            if (!ReferenceEquals(previousSample, currentSample) ||
                chartKey != activeGroup.Kind + StringTable.StringAt514() + selectedId)
            {
                RefreshChart();
                previousSample = currentSample;
                chartKey = activeGroup.Kind + StringTable.StringAt514() + selectedId;
            }
            // Early return when the rows were already built for this exact sample object, owner
            // and filter text.
            if (ReferenceEquals(rowsSample, currentSample) && rowsOwnerId == selectedId && rowsFilter == text)
                return;
            string name;
            selectionLabel.Text = labelsByKey.TryGetValue(selectedId, out name) ? name : StringTable.StringAt396();
            // In component mode the component grid replaces sampleGrid, but the normal rows are
            // still built below. The counts near the end are then overridden from the component
            // grid.
            bool componentMode = activeGroup.Section == StringTable.StringAt513();
            sampleGrid.Visible = !componentMode;
            activeGroup.Components.Visible = componentMode;
            if (componentMode)
            {
                FillComponentGrid(activeGroup, selectedId, text);
            }
            var rows = new List<GridRow>();
            int matching = 0;
            // Source mode relabels the columns, shows the third data column and gives it more
            // width. The other mode uses weights 35/18/9.
            bool source = activeGroup.Section == StringTable.StringAt293();
            sampleGrid.Columns[StringTable.StringAt432()].HeaderText = source ? StringTable.StringAt306() : StringTable.StringAt539();
            sampleGrid.Columns[StringTable.StringAt435()].HeaderText = source
                ? StringTable.StringAt310()
                : activeGroup.Kind == StringTable.StringAt509() ? StringTable.StringAt540() : StringTable.StringAt315();
            sampleGrid.Columns[StringTable.StringAt436()].HeaderText = source ? StringTable.StringAt312() : StringTable.StringAt437();
            sampleGrid.Columns[StringTable.StringAt436()].Visible = source;
            sampleGrid.Columns[StringTable.StringAt438()].Visible = false;
            sampleGrid.Columns[StringTable.StringAt432()].FillWeight = source ? 34 : 35;
            sampleGrid.Columns[StringTable.StringAt435()].FillWeight = source ? 33 : 18;
            sampleGrid.Columns[StringTable.StringAt436()].FillWeight = source ? 33 : 9;
            sampleGrid.Columns[StringTable.StringAt436()].MinimumWidth = source ? 90 : 45;

            List<SizeEntry> sized;
            List<ResultEntry> candidates;
            if (source && sizesByGroup.TryGetValue(activeGroup.Kind + StringTable.StringAt514() + selectedId, out sized) &&
                variablesByOwner.TryGetValue(selectedId, out candidates))
            {
                // Keyed by part 4 of each matching variable id, so a sized entry can find the
                // exact variable for the same size. The size format StringAt478 used below must
                // reproduce that text exactly.
                var exactByArea = candidates.Where(MatchesSectionKindAndFilter)
                    .ToDictionary(DelegateCache.Instance.GetSegmentFour, DelegateCache.Instance.SelectIndexed);
                // Largest size first. matching counts every sized entry, while a row is added only
                // when the search text matches.
                foreach (var measure in sized.OrderByDescending(DelegateCache.Instance.GetSizeForSort))
                {
                    var variable = archiveReader.Manifest.Variables[measure.Index];
                    string area = measure.Size.ToString(StringTable.StringAt530(), CultureInfo.InvariantCulture);
                    matching++;
                    if (MatchesSearch(text, area, variable.Name, StringTable.StringAt531()))
                    {
                        ResultEntry value;
                        // When no exact variable matches, the fourth cell shows the StringAt474
                        // placeholder and SecondaryVariable stays null, because TryGetValue leaves
                        // value null on a miss.
                        string percent = exactByArea.TryGetValue(measure.Size.ToString(StringTable.StringAt478(), CultureInfo.InvariantCulture), out value)
                            ? FormatPercent(currentSample.Values[value.Index])
                            : StringTable.StringAt474();
                        rows.Add(new GridRow
                        {
                            Cells = new object[] { area, activeGroup.Kind, FormatPercent(currentSample.Values[measure.Index]), percent, StringTable.StringAt23() },
                            Raw = currentSample.Values[measure.Index],
                            Variable = variable,
                            SecondaryVariable = value == null ? null : value.Variable,
                        });
                    }
                }
            }
            List<ResultConfiguredInput> configured;
            // Configured inputs are listed only outside source mode and only in the StringAt509
            // pane. RebuildIndexes has already removed those that duplicate a variable.
            if (!source && activeGroup.Kind == StringTable.StringAt509() && inputsByGroup.TryGetValue(selectedId, out configured))
            {
                foreach (var input in configured)
                {
                    if (!SectionMatches(activeGroup.Section, input.Id)) continue;
                    matching++;
                    // The translated name falls back to the raw id when translation returns null.
                    string variableName = TextTranslator.TranslateWithContext(input.Id, StringTable.StringAt509(), input.Name) ?? input.Id;
                    if (MatchesSearch(text, variableName, StringTable.StringAt606(), input.Unit))
                    {
                        var row = MakeRow(variableName, StringTable.StringAt606(), input.Value, input.Unit,
                            StringTable.StringAt607());
                        row.SampleTip = StringTable.StringAt608();
                        rows.Add(row);
                    }
                }
            }
            List<ResultEntry> channels;
            if (!source && variablesByOwner.TryGetValue(selectedId, out channels))
            {
                foreach (var row in channels)
                {
                    var variable = row.Variable;
                    // The owner's variables are narrowed to the active pane's kind and section
                    // before counting, so matching reflects only rows this pane could show.
                    if (CanonicalName(variable.Kind) != activeGroup.Kind ||
                        !SectionMatches(activeGroup.Section, variable.Id))
                        continue;
                    matching++;
                    string category = CanonicalName(variable.Kind);
                    string variableName = TextTranslator.TranslateWithContext(variable.Id, variable.Kind, variable.Name);
                    string unit = variable.Unit;
                    if (MatchesSearch(text, variableName, category, unit))
                    {
                        var detail = MakeRow(variableName, category,
                            currentSample.Values[row.Index], unit, NormalizeChoice(variable.SamplePattern));
                        detail.Variable = variable;
                        rows.Add(detail);
                    }
                }
            }
            sampleGrid.SuspendLayout();
            try
            {
                // activeRows is assigned before SortRows because SortRows sorts that field.
                // RowCount is set after sorting so the virtual grid requests cells in the new
                // order.
                activeRows = rows;
                activeGroup.Rows = activeRows;
                SortRows();
                sampleGrid.RowCount = rows.Count;
                // The scroll resets to the top only when the selection changed. The other guards
                // limit the assignment to cases where row 0 exists and the grid is on screen.
                if (rowsOwnerId != selectedId && rows.Count > 0 && sampleGrid.IsHandleCreated && sampleGrid.DisplayedRowCount(false) > 0)
                    sampleGrid.FirstDisplayedScrollingRowIndex = 0;
                sampleGrid.Invalidate();
            }
            finally { sampleGrid.ResumeLayout(false); }
            // Shows shown rows over matching rows. For example, 12 section matches with 3 passing
            // the search gives "3", the StringAt175 separator, then "12".
            filterLabel.Text = rows.Count.ToString(CultureInfo.InvariantCulture) + StringTable.StringAt175() +
                matching.ToString(CultureInfo.InvariantCulture);
            emptyLabel.Visible = rows.Count == 0;
            // The empty text tells apart nothing matching the section at all (matching is 0) from
            // matches that the search text filtered out.
            emptyLabel.Text = matching == 0
                ? StringTable.StringAt610()
                : StringTable.StringAt609();
            if (emptyLabel.Visible) emptyLabel.BringToFront();
            if (componentMode)
            {
                emptyLabel.Visible = activeGroup.Components.RowCount == 0;
                filterLabel.Text = activeGroup.Components.RowCount + StringTable.StringAt611();
                if (!emptyLabel.Visible) activeGroup.Components.BringToFront();
            }
            // The stamp is written last, so an exception earlier leaves the old stamp and the next
            // call retries the rebuild.
            rowsSample = currentSample;
            rowsOwnerId = selectedId;
            rowsFilter = text;
        }

        /// <summary>
        /// Parses with invariant culture, rejects NaN and infinity, and scales by 100 before
        /// formatting. For example, "0.125" becomes 12.5 ahead of the StringAt496 format, and
        /// unparsable text gives the StringAt474 placeholder.
        /// </summary>
        private static string FormatPercent(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value)
                    ? (value * 100).ToString(StringTable.StringAt496(), CultureInfo.InvariantCulture)
                    : StringTable.StringAt474();
        }

        private GridRow MakeRow(string name, string kind, string value, string unit, string sourcePattern)
        {
            // The display cell holds the formatted number, while Raw keeps the original text.
            return new GridRow { Cells = new object[] { name, kind, FormatNumber(value), unit, sourcePattern }, Raw = value };
        }

        /// <summary>
        /// The nested RowTemplate initializer sets Height on the grid's existing template, giving
        /// the same 22-pixel rows that ConfigurePane uses.
        /// </summary>
        private static AccessibleDataGridView CreateGrid(string name)
        {
            return new AccessibleDataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                VirtualMode = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                AccessibleName = name,
                RowTemplate = { Height = 22 }
            };
        }

        /// <summary>
        /// Builds the tags tab: a searchable tag grid above a chart-and-values area, inserted as
        /// the second page of the given inspector. It expects the inspector to already have at
        /// least one page, because pages[0] is read.
        /// </summary>
        private void BuildInspector(TabControl inspector)
        {
            var handlers = new InspectorHandlers();
            handlers.Form = this;
            handlers.inspector = inspector;
            tagsTab = new TabPage(StringTable.StringAt612());
            gridView.Columns.Add(StringTable.StringAt613(), StringTable.StringAt280());
            gridView.Columns.Add(StringTable.StringAt435(), StringTable.StringAt403());
            gridView.Columns.Add(StringTable.StringAt614(), StringTable.StringAt434());
            gridView.Columns[0].FillWeight = 45;
            gridView.Columns[1].FillWeight = 25;
            gridView.Columns[2].FillWeight = 30;
            // gridView uses this form's GetCellText, whose column numbers 0, 1 and 2 match the
            // three columns added above.
            gridView.CellValueGetter = GetCellText;
            AttachGridContextMenu(gridView);
            gridView.ContextMenuStrip.Items.Add(StringTable.StringAt600(), null, handlers.OnCopyValueClicked);
            gridView.CellValueNeeded += handlers.OnValueNeeded;
            gridView.CellToolTipTextNeeded += handlers.OnValueToolTipNeeded;
            gridView.SelectionChanged += handlers.OnTagSelectionChanged;
            tagValuesGrid.Columns.Add(StringTable.StringAt615(), StringTable.StringAt402());
            tagValuesGrid.Columns.Add(StringTable.StringAt435(), StringTable.StringAt403());
            tagValuesGrid.CellValueGetter = handlers.GetDisplayValue;
            tagValuesGrid.CellValueNeeded += handlers.OnTimeValueNeeded;
            tagValuesGrid.CellDoubleClick += handlers.OnTimeCellClicked;

            var filterStrip = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 34,
                WrapContents = false
            };
            filterStrip.Controls.Add(new Label
            {
                Text = StringTable.StringAt616(),
                AutoSize = true,
                Padding = new Padding(3, 6, 3, 0)
            });
            filterStrip.Controls.Add(searchBox);
            searchBox.TextChanged += handlers.OnUpdateRequested;

            var selectionPanel = new Panel { Dock = DockStyle.Fill };
            // The Fill grid is added before the Top strip. WinForms docks later-added controls
            // first, so the strip takes the top edge and the grid fills the rest. The chart page
            // and sample host use the same ordering.
            selectionPanel.Controls.Add(gridView);
            selectionPanel.Controls.Add(filterStrip);

            var samplePane = new TabControl { Dock = DockStyle.Fill };
            var chartPage = new TabPage(StringTable.StringAt524());
            chartPage.Controls.Add(detailChart);
            samplePane.TabPages.Add(chartPage);
            var actions = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            actions.Items.Add(StringTable.StringAt617(), null, handlers.OnClearSelection);
            chartPage.Controls.Add(actions);
            var valuesPage = new TabPage(StringTable.StringAt618());
            valuesPage.Controls.Add(tagValuesGrid);
            samplePane.TabPages.Add(valuesPage);
            var sampleHost = new Panel { Dock = DockStyle.Fill };
            sampleHost.Controls.Add(samplePane);
            sampleHost.Controls.Add(searchLabel);

            // The size is set before SplitterDistance so that 240 is valid: 240 is at least
            // Panel1MinSize 100, and 600 minus 240 leaves 360, at least Panel2MinSize 120.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Size = new Size(480, 600),
                SplitterDistance = 240,
                Panel1MinSize = 100,
                Panel2MinSize = 120
            };
            split.Panel1.Controls.Add(selectionPanel);
            split.Panel2.Controls.Add(sampleHost);
            tagsTab.Controls.Add(split);
            // Pages are copied out, cleared and re-added so that tagsTab lands at index 1 with the
            // original order kept around it.
            var pages = handlers.inspector.TabPages.Cast<TabPage>().ToArray();
            handlers.inspector.TabPages.Clear();
            handlers.inspector.TabPages.Add(pages[0]);
            handlers.inspector.TabPages.Add(tagsTab);
            foreach (var page in pages.Skip(1))
                handlers.inspector.TabPages.Add(page);
            handlers.inspector.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so setting up the tab does not
            // run it.
            handlers.inspector.SelectedIndexChanged += handlers.OnInspectorTabChanged;
            detailChart.Titles.Add(StringTable.StringAt619());
        }

        /// <summary>
        /// A row outside annotations gives the StringAt23 text. Any column other than 0 or 2 shows
        /// the tag's value from the current sample, or the placeholder when there is no sample or
        /// the index is past the sample's values.
        /// </summary>
        private string GetCellText(int row, int column)
        {
            if (row < 0 || row >= annotations.Count) return StringTable.StringAt23();
            var item = annotations[row];
            switch (column)
            {
                case 2: return item.Tag.Type;
                case 0: return item.Tag.Name;
                default:
                    return currentSample != null && item.Value < currentSample.Values.Length ?
                        FormatNumber(currentSample.Values[item.Value]) : StringTable.StringAt474();
            }
        }

        /// <summary>
        /// Rebuilds the full tag list from the manifest. It cancels any pending tag load and clears
        /// the chart first, so no results from the previous archive remain.
        /// </summary>
        private void LoadTags()
        {
            if (loadCancellation != null) loadCancellation.Cancel();
            loadedTagId = null;
            tagData = null;
            tagValuesGrid.RowCount = 0;
            detailChart.Series.Clear();
            detailChart.Titles.Clear();
            detailChart.Titles.Add(StringTable.StringAt619());
            ((CustomChart)detailChart).DataChanged();
            overlays.Clear();
            // Maps each variable id to a pair whose Version is the variable and whose Installer is
            // its index in the manifest, which is also its index in sample values.
            Dictionary<string, InstallerVersion<ResultVariable, int>> variables = archiveReader.Manifest.Variables
                .Select(DelegateCache.Instance.CreateVariableIndexPair)
                .ToDictionary(DelegateCache.Instance.GetPairVariableId, DelegateCache.Instance.SelectPair);
            foreach (ResultTag tag in archiveReader.Manifest.Tags)
            {
                // Every tag is looked up with id + StringAt620 through the indexer, so that
                // variable has to exist. The StringAt621 variable is optional, and its index stays
                // -1 when it is absent.
                InstallerVersion<ResultVariable, int> value = variables[tag.Id + StringTable.StringAt620()];
                int quality = -1;
                if (variables.ContainsKey(tag.Id + StringTable.StringAt621()))
                    quality = variables[tag.Id + StringTable.StringAt621()].Installer;
                overlays.Add(new SampleValue { Tag = tag, Variable = value.Version, Value = value.Installer, Quality = quality });
            }
            overlays.Sort(DelegateCache.Instance.CompareTagNames);
            ApplyTagFilter();
        }

        /// <summary>
        /// Refilters overlays into annotations with the search box text. The current row's tag id
        /// is remembered first, so the same tag stays selected when it survives the filter.
        /// </summary>
        private void ApplyTagFilter()
        {
            var selection = new SelectedTagFilter();
            selection.selected = gridView.CurrentCell != null &&
                gridView.CurrentCell.RowIndex < annotations.Count ?
                annotations[gridView.CurrentCell.RowIndex].Tag.Id : null;
            // isRebuildingTagList is true while CurrentCell is reassigned below, and the finally
            // clears it even if the rebuild throws.
            isRebuildingTagList = true;
            try
            {
                var search = new TagSearchFilter();
                annotations.Clear();
                search.query = searchBox.Text.Trim();
                annotations.AddRange(overlays.Where(search.Matches));
                gridView.RowCount = annotations.Count;
                // FindIndex returns -1 when the previous tag was filtered out, and Math.Max turns
                // that into row 0.
                int keep = annotations.FindIndex(selection.Matches);
                if (annotations.Count > 0)
                    gridView.CurrentCell = gridView[0, Math.Max(0, keep)];
                gridView.Invalidate();
            }
            finally { isRebuildingTagList = false; }
            if (annotations.Count == 0)
            {
                if (loadCancellation != null) loadCancellation.Cancel();
                loadedTagId = null;
                detailChart.Series.Clear();
                tagData = null;
                tagValuesGrid.RowCount = 0;
                // The label tells apart an archive with no tags from a search that matched none.
                searchLabel.Text = overlays.Count == 0 ? StringTable.StringAt623() : StringTable.StringAt622();
                return;
            }
            LoadSelectedTagAsync();
        }

        /// <summary>
        /// Returns before the tags tab exists or when no sample is loaded. The grid is invalidated
        /// so its value column is re-read for the new sample.
        /// </summary>
        private void UpdateCursor()
        {
            if (tagsTab == null || currentSample == null) return;
            gridView.Invalidate();
            // The cursor is placed in the chart's selected time unit. For example, 120 seconds
            // with a 60-second unit puts it at 2.
            detailChart.ChartAreas[0].CursorX.Position = currentSample.TimeSeconds / SelectedUnitSeconds();
        }
    }
}
