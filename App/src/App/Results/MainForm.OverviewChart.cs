/*
 * Builds the overview chart, which plots each selected connection's component size against its
 * value in the current sample, and it also sets up the form's toolbar, menu, keyboard shortcuts
 * and icons. RefreshChart gathers points from sizesByGroup and currentSample and can add
 * cumulative distribution series through AddAggregatedSeries. It then rebinds the chart series and
 * calls RebuildOverviewSeriesMenu so the dropdown swatches follow the series colors. BuildToolbar
 * must run once during setup, because it re-parents flyoutModeBox, disposes the old panels and
 * then calls the initializers in a fixed order. LoadIcon supplies icons from menu icons, from
 * resources, or from small drawings as a last resort.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the series dropdown with one item per chart series, each shown with a line
        /// swatch in that series' color. Nothing happens before the button exists.
        /// </summary>
        private void RebuildOverviewSeriesMenu()
        {
            if (overviewSeriesButton == null)
            {
                return;
            }
            // Palette colors are applied first so that each series' Color is set before its swatch
            // is drawn from it.
            overviewChart.ApplyPaletteColors();
            var series = overviewChart.Series.Cast<System.Windows.Forms.DataVisualization.Charting.Series>().ToArray();
            // The rebuild is skipped when the item count equals the series count and
            // IsSeriesChecked returns true for every series.
            if (overviewSeriesButton.DropDownItems.Count == series.Length && series.Select(IsSeriesChecked).All(matches => matches))
            {
                return;
            }
            // Old items are disposed one by one and then removed from the collection.
            foreach (var item in overviewSeriesButton.DropDownItems.Cast<ToolStripItem>().ToArray())
            {
                item.Dispose();
            }
            overviewSeriesButton.DropDownItems.Clear();
            // legendIcons holds the swatch bitmaps made by the previous rebuild; they are disposed
            // here, so after each rebuild the list holds exactly one bitmap per series.
            foreach (var image in legendIcons)
            {
                image.Dispose();
            }
            legendIcons.Clear();
            foreach (var item in series)
            {
                var image = new Bitmap(24, 12);
                using (Graphics graphics = Graphics.FromImage(image))
                using (var pen = new Pen(item.Color, 3))
                {
                    graphics.Clear(Color.Transparent);
                    // Draws a 3-pixel line across the middle row (y = 6) from x = 1 to x = 23 on
                    // the transparent 24x12 bitmap.
                    graphics.DrawLine(pen, 1, 6, 23, 6);
                }
                legendIcons.Add(image);
                // The item's Tag stores the series color as an ARGB integer.
                overviewSeriesButton.DropDownItems.Add(new ToolStripMenuItem(item.LegendText, image) { Tag = item.Color.ToArgb(), ToolTipText = item.LegendText });
            }
            // The caption includes the series count, so 3 series give "&Series (3)", where the
            // ampersand makes S the access key. The button is disabled when there are no series.
            overviewSeriesButton.Text = "&Series (" + series.Length.ToString(CultureInfo.InvariantCulture) + ")";
            overviewSeriesButton.Enabled = series.Length > 0;
        }

        /// <summary>
        /// Redraws the overview chart for the current selection and sample. A new selection key
        /// (group kind plus selected id) clears the plot unless keepComparison is set, and it
        /// cancels any pending trend load.
        /// </summary>
        private void RefreshChart()
        {
            var selectionKey = activeGroup.Kind + "/" + Diagram.SelectedId;
            if (lastKey != selectionKey)
            {
                if (!keepComparison)
                {
                    ResetPlot();
                }
                lastKey = selectionKey;
                if (trendLoadCancellation != null) trendLoadCancellation.Cancel();
            }
            RefreshIfResultChanged();
            var selected = new List<SeriesData>();
            foreach (var connection in GetConnectionsForSelection())
            {
                // The lookup key joins the group kind, a separator from the string table and the
                // connection id. Connections without size entries add nothing.
                if (sizesByGroup.TryGetValue(activeGroup.Kind + StringTable.StringAt514() + connection.Id, out List<SizeEntry> sizes))
                {
                    var xs = new List<double>();
                    var ys = new List<double>();
                    foreach (var size in sizes)
                    {
                        double y;
                        // A point is kept only when the size is positive and finite and the sample
                        // value parses with the invariant culture to a positive, finite number,
                        // because the X axis turns logarithmic once data exist. Y is scaled by
                        // 100, so a value of 0.37 is plotted as 37.
                        if (size.Size > 0 && !double.IsInfinity(size.Size) &&
                            double.TryParse(currentSample.Values[size.Index], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && y > 0 && !double.IsInfinity(y))
                        {
                            xs.Add(size.Size);
                            ys.Add(y * 100);
                        }
                    }
                    // A connection gets a series only if at least one of its points passed the
                    // checks. The label is DescribeConnection followed by the name, or by the id
                    // when there is no name.
                    if (xs.Count > 0) selected.Add(new SeriesData { Id = connection.Id, Label = DescribeConnection(connection) + (connection.Name ?? connection.Id), X = xs.ToArray(), Y = ys.ToArray() });
                    // Distribution series are added only in aggregate mode and only when IsExact
                    // holds for every size entry of the connection.
                    if (aggregateMode && sizes.All(DelegateCache.Instance.IsExact)) AddAggregatedSeries(selected, connection, sizes);
                }
            }
            // When sizesInMva is set, sizes are divided by 1000, matching the switch of the axis
            // title from kVA to MVA below. This scaling runs after the arrays are built, so the
            // source entries are not changed.
            if (sizesInMva)
                foreach (var series in selected)
                    for (int i = 0; i < series.X.Length; i++) series.X[i] *= 0.001;
            var area = overviewChart.ChartAreas[0];
            area.AxisX.Title = sizesInMva ? "Component level [MVA]" : "Component level [kVA]";
            // Updates are suspended so that clearing and rebinding render once. The finally block
            // resumes them and signals DataChanged even if binding throws.
            overviewChart.Series.SuspendUpdates();
            try
            {
                // Series are recreated only when their count or the order of their ids differs
                // from the new data. Otherwise the existing series are reused and only their
                // labels and points change.
                if (overviewChart.Series.Count != selected.Count || !overviewChart.Series.Cast<System.Windows.Forms.DataVisualization.Charting.Series>().Select(item => item.Tag as string).SequenceEqual(selected.Select(item => item.Id)))
                {
                    overviewChart.Series.Clear();
                    foreach (var item in selected)
                    {
                        var series = new System.Windows.Forms.DataVisualization.Charting.Series(item.Id) { Tag = item.Id, LegendText = item.Label, ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line, XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double, BorderWidth = 2, MarkerStyle = System.Windows.Forms.DataVisualization.Charting.MarkerStyle.Circle, MarkerSize = 4 };
                        overviewChart.Series.Add(series);
                    }
                }
                for (int i = 0; i < selected.Count; i++)
                {
                    // Indexing by position is valid because, after the step above, the chart
                    // series are in the same order as selected.
                    System.Windows.Forms.DataVisualization.Charting.Series series = overviewChart.Series[i];
                    series.LegendText = selected[i].Label;
                    series.Points.DataBindXY(selected[i].X, selected[i].Y);
                }
                // The axis is logarithmic only when there are data. An empty chart keeps a linear
                // axis from 1 to 1,000,000.
                bool logarithmic = selected.Count > 0;
                if (area.AxisX.IsLogarithmic != logarithmic) area.AxisX.IsLogarithmic = logarithmic;
                double minimum = selected.Count == 0 ? 1 : selected.SelectMany(series => series.X).Min();
                // The maximum is at least 0.1 percent above the minimum, so a single size of 50
                // gives the range 50 to 50.05 instead of a zero-width axis.
                double maximum = selected.Count == 0 ? 1000000 : Math.Max(minimum * 1.001, selected.SelectMany(series => series.X).Max());
                // Axis bounds are assigned only when they differ from the current values.
                if (area.AxisX.Minimum != minimum) area.AxisX.Minimum = minimum;
                if (area.AxisX.Maximum != maximum) area.AxisX.Maximum = maximum;
            }
            finally
            {
                overviewChart.Series.ResumeUpdates();
                ((CustomChart)overviewChart).DataChanged();
            }
            // Runs after the series are final so the menu swatches match the applied palette.
            RebuildOverviewSeriesMenu();
            // The hint is a fixed text when nothing is plotted. Otherwise it joins a
            // kind-dependent prefix, the formatted sample time and a suffix that depends on
            // whether any selected connection matches the chosen one.
            hintLabel.Text = selected.Count == 0
                ? StringTable.Fr()
                : (activeGroup.Kind == StringTable.StringAt509() ? StringTable.StringAt511() : StringTable.StringAt510()) + StringTable.StringAt512() + FormatTime(currentSample.TimeSeconds) + StringTable.StringAt508() + (GetConnectionsForSelection().Any(MatchesSelectedConnection) ? StringTable.FR() : StringTable.Fq());
        }

        /// <summary>
        /// Adds one cumulative energy distribution series per group of matching variables owned by
        /// the connection. A connection with no variables adds nothing.
        /// </summary>
        private void AddAggregatedSeries(List<SeriesData> selected, ResultConnection connection, List<SizeEntry> sizes)
        {
            if (!variablesByOwner.TryGetValue(connection.Id, out List<ResultEntry> entries)) return;
            var matching = entries.Where(MatchesSectionKind).ToArray();
            // Maps the third path segment to a value index for entries that have a filter pair.
            // ToDictionary throws if two entries give the same segment.
            var filterIndexes = matching.Where(DelegateCache.Instance.HasFilterPair).ToDictionary(DelegateCache.Instance.GetSegmentThree, DelegateCache.Instance.GetIndex);
            // Only tokenized ids with seven tokens are used, grouped by their token at position 3.
            foreach (var group in matching.Where(DelegateCache.Instance.ContainsFilter).Select(DelegateCache.Instance.TokenizeVariableId).Where(DelegateCache.Instance.IsSevenTokenPath).GroupBy(DelegateCache.Instance.GetTokenSegmentAt3))
            {
                var analysis = new XYData();
                // Maps token 5 of each group member to its column index; duplicate tokens also
                // make ToDictionary throw.
                var columns = group.ToDictionary(DelegateCache.Instance.GetTokenSegmentAt5, DelegateCache.Instance.GetColumnIndex);
                analysis.XValues = new List<double>();
                var energies = new List<double>();
                double total = 0;
                // Sizes are walked largest first. The key is the fourth segment of the variable id
                // split on '/', and it must be found in both maps before its energy and share are
                // parsed.
                foreach (var size in sizes.OrderByDescending(item => item.Size))
                {
                    string key = archiveReader.Manifest.Variables[size.Index].Id.Split('/')[3];
                    if (filterIndexes.TryGetValue(key, out int index) && columns.TryGetValue(key, out int columnIndex) &&
                        double.TryParse(currentSample.Values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out double energy) && double.TryParse(currentSample.Values[columnIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out double share))
                    {
                        // The value is energy times share, floored at zero, so energy 4 with share
                        // 0.5 gives 2 and a negative product gives 0. Sizes whose key or numbers
                        // fail add no point.
                        double value = Math.Max(0, energy * share); energies.Add(value); total += value; analysis.XValues.Add(size.Size);
                    }
                }
                // A group with no positive total is skipped, which also keeps the division below
                // away from zero.
                if (total <= 0) continue;
                double cumulative = 0;
                analysis.YValues = new double[energies.Count];
                // Each point is the share of total energy held by sizes at or below this one,
                // because sizes are walked largest first. For energies 2, 3, 5 (total 10),
                // cumulative 0, 2, 5 before each size gives 100, 80 and 50 percent. The value is
                // clamped to the range 0 to 100.
                for (int i = 0; i < analysis.YValues.Length; i++) { analysis.YValues[i] = Math.Max(0, Math.Min(100, 100 * (1 - cumulative / total))); cumulative += energies[i]; }
                // Both arrays are reversed together so X runs in ascending order and each Y stays
                // paired with its size.
                analysis.XValues.Reverse(); Array.Reverse(analysis.YValues);
                // Only the positions that IsValid accepts become chart points.
                int[] visible = Enumerable.Range(0, analysis.YValues.Length).Where(analysis.IsValid).ToArray();
                // The series id joins the connection id, the word distribution and the group key,
                // so it stays distinct from the connection's plain series id.
                if (visible.Length != 0) selected.Add(new SeriesData { Id = connection.Id + ": distribution " + group.Key, Label = group.First().Tokens[4] + " distribution for " + DescribeConnection(connection) + (connection.Name ?? connection.Id), X = visible.Select(analysis.GetX).ToArray(), Y = visible.Select(analysis.GetY).ToArray() });
            }
        }

        /// <summary>
        /// Appends a point at the sample time. Values that do not parse, or that are NaN or
        /// infinite, are skipped, leaving a gap instead of a bad point.
        /// </summary>
        static void AddSamplePoint(System.Windows.Forms.DataVisualization.Charting.Series series, ResultSample sample, int index)
        {
            double value;
            if (double.TryParse(sample.Values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value))
            {
                series.Points.AddXY(sample.TimeSeconds, value);
            }
        }

        /// <summary>
        /// Builds the tool strip, the Traces dropdown and the main menu, and removes the original
        /// open button and audits panel. The setup calls at the end depend on the items being added
        /// first.
        /// </summary>
        private void BuildToolbar(TableLayoutPanel layout, FlowLayoutPanel buttons, FlowLayoutPanel audits, Button open, SplitContainer split)
        {
            mainSplit = split;
            // ImageScalingSize of 20x20 matches the size of the bitmaps LoadIcon draws.
            toolStrip = new ToolStrip { Name = "toolStrip1", AccessibleName = "Result diagram commands", Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4, 3, 4, 3), ImageScalingSize = new Size(20, 20) }; var openButton = new ToolStripButton("Open Results", LoadIcon(StringTable.StringAt140()), OnUpdateRequested) { ToolTipText = "Opens a result folder, color case video, result package, or benchmark archive." };
            // The Traces dropdown gathers the dataset commands. Its evolution check item starts
            // checked and toggles itself on click.
            var datasets = new ToolStripDropDownButton("Traces", LoadIcon(StringTable.FU())); datasets.DropDownItems.Add("Compare Datasets...", null, OnFitDiagram); datasets.DropDownItems.Add("Track Solver Trajectory...", null, OnReloadDiagramClicked); datasets.DropDownItems.Add(new ToolStripSeparator()); showAnalysisItem = new ToolStripMenuItem("Evolution for Selected Current Branches") { Checked = true, CheckOnClick = true }; showAnalysisItem.CheckedChanged += OnDetailsToggled; datasets.DropDownItems.Add(showAnalysisItem); datasets.DropDownItems.Add("Clear Solver Trajectories", null, OnFitPanelsClicked);
            toolStrip.Items.Add(openButton); toolStrip.Items.Add(new ToolStripSeparator()); toolStrip.Items.Add(datasets);
            toolStrip.Items.Add(new ToolStripButton("Fit Diagram", LoadIcon(StringTable.Fw()), OnFitDiagramClicked));
            toolStrip.Items.Add(new ToolStripButton(StringTable.dc(), LoadIcon(StringTable.dD()), OnZoomOutClicked) { ToolTipText = StringTable.dc() });
            toolStrip.Items.Add(new ToolStripButton(StringTable.db(), LoadIcon(StringTable.dC()), OnZoomInClicked) { ToolTipText = StringTable.db() });
            toolStrip.Items.Add(new ToolStripSeparator());
            // The grid spacing input accepts values from 1 to 1000 and starts at 8.
            showGridItem = new ToolStripMenuItem("Grid Lines", LoadIcon(StringTable.Fx())) { CheckOnClick = true, ToolTipText = "Grid Lines" }; snapItem = new ToolStripMenuItem("Cut Out of Range", LoadIcon(StringTable.Fy())) { CheckOnClick = true, ToolTipText = "Excludes samples whose curve or grid coordinates are outside the current axis window." }; gridSizeInput = new NumericUpDown { Minimum = 1, Maximum = 1000, Value = 8, Width = 52, AccessibleName = "Grid Line Spacing" };
            showGridItem.CheckedChanged += OnShowGridChanged; snapItem.CheckedChanged += OnSnapChanged; gridSizeInput.ValueChanged += OnGridSizeChanged;
            datasets.DropDownItems.Add(new ToolStripSeparator()); showGridItem.ShortcutKeyDisplayString = ""; snapItem.ShortcutKeyDisplayString = ""; datasets.DropDownItems.Add(showGridItem); datasets.DropDownItems.Add(snapItem);
            // flyoutModeBox is taken out of the audits panel before it is hosted in the menu,
            // because a control can have only one parent.
            var gridSpacing = new ToolStripMenuItem("Grid Line Spacing"); gridSpacing.DropDownItems.Add(new ToolStripControlHost(gridSizeInput)); datasets.DropDownItems.Add(gridSpacing); audits.Controls.Remove(flyoutModeBox);
            var inputsMenu = new ToolStripMenuItem("Input Library"); inputsMenu.DropDownItems.Add(new ToolStripControlHost(flyoutModeBox)); datasets.DropDownItems.Add(inputsMenu);
            // These two buttons are inserted at positions 1 and 2, so they come right after Open
            // Results.
            toolStrip.Items.Insert(1, new ToolStripButton("Result Browser", LoadIcon(StringTable.fc()), OnSaveLayoutClicked) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "Shows the original directory-based discovery of manifests with one radio button per result case." }); toolStrip.Items.Insert(2, new ToolStripButton("Resources", LoadIcon(StringTable.StringAt140()), OnOpenLayoutClicked) { ToolTipText = "Opens the archive resources viewer." });
            // After the tools menu is built, every tool strip button that has an image, except
            // Result Browser and Resources, shows only its image.
            BuildToolsMenu(datasets); foreach (ToolStripItem resource in toolStrip.Items) if (resource is ToolStripButton && resource.Image != null && resource.Text != "Result Browser" && resource.Text != "Resources") resource.DisplayStyle = ToolStripItemDisplayStyle.Image;
            // Icons are given to dropdown entries by the start of their text. Only entries
            // directly under a top-level dropdown are checked.
            foreach (ToolStripItem resource in toolStrip.Items) if (resource is ToolStripDropDownItem) foreach (ToolStripItem item in ((ToolStripDropDownItem)resource).DropDownItems) { if (item.Text.StartsWith("&Curves")) item.Image = LoadIcon(StringTable.fc()); if (item.Text.StartsWith("Save Solver")) item.Image = LoadIcon(StringTable.StringAt140()); }
            // The audits panel is disposed here, so flyoutModeBox must already be re-parented
            // above or it would be disposed with it.
            buttons.Controls.Remove(open); open.Dispose(); layout.Controls.Remove(audits); audits.Dispose(); layout.RowCount = 1; Controls.Add(toolStrip);
            // The menu strip is registered as MainMenuStrip so the form treats it as its main
            // menu. The unit selector is built into the buttons panel before the controls are
            // wired up.
            var menu = new MenuStrip(); menu.Items.Add(WindowIconHelper.CreateAboutMenuItem(this, StringTable.StringAt216())); Controls.Add(menu); MainMenuStrip = menu; BuildUnitSelector(buttons); WireUpControls();
            toolStrip.Items.Add(new ToolStripButton(StringTable.ff(), null, OnClearSelection) { ToolTipText = "Save the current diagram as a PNG image." });
            // The shared command items must be on the strip before InitializeConnection looks for them.
            AppInitializer.Initialize(toolStrip); InitializeConnection(); AddScriptsButton();
            // Layout initialization runs last, after every toolbar item exists.
            InitializeLayout();
        }

        /// <summary>
        /// Reapplies the archive manifest to the diagram. The selected id is read before
        /// SetManifest and set again after it, and the view is refitted only when some presentation
        /// coordinates are negative. Without an open archive it does nothing.
        /// </summary>
        private void ShowCanvasSettingsClick()
        {
            if (archiveReader == null) return;
            string selected = Diagram.SelectedId;
            Diagram.SetManifest(archiveReader.Manifest, null);
            Diagram.SetSelection(selected);
            if (Diagram.HasNegativePresentationCoordinates)
                Diagram.FitDiagram();
            // The current sample is pushed again so the diagram shows its values after the
            // manifest reset.
            if (currentSample != null)
                Diagram.UpdateSample(archiveReader.Manifest, currentSample);
            SyncGridControls();
        }

        /// <summary>
        /// Checks the evolution item and resizes the panels. The main splitter leaves the right
        /// panel at least 500 pixels or its minimum, whichever is larger, so a width of 1400 with a
        /// 200-pixel minimum gives a distance of 900.
        /// </summary>
        private void FitPanelsToWidth()
        {
            showAnalysisItem.Checked = true;
            int width = mainSplit.ClientSize.Width;
            // The splitter is moved only when the width fits both minimums plus the splitter,
            // since otherwise SplitterDistance could be set out of range.
            if (width > mainSplit.Panel1MinSize + mainSplit.Panel2MinSize + mainSplit.SplitterWidth)
                mainSplit.SplitterDistance = Math.Max(mainSplit.Panel1MinSize, width - Math.Max(mainSplit.Panel2MinSize, 500));
            foreach (var areaPanel in new[] { inputPane, outputPane })
            {
                int height = areaPanel.Split.ClientSize.Height;
                // Each pane's top panel gets 40 percent of the height, or its minimum if that is
                // larger, so a height of 600 gives 240.
                if (height > areaPanel.Split.Panel1MinSize + areaPanel.Split.Panel2MinSize + areaPanel.Split.SplitterWidth)
                    areaPanel.Split.SplitterDistance = Math.Max(areaPanel.Split.Panel1MinSize, (int)(height * .4));
            }
        }

        /// <summary>
        /// Handles the form's shortcuts and returns true to stop further processing. The grid and
        /// cut-out toggles flip Checked, which raises their CheckedChanged handlers.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.O | Keys.Control)) { OpenResultDialog(); return true; }
            if (keyData == (Keys.S | Keys.Control)) { SaveLayout(false); return true; }
            if (keyData == (Keys.S | Keys.Shift | Keys.Control)) { SaveArchiveAsAsync(); return true; }
            if (keyData == (Keys.G | Keys.Control)) { showGridItem.Checked = !showGridItem.Checked; return true; }
            if (keyData == (Keys.G | Keys.Shift | Keys.Control)) { snapItem.Checked = !snapItem.Checked; return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns. Names in the first list come from MenuIcons,
        /// resource bitmaps are copied and resource icons converted, and any other name gets a
        /// drawn 20x20 fallback.
        /// </summary>
        private static Bitmap LoadIcon(string name)
        {
            if (name == StringTable.StringAt140() || name == StringTable.fc() || name == StringTable.fg() || name == StringTable.dC() || name == StringTable.dD()) return MenuIcons.GetMenuIcon(name);
            var resources = new ResourceManager(StringTable.fH(), typeof(MainForm).Assembly);
            var resource = resources.GetObject(name);
            if (resource is Bitmap) return new Bitmap((Bitmap)resource);
            if (resource is Icon) return ((Icon)resource).ToBitmap();
            var bitmap = new Bitmap(20, 20);
            using (Graphics graphics = Graphics.FromImage(bitmap)) using (var pen = new Pen(Color.FromArgb(65, 85, 105), 1.3f))
            {
                // Both of these names draw the same L-shaped axes. One adds a rising polyline and
                // the other adds three bars.
                if (name == StringTable.fh() || name == StringTable.fI())
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.DrawLine(pen, 3, 2, 3, 17);
                    graphics.DrawLine(pen, 3, 17, 18, 17);
                    if (name == StringTable.fh())
                    {
                        using (var charge = new Pen(Color.FromArgb(29, 105, 173), 1.8f))
                            graphics.DrawLines(charge, new[] { new Point(5, 13), new Point(9, 8), new Point(12, 11), new Point(17, 4) });
                    }
                    else using (var bars = new SolidBrush(Color.FromArgb(29, 105, 173)))
                    {
                        graphics.FillRectangle(bars, 5, 10, 3, 6); graphics.FillRectangle(bars, 9, 5, 3, 11); graphics.FillRectangle(bars, 13, 8, 3, 8);
                    }
                }
                else if (name == StringTable.Fx())
                {
                    // Lines at 3, 10 and 17 on each axis draw a 3x3 grid.
                    for (int coordinate = 3; coordinate <= 17; coordinate += 7)
                    {
                        graphics.DrawLine(pen, coordinate, 3, coordinate, 17); graphics.DrawLine(pen, 3, coordinate, 17, coordinate);
                    }
                }
                else if (name == StringTable.fi())
                {
                    graphics.FillRectangle(Brushes.LightYellow, 2, 3, 16, 14); graphics.DrawRectangle(pen, 2, 3, 16, 14);
                    // Three text lines at y = 6, 10 and 14 inside the filled note rectangle.
                    for (int y = 6; y <= 14; y += 4) graphics.DrawLine(pen, 5, y, 15, y);
                }
                else
                {
                    // Every other name gets a framed rectangle. One name adds a vertical split
                    // with a side bar, and the rest get an inner rectangle.
                    graphics.DrawRectangle(pen, 2, 3, 16, 14);
                    if (name == StringTable.FU()) { graphics.DrawLine(pen, 12, 3, 12, 17); graphics.DrawLine(pen, 12, 10, 18, 10); }
                    else graphics.DrawRectangle(pen, 6, 7, 8, 6);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Adds the presentation button in a disabled state; UpdateScriptsState decides when it
        /// becomes enabled.
        /// </summary>
        private void AddScriptsButton()
        {
            scriptsButton = new ToolStripButton("Presentation", null, OnScriptsClicked)
            {
                Name = "exchangePresentation",
                Enabled = false,
                ToolTipText = "Load a presentation and its classical diagram only from verified case archives"
            };
            toolStrip.Items.Add(scriptsButton);
        }

        /// <summary>
        /// The button is enabled only when the editor is active and the open archive's manifest
        /// includes scripts. Its tooltip says which of the two requirements applies.
        /// </summary>
        private void UpdateScriptsState(bool editorActive)
        {
            if (scriptsButton == null)
            {
                return;
            }
            bool scripts = archiveReader != null && archiveReader.Manifest.ScriptsIncluded;
            scriptsButton.Enabled = editorActive && scripts;
            scriptsButton.ToolTipText = scripts
                ? "Load a presentation and its classical diagram only from verified case archives"
                : "Load a presentation and its classical diagram only from a verified archive with exchange scripts";
        }
    }
}
