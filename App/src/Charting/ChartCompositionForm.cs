/*
 * Edits a ChartComposition in place through three tabs (panels, layout text and options, time
 * bands) and shows a rendered preview beside them. Each edit changes the composition first, then
 * calls RefreshLists or RefreshPreview, which rebuild the list boxes from the composition and
 * re-render the preview bitmap. Button and menu handlers run through Act, so an
 * InvalidOperationException thrown by a rule check ends as a warning box instead of escaping. The
 * two async paths, series selection and rescaling, pass the injected delegates a token that is
 * cancelled when the form closes, lock the form's first control while waiting, and recheck
 * IsDisposed after each await. Save writes the rendered PNG through a temporary file.
 */
namespace Charting;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Results;
using App.Strings;
using FENTEVIK.Player;

/// <summary>Composes saved plots into one chart image with stacked or overlaid panels.</summary>
internal sealed class ChartCompositionForm : Form
{
    /// <summary>
    /// The composition being edited; every control writes straight into it, and the preview always
    /// renders from it.
    /// </summary>
    private readonly ChartComposition composition;
    /// <summary>
    /// Supplies the source plot when series are picked for a new panel, and the range for the
    /// rescale dialog's button that copies the current range.
    /// </summary>
    private readonly Func<SavedPlot> captureReference;
    private readonly Func<IWin32Window, SavedPlot, CancellationToken, Task<ReadBatch>> selectSeries;
    /// <summary>
    /// Called once per time-series panel during rescaling with the panel's plot and the new start
    /// and end in seconds; its result gives the replacement plot and a count of empty series.
    /// </summary>
    private readonly Func<SavedPlot, double, double, CancellationToken, Task<PlotLoadResult>> transform;
    /// <summary>
    /// Upper time bound in seconds, used by the rescale dialog's full-range button and to snap an
    /// end value that is almost equal to it.
    /// </summary>
    private readonly double sessionEnd;
    /// <summary>
    /// Enabled by RefreshLists only while at least one panel holds a time-series plot.
    /// </summary>
    private readonly ToolStripButton rescaleButton = new ToolStripButton(StringTable.kZ()) { Enabled = false };
    private readonly ListBox panels = new ListBox { Height = 224, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Its text shows the series count of the selected panel, and its menu is rebuilt each time it
    /// opens.
    /// </summary>
    private readonly ToolStripDropDownButton seriesButton = new ToolStripDropDownButton(StringTable.FB()) { ToolTipText = StringTable.kz(), Enabled = false };
    private readonly ListBox bands = new ListBox { Height = 180, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
    private readonly PictureBox image = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = WidgetFactory.Surface };
    private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(12), AutoEllipsis = true, BackColor = WidgetFactory.Surface, ForeColor = WidgetFactory.Muted };

    internal ChartCompositionForm(
        ChartComposition composition,
        List<SavedPlot> savedPlots,
        Func<SavedPlot> startPlotting,
        Func<SavedPlot> captureReference,
        Func<IWin32Window, SavedPlot, CancellationToken, Task<ReadBatch>> selectSeries,
        double sessionEnd,
        Func<SavedPlot, double, double, CancellationToken, Task<PlotLoadResult>> transform)
    {
        this.composition = composition;
        this.captureReference = captureReference;
        this.selectSeries = selectSeries;
        this.sessionEnd = sessionEnd;
        this.transform = transform;
        Text = StringTable.LA();
        Font = new Font(StringTable.Bi(), 9f);
        ClientSize = new Size(1380, 840);
        MinimumSize = new Size(1000, 660);
        StartPosition = FormStartPosition.CenterParent;

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Size = ClientSize,
            SplitterDistance = 370,
            Panel1MinSize = 330,
            Panel2MinSize = 500,
            FixedPanel = FixedPanel.Panel1
        };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var panelsPage = new TabPage(StringTable.La());
        var layoutPage = new TabPage(StringTable.LB());
        var bandsPage = new TabPage(StringTable.Lb());
        tabs.TabPages.AddRange(new[] { panelsPage, layoutPage, bandsPage });

        var panel = WidgetFactory.Stack();
        panel.Controls.Add(WidgetFactory.Section(StringTable.LC()));
        AddText(panel, StringTable.Lc(), composition.Title, 200, value => composition.Title = value);
        AddText(panel, StringTable.LD(), composition.Subtitle, 300, value => composition.Subtitle = value);
        AddText(panel, StringTable.Ld(), composition.Notes, 500, value => composition.Notes = value, true);
        var align = new CheckBox { Text = StringTable.LE(), Checked = composition.AlignTime, AutoSize = true };
        align.CheckedChanged += (_, _) =>
        {
            composition.AlignTime = align.Checked;
            RefreshPreview();
        };
        panel.Controls.Add(align);
        layoutPage.Controls.Add(panel);

        panel = WidgetFactory.Stack();
        var layoutMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        layoutMode.Items.AddRange(new object[] { StringTable.Le(), StringTable.LF() });
        // The combo index and CompositionLayout are converted both ways by casting, so the item
        // order must match the enum order.
        layoutMode.SelectedIndex = (int)composition.Layout;
        WidgetFactory.Field(panel, StringTable.Es(), layoutMode);
        var autoColors = new CheckBox { Text = StringTable.Lf(), AutoSize = true, Checked = composition.OverlayAutoColors, Enabled = composition.Layout == CompositionLayout.Overlay };
        autoColors.CheckedChanged += (_, _) =>
        {
            composition.OverlayAutoColors = autoColors.Checked;
            RefreshPreview();
        };
        panel.Controls.Add(autoColors);
        // Time alignment can only be toggled in stacked layout and automatic overlay colours only
        // in overlay layout; the handler below keeps both in step when the layout changes.
        align.Enabled = composition.Layout == CompositionLayout.Stacked;
        layoutMode.SelectedIndexChanged += (_, _) =>
        {
            composition.Layout = (CompositionLayout)layoutMode.SelectedIndex;
            align.Enabled = composition.Layout == CompositionLayout.Stacked;
            autoColors.Enabled = composition.Layout == CompositionLayout.Overlay;
            RefreshPreview();
        };
        panel.Controls.Add(WidgetFactory.Section(StringTable.La()));
        // Each card shows the panel's ToString text, with a detail line giving the series count
        // and whether the plot is a time series.
        WidgetFactory.CardList(panels, x => x.ToString(), x =>
        {
            var plot = ((CompositionPanel)x).Plot;
            return plot.Series.Count + StringTable.Og() + (plot.IsTimeSeries ? StringTable.Oh() : StringTable.OH());
        });
        panel.Controls.Add(panels);
        panels.DoubleClick += (_, _) => Act(() => EditPlot());
        var seriesTools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Height = 30 };
        var add = new ToolStripDropDownButton(StringTable.LG(), WidgetFactory.RenderGlyph(StringTable.dZ()))
        {
            DisplayStyle = ToolStripItemDisplayStyle.Image,
            ToolTipText = StringTable.LG(),
            AccessibleName = StringTable.LG()
        };
        // The glyph image belongs to the button, so it is disposed along with it.
        add.Disposed += (_, _) => add.Image?.Dispose();
        add.DropDownItems.Add(StringTable.Lg(), null, async (_, _) => await SelectSeriesAsync(null));
        add.DropDownItems.Add(StringTable.LH(), null, (_, _) => Act(() => AddPanel(startPlotting())));
        // Disabled when no saved plots were passed; each entry captures its own plot for AddPanel.
        var savedMenu = new ToolStripMenuItem(StringTable.Lh()) { Enabled = savedPlots.Count > 0 };
        foreach (var plot in savedPlots)
            savedMenu.DropDownItems.Add(plot.Name ?? plot.Title ?? StringTable.kd(), null, (_, _) => Act(() => AddPanel(plot)));
        add.DropDownItems.Add(savedMenu);
        var move_up = WidgetFactory.CreateToolButton(StringTable.LI(), StringTable.@is(), (_, _) => Act(() => MovePanel(-1)));
        var moveDown = WidgetFactory.CreateToolButton(StringTable.Li(), StringTable.@do(), (_, _) => Act(() => MovePanel(1)));
        // Refreshing with the removed index lets RefreshLists clamp the selection, so removing the
        // last panel selects the new last one.
        var remove = new ToolStripButton(StringTable.LJ(), MenuIcons.GetMenuIcon(StringTable.Bp()), (_, _) => Act(() =>
        {
            var index = panels.SelectedIndex;
            if (index < 0)
                return;
            this.composition.Panels.RemoveAt(index);
            RefreshLists(index);
        })) { DisplayStyle = ToolStripItemDisplayStyle.Image, AccessibleName = StringTable.LJ(), ToolTipText = StringTable.LJ() };
        remove.Disposed += (_, _) => remove.Image?.Dispose();
        var edit = WidgetFactory.CreateToolButton(StringTable.Lj(), StringTable.dn(), (_, _) => Act(() => EditPlot()));
        var reference = WidgetFactory.CreateToolButton(StringTable.LK(), StringTable.bE(), (_, _) => Act(EditReference));
        var addSeries = WidgetFactory.CreateToolButton(StringTable.Lk(), StringTable.LL(), async (_, _) => await SelectSeriesAsync(panels.SelectedItem as CompositionPanel));
        var panelOverlay = new CheckBox { Text = StringTable.Ll(), AutoSize = true, Enabled = false };
        // Click is handled rather than CheckedChanged, so setting Checked from the selection
        // handler below does not write the value back into a plot.
        panelOverlay.Click += (_, _) =>
        {
            if (panels.SelectedItem is not CompositionPanel selected)
                return;
            selected.Plot.IndependentScales = panelOverlay.Checked;
            RefreshPreview();
            panels.Invalidate();
        };
        // These need a selected panel and stay disabled until the selection handler enables them.
        foreach (var item in new[] { move_up, moveDown, remove, edit, reference, addSeries })
            item.Enabled = false;
        // Rebuilding on open keeps the menu in line with series that were added, removed or hidden
        // since it was last shown.
        seriesButton.DropDownOpening += (_, _) => RebuildSeriesMenu();
        seriesTools.Items.AddRange(new ToolStripItem[]
            { add, move_up, moveDown, remove, edit, reference, new ToolStripSeparator(), addSeries, seriesButton });
        // Move up needs a panel above and move down one below; adding series and the
        // independent-scales box are only offered for time-series panels.
        panels.SelectedIndexChanged += (_, _) =>
        {
            var selected = panels.SelectedIndex;
            move_up.Enabled = selected > 0;
            moveDown.Enabled = selected >= 0 && selected < this.composition.Panels.Count - 1;
            edit.Enabled = remove.Enabled = reference.Enabled = selected >= 0;
            addSeries.Enabled = (panels.SelectedItem as CompositionPanel)?.Plot.IsTimeSeries == true;
            panelOverlay.Enabled = addSeries.Enabled;
            panelOverlay.Checked = (panels.SelectedItem as CompositionPanel)?.Plot.IndependentScales == true;
            UpdateSeriesCount();
        };
        panel.Controls.Add(seriesTools);
        panel.Controls.Add(panelOverlay);
        panelsPage.Controls.Add(panel);

        panel = WidgetFactory.Stack();
        panel.Controls.Add(WidgetFactory.Section(StringTable.Lb()));
        // Band cards show the label, with start and end seconds formatted in the current culture
        // as the detail line.
        WidgetFactory.CardList(bands, x => ((CompositionBand)x).Label, x =>
        {
            var band = (CompositionBand)x;
            return band.StartSeconds.ToString(StringTable.Ez(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.Ia() +
                   band.EndSeconds.ToString(StringTable.Ez(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.ef();
        });
        panel.Controls.Add(bands);
        AddButton(panel, StringTable.LM(), AddBand);
        // Refreshing with the current panel index keeps the panel selection while the band list is
        // rebuilt.
        AddButton(panel, StringTable.Lm(), () =>
        {
            if (bands.SelectedIndex < 0) return;
            this.composition.Bands.RemoveAt(bands.SelectedIndex);
            RefreshLists(panels.SelectedIndex);
        });
        bandsPage.Controls.Add(panel);

        split.Panel1.Controls.Add(tabs);
        var previewPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18), BackColor = WidgetFactory.Surface };
        previewPanel.Controls.Add(image);
        split.Panel2.Controls.Add(previewPanel);
        split.Panel2.Controls.Add(status);
        var toolbar = new ToolStrip { Dock = DockStyle.Top };
        rescaleButton.ToolTipText = StringTable.LN();
        rescaleButton.Click += async (_, _) => await RescaleAsync();
        toolbar.Items.Add(rescaleButton);
        toolbar.Items.Add(StringTable.Ln(), null, (_, _) => RefreshPreview());
        toolbar.Items.Add(StringTable.LO(), null, (_, _) => Act(Save));
        split.Panel2.Controls.Add(toolbar);
        Controls.Add(split);
        ControlTheme.StyleControls(this);
        WidgetFactory.Polish(this);
        // The preview bitmap is owned by the form and is released with it.
        Disposed += (_, _) => image.Image?.Dispose();
        // Fills both lists, selects the first panel if there is one and renders the first preview.
        RefreshLists(0);
    }

    /// <summary>
    /// Adds a labelled text box whose every change is written at once through change; only the
    /// status text is set, so the new text appears in the preview on the next refresh.
    /// </summary>
    private void AddText(FlowLayoutPanel panel, string label, string value, int max, Action<string> change, bool multiline = false)
    {
        var box = new TextBox { Text = value ?? StringTable.l(), MaxLength = max, Multiline = multiline };
        if (multiline) box.Height = 54;
        box.TextChanged += (_, _) => { change(box.Text); status.Text = StringTable.OI(); };
        WidgetFactory.Field(panel, label, box);
    }

    private void AddButton(FlowLayoutPanel panel, string text, Action behavior)
    {
        var button = WidgetFactory.Button(text, false);
        button.Click += (_, _) => Act(behavior);
        panel.Controls.Add(button);
    }

    /// <summary>
    /// Runs an action and turns any exception into a warning box showing its message, so rule
    /// checks in the actions can simply throw.
    /// </summary>
    private void Act(Action behavior)
    {
        try { behavior(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Rebuilds both list boxes from the composition and clamps the requested selection into range:
    /// with three panels, 5 selects index 2 and -1 selects 0; with none, nothing is selected. Pass
    /// preview as false when a fresh bitmap has already been set.
    /// </summary>
    private void RefreshLists(int selected, bool preview = true)
    {
        panels.Items.Clear();
        panels.Items.AddRange(composition.Panels.Cast<object>().ToArray());
        if (panels.Items.Count > 0) panels.SelectedIndex = Math.Max(0, Math.Min(selected, panels.Items.Count - 1));
        bands.Items.Clear();
        bands.Items.AddRange(composition.Bands.Cast<object>().ToArray());
        UpdateSeriesCount();
        rescaleButton.Enabled = composition.Panels.Any(candidate => candidate.Plot.IsTimeSeries);
        if (preview) RefreshPreview();
    }

    /// <summary>
    /// Asks for a new time range and recomputes each time-series panel over it through transform,
    /// one panel at a time. The fields start in the unit of the first eligible panel and span the
    /// smallest FromSeconds to the largest ToSeconds across eligible panels.
    /// </summary>
    private async Task RescaleAsync()
    {
        var eligible = composition.Panels.Where(candidate => candidate.Plot.IsTimeSeries).ToArray();
        if (eligible.Length == 0) return;
        var start = WidgetFactory.Number(0m, decimal.MaxValue, 9);
        var end = WidgetFactory.Number(0m, decimal.MaxValue, 9);
        var unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        unit.Items.AddRange(TimeUnit.All);
        var unitIndex = eligible[0].Plot.TimeUnitIndex;
        unit.SelectedIndex = unitIndex;
        // Shows a range given in seconds by dividing by the seconds of the currently chosen unit.
        void UpdateBounds(double start_seconds, double end_seconds)
        {
            var seconds = TimeUnit.All[unitIndex].Seconds;
            start.Value = (decimal)(start_seconds / seconds);
            end.Value = (decimal)(end_seconds / seconds);
        }
        UpdateBounds(eligible.Min(candidate => candidate.Plot.FromSeconds), eligible.Max(candidate => candidate.Plot.ToSeconds));
        // The old unit's factor is read before unitIndex changes, turning the shown values back
        // into seconds and then into the new unit; with factors 1 and 60, a start of 120 becomes
        // 2.
        unit.SelectedIndexChanged += (_, _) =>
        {
            var seconds = TimeUnit.All[unitIndex].Seconds;
            unitIndex = unit.SelectedIndex;
            UpdateBounds((double)start.Value * seconds, (double)end.Value * seconds);
        };
        // Cancelling the dialog returns before any panel is touched.
        if (!Show(StringTable.Oj(), fields =>
        {
            WidgetFactory.Field(fields, StringTable.iw(), unit);
            WidgetFactory.Field(fields, StringTable.Oi(), start);
            WidgetFactory.Field(fields, StringTable.OJ(), end);
            AddButton(fields, StringTable.iY(), () =>
            {
                var current = captureReference();
                UpdateBounds(current.FromSeconds, current.ToSeconds);
            });
            AddButton(fields, StringTable.iy(), () => UpdateBounds(0, sessionEnd));
        })) return;
        var unitSeconds = TimeUnit.All[unitIndex].Seconds;
        var proposedStart = (double)start.Value * unitSeconds;
        var proposedEnd = (double)end.Value * unitSeconds;
        // The decimal round trip can leave the end a hair away from the session end, so values
        // within max(1e-12, sessionEnd × 1e-14) snap to it; for a sessionEnd of 10000 the
        // tolerance is 1e-10.
        if (Math.Abs(proposedEnd - sessionEnd) <= Math.Max(1e-12, sessionEnd * 1e-14)) proposedEnd = sessionEnd;
        // Controls[0] is the form's first control; the constructor adds only the split container
        // to the form, so disabling it locks the editing controls while panels are transformed.
        var button = Controls[0];
        using var cancellation = new CancellationTokenSource();
        // Closing the form cancels the token so a pending transform can stop; the handler is
        // removed again in finally.
        void OnFormClosed(object _, FormClosedEventArgs __) => cancellation.Cancel();
        FormClosed += OnFormClosed;
        button.Enabled = false;
        try
        {
            var replacements = new Dictionary<CompositionPanel, SavedPlot>();
            var skipped = 0;
            foreach (var target in eligible)
            {
                // Progress shows the finished panels plus one against the number of eligible
                // panels.
                status.Text = StringTable.OK() + (replacements.Count + 1) + StringTable.Ok() + eligible.Length + StringTable.OL();
                var result = await transform(target.Plot, proposedStart, proposedEnd, cancellation.Token);
                // Returning here skips both the render and the commit, so closing part way through
                // leaves every panel with its old plot.
                if (IsDisposed || cancellation.IsCancellationRequested) return;
                replacements.Add(target, result.Plot);
                skipped += result.EmptySeries;
            }
            // A copy of the composition holding the new plots is rendered before anything is
            // committed, so if a transform or the render throws, the panels keep their old plots.
            // The copy is given the same Bands list.
            var bitmap = new ChartComposition
            {
                Title = composition.Title,
                Subtitle = composition.Subtitle,
                Notes = composition.Notes,
                AlignTime = composition.AlignTime,
                Layout = composition.Layout,
                OverlayAutoColors = composition.OverlayAutoColors,
                Bands = composition.Bands,
                Panels = composition.Panels.Select(candidate => new CompositionPanel
                {
                    Plot = replacements.TryGetValue(candidate, out var plot) ? plot : candidate.Plot,
                    Reference = candidate.Reference
                }).ToList()
            }.RenderBitmap();
            // Only after a successful render are the replacement plots written into the original
            // panel objects.
            foreach (var pair in replacements)
                pair.Key.Plot = pair.Value;
            SetPreview(bitmap);
            // The bitmap from the copy is already shown, so the lists are rebuilt without a second
            // render.
            RefreshLists(panels.SelectedIndex, false);
            status.Text = StringTable.Ol() + eligible.Length + StringTable.OM() +
                          (skipped == 0 ? StringTable.l() : StringTable.Om() + skipped + StringTable.ON());
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (!IsDisposed) status.Text = error.Message;
        }
        finally
        {
            FormClosed -= OnFormClosed;
            if (!IsDisposed) button.Enabled = true;
        }
    }

    /// <summary>
    /// Reads series through selectSeries and either builds a new panel from them (panel null) or
    /// appends them to the given panel's plot. The eight-panel limit is checked before the picker
    /// opens, so no series are picked that could not be added.
    /// </summary>
    private async Task SelectSeriesAsync(CompositionPanel panel)
    {
        using var cancellation = new CancellationTokenSource();
        void OnSelectionClosed(object _, FormClosedEventArgs __) => cancellation.Cancel();
        FormClosed += OnSelectionClosed;
        var button = Controls[0];
        try
        {
            if (panel == null && composition.Panels.Count >= 8)
                throw new InvalidOperationException(StringTable.Lp());
            var source = panel?.Plot ?? captureReference();
            // The form is locked and a waiting status is shown only when the task has not already
            // completed.
            var pending = selectSeries(this, source, cancellation.Token);
            if (!pending.IsCompleted)
            {
                button.Enabled = false;
                status.Text = StringTable.On();
            }

            var selected = await pending;
            // A null batch ends quietly, as does a close or cancellation during the wait.
            if (IsDisposed || cancellation.IsCancellationRequested || selected == null)
                return;

            if (selected.Series.Count == 0)
            {
                status.Text = StringTable.OO();
                return;
            }

            // Series are merged into source.Clone() rather than source, and the panel only
            // receives the result after select_series and validation succeed.
            var plot = source.Clone();
            select_series(plot, selected);
            if (panel == null)
                AddPanel(plot);
            else
            {
                // The whole panel list is validated with the new plot in place of the old one
                // before it is assigned.
                PlotRenderer.Validate(composition.Panels.Select(candidate => candidate == panel ? plot : candidate.Plot).ToList());
                panel.Plot = plot;
                RefreshLists(panels.SelectedIndex);
            }
            status.Text = StringTable.nf() + selected.Series.Count + StringTable.ON() +
                          (selected.Unavailable.Count == 0 ? StringTable.l() : StringTable.nh() + selected.Unavailable.Count + StringTable.nI());
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!IsDisposed)
                status.Text = error.Message;
        }
        finally
        {
            FormClosed -= OnSelectionClosed;
            if (!IsDisposed)
                button.Enabled = true;
        }
    }

    /// <summary>
    /// Appends each selected series to destination and picks its axis by unit name. A series goes
    /// right when its unit is not on the left and either its unit is already on the right or the
    /// left axis holds other units; otherwise it goes left. A unit matching neither side while both
    /// sides hold units throws, leaving earlier series of the batch already appended.
    /// </summary>
    private static void select_series(SavedPlot destination, ReadBatch source)
    {
        var left_units = destination.Series.Where(series => !series.RightAxis).Select(series => series.Unit).ToList();
        var right_units = destination.Series.Where(series => series.RightAxis).Select(series => series.Unit).ToList();
        foreach (var selected in source.Series)
        {
            var unit = ResultLabeling.UnitName(selected.Unit);
            var fits_left = left_units.Any(existing => ResultLabeling.UnitName(existing) == unit);
            var fits_right = right_units.Any(existing => ResultLabeling.UnitName(existing) == unit);
            if (!fits_left && !fits_right && left_units.Count > 0 && right_units.Count > 0)
                throw new InvalidOperationException(StringTable.LP());
            // Example: left holds unit A and right is empty; a series in unit B gets fits_left
            // false and left count 1, so it goes right; a later series in unit C matches neither
            // side while both are filled, and the throw above fires.
            selected.RightAxis = !fits_left && (fits_right || left_units.Count > 0);
            var assigned = selected.RightAxis ? right_units : left_units;
            // The first unit placed on an axis names that axis, unless a title is already set.
            if (assigned.Count == 0)
            {
                if (selected.RightAxis && string.IsNullOrEmpty(destination.Y2Title)) destination.Y2Title = unit;
                if (!selected.RightAxis && string.IsNullOrEmpty(destination.YTitle)) destination.YTitle = unit;
            }
            // Colours come from the palette by the series' position in destination, counted before
            // it is added.
            selected.Color = SeriesReader.PaletteColor(destination.Series.Count);
            assigned.Add(selected.Unit);
            destination.Series.Add(selected);
        }
    }

    /// <summary>
    /// Enforces the eight-panel limit and validates the full panel list including the new plot
    /// before storing plot.Clone(), then selects the new panel.
    /// </summary>
    private void AddPanel(SavedPlot plot)
    {
        if (composition.Panels.Count >= 8)
            throw new InvalidOperationException(StringTable.Lp());
        PlotRenderer.Validate(composition.Panels.Select(candidate => candidate.Plot).Concat(new[] { plot }).ToList());
        composition.Panels.Add(new CompositionPanel { Plot = plot.Clone() });
        RefreshLists(composition.Panels.Count - 1);
    }

    /// <summary>
    /// Opens the plot editor for the selected panel; with a series index it passes a series element
    /// request and 1 as the second argument, otherwise no request and 0. The plot is replaced only
    /// when the editor returns OK.
    /// </summary>
    private void EditPlot(int seriesIndex = -1)
    {
        if (panels.SelectedItem is not CompositionPanel selected)
            return;
        var request = seriesIndex >= 0
            ? new ChartElementEventArgs { Element = ChartElement.Series, ElementIndex = seriesIndex }
            : null;
        using var editor = new PlotEditorForm2(selected.Plot, seriesIndex < 0 ? 0 : 1, request);
        if (editor.ShowDialog(this) != DialogResult.OK)
            return;
        selected.Plot = editor.Plot;
        RefreshLists(panels.SelectedIndex);
    }

    /// <summary>
    /// Moves the selected panel by offset (-1 up, 1 down) by removing and reinserting it, and the
    /// selection follows it; moves past either end do nothing.
    /// </summary>
    private void MovePanel(int offset)
    {
        var index = panels.SelectedIndex;
        var target = index + offset;
        if (index < 0 || target < 0 || target >= composition.Panels.Count)
            return;
        var moved = composition.Panels[index];
        composition.Panels.RemoveAt(index);
        composition.Panels.Insert(target, moved);
        RefreshLists(target);
    }

    /// <summary>
    /// Blank input clears the reference; anything else must parse to a finite number, otherwise the
    /// throw is shown by Act and the reference stays as it was.
    /// </summary>
    private void EditReference()
    {
        if (panels.SelectedItem is not CompositionPanel selected) return;
        var value = new TextBox { Text = selected.Reference?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? StringTable.l() };
        if (!Show(StringTable.LQ(), fields => WidgetFactory.Field(fields, StringTable.Oo(), value))) return;
        if (string.IsNullOrWhiteSpace(value.Text))
            selected.Reference = null;
        else
        {
            // double.TryParse without a culture argument uses the current culture, the same
            // culture used to fill the box.
            if (!double.TryParse(value.Text, out var parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed))
                throw new InvalidOperationException(StringTable.Lq());
            selected.Reference = parsed;
        }
        RefreshPreview();
    }

    /// <summary>
    /// Rendering errors become a warning box instead of escaping the handler that asked for the
    /// refresh.
    /// </summary>
    private void RefreshPreview() => Act(RenderPreview);

    private void RenderPreview()
    {
        SetPreview(composition.RenderBitmap());
        status.Text = composition.Panels.Count == 0 ? StringTable.LV() : StringTable.Lu();
    }

    /// <summary>
    /// The new bitmap is set before the old one is disposed, so the picture box never holds a
    /// disposed image.
    /// </summary>
    private void SetPreview(Bitmap bitmap)
    {
        var old = image.Image;
        image.Image = bitmap;
        old?.Dispose();
    }

    /// <summary>
    /// Requires at least one panel and a file name with the expected extension, compared
    /// case-insensitively, and throws otherwise.
    /// </summary>
    private void Save()
    {
        if (composition.Panels.Count == 0)
            throw new InvalidOperationException(StringTable.LT());
        using var dialog = new SaveFileDialog { Filter = StringTable.gp(), DefaultExt = StringTable.IU(), FileName = StringTable.Lt() };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        if (!Path.GetExtension(dialog.FileName).Equals(StringTable.gq(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(StringTable.IV());
        using var bitmap = composition.RenderBitmap();
        // The PNG is written to a temporary file beside the target, with a fresh GUID in its name,
        // and only then moved over the target, so a failed write leaves any existing file
        // untouched; finally removes the temporary file if it is still there.
        var temporary = dialog.FileName + StringTable.aV() + Guid.NewGuid().ToString(StringTable.J()) + StringTable.ax();
        try
        {
            bitmap.Save(temporary, ImageFormat.Png);
            if (File.Exists(dialog.FileName)) File.Replace(temporary, dialog.FileName, null);
            else File.Move(temporary, dialog.FileName);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        status.Text = StringTable.LU();
    }

    /// <summary>
    /// Adds a time band, up to twelve in all. The unit defaults to that of the first time-series
    /// panel, or index 0 without one, and the colour cycles through four by band count: the fifth
    /// band (Count 4) gets 4 % 4 = 0, SlateGray, unless the colour button changes it.
    /// </summary>
    private void AddBand()
    {
        if (composition.Bands.Count >= 12) throw new InvalidOperationException(StringTable.LR());
        var label = new TextBox { MaxLength = 200, Text = StringTable.Lr() };
        var start = WidgetFactory.Number(0m, decimal.MaxValue, 3);
        var end = WidgetFactory.Number(0m, decimal.MaxValue, 3);
        var unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        unit.Items.AddRange(TimeUnit.All);
        unit.SelectedIndex = composition.Panels.Select(candidate => candidate.Plot).FirstOrDefault(plot => plot.IsTimeSeries)?.TimeUnitIndex ?? 0;
        Color[] colors = { Color.SlateGray, Color.Goldenrod, Color.SteelBlue, Color.SeaGreen };
        var chosen = colors[composition.Bands.Count % colors.Length];
        void Add_Control(FlowLayoutPanel panel)
        {
            WidgetFactory.Field(panel, StringTable.Ky(), label);
            WidgetFactory.Field(panel, StringTable.iw(), unit);
            WidgetFactory.Field(panel, StringTable.Oi(), start);
            WidgetFactory.Field(panel, StringTable.OJ(), end);
            var color = WidgetFactory.Button(StringTable.OP(), false);
            WidgetFactory.ColorButton(color, chosen);
            color.Click += (_, _) =>
            {
                using var dialog = new ColorDialog { Color = chosen };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    chosen = dialog.Color;
                    WidgetFactory.ColorButton(color, chosen);
                }
            };
            panel.Controls.Add(color);
        }
        if (!Show(StringTable.LS(), Add_Control)) return;
        // End must be strictly after start; both are entered in the chosen unit and stored in
        // seconds.
        if (end.Value <= start.Value) throw new InvalidOperationException(StringTable.Ls());
        var seconds = TimeUnit.All[unit.SelectedIndex].Seconds;
        composition.Bands.Add(new CompositionBand
        {
            Label = label.Text,
            StartSeconds = (double)start.Value * seconds,
            EndSeconds = (double)end.Value * seconds,
            ColorArgb = chosen.ToArgb()
        });
        RefreshLists(panels.SelectedIndex);
    }

    /// <summary>
    /// Shows a modal dialog whose fields are added by add_action and returns true only on OK;
    /// AcceptButton and CancelButton map Enter and Escape. Callers read the controls they handed in
    /// after it returns.
    /// </summary>
    private bool Show(string title, Action<FlowLayoutPanel> add_action)
    {
        using var dialog = new Form
        {
            Text = title,
            Font = Font,
            ClientSize = new Size(410, 365),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };
        var panel = WidgetFactory.Stack();
        add_action(panel);
        var ok = WidgetFactory.Button(StringTable.HZ(), true);
        ok.DialogResult = DialogResult.OK;
        var cancel = WidgetFactory.Button(StringTable.gd(), false);
        cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
        // With right-to-left flow, cancel sits at the right edge and OK to its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        dialog.Controls.Add(panel);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>
    /// The series button is disabled when no panel is selected or the selected plot has no series.
    /// </summary>
    private void UpdateSeriesCount()
    {
        var count = (panels.SelectedItem as CompositionPanel)?.Plot.Series.Count ?? 0;
        seriesButton.Text = StringTable.FQ() + count + StringTable.dK();
        seriesButton.Enabled = count > 0;
    }

    /// <summary>
    /// Disposes the old items first, and each item's Disposed handler releases its swatch bitmap.
    /// Each series then gets an entry with edit, show or hide, and remove actions.
    /// </summary>
    private void RebuildSeriesMenu()
    {
        foreach (var previous in seriesButton.DropDownItems.Cast<ToolStripItem>().ToArray())
            previous.Dispose();
        if (panels.SelectedItem is not CompositionPanel panel) return;
        foreach (var selected in panel.Plot.Series)
        {
            var swatch = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(swatch))
            using (var brush = new SolidBrush(selected.Color))
                graphics.FillRectangle(brush, 2, 6, 12, 4);
            var item = new ToolStripMenuItem((selected.Label ?? StringTable.Ik()) + (selected.Visible ? StringTable.l() : StringTable.HF()), swatch);
            item.Disposed += (_, _) => swatch.Dispose();
            // The series index is looked up at click time, so it matches the series' current
            // position in the plot.
            item.DropDownItems.Add(StringTable.Hf(), null, (_, _) =>
                Act(() => EditPlot(panel.Plot.Series.IndexOf(selected))));
            item.DropDownItems.Add(selected.Visible ? StringTable.Hg() : StringTable.HG(), null, (_, _) =>
            {
                selected.Visible = !selected.Visible;
                RefreshPreview();
            });
            var remove = new ToolStripMenuItem(StringTable.HI(), null, (_, _) =>
            {
                // A plot keeps at least one series; the item is also disabled in that case, but
                // the count is rechecked because it may have changed since the menu was built.
                if (panel.Plot.Series.Count <= 1) return;
                panel.Plot.Series.Remove(selected);
                UpdateSeriesCount();
                RefreshPreview();
            }) { Enabled = panel.Plot.Series.Count > 1, ToolTipText = StringTable.Lo() };
            item.DropDownItems.Add(remove);
            seriesButton.DropDownItems.Add(item);
        }
    }
}
