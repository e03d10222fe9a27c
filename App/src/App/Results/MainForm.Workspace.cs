/*
 * Captures the main form's workspace state into a PlayerLayout and applies one back, reads and
 * writes layout files, and detects unsaved changes by comparing a SHA-256 fingerprint of the
 * serialized layout. BuildLayout feeds saving, fingerprinting and snapshots: SaveLayout writes its
 * result, UpdateFingerprint and HasUnsavedChanges hash it, and CaptureWorkspace stores it in a
 * PlotSessionState. RestoreWorkspace later puts that state back, along with the archive, the
 * diagram control and the plot data. ApplyLayoutOptionally is the inverse of BuildLayout. The file
 * also builds the save-confirmation and appearance dialogs and the grid context-menu items for
 * compared variables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace App.Results
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Starts from the diagram's equipment layout captured for the current manifest, then
        /// copies each view setting on top of it. archiveReader must be non-null because its
        /// Manifest is read first.
        /// </summary>
        private PlayerLayout BuildLayout()
        {
            var layout = Diagram.CaptureLayout(archiveReader.Manifest);
            layout.FlyoutMode = flyoutModeBox.SelectedIndex;
            layout.AnalysisVisible = !mainSplit.Panel2Collapsed;
            layout.AnalysisWidth = mainSplit.Panel2.Width;
            layout.TimelineCollapsed = isCollapsed;
            layout.LoopPlayback = loopCheck.Checked;
            layout.TrendIndependentScales = independentScales;
            layout.TimelineViewStartSeconds = timeRange.ViewStart;
            layout.TimelineViewEndSeconds = timeRange.ViewEnd;
            // DisplayedTrend is captured only when compared series exist and the chart actually
            // holds series; otherwise this method does not set it.
            if (plotSeries.Count > 0 && mainChart.Series.Count > 0)
                layout.DisplayedTrend = SavedPlot.Capture(mainChart, StringTable.CommonName(), timeRange.RangeStart, timeRange.RangeEnd);
            layout.DisplaySignificantDigits = decimalPlaces;
            // The output split's Panel1Collapsed is stored as InspectorChartExpanded, and
            // ApplyLayoutOptionally passes that value straight back to SetPanelsCollapsed, so the
            // round trip keeps the same flag.
            layout.InspectorChartExpanded = outputPane.Split.Panel1Collapsed;
            layout.InputHeight = inputPane.Split.SplitterDistance;
            layout.OutputHeight = outputPane.Split.SplitterDistance;
            layout.SizesInMillimeters = sizesInMva;
            layout.ComponentCurves = aggregateMode;
            layout.ShowExperimentalData = inputPaneButton.Checked;
            layout.TimeUnitIndex = timeUnitBox.SelectedIndex;
            layout.TrendStartSeconds = timeRange.RangeStart;
            layout.TrendEndSeconds = timeRange.RangeEnd;
            // Charts and Composition are assigned as they are, not copied, so later edits to
            // savedPlots show up in the returned layout. CaptureWorkspace replaces Charts with a
            // copy.
            layout.Charts = savedPlots;
            layout.Composition = composition2;
            return layout;
        }

        private void ApplyLayout(PlayerLayout layout)
        {
            ApplyLayoutOptionally(layout, true);
        }

        /// <summary>
        /// With applyEquipment false, the diagram's equipment is left untouched and only the
        /// form-level settings are applied; with true, archiveReader must be set for its Manifest.
        /// </summary>
        private void ApplyLayoutOptionally(PlayerLayout layout, bool applyEquipment)
        {
            if (applyEquipment)
                Diagram.ApplyLayout(layout, archiveReader.Manifest);
            flyoutModeBox.SelectedIndex = layout.FlyoutMode;
            SyncGridControls();
            showAnalysisItem.Checked = layout.AnalysisVisible;
            SetCollapsed(layout.TimelineCollapsed);
            loopCheck.Checked = layout.LoopPlayback;
            independentScales = layout.TrendIndependentScales;
            if (stackedLayoutButton != null) stackedLayoutButton.Checked = independentScales;
            ApplyDecimalPlaces(layout.DisplaySignificantDigits);
            SetPanelsCollapsed(layout.InspectorChartExpanded);
            // AnalysisWidth holds the right panel's width, so the splitter distance is derived
            // from the client width. Example: client width 1200, stored width 300 and splitter
            // width 4 give a distance of 896. It is applied only if both panels still meet their
            // minimum sizes; otherwise the current splitter stays where it is.
            var analysisWidth = mainSplit.ClientSize.Width - layout.AnalysisWidth - mainSplit.SplitterWidth;
            if (analysisWidth >= mainSplit.Panel1MinSize && mainSplit.ClientSize.Width - analysisWidth - mainSplit.SplitterWidth >= mainSplit.Panel2MinSize)
                mainSplit.SplitterDistance = analysisWidth;
            // The input and output pane splitters get the same minimum-size check, using the
            // stored distances directly. A stored height that no longer fits the current window is
            // skipped, so SplitterDistance is never set out of range.
            foreach (var pair in new[] { Tuple.Create(inputPane, layout.InputHeight), Tuple.Create(outputPane, layout.OutputHeight) })
            {
                var distance = pair.Item2;
                if (distance >= pair.Item1.Split.Panel1MinSize &&
                    pair.Item1.Split.ClientSize.Height - distance - pair.Item1.Split.SplitterWidth >= pair.Item1.Split.Panel2MinSize)
                    pair.Item1.Split.SplitterDistance = distance;
            }
            // Index 1 stands for SizesInMillimeters true and index 0 for false.
            sizeUnitBox.SelectedIndex = layout.SizesInMillimeters ? 1 : 0;
            componentCurvesButton.Checked = layout.ComponentCurves;
            // The button can end up checked only while it is enabled. ComponentsEnabledByDefault
            // turns it on even when the layout had it off, and also switches the detail tabs to
            // the input page.
            inputPaneButton.Checked = inputPaneButton.Enabled && (layout.ShowExperimentalData || ComponentsEnabledByDefault());
            if (ComponentsEnabledByDefault()) detailTabs.SelectedTab = inputPane.Page;
            timeUnitBox.SelectedIndex = layout.TimeUnitIndex;
            // Null trend bounds fall back to the full recording, from 0 to timeRange.Duration. The
            // range is set before the view window, with UpdateRangeControls run in between; the
            // window's null bounds fall back the same way.
            timeRange.SetRange(layout.TrendStartSeconds ?? 0, layout.TrendEndSeconds ?? timeRange.Duration);
            UpdateRangeControls();
            timeRange.SetWindow(layout.TimelineViewStartSeconds ?? 0, layout.TimelineViewEndSeconds ?? timeRange.Duration);
            composition2 = layout.Composition;
            // savedPlots is cleared and refilled in place instead of being reassigned. A null
            // Charts list leaves it empty.
            savedPlots.Clear();
            if (layout.Charts != null)
                savedPlots.AddRange(layout.Charts);
            if (activeDocument != null) activeDocument.RefreshList();
            previousSample = null;
            RequestRedraw();
        }

        /// <summary>
        /// Does nothing while no archive is open.
        /// </summary>
        private void SaveLayout(bool ask)
        {
            if (archiveReader == null) return;
            // Passing false skips the dialog and hands off to SaveInBackground. Only passing true
            // reaches the file-writing path below.
            if (!ask)
            {
                SaveInBackground();
                return;
            }
            try
            {
                var path = layoutPath;
                if (ask || string.IsNullOrEmpty(path))
                {
                    // The suggested name is the session file's base name plus the layout suffix,
                    // or the default workspace name when there is no session. Cancelling the
                    // dialog returns without writing anything.
                    using (var save = new SaveFileDialog { Title = StringTable.FileSaveTitle(), Filter = StringTable.FileLayoutFilter(), DefaultExt = StringTable.FileLayoutExtension(), FileName = archiveSession == null ? StringTable.FileWorkspaceDefault() : Path.GetFileNameWithoutExtension(archiveSession.Path) + StringTable.FileLayoutSuffix() })
                    {
                        if (save.ShowDialog(this) != DialogResult.OK) return;
                        path = save.FileName;
                    }
                }
                // Any exception from path validation, layout validation or writing goes to
                // ShowError.
                ValidateSavePath(path, StringTable.FileLayoutSuffix());
                var completeLayout = BuildLayout();
                // The layout is checked against the current manifest before writing, so if
                // Validate throws, Write is never reached and the file stays as it was.
                LayoutFile.Validate(completeLayout, archiveReader.Manifest);
                LayoutFile.Write(path, completeLayout);
                // layoutPath and the status text change only after a successful write.
                layoutPath = path;
                statusLabel2.Text = StringTable.DefaultWorkspace() + path;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Does nothing while no archive is open.
        /// </summary>
        private void OpenLayout()
        {
            if (archiveReader == null) return;
            using (var open = new OpenFileDialog { Title = StringTable.FileOpenLayout(), Filter = StringTable.FileLayoutFilter() })
                if (open.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // ResetPlayback runs before the file is read, so a file that fails to read
                        // still leaves playback reset. layoutPath and the status text change only
                        // after ApplyLayout returns.
                        ResetPlayback();
                        var layout = LayoutFile.Read(open.FileName);
                        ApplyLayout(layout);
                        layoutPath = open.FileName;
                        statusLabel2.Text = StringTable.DefaultOpened() + open.FileName;
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex);
                    }
                }
        }

        /// <summary>
        /// The layout bytes are hashed with SHA-256 and stored as Base64. This hash, kept in
        /// layoutFingerprint, is what unsaved-change detection compares against.
        /// </summary>
        private static string ComputeFingerprint(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// With no argument, the current layout is built and serialized here. Passing bytes that
        /// were already serialized avoids building the layout a second time.
        /// </summary>
        private void UpdateFingerprint(byte[] bytes = null)
        {
            layoutFingerprint = ComputeFingerprint(bytes ?? PlayerLayoutStore.Serialize(BuildLayout()));
        }

        /// <summary>
        /// Without a session there is nothing to save. Pending edits in the active chart document
        /// count first. Otherwise the current layout is serialized and compared with the stored
        /// fingerprint, and a null fingerprint always counts as changed.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            if (archiveSession == null) return false;
            if (activeDocument != null && activeDocument.HasUnsavedEdits()) return true;
            try
            {
                return layoutFingerprint == null || layoutFingerprint != ComputeFingerprint(PlayerLayoutStore.Serialize(BuildLayout()));
            }
            catch (InvalidDataException)
            {
                // A layout that fails to serialize with InvalidDataException is treated as
                // changed, so the caller still sees unsaved changes.
                return true;
            }
        }

        /// <summary>
        /// Yes means save, No means discard and Cancel means abort. When ConfirmResult is set, it
        /// replaces the dialog and its result is returned as is.
        /// </summary>
        private DialogResult ShowSaveConfirmation()
        {
            if (ConfirmResult != null) return ConfirmResult.Invoke();
            using (var dialog = new Form { Text = StringTable.ConfirmSaveTitle(), ClientSize = new Size(520, 176), Font = this.Font, BackColor = Color.White, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                var message = new Label { Text = StringTable.ConfirmSaveMessage(), Dock = DockStyle.Fill, Padding = new Padding(18), AutoEllipsis = false };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12, 6, 12, 12), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                var cancel = new Button { Text = StringTable.CommonCancel(), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(92, 30) };
                var discard = new Button { Text = StringTable.ConfirmDontSave(), DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(92, 30) };
                var save = new Button { Text = StringTable.ConfirmSave(), DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(92, 30) };
                // With right-to-left flow, the first button added sits at the right edge, so
                // cancel is rightmost, then discard, then save.
                buttons.Controls.AddRange(new Control[] { cancel, discard, save });
                dialog.Controls.Add(message);
                dialog.Controls.Add(buttons);
                dialog.CancelButton = cancel;
                dialog.AcceptButton = cancel;
                return dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Wraps this form in a new FormAwaiter on each call.
        /// </summary>
        private FormAwaiter SwitchToUiThread()
        {
            return new FormAwaiter(this);
        }

        /// <summary>
        /// Snapshots what RestoreWorkspace needs to bring this form back: the archive handles, the
        /// live diagram control and its position in its parent, the plot state, and each open
        /// window's Enabled flag. The compared-trend and saved-chart lists are copied, while data
        /// objects, the diagram and the active document are assigned as they are.
        /// </summary>
        private PlotSessionState CaptureWorkspace()
        {
            var snapshot = new PlotSessionState();
            snapshot.Session = archiveSession;
            snapshot.Reader = archiveReader;
            snapshot.Selection = Diagram.SelectedId;
            snapshot.LayoutPath = layoutPath;
            snapshot.ComparedTrends = new List<ComparedTrend>(plotSeries);
            snapshot.KeepComparison = keepComparison;
            snapshot.TrendAppearance = trendAppearance;
            snapshot.Fingerprint = layoutFingerprint;
            snapshot.Title = Text;
            snapshot.Speed = speedBox.SelectedIndex;
            snapshot.ChartWindow = activeDocument;
            snapshot.NativeView = Diagram;
            snapshot.NativeParent = Diagram.Parent;
            // The child index is saved so that RestoreNativeView and RestoreWorkspace can put the
            // diagram back at the same position among its siblings. Diagram.Parent must be
            // non-null at this point.
            snapshot.NativeIndex = Diagram.Parent.Controls.GetChildIndex(Diagram);
            snapshot.TrendVariable = selectedVariable;
            snapshot.TrendData = plotData;
            snapshot.TagData = tagData;
            snapshot.HistoryTag = loadedTagId;
            // Only windows not yet disposed are recorded, each mapped to its current Enabled
            // state, with activeDocument added when present. Every entry in panelList must be a
            // Form for Cast to succeed, and a window appearing twice would make ToDictionary
            // throw.
            snapshot.Windows = panelList
                .Cast<Form>()
                .Concat(activeDocument == null ? new Form[0] : new Form[] { activeDocument })
                .Where(window => !window.IsDisposed)
                .ToDictionary(window => window, window => window.Enabled);
            // The frame, the layout and the plot captures exist only while an archive is open.
            // Otherwise these fields stay at their defaults, and RestoreWorkspace, which reads
            // Reader, takes its clearing branch.
            if (archiveReader != null)
            {
                snapshot.Frame = new ResultArchive.IndexedSample { Index = currentIndex, Sample = currentSample };
                snapshot.Layout = BuildLayout();
                // BuildLayout stores savedPlots itself, so Charts is replaced with a copy that
                // later changes to savedPlots do not affect.
                snapshot.Layout.Charts = new List<SavedPlot>(savedPlots);
                if (mainChart.Series.Count > 0)
                    snapshot.TrendPlot = SavedPlot.Capture(mainChart, StringTable.CommonTrend(), timeRange.RangeStart, timeRange.RangeEnd);
                if (detailChart.Series.Count > 0)
                    snapshot.TagPlot = SavedPlot.Capture(detailChart, StringTable.CommonHistory(), timeRange.RangeStart, timeRange.RangeEnd);
                // The selected tag id is taken only when the current row has a matching entry in
                // annotations.
                if (gridView.CurrentCell != null && gridView.CurrentCell.RowIndex < annotations.Count)
                    snapshot.SelectedTag = annotations[gridView.CurrentCell.RowIndex].Tag.Id;
            }
            return snapshot;
        }

        /// <summary>
        /// The handler object holds the view and this form. It stays reachable through the
        /// SelectionChanged subscription, and nothing here unsubscribes it.
        /// </summary>
        private void AttachView(FlowsheetView view)
        {
            var handler = new ViewRefreshHandler();
            handler.view = view;
            handler.mainForm = this;
            handler.view.SelectionChanged += handler.OnDiagramSelectionChanged;
        }

        /// <summary>
        /// The new view copies size, icons, unit movement and the diagram's context menu from the
        /// source and gets the same flyout-text handler that AttachView wires up.
        /// </summary>
        private FlowsheetView CreateView(FlowsheetView source)
        {
            var view = new FlowsheetView {
                Dock = DockStyle.Fill,
                Size = source.Size,
                Icons = source.Icons,
                CanMoveUnits = source.CanMoveUnits,
                ContextMenuStrip = source.ContextMenuStrip
            };
            AttachView(view);
            return view;
        }

        /// <summary>
        /// Swaps state.NativeView out of its parent and puts the current Diagram back at the saved
        /// child index. It also moves welcomePanel onto Diagram and points graphHost at Diagram.
        /// Layout is suspended during the swap and always resumed, even if a step throws.
        /// </summary>
        private void RestoreNativeView(PlotSessionState state)
        {
            state.NativeParent.SuspendLayout();
            try
            {
                state.NativeParent.Controls.Remove(state.NativeView);
                state.NativeParent.Controls.Add(Diagram);
                state.NativeParent.Controls.SetChildIndex(Diagram, state.NativeIndex);
                if (welcomePanel != null)
                {
                    state.NativeView.Controls.Remove(welcomePanel);
                    Diagram.Controls.Add(welcomePanel);
                    welcomePanel.BringToFront();
                }
                if (graphHost != null) graphHost.GraphControl = Diagram;
            }
            finally { state.NativeParent.ResumeLayout(true); }
        }

        /// <summary>
        /// Reverses CaptureWorkspace. If Diagram was replaced after the capture, the replacement is
        /// detached and disposed, and the saved view goes back into its old parent and position.
        /// With an archive, the sample, layout and plot state are reapplied; without one, every
        /// list, grid and chart is emptied. The finally block restores the remaining fields even if
        /// reapplying throws.
        /// </summary>
        private void RestoreWorkspace(PlotSessionState state)
        {
            archiveSession = state.Session;
            archiveReader = state.Reader;
            try
            {
                var restoredView = Diagram;
                Diagram = state.NativeView;
                if (!ReferenceEquals(restoredView, Diagram))
                {
                    // welcomePanel is moved out before restoredView is disposed. Otherwise it would
                    // be disposed along with its parent.
                    if (welcomePanel != null && welcomePanel.Parent == restoredView)
                    {
                        restoredView.Controls.Remove(welcomePanel);
                        Diagram.Controls.Add(welcomePanel);
                        welcomePanel.BringToFront();
                    }
                    if (restoredView.Parent != null) restoredView.Parent.Controls.Remove(restoredView);
                    // Diagram is re-added only when it has no parent, since it may still sit in
                    // its original container.
                    if (Diagram.Parent == null)
                    {
                        state.NativeParent.Controls.Add(Diagram);
                        state.NativeParent.Controls.SetChildIndex(Diagram, state.NativeIndex);
                    }
                    if (graphHost != null) graphHost.GraphControl = Diagram;
                    restoredView.Dispose();
                }
                if (archiveReader != null)
                {
                    // The sample and layout are applied first; the trend, comparison and tag
                    // fields are assigned afterwards from the snapshot.
                    ApplySample(state.Frame, state.Layout, state.Selection, false, false);
                    selectedVariable = state.TrendVariable;
                    plotData = state.TrendData;
                    plotSeries.Clear();
                    plotSeries.AddRange(state.ComparedTrends);
                    keepComparison = state.KeepComparison;
                    // The series drop-down is rebuilt only after plotSeries holds the saved list.
                    UpdateSeriesDropDown();
                    trendAppearance = state.TrendAppearance;
                    tagData = state.TagData;
                    loadedTagId = state.HistoryTag;
                    if (state.TrendPlot != null) PlotRenderer.Render(mainChart, state.TrendPlot);
                    if (state.TagPlot != null) PlotRenderer.Render(detailChart, state.TagPlot);
                    // The history grid's row count follows the number of saved sample times, and
                    // is 0 when no tag data was saved.
                    tagValuesGrid.RowCount = tagData == null ? 0 : tagData.Times.Length;
                    // FindIndex returns -1 when the saved tag is not in annotations, and the
                    // current cell is then left as it is.
                    int selected = annotations.FindIndex(r => r.Tag.Id == state.SelectedTag);
                    if (selected >= 0)
                    {
                        // isRebuildingTagList is set while the current cell changes, and cleared in
                        // finally even if the assignment throws.
                        isRebuildingTagList = true;
                        try { gridView.CurrentCell = gridView[0, selected]; }
                        finally { isRebuildingTagList = false; }
                    }
                }
                else
                {
                    currentSample = null;
                    currentIndex = -1;
                    savedPlots.Clear();
                    // With no archive, the time range collapses to 0 and all sample, event, pane,
                    // overlay and chart contents are cleared.
                    timeRange.Maximum = 0;
                    timeRange.Reset(0);
                    selectionBox.Items.Clear();
                    eventList.Items.Clear();
                    foreach (var pane in new[] { inputPane, outputPane })
                    {
                        pane.Rows.Clear();
                        pane.Grid.RowCount = 0;
                        pane.ComponentRows.Clear();
                        pane.Components.RowCount = 0;
                    }
                    overlays.Clear();
                    annotations.Clear();
                    gridView.RowCount = 0;
                    tagValuesGrid.RowCount = 0;
                    mainChart.Series.Clear();
                    detailChart.Series.Clear();
                }
            }
            finally
            {
                // savedPlots is refilled from the snapshot's copied chart list. Layout is null
                // only when no archive was open at capture time, and then savedPlots stays empty.
                savedPlots.Clear();
                if (state.Layout != null) savedPlots.AddRange(state.Layout.Charts);
                composition2 = state.Layout == null ? null : state.Layout.Composition;
                // currentSample comes from the saved frame and is null when no frame was captured.
                currentSample = state.Frame == null ? null : state.Frame.Sample;
                activeDocument = state.ChartWindow;
                layoutPath = state.LayoutPath;
                layoutFingerprint = state.Fingerprint;
                Text = state.Title;
                // A negative saved index, meaning no selection in the speed box, leaves the box
                // unchanged.
                if (state.Speed >= 0) speedBox.SelectedIndex = state.Speed;
            }
        }

        /// <summary>
        /// Returns fallback when value is null or matches no member of T. Enum.TryParse also
        /// accepts numeric strings and is case-sensitive here.
        /// </summary>
        private static T ParseEnumOrDefault<T>(string value, T fallback) where T : struct
        {
            T parsed;
            return Enum.TryParse(value, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Shows an appearance dialog for the selected equipment and connections. On Apply, it
        /// writes the chosen values to every selected item and sets UseCustomVisualStyle on each
        /// one. It does nothing when neither kind is selected; a group whose kind has no selection
        /// is disabled, and the initial values come from the first selected item.
        /// </summary>
        private void EditSelectionStyle()
        {
            var equipmentItems = Diagram.SelectedEquipment;
            var connections = Diagram.SelectedConnections == null
                ? new List<SelsaTix.GraphLib.Connection>()
                : Diagram.SelectedConnections.Cast<SelsaTix.GraphLib.Connection>().ToList();
            if (equipmentItems.Count == 0 && connections.Count == 0) return;
            using (var dialog = new Form())
            {
                dialog.Text = StringTable.AppearanceTitle(); dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MinimizeBox = false;
                dialog.MaximizeBox = false; dialog.ShowInTaskbar = false; dialog.ClientSize = new Size(500, 330);
                dialog.Font = this.Font;
                var showLabel = new CheckBox { Text = StringTable.AppearanceShowLabel(), AutoSize = true };
                var fontSize = new NumericUpDown { Minimum = 4, Maximum = 40, DecimalPlaces = 1, Increment = 0.5M, Width = 90 };
                var labelColor = new Button { Text = StringTable.AppearanceTextColor(), AutoSize = true };
                var selectedLabelColor = equipmentItems.Count > 0 ? equipmentItems[0].TextColor : Color.Black;
                if (equipmentItems.Count > 0)
                {
                    showLabel.Checked = equipmentItems[0].ShowLabel;
                    // The first item's font size is clamped into the 4 to 40 range before
                    // assignment, because NumericUpDown.Value throws outside Minimum and Maximum.
                    // For example, a size of 2.5 shows as 4.
                    fontSize.Value = Math.Max(fontSize.Minimum, Math.Min(fontSize.Maximum, (decimal)equipmentItems[0].FontSize));
                }
                // The chosen colour is kept in the captured local selectedLabelColor, which the
                // apply step reads after the dialog closes; the button's BackColor only previews
                // it.
                labelColor.Click += delegate { using (var picker = new ColorDialog { Color = selectedLabelColor, FullOpen = true }) if (picker.ShowDialog(dialog) == DialogResult.OK) { selectedLabelColor = picker.Color; labelColor.BackColor = selectedLabelColor; } };
                var showStreamLabel = new CheckBox { Text = StringTable.AppearanceShowStreamLabel(), AutoSize = true };
                // The items hold the enum names. The Format handler shows the normal label for the
                // name Normal and the bold label for every other name.
                var weight = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 }; weight.Items.AddRange(Enum.GetNames(typeof(SelsaTix.GraphLib.ConnectionWeight))); weight.FormattingEnabled = true; weight.Format += delegate(object s, ListControlConvertEventArgs e) { e.Value = e.ListItem.ToString() == "Normal" ? StringTable.AppearanceNormal() : StringTable.AppearanceBold(); };
                // The list holds four DashStyle names, and Format maps each one by its position in
                // Items to the label at the same index. The two arrays must stay in the same order
                // and have the same length.
                var style = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 }; style.Items.AddRange(new object[] { System.Drawing.Drawing2D.DashStyle.Solid.ToString(), System.Drawing.Drawing2D.DashStyle.Dash.ToString(), System.Drawing.Drawing2D.DashStyle.Dot.ToString(), System.Drawing.Drawing2D.DashStyle.DashDot.ToString() }); style.FormattingEnabled = true; style.Format += delegate(object s, ListControlConvertEventArgs e) { var labels = new[] { StringTable.AppearanceSolidLine(), StringTable.AppearanceDashLine(), StringTable.AppearanceDotLine(), StringTable.AppearanceDashDotLine() }; e.Value = labels[style.Items.IndexOf(e.ListItem)]; };
                var streamColor = new Button { Text = StringTable.AppearanceLineColor(), AutoSize = true };
                var selectedStreamColor = connections.Count > 0 ? connections[0].LineColor : Color.Black;
                if (connections.Count > 0) { showStreamLabel.Checked = connections[0].ShowLabel; weight.SelectedItem = connections[0].LineWeight.ToString(); style.SelectedItem = connections[0].LineStyle.ToString(); }
                // When there are no connections, or the first connection's weight or style is not
                // among the items, the first entry is selected.
                if (weight.SelectedIndex < 0) weight.SelectedIndex = 0;
                if (style.SelectedIndex < 0) style.SelectedIndex = 0;
                streamColor.Click += delegate { using (var picker = new ColorDialog { Color = selectedStreamColor, FullOpen = true }) if (picker.ShowDialog(dialog) == DialogResult.OK) { selectedStreamColor = picker.Color; streamColor.BackColor = selectedStreamColor; } };
                var equipmentGroup = new GroupBox { Text = StringTable.SharedEquipment(), Dock = DockStyle.Top, Height = 105, Enabled = equipmentItems.Count > 0 };
                var equipmentLayout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), WrapContents = true };
                equipmentLayout.Controls.Add(showLabel); equipmentLayout.Controls.Add(new Label { Text = StringTable.AppearanceFontSize(), AutoSize = true, Margin = new Padding(18, 6, 3, 0) }); equipmentLayout.Controls.Add(fontSize); equipmentLayout.Controls.Add(labelColor); equipmentGroup.Controls.Add(equipmentLayout);
                var streamGroup = new GroupBox { Text = StringTable.SharedStream(), Dock = DockStyle.Top, Height = 145, Enabled = connections.Count > 0 };
                var streamLayout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 4, RowCount = 3 }; streamLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); streamLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); streamLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); streamLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                streamLayout.Controls.Add(showStreamLabel, 0, 0); streamLayout.SetColumnSpan(showStreamLabel, 2); streamLayout.Controls.Add(streamColor, 2, 0); streamLayout.SetColumnSpan(streamColor, 2);
                streamLayout.Controls.Add(new Label { Text = StringTable.AppearanceLineType(), AutoSize = true }, 0, 1); streamLayout.Controls.Add(weight, 1, 1);
                streamLayout.Controls.Add(new Label { Text = StringTable.AppearanceIndividualStyle(), AutoSize = true }, 0, 2); streamLayout.Controls.Add(style, 1, 2);
                streamGroup.Controls.Add(streamLayout);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                var ok = new Button { Text = StringTable.DialogApply(), DialogResult = DialogResult.OK, AutoSize = true };
                var cancel = new Button { Text = StringTable.CommonCancel(), DialogResult = DialogResult.Cancel, AutoSize = true };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
                // Both groups dock to the top, and WinForms docks later-added controls first, so
                // the equipment group appears above the stream group and the buttons panel takes
                // the bottom.
                dialog.Controls.Add(streamGroup); dialog.Controls.Add(equipmentGroup); dialog.Controls.Add(buttons);
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                foreach (var item in equipmentItems) { item.ShowLabel = showLabel.Checked; item.UseCustomVisualStyle = true; item.FontSize = (float)fontSize.Value; item.TextColor = selectedLabelColor; }
                // The weight and style strings are parsed back to their enums, and a string that
                // fails to parse keeps the item's current value. Diagram.Invalidate then redraws
                // the changed items.
                foreach (var item in connections) { item.ShowLabel = showStreamLabel.Checked; item.UseCustomVisualStyle = true; item.LineWeight = ParseEnumOrDefault(Convert.ToString(weight.SelectedItem), item.LineWeight); item.LineStyle = ParseEnumOrDefault(Convert.ToString(style.SelectedItem), item.LineStyle); item.LineColor = selectedStreamColor; }
                Diagram.Invalidate();
            }
        }

        /// <summary>
        /// True when any compared series matches this row according to VariableRowFilter.Matches.
        /// </summary>
        private bool IsCompared(GridRow row)
        {
            var filter = new VariableRowFilter();
            filter.row = row;
            return plotSeries.Any(filter.Matches);
        }

        /// <summary>
        /// Returns null when there is no current cell or the cell points past the rows. Only in the
        /// StringAt293 section and in column 3 is SecondaryVariable used, falling back to Variable
        /// when it is null.
        /// </summary>
        private ResultVariable GetSelectedVariable(AnalysisPane pane)
        {
            var cell = pane.Grid.CurrentCell;
            if (cell == null || cell.RowIndex >= pane.Rows.Count) return null;
            var row = pane.Rows[cell.RowIndex];
            if (pane.Section != StringTable.StringAt293() || cell.ColumnIndex != 3) return row.Variable;
            return row.SecondaryVariable ?? row.Variable;
        }

        /// <summary>
        /// Inserts the add, replace and remove items above the grid's existing context menu
        /// entries, which must already exist. Each insert at index 0 pushes earlier ones down, so
        /// the final order is add, replace, remove, then a separator. The handler object keeps the
        /// items and receives the menu's Opening event.
        /// </summary>
        private void AddContextMenuItems(AnalysisPane pane)
        {
            var handlers = new ContextMenuHandlers2();
            handlers.Editor = this;
            handlers.pane = pane;
            var menu = handlers.pane.Grid.ContextMenuStrip;
            menu.Items.Insert(0, new ToolStripSeparator());
            handlers.add = new ToolStripMenuItem(StringTable.MenuAddVariable(), null, handlers.OnAddClicked);
            handlers.replace = new ToolStripMenuItem(StringTable.MenuReplaceVariable(), null, handlers.ReplaceVariableAsync);
            handlers.remove = new ToolStripMenuItem(StringTable.MenuRemoveVariable(), null, handlers.OnRemoveClicked);
            menu.Items.Insert(0, handlers.remove);
            menu.Items.Insert(0, handlers.replace);
            menu.Items.Insert(0, handlers.add);
            menu.Opening += handlers.UpdateMenuState;
        }
    }
}
